using System;

namespace ModuleShared
{
    /// <summary>
    /// Allows a configuration item to be displayed nicely in the UI
    /// instead of a fiddly camelcased description
    /// 
    /// i.e. HTTPConnectionInt64 becomes better displayed as HTTP Connection
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
    public sealed class EnumDisplayNameAttribute : Attribute
    {
        /// <summary>
        /// Actual name that will get written to the configuration file as 'name' attribute
        /// </summary>
        public EnumDisplayNameAttribute(string DisplayName, string HelpText = "", string Category = "")
        {
            // HelpText and Category default to empty strings, not null.
            this.DisplayName = DisplayName;
            this.HelpText = HelpText;
            this.Category = Category;
        }

        /// <summary>
        /// Name of the property to display in the UI
        /// 
        /// i.e. 'FTP Username' for FTPUsername
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Provides help text explaining how the enum value is used, and what is does in AMP
        /// </summary>
        public string HelpText { get; private set; }

        /// <summary>
        /// Enum value category for ordering on screen
        /// </summary>
        public string Category { get; private set; }
    }
}
