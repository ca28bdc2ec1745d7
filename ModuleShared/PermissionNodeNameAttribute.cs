using System;

namespace ModuleShared
{
    /// <summary>
    /// Permission node name for this module/node
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public sealed class PermissionNodeNameAttribute : Attribute
    {
        /// <summary>
        /// Constructor that provides both name and display name for the permission node
        /// </summary>
        public PermissionNodeNameAttribute(string NodeName, string DisplayName = null)
        {
            // The display name falls back to the node name only when null is passed, not when it
            // is an empty string.
            this.NodeName = NodeName;
            this.DisplayName = DisplayName ?? NodeName;
        }

        /// <summary>
        /// Name of this node
        /// </summary>
        public string NodeName { get; private set; }

        /// <summary>
        /// Display name for the node, defaults to the node name
        /// </summary>
        public string DisplayName { get; private set; }
    }
}
