using System;

namespace ModuleShared
{
    /// <summary>
    /// Provides metadata about some provisioning internals used by provision startup
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ProvisionSettingAttribute : Attribute
    {
        /// <summary>
        /// Constructs the attribute metadata with just a description
        /// </summary>
        public ProvisionSettingAttribute(string Description = "", string CustomFieldType = null, object DefaultValue = null, string EndpointName = null, string EndpointFormat = null)
        {
            // Only EndpointName gets a default value; CustomFieldType, DefaultValue and
            // EndpointFormat stay null when not given.
            this.Description = Description;
            this.CustomFieldType = CustomFieldType;
            this.DefaultValue = DefaultValue;
            // Replaces only null; passing an empty string keeps it empty.
            this.EndpointName = EndpointName ?? "Application Address";
            this.EndpointFormat = EndpointFormat;
        }

        public string Description { get; }
        public string CustomFieldType { get; }
        public object DefaultValue { get; }

        public string EndpointName { get; }

        public string EndpointFormat { get; }
    }
}
