namespace ModuleShared
{
    /// <summary>
    /// A provision setting's data together with the node name of the setting it describes.
    /// </summary>
    public class ProvisionSettingInfo
    {
        public string Node { get; set; }
        public string CustomFieldType { get; set; }
        public object DefaultValue { get; set; }
        public string Description { get; set; }
    }
}
