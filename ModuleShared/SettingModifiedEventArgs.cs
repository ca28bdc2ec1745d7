using System;
using System.Linq.Expressions;
using System.Reflection;

namespace ModuleShared
{
    /// <summary>
    /// Provides arguments to the OnSettingModified event for modules
    /// </summary>
    public class SettingModifiedEventArgs : EventArgs
    {
        /// <summary>
        /// The name of the node the setting is bound to
        /// </summary>
        public string NodeName { get; private set; }

        /// <summary>
        /// The name of the setting that was modified
        /// </summary>
        public string SettingName { get; private set; }

        /// <summary>
        /// The new value of the setting
        /// </summary>
        public object NewValue { get; private set; }

        /// <summary>
        /// The setting information which was modified
        /// </summary>
        public WebSettingAttribute SettingInfo { get; private set; }

        /// <summary>
        /// SettingInfo is optional and may be null.
        /// </summary>
        public SettingModifiedEventArgs(string NodeName, string SettingName, object NewValue, WebSettingAttribute SettingInfo = null)
        {
            this.NodeName = NodeName;
            this.SettingName = SettingName;
            this.NewValue = NewValue;
            this.SettingInfo = SettingInfo;
        }

        /// <summary>
        /// Only a direct field access such as () =&gt; Config.Field is accepted. Any other
        /// expression returns early and leaves every property null.
        /// </summary>
        public SettingModifiedEventArgs(Expression<Func<object>> expr)
        {
            if (!(expr.Body is MemberExpression member && member.Member is FieldInfo reflected))
                return;

            // Full name made of namespace, type and field, for example "Ns.Settings.Port".
            NodeName = $"{reflected.DeclaringType.Namespace}.{reflected.DeclaringType.Name}.{reflected.Name}";
            SettingName = reflected.Name;
            SettingInfo = reflected.GetCustomAttribute<WebSettingAttribute>();
            // Compiles the expression and reads the field's current value, which costs a compile
            // on every call.
            NewValue = expr.Compile().Invoke();
        }
    }
}
