using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// States that this module depends on another module
    /// 
    /// Prevents loading (and disabling) while the module it
    /// depends on is enabled/loaded
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AMPDependencyAttribute : Attribute
    {
        /// <summary>
        /// List of modules this module depends on
        /// </summary>
        public List<string> DependsOn { get; private set; }

        /// <summary>
        /// Attribute constructor
        /// </summary>
        /// <param name="DependsOn">To apply to the attribute, which module it depends on</param>
        public AMPDependencyAttribute(params string[] DependsOn) =>
            this.DependsOn = DependsOn.ToList();
    }
}
