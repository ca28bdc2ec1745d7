using System;

namespace ModuleShared
{
    /// <summary>
    /// A plugin's settings object, loaded and saved by the panel's IConfigSerializer.
    /// </summary>
    public abstract class SettingStore
    {
    }

    /// <summary>
    /// A section of settings held as a field of a SettingStore.
    /// </summary>
    public abstract class SettingSectionStore
    {
    }

    /// <summary>
    /// Names the group ("Category:tag") a settings section appears under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public sealed class SettingsGroupNameAttribute : Attribute
    {
        public SettingsGroupNameAttribute(string Name) => this.Name = Name;

        public string Name { get; }
    }
}
