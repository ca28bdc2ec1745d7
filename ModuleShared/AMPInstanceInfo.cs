using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared
{
    /// <summary>
    /// Read-only snapshot of the running instance; most properties are fixed at construction and
    /// only the URI and brand names can change afterwards.
    /// </summary>
    public class AMPInstanceInfo : IAMPInstanceInfo
    {
        public Guid InstanceId { get; private set; }
        public string InstanceName { get; private set; }
        public bool InstanceIsManaged { get; private set; }
        public Version AMPVersion { get; private set; }
        public string AMPBuild { get; private set; }
        public AMPReleaseStreams ReleaseStream { get; private set; }
        public bool IsShared { get; private set; }
        public string BasePath { get; private set; }
        /// <summary>
        /// Derived on every read from the licence list, so it is false whenever no licence features
        /// were supplied.
        /// </summary>
        public bool CommercialUsageAllowed => LicencedFeatures?.Contains(LicenceFeatures.CommercialUsage) ?? false;

        /// <summary>
        /// Defines if commercial usage bypass is allowed with this AMP instance
        /// </summary>
        public bool CommercialUsageBypass => LicencedFeatures?.Contains(LicenceFeatures.CommercialBypass) ?? false;
        public string InstanceURI { get; set; }
        public string LongBrandName { get; set; }
        public string ShortBrandName { get; set; }
        /// <summary>
        /// Never null after construction: a missing list becomes an empty array, so the null checks
        /// above only matter for subclasses or reflection.
        /// </summary>
        public IEnumerable<LicenceFeatures> LicencedFeatures { get; private set; }
        public int Port { get; }

        /// <summary>
        /// Checks if the instance has a specific feature licenced to it
        /// 
        /// Always returns false if no licence is loaded
        /// </summary>
        /// <param name="Feature">Feature to check against</param>
        /// <returns>If licenced then true, else false</returns>
        public bool HasFeature(LicenceFeatures Feature) => LicencedFeatures?.Contains(Feature) ?? false;

        /// <summary>
        /// The module name where this application instance loads from
        /// </summary>
        public string ModuleName { get; private set; }

        public bool AnalyticsEnabled { get; private set; }

        /// <summary>
        /// Internal constructor used by AMP core to set up the instance and provide the instance information
        /// 
        /// Modules do not get to use this constructor
        /// </summary>
        internal AMPInstanceInfo(Guid InstanceId, string InstanceName, bool InstanceIsManaged, Version AMPVersion, AMPReleaseStreams ReleaseStream, string InstanceURI, string ModuleName, string ShortBrandName = null, string LongBrandName = null, bool IsSharedMode = false, string BasePath = null, IEnumerable<LicenceFeatures> LicenceFeatures = null, int Port = 8080, string AMPBuild = "", bool analyticsEnabled = false)
        {
            this.InstanceId = InstanceId;
            this.InstanceName = InstanceName;
            this.InstanceIsManaged = InstanceIsManaged;
            this.AMPVersion = AMPVersion;
            this.AMPBuild = AMPBuild;
            this.ReleaseStream = ReleaseStream;
            this.InstanceURI = InstanceURI;
            this.ModuleName = ModuleName;
            // Null brand names fall back to the default branding; an empty string is kept as
            // given.
            this.ShortBrandName = ShortBrandName ?? "PoweredByAMP";
            this.LongBrandName = LongBrandName ?? "Powered By AMP";
            IsShared = IsSharedMode;
            // Falls back to the process working directory at the moment of construction, not when
            // the path is later read.
            this.BasePath = BasePath ?? Environment.CurrentDirectory;
            this.LicencedFeatures = LicenceFeatures ?? Array.Empty<LicenceFeatures>();
            // Defaults to 8080 when the caller passes no port; this property has no setter, so it
            // cannot be changed later.
            this.Port = Port;
            AnalyticsEnabled = analyticsEnabled;
        }
    }
}
