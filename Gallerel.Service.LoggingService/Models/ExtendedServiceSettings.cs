using IBSS.Libraries.Service.Models;
using IBSS.Libraries.Service.WorkItems;
using LazyCache;
using IBSS.Libraries.DAL.Factory;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Contracts;
using Gallerel.Service.LoggingService.WorkItems;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Model.Generic;
using IBSS.Libraries.Service.Interfaces;
using Gallerel.Service.LoggingService.Models;

using IBSS.Libraries.DAL;

using System.Data.SqlClient;
using Gallerel.Service.LoggingService.Helpers;
using IBSS.Libraries.Models.Generic.Mustache.Configuration;
using IBSS.Libraries.Models.Generic.Mustache.Actions;
using IBSS.Libraries.Models.Generic.Mustache.Error;

namespace Gallerel.Service.LoggingService.Models
{
    /// <summary>
    /// Service settings with the log database package file name, the cache keys for search fields
    /// in message types of the active and archive databases, the work item controller and the
    /// maintenance flag.
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// Gets or sets the name of the log database dac pac file.
        /// </summary>
        /// <value>
        /// The name of the log database dac pac file.
        /// </value>
        public string LogDatabaseDacPacFileName { get; set; }

        /// <summary>
        /// Gets or sets the cache key_ search fields in message types.
        /// </summary>
        /// <value>
        /// The cache key_ search fields in message types.
        /// </value>
        public string CacheKey_SearchFieldsInMessageTypes_ActiveDatabase { get; set; }
        /// <summary>
        /// Cache key for the search fields in message types of the archive database, kept apart
        /// from the key for the active database.
        /// </summary>
        public string CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase { get; set; }

        /// <summary>
        /// Gets or sets the work item controller.
        /// </summary>
        /// <value>
        /// The work item controller.
        /// </value>
        public WorkItemController WorkItemController { get; set; }

        public bool InMaintenanceMode { get; set; }
    }
}
