using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Suppresses other plugins from -also- loading when this plugin is loaded
    /// 
    /// Use this to ensure your replacements are not overridden
    /// 
    /// You may prefer the dependency attribute instead
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SuppressPluginsAttribute : Attribute
    {
        /// <summary>
        /// List of module names to suppress
        /// </summary>
        public List<string> ToSuppress { get; private set; }

        /// <summary>
        /// Attribute constructor
        /// </summary>
        /// <param name="ToSuppress">Modules to suppress as a params array</param>
        public SuppressPluginsAttribute(params string[] ToSuppress) =>
            this.ToSuppress = ToSuppress.ToList();
    }
}
