using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Identity and load ordering come from the concrete type's namespace and attributes, so
    /// subclasses declare them rather than override them.
    /// </summary>
    public abstract class PluginBase
    {
        /// <summary>
        /// Name of the plugin
        /// </summary>
        public string Name => GetType().Namespace;

        /// <summary>
        /// Plugins that this plugin depends upon/are required to be loaded beforehand.
        /// </summary>
        public IEnumerable<string> Dependencies
        {
            get
            {
                // Reads only the attribute on the concrete type; a missing attribute or null list
                // yields an empty sequence, never null.
                var custom = GetType().GetCustomAttribute<AMPDependencyAttribute>()?.DependsOn;
                return custom ?? Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Plugins that this plugin suppresses
        /// </summary>
        public IEnumerable<string> PluginSuppressions
        {
            get
            {
                // Same rule as Dependencies: no attribute or a null list gives an empty sequence.
                var custom = GetType().GetCustomAttribute<SuppressPluginsAttribute>()?.ToSuppress;
                return custom ?? Enumerable.Empty<string>();
            }
        }

        public virtual void PostInit() { }

        public virtual bool HasFrontendContent => false;

        /// <summary>
        /// Setting stores that this plugin will reference
        /// </summary>
        public virtual IEnumerable<SettingStore> SettingStores => Array.Empty<SettingStore>();
    }
}
