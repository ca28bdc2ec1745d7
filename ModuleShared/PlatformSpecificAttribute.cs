using System;

namespace ModuleShared
{
    /// <summary>
    /// Marks a class as being OS specific, so we don't raise warnings about any RIIR warnings
    /// </summary>
    public sealed class PlatformSpecificAttribute : Attribute
    {
        /// <summary>
        /// Records a single OS per attribute; the attribute itself applies no check.
        /// </summary>
        public PlatformSpecificAttribute(SupportedOS OS) => this.OS = OS;

        public SupportedOS OS { get; private set; }
    }
}
