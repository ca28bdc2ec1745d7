/*
 * Deletes old monitor events from the log databases and, about once a day at most, old monitoring
 * agent configuration backups. This happens on each tick while the serial key is valid. The
 * managers and the cache are built once in the constructor and reused by every run. The two
 * cleanups sit in separate try blocks, so a failure in the event cleanup still lets the backup
 * cleanup run. Both report through one audit log helper whose correlation id is new for each run.
 */
namespace Gallerel.Service.MonitoringService.WorkItems
{
    using System;
    using System.Linq;
    using IBSS.Libraries.Common;
    using IBSS.Libraries.Common.Cache;
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using IBSS.Libraries.Utils.Helpers;
    using LazyCache;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// DatabaseCleanupWorker 
    /// IBSS.Libraries.CoreServices.CoreServiceWorkItem
    /// </summary>
    internal class DatabaseCleanupWorkItem : CoreServiceWorkItem
    {
        private readonly ExtendedServiceSettings _settings;
        private readonly MonitorEventManager monitorEventManager;
        private readonly LogDatabasesManager logDatabaseManager;
        private readonly MonitorAgentConfigurationBackupManager monitorAgentConfigurationBackupManager;
        /// <summary>
        /// Holds the UTC start time of the last backup cleanup. It begins as DateTime.MinValue, so
        /// the first run always cleans backups, and it lasts only as long as this instance.
        /// </summary>
        private DateTime backupCleanLast;
        /// <summary>
        /// The cache
        /// </summary>
        private readonly IAppCache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseCleanupWorkItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        internal DatabaseCleanupWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "DatabaseCleanupWorkItem";
            this._settings = (ExtendedServiceSettings)settings;

            this._cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
            this.monitorEventManager = new MonitorEventManager(settings.ConnectionString, currentUser);
            this.logDatabaseManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
            this.monitorAgentConfigurationBackupManager = new MonitorAgentConfigurationBackupManager(settings.ConnectionString, currentUser);
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            if (this.IsSerialKeyValid)
            {
                LogAuditHelper log = new LogAuditHelper("Monitoring Service", "Database Cleanup Worker") { CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid() };
                string message = string.Empty;

                // Cleanup Monitor Events
                try
                {
                    log.StartTimer();
                    message = "Start cleanup of old Monitor Events";
                    auditManager.Save(log.CreateLog(message, LogAuditStatus.Pending, LogAuditLevel.Information));

                    //Get Days
                    var daysToKeepMonitorEvents = _cache.GetOrAdd(SystemParameterKeys.DaysToKeepMonitorEvents, () => Int32.Parse(systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMonitorEvents).Value), DateTimeOffset.Now.AddMinutes(15));
                    // Example: with 30 days kept, the cutoff is the current UTC time minus 30
                    // days. A database that started 45 days ago qualifies, and one that started 10
                    // days ago does not.
                    DateTime dateTimeDiff = DateTime.UtcNow.AddDays(-daysToKeepMonitorEvents);

                    //MonitorEventManager
                    var dbs = logDatabaseManager.GetAll().Where(ld => !ld.IsReadOnly && ld.StartDate < dateTimeDiff).ToList();
                    foreach (var db in dbs)
                    {
                        //Is On-Line
                        if (logDatabaseManager.IsAvailable(db))
                        {
                            // Each database has its own try block, so a failing database is
                            // audited and the loop goes on to the rest.
                            try
                            {
                                monitorEventManager.DeleteOldMonitorEvents(db, log.CorrelationId);
                            }
                            catch (Exception exc)
                            {
                                message = string.Format("Failed to cleanup old Monitor Events in database {0}, exception '{1}'", db.DatabaseOnServerToString(), exc);
                                auditManager.Save(log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
                            }
                        }
                    }

                    // This completion entry is written even when some databases failed above.
                    message = "The cleanup of old Monitor Events ran to completion";
                    auditManager.Save(log.CreateLog(message, LogAuditStatus.Completed));
                }
                catch (Exception messageException)
                {
                    message = string.Format("Failed to cleanup old Monitor Events, exception '{0}'", messageException);
                    auditManager.Save(log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
                }

                // Cleanup Monitoring Agent Backbup
                try
                {
                    // Example: if the last cleanup started 20 hours ago, nothing happens; at 25
                    // hours the cleanup runs.
                    if (backupCleanLast == DateTime.MinValue || backupCleanLast < DateTime.UtcNow.AddDays(-1))
                    {
                        // The timestamp is set before the cleanup runs, so a failed cleanup is not
                        // retried until a day has passed.
                        backupCleanLast = DateTime.UtcNow;
                        log.StartTimer();
                        message = "Start cleanup of old Monitoring Agent backup configurations Events";
                        auditManager.Save(log.CreateLog(message, LogAuditStatus.Pending));
                        monitorAgentConfigurationBackupManager.Cleanup(log.CorrelationId);

                        message = "The cleanup of old Monitoring Agent backup configuration ran to completion";
                        auditManager.Save(log.CreateLog(message, LogAuditStatus.Completed));
                    }
                }
                catch (Exception messageException)
                {
                    message = string.Format("Failed to cleanup old Monitoring Agent backup configuration, exception '{0}'", messageException);
                    auditManager.Save(log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
                }
            }
        }
    }
}
