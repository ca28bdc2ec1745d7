using System;

namespace ModuleShared
{
    /// <summary>
    /// This attribute supplies an array of alternative names/global parameter <br />
    /// This is used during deserialization from other settings backends that didn't previous use this particular name <br />
    /// The primary use is to allow migration from the main-line AMP build while transitioning properties to a more modular approach <br />
    /// An example would be SQL which previously was global but is now ApplicationEndpoints must be able to load the legacy ConnectionString name
    /// </summary>
    public class AlternativeNamesAttribute : Attribute
    {
        /// <summary>
        /// Names are kept in the order given; with no arguments the list is empty, and a null array
        /// passed explicitly is stored as null.
        /// </summary>
        public AlternativeNamesAttribute(params string[] names)
        {
            AlternativeNames = names;
        }

        /// <summary>
        /// All global property names that indicate this property
        /// </summary>
        public string[] AlternativeNames { get; private set; }
    }
}
