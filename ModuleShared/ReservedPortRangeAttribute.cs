using System;

namespace ModuleShared
{
    /// <summary>
    /// Used to mark a setting as a reserved port with a range
    /// 
    /// Used by the web to display a warning message about port ranges overlapping
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReservedPortRangeAttribute : Attribute
    {
        /// <summary>
        /// Counts additional ports beyond the base port, so a Range of 3 means three extra ports.
        /// The value is not validated.
        /// </summary>
        public ReservedPortRangeAttribute(int Range) => this.Range = Range;

        /// <summary>
        /// Determines the range of additional ports to reserve
        /// 
        /// At time of writing, FTP uses one port, while Teamspeak uses three
        /// AMP previoulsy reserved the original server port evenif FTP or TS
        /// wasn't in use. Now this issue is resolved, you can disable
        /// reserving a particular port range when the component is off
        /// </summary>
        public int Range { get; private set; }
    }
}
