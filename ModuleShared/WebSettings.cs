using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Provides a relation to a another settings, which can be visualised in the web interface
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RelatedSettingAttribute : Attribute
    {
        /// <summary>
        /// Stores the name only; it is not checked that the named setting exists.
        /// </summary>
        public RelatedSettingAttribute(string RelatedSettingName) => this.RelatedSettingName = RelatedSettingName;

        public string RelatedSettingName { get; }
    }

    /// <summary>
    /// Indicates which field type this parameter should show up as on the UI
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class DisplayFieldTypeAttribute : Attribute
    {
        public DisplayFieldTypeAttribute(string DisplayFieldType) => this.DisplayFieldType = DisplayFieldType;

        public string DisplayFieldType { get; }
    }

    /// <summary>
    /// Provides a pathway to a static method that can provide the selection list for
    /// a string property
    /// 
    /// When a Amp Module is loaded and the web interface is shown, the module loading
    /// code will detect this metadata value and generate a WebSelectionHandler method
    /// that can pass the properties of the Setup object to the invocation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StringSelectionSourceAttribute : Attribute
    {
        private readonly Type delegateType;
        private readonly string delegateName;

        /// <summary>
        /// The type and method name are resolved only when GetSelectionItems runs, so a bad name
        /// fails at that point, not at load time.
        /// </summary>
        public StringSelectionSourceAttribute(Type delegateType, string delegateName, bool deferred = false, bool mustValidate = false)
        {
            this.delegateType = delegateType;
            this.delegateName = delegateName;
            Deferred = deferred;
            MustValidate = mustValidate;
        }

        public bool Deferred { get; }
        public bool MustValidate { get; }
        /// <summary>
        /// Turns the named static method (public or non-public) into a dictionary. List results
        /// become a dictionary mapping each item to itself, so duplicate items throw an
        /// ArgumentException.
        /// </summary>
        public IDictionary<string, string> GetSelectionItems(object context, IApplicationWrapper app)
        {
            // With no source type the result is an empty dictionary rather than null.
            if (delegateType == null)
                return Enumerable.Empty<string>().ToDictionary(s => s, s => s);

            // Looked up by name only, so an overloaded name throws an AmbiguousMatchException.
            var delegateMethod = delegateType.GetMethod(delegateName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (delegateMethod == null)
                throw new ArgumentException($"No such method '{delegateType.Name}.{delegateName}'");

            // The return type must match exactly; a method returning a subtype such as string[]
            // falls through to the final exception.
            if (delegateMethod.ReturnType == typeof(IEnumerable<string>))
            {
                try
                {
                    var del = delegateMethod.CreateDelegate<EnumerableSelectionSource>();
                    // The catch wraps both delegate creation and exceptions thrown by the source
                    // method itself.
                    return del(context, app).ToDictionary(o => o, o => o);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException($"Couldn't create a delegate for {delegateMethod.DeclaringType}.{delegateMethod.Name} - {ex.Message}", ex);
                }
            }
            else if (delegateMethod.ReturnType == typeof(List<string>))
            {
                try
                {
                    var del = delegateMethod.CreateDelegate<ListSelectionSource>();
                    return del(context, app).ToDictionary(o => o, o => o);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException($"Couldn't create a delegate for {delegateMethod.DeclaringType}.{delegateMethod.Name} - {ex.Message}", ex);
                }
            }
            else if (delegateMethod.ReturnType == typeof(IDictionary<string, string>))
            {
                try
                {
                    var del = delegateMethod.CreateDelegate<DictionarySelectionSource>();
                    // The returned dictionary is passed through as is, with no copy.
                    return del(context, app);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException($"Couldn't create a delegate for {delegateMethod.DeclaringType}.{delegateMethod.Name} - {ex.Message}", ex);
                }
            }
            else
                throw new ArgumentException("Delegate type does not return a IEnumerable<string>/IDictionary<string,string> or a type that can be assigned from it.");
        }
    }

    /// <summary>
    /// Instructs the AMP core to not write this property to AMP config if its set to empty
    /// 
    /// A property is considered empty for a string if its one of the following:
    /// 
    /// <code>
    /// null
    /// "" // empty
    /// "        " // only whitespace
    /// </code>
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfEmptyAttribute : Attribute { }

    /// <summary>
    /// Only writes to the configuration file if the value evauluatges to true
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfFalseAttribute : Attribute { }

    /// <summary>
    /// Only writes to the configuration file if the value is not equal to zero (integer, double, float)
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NoWriteIfZeroAttribute : Attribute { }

    /// <summary>
    /// Ignores the currently decorated setting when loaded/written to the configuration file
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class IgnoreSettingAttribute : Attribute { }

    /// <summary>
    /// Instructs serialization to use the string representation of the value instead of the
    /// integer representation, upon restart/reload of the configuration ifle
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class WriteAsStringAttribute : Attribute { }

    /// <summary>
    /// Documents this setting as needing a restart to apply changes
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RestartRequiredAttribute : Attribute { }

    /// <summary>
    /// Places features that this setting will function on
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PlatformFeaturesAttribute : Attribute
    {
        /// <summary>
        /// Default constructor, initializes functionality with Nothing
        /// </summary>
        public PlatformFeaturesAttribute(PlatformFeatures features = PlatformFeatures.None) => Features = features;

        /// <summary>
        /// Features that this setting will function on
        /// </summary>
        public PlatformFeatures Features { get; }

        /// <summary>
        /// Evaluate if the given setting will function with the provided platform details object
        /// </summary>
        public bool Evaluate(IPlatformInfo info)
        {
            // A null info means the check is treated as not met.
            if (info == null) return false;
            // None means the setting applies on every platform, including outside containers.
            if (Features == PlatformFeatures.None) return true;

            // The memory and networking flags are checked only together with RunningInContainer;
            // set on their own they are ignored and the result is true.
            if (Features.HasFlag(PlatformFeatures.RunningInContainer))
            {
                if (info.Virtualization != VirtualizationType.Docker && info.Virtualization != VirtualizationType.Podman)
                    return false;

                if (Features.HasFlag(PlatformFeatures.MemoryLimit) && !info.HasMemoryLimit)
                    return false;

                if (Features.HasFlag(PlatformFeatures.HostModeNetworking) && !info.DockerNetworkIsHostMode)
                    return false;

                // Host-mode and contained networking exclude each other, so setting both flags
                // always fails inside a container.
                if (Features.HasFlag(PlatformFeatures.ContainedNetworking) && info.DockerNetworkIsHostMode)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Labels and placeholders for editing dictionary settings; unlike the other attributes here,
    /// its properties can be set after construction.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DictionaryExtendedInfoAttribute : Attribute
    {
        public DictionaryExtendedInfoAttribute(string keyName, string valueName, string keyPlaceholder = "", string valuePlaceholder = "", bool readOnlyKeys = false)
        {
            KeyName = keyName;
            ValueName = valueName;
            KeyPlaceholder = keyPlaceholder;
            ValuePlaceholder = valuePlaceholder;
            ReadOnlyKeys = readOnlyKeys;
        }

        public string KeyName { get; set; }
        public string ValueName { get; set; }
        public string KeyPlaceholder { get; set; }
        public string ValuePlaceholder { get; set; }
        public bool ReadOnlyKeys { get; set; }
    }

    /// <summary>
    /// Marks this setting as needing visibility to the web module
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WebSettingAttribute : Attribute
    {
        /// <summary>
        /// Settings are read-only by default. Subcategory defaults to null, the other strings to
        /// empty.
        /// </summary>
        public WebSettingAttribute(string Name, string Description = "", bool ReadOnly = true, string Tag = "", string CustomFieldType = "", string Keywords = "", bool AlwaysAllowRead = false, string Placeholder = "", string Suffix = "", string Meta = "", string Subcategory = null, int Order = 10, string options = "", string inputType = "")
        {
            this.ReadOnly = ReadOnly;
            this.Name = Name;
            this.Description = Description;
            this.Tag = Tag;
            // LocalFileBackupPlugin names the field type inputType and the suffix options.
            this.CustomFieldType = string.IsNullOrEmpty(CustomFieldType) ? inputType : CustomFieldType;
            this.Keywords = Keywords;
            this.AlwaysAllowRead = AlwaysAllowRead;
            this.Placeholder = Placeholder;
            this.Suffix = string.IsNullOrEmpty(Suffix) ? options : Suffix;
            this.Meta = Meta;
            this.Subcategory = Subcategory;
            this.Order = Order;
        }

        /// <summary>
        /// Controls if the value is editable in the module settings tab
        /// </summary>
        public bool ReadOnly { get; private set; }

        /// <summary>
        /// Name of this setting on the web interface
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Description of this setting
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Application tag this property appears on
        /// </summary>
        public string Tag { get; private set; }

        /// <summary>
        /// User defined component
        /// </summary>
        public string CustomFieldType { get; private set; }

        /// <summary>
        /// Keywords to add to the routing/search component
        /// </summary>
        public string Keywords { get; private set; }

        /// <summary>
        /// Controls if administrators can see this field, but not change it
        /// </summary>
        public bool AlwaysAllowRead { get; private set; }

        /// <summary>
        /// Text to display as the placeholder on the form input, if it can support it
        /// </summary>
        public string Placeholder { get; private set; }

        /// <summary>
        /// Text to display as a suffix after the form input (i.e. tooltip)
        /// </summary>
        public string Suffix { get; private set; }

        /// <summary>
        /// Any additional metadata to be sent to the Field Control of the configuration object
        /// </summary>
        public string Meta { get; private set; }

        /// <summary>
        /// Order defaults to 10; how values are ranked against each other is not defined here.
        /// </summary>
        public string Subcategory { get; private set; }
        public int Order { get; set; }

        /// <summary>
        /// When true, marks the field in the WebUI with a "required" indicator
        /// </summary>
        public bool Required { get; set; }
    }

    /// <summary>
    /// Several actions can be attached to a single field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class InlineActionAttribute : Attribute
    {
        public InlineActionAttribute(string Module, string Method, string Caption, string Argument = "", bool IsClientSide = false)
        {
            this.Module = Module;
            this.Method = Method;
            this.Caption = Caption;
            this.Argument = Argument;
            this.IsClientSide = IsClientSide;
        }

        public string Module { get; private set; }
        public string Method { get; private set; }
        public string Caption { get; private set; }
        public string Argument { get; private set; }

        public bool IsClientSide { get; private set; }
    }

    /// <summary>
    /// Instructs AMPs serialization system that this value must be stored in a settings
    /// backend that supports encryption-at-rest
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StoreEncryptedAttribute : Attribute
    {
        /// <summary>
        /// EmptyOnFailure defaults to false.
        /// </summary>
        public StoreEncryptedAttribute(bool emptyOnFailure = false) => EmptyOnFailure = emptyOnFailure;

        public bool EmptyOnFailure { get; }
    }
}
