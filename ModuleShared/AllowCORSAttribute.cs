using System;

namespace ModuleShared
{
    /// <summary>
    /// Marks this function as accessible via CORS
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AllowCORSAttribute : Attribute
    {
        /// <summary>
        /// Origin to allow, defaulting to all origins
        /// </summary>
        public string Origin { get; private set; }

        /// <summary>
        /// Constructor, establishes the Cross-Origin Resource Sharing (CORS) policy for API requests.
        /// </summary>
        public AllowCORSAttribute(string Origin = "*") => this.Origin = Origin;
    }
}
