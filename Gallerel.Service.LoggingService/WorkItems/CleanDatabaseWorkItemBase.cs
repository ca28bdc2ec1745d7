/*
 * Shared base for the database cleanup work items. It stores the service settings, builds a cache
 * over the connection string, reads two system parameters once at construction, and computes how
 * long a run may wait for other work items to pause. Subclasses pass their own name and the hour
 * span that GetMaxWaitTime uses.
 */
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Core;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Service.Contracts;
using log4net;
using LazyCache;
using System;

namespace Gallerel.Service.LoggingService.WorkItems
{
    internal abstract class CleanDatabaseWorkItemBase : CoreServiceWorkItem
    {
        /// <summary>
        /// Both values are read once in the constructor, so an instance keeps them even after the
        /// 5-minute cache entry expires.
        /// </summary>
        protected readonly int missingEventsDays;
        protected readonly int daysToKeepLogAudits;

        protected readonly IServiceSettings _settings;
        /// <summary>
        /// Subclasses also use it to read the per-agent LastDateTimeForTracked entries, which they
        /// only read and never write.
        /// </summary>
        protected readonly IAppCache _cache;

        /// <summary>
        /// Length of the pause window in hours: 1 for the active item and 23 for the archive item.
        /// </summary>
        private readonly int hours;

        #region Logging
        /// <summary>
        /// Static, so both subclasses write through this one logger, named after the active item.
        /// </summary>
        protected static readonly ILog _log = LogManager.GetLogger("CleanActiveDatabaseWorkItem");
        #endregion

        internal CleanDatabaseWorkItemBase(double interval, string currentUser, ref IServiceSettings settings, string workItemName, int hours)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = workItemName;
            _settings = settings;
            this.hours = hours;
            // Must be created before GetSystemParameters, which reads through it.
            _cache = new CachingService(CacheManager.Instance.GetCache(_settings.ConnectionString));

            // A missing or non-integer parameter throws here, so construction fails.
            GetSystemParameters(systemParameterManager, out missingEventsDays, out daysToKeepLogAudits);
        }

        /// <summary>
        /// Returns the time left until now plus hours, measured on the time of day. With hours 1
        /// and now 10:00, a check at 10:20 waits 40 minutes and one at 11:00 throws. From 24 - hours
        /// o'clock on a flat hour is returned, since adding hours would pass midnight and never
        /// compare as later.
        /// </summary>
        protected TimeSpan GetMaxWaitTime(TimeSpan now)
        {
            if (now < TimeSpan.FromHours(24 - hours))
            {
                TimeSpan maxtime = now.Add(TimeSpan.FromHours(hours));

                // DateTime.Now is read again here, so time spent since now was captured counts
                // against the wait.
                if (DateTime.Now.TimeOfDay >= maxtime)
                {
                    throw new TimeoutException("Time to pause threads has reached it's max time");
                }

                return maxtime - DateTime.Now.TimeOfDay;
            }

            return TimeSpan.FromHours(1);
        }

        private void GetSystemParameters(SystemParameterManager systemParameterManager, out int missingEventsDays, out int daysToKeepLogAudits)
        {
            // GetOrAdd calls the parameter manager only when the key is absent; the entry expires
            // 5 minutes after it is added, and instances built later then reload it.
            var missingEventsDaysCache = _cache.GetOrAdd("MissingEventsDays", () => systemParameterManager.GetByKey(SystemParameterKeys.MissingEventsDays), DateTimeOffset.Now.AddMinutes(5));
            var daysToKeepLogAuditsCache = _cache.GetOrAdd("DaysToKeepLogAudits", () => systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepLogAudits), DateTimeOffset.Now.AddMinutes(5));
            // A null record or a value that int.TryParse rejects, such as "7.5", raises
            // ArgumentException naming the parameter.
            if (missingEventsDaysCache == null || !int.TryParse(missingEventsDaysCache.Value, out missingEventsDays))
            {
                throw new ArgumentException("Gallerel Logging Service: MissingEventsDays is not of a valid integer data type");
            }
            if (daysToKeepLogAuditsCache == null || !int.TryParse(daysToKeepLogAuditsCache.Value, out daysToKeepLogAudits))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepLogAudits is not of a valid integer data type");
            }
        }
    }
}
