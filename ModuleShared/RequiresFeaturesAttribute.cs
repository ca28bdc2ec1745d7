using System;

namespace ModuleShared
{
    /// <summary>
    /// Statement that this method or class requires a certain licence setting to function
    /// 
    /// Used by the AuthManager to determine (silently) if an API call is legal for the provided token
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field)]
    public sealed class RequiresFeaturesAttribute : Attribute
    {
        /// <summary>
        /// One or more features that this item requires
        /// </summary>
        public LicenceFeatures[] Features { get; }


        /// <summary>
        /// Creates a requirement attribute for a specific AMP feature
        /// </summary>
        /// <param name="Feature">Feature to make the function/class require</param>
        public RequiresFeaturesAttribute(LicenceFeatures Feature) =>
            Features = new[] { Feature };

        /// <summary>
        /// Creates a requirement attribute for a set of AMP features
        /// </summary>
        /// <param name="Features">List of features to require as a params array</param>
        public RequiresFeaturesAttribute(params LicenceFeatures[] Features) =>
            this.Features = Features;
    }
}
