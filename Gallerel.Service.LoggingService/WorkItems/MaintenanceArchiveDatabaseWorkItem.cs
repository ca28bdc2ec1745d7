/*
 * Performs nightly maintenance of the non-active (archive) log databases: an index reorganization
 * followed by a shrink, with each database's size measured before and after. Runs pass the same
 * gates as the active maintenance work item: the serial key check, the DatabaseMaintenance system
 * parameter and the 03:00 to 04:00 local window. Afterwards the interval is reset to the window's
 * next start. Maintenance is skipped entirely when all archive databases share one server that
 * reports an availability group. Otherwise the archive clean and archive event processing work
 * items are paused for the duration and resumed in a finally block, and any single database in an
 * availability group is skipped.
 */
using System;
using System.Linq;
using IBSS.Libraries.Common.Sql;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Core;
using IBSS.Libraries.Models.Generic.Base.Time;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Utils.Helpers;
using log4net;
using Newtonsoft.Json;

namespace Gallerel.Service.LoggingService.WorkItems
{
    class MaintenanceArchiveDatabaseWorkItem : CoreServiceWorkItem
    {
        /// <summary>
        /// Created once from the constructor's settings; it supplies the database list, index
        /// reports, reorganization, sizes and shrink.
        /// </summary>
        private readonly LogDatabasesManager _logDatabasesManager;
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("MaintenanceArchiveDatabaseWorkItem");

        internal MaintenanceArchiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "MaintenanceArchiveDatabaseWorkItem";
            _logDatabasesManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            try
            {
                if (IsSerialKeyValid)
                {
                    var log = new LogAuditHelper("Logging Service",
                                                 "Maintenance Archive Database Worker")
                    {
                        CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid()
                    };
                    log.StartTimer();

                    // Maintenance proceeds when the parameter is absent or deserializes to null.
                    // An explicit Enabled of false, or JSON that fails to parse, returns early,
                    // before UpdateInterval is called.
                    var setting = systemParameterManager.GetByKey(SystemParameterKeys.DatabaseMaintenance);
                    if (setting != null)
                    {
                        try
                        {
                            var databaseMaintenance =
                                JsonConvert
                                .DeserializeObject<
                                    IBSS
                                    .Libraries
                                    .Model
                                    .Config
                                    .SystemParameters
                                    .DatabaseMaintenance>(
                                        setting.Value);

                            if (databaseMaintenance != null && !databaseMaintenance.Enabled)
                            {
                                _log.Debug("Skip daily database maintenance of archive database since disabled");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Fatal("Could not load DatabaseMaintenance from " + setting.Value, ex);
                            return;
                        }
                    }

                    var intervalOfDay = new Interval(TimeSpan.FromHours(3),
                                                                                     TimeSpan.FromHours(4));

                    // Read once and handed to GetMaxWaitTime, which measures its one-hour pause
                    // deadline from this moment.
                    var now = DateTime.Now.TimeOfDay;
                    if (intervalOfDay.IsWithinInterval(now))
                    {
                        _log.Debug("Start daily database maintenance of archive database");
                        ReindexAndShrinkArchiveDatabases(log, now);
                    }

                    // Reads the clock afresh because shrinking several databases can take long;
                    // the result in milliseconds plus 10 becomes the new interval.
                    var nextStart = intervalOfDay.NextStart(DateTime.Now.TimeOfDay);
                    UpdateInterval(nextStart.TotalMilliseconds + 10);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed with daily database maintenance of archive database", ex);
            }
        }

        private void ReindexAndShrinkArchiveDatabases(LogAuditHelper logAuditHelper, TimeSpan now)
        {
            string message = string.Empty;

            // With no archive databases the method does nothing at all: no pause and no audit
            // entry.
            var databases = _logDatabasesManager.SelectAllNoneActive(true);

            if (databases.Count > 0)
            {
                var useAlwaysOnLogic = false;

                // The server-wide check applies only when every database has the same server name,
                // for example three databases on one instance. With two or more servers it is
                // skipped, and each database is checked on its own in the loop below.
                if (databases.Select((db) => db.Server).Distinct().Count() == 1)
                {
                    // To support Always On, instansiate manager on first Log database in the collection since on the same SQL Server instance
                    var databaseManager = new MicrosoftSqlServerManager(databases.First().GetConnectionString());

                    // Check if Always On is configured on database
                    if (databaseManager.GetAvailabilityGroup() != null)
                    {
                        useAlwaysOnLogic = true;
                    }
                }

                // When the shared server reports an availability group, the whole maintenance is
                // skipped without any audit entry or log message.
                if (!useAlwaysOnLogic)
                {
                    bool _hasPausedThreads = false;

                    // Single throws unless exactly one registered work item has this runtime type.
                    // This method has no catch, so such an exception reaches the catch in Run and
                    // is logged there.
                    var cleanArchiveWorkItem =
                        workItemController
                            .GetWorkItems()
                            .Where((wi) =>
                                wi.GetType() == typeof(CleanArchiveDatabaseWorkItem)
                                    )
                                .Single();

                    var eventProcessingArchiveWorkItem =
                        workItemController
                            .GetWorkItems()
                            .Where((wi) =>
                                wi.GetType() == typeof(EventProcessingArchiveDatabaseWorkItem)
                                    )
                                .Single();

                    // This check comes before the try, so bailing out here pauses nothing and the
                    // finally block does not run; the bail-out is audited as a Failed warning.
                    if (cleanArchiveWorkItem.State == IBSS.Libraries.Service.WorkItems.Base.WorkItemState.Running)
                    {
                        message = string.Format("The CleanArchive thread is still running; hence the '{0}' bails to perform re-index and shrink of {1} archive Log databases", WorkItemName, databases.Count);

                        auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Failed, IBSS.Libraries.Model.Log.LogAuditLevel.Warning));
                        _log.Info(message);
                        return;
                    }

                    try
                    {
                        _log.Debug(WorkItemName + " is requesting to run exclusively pause two interfering threads");

                        // Set before pausing so the finally block resumes both work items even
                        // when Pause or the wait throws. An example is the TimeoutException from
                        // GetMaxWaitTime, which then propagates to Run.
                        _hasPausedThreads = true;

                        cleanArchiveWorkItem.Pause();
                        // Both waits share the deadline one hour after now, so the second wait
                        // gets only the time the first left.
                        cleanArchiveWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                        eventProcessingArchiveWorkItem.Pause();
                        eventProcessingArchiveWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                        message = string.Format("Start shrink of {0} Log databases", databases.Count);

                        auditManager.Save(logAuditHelper.CreateLog(message));
                        _log.Info(message);

                        // Sum of the per-database size differences in MB; a database that grows
                        // during its shrink adds a negative value.
                        long totalMemorySaved = 0;

                        foreach (var logDatabase in databases)
                        {
                            // To support Always On, we need to check if db is part of an availability group
                            var databaseManager = new MicrosoftSqlServerManager(logDatabase.GetConnectionString());

                            // Each database is checked over its own connection, since with several
                            // servers some may belong to an availability group and others not;
                            // those that do are neither reorganized nor shrunk.
                            if (databaseManager.GetAvailabilityGroup() == null)
                            {
                                // This try guards only the index report, because failures inside
                                // ReorganizeIndexOnDatabase are caught there; in both cases the
                                // shrink below still runs.
                                try
                                {
                                    var indexReport = _logDatabasesManager.LogDatabaseReport_Indexes(logDatabase);

                                    if (indexReport.Count > 0)
                                    {
                                        _log.Debug("Maintenance: Reorganize index of Log " + logDatabase.DatabaseOnServerToString());

                                        // Reorganize for better search performance
                                        ReorganizeIndexOnDatabase(logAuditHelper, logDatabase);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    message = "Exception occurred during reorganize of Log " + logDatabase.DatabaseOnServerToString() + ", Error: " + ex.Message;

                                    auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Failed, IBSS.Libraries.Model.Log.LogAuditLevel.Critical));
                                    _log.Error(WorkItemName + " " + message, ex);
                                }

                                // Shrink failures are audited as Critical and logged for each
                                // database, and the loop then moves on to the next database.
                                try
                                {
                                    // Measure disk space before
                                    int sizeBeforeShrink = _logDatabasesManager.SizeInMegabyte(logDatabase);

                                    _logDatabasesManager.Shrink(logDatabase);

                                    // Measure disk space after
                                    int sizeAfterShrink = _logDatabasesManager.SizeInMegabyte(logDatabase);

                                    // Total memory saved
                                    int memorySaved = sizeBeforeShrink - sizeAfterShrink;

                                    totalMemorySaved = totalMemorySaved + memorySaved;

                                    // Example: 500 MB before and 320 MB after gives 180 MB, which
                                    // is audited and logged. A zero or negative difference is
                                    // still added to the total but is not reported.
                                    if (memorySaved > 0)
                                    {
                                        message = string.Format("Shrink of {0} saved {1} MB", logDatabase.DatabaseOnServerToString(), memorySaved);
                                        auditManager.Save(logAuditHelper.CreateLog(message));
                                        _log.Info(message);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    message = "Exception occurred during shrink of Log " + logDatabase.DatabaseOnServerToString() + ", Error: " + ex.Message;

                                    auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Failed, IBSS.Libraries.Model.Log.LogAuditLevel.Critical));
                                    _log.Error(WorkItemName + " " + message, ex);
                                }
                            }
                            else
                            {
                                _log.Debug("Maintenance: Skip shrink for Always On databases, Log " + logDatabase.DatabaseOnServerToString());
                            }
                        }

                        // The final audit entry is marked Success even when some reorganizations
                        // or shrinks failed and were audited as Critical.
                        if (totalMemorySaved > 0)
                        {
                            message = string.Format("Completed shrink of Log databases, saved a total disk space of {0} MB", totalMemorySaved);
                        }
                        else
                        {
                            message = "Completed shrink of Log databases";
                        }

                        auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Success));
                        _log.Info(message);
                    }
                    finally
                    {
                        if (_hasPausedThreads)
                        {
                            _log.Debug(WorkItemName + " is no longer required to run exclusively resuming archive clean and processing threads");

                            // Resumed in the same order they were paused: clean first, then event
                            // processing.
                            cleanArchiveWorkItem.Resume();
                            eventProcessingArchiveWorkItem.Resume();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the time left until one hour after the given time of day, and throws
        /// TimeoutException once that moment has passed. Example: with now at 03:05 and the clock
        /// at 03:40, it returns 25 minutes; at 04:05 it throws. From 23:00 on, now plus one hour
        /// lies beyond any TimeOfDay value, so a fixed hour is returned instead.
        /// </summary>
        private static TimeSpan GetMaxWaitTime(TimeSpan now)
        {
            if (now < TimeSpan.FromHours(23))
            {
                // Max wait time to pause
                var maxTimeToPause =
                    now
                        .Add(TimeSpan.FromHours(1));

                // Check time after wait time has expired
                if (DateTime.Now.TimeOfDay >= maxTimeToPause)
                {
                    // Cancel plans to pause since we are not exclusive anymore
                    throw new System.TimeoutException("Time to pause threads has reached it's max time");
                }

                return maxTimeToPause - DateTime.Now.TimeOfDay;
            }

            return TimeSpan.FromHours(1);
        }

        /// <summary>
        /// Handles its own exceptions: failures are audited as Failed and Critical and logged, and
        /// a success is audited only when at least one index changed. Because nothing is rethrown,
        /// the caller's shrink step always follows.
        /// </summary>
        private void ReorganizeIndexOnDatabase(LogAuditHelper logAuditHelper, IBSS.Libraries.Model.Config.LogDatabase logDatabase)
        {
            string message;

            try
            {
                var numberIndexChanged = _logDatabasesManager.IndexesReorganize(logDatabase);

                if (numberIndexChanged > 0)
                {
                    message = string.Format("Reorganized of {0} changed {1} indexes to increase performance", logDatabase.DatabaseOnServerToString(), numberIndexChanged);
                    auditManager.Save(logAuditHelper.CreateLog(message));
                    _log.Info(message);
                }
            }
            catch (Exception ex)
            {
                message = "Exception occurred during reorganize of indexes on Log " + logDatabase.DatabaseOnServerToString() + ", Error: " + ex.Message;

                auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Failed, IBSS.Libraries.Model.Log.LogAuditLevel.Critical));
                _log.Error(WorkItemName + " " + message, ex);
            }
        }
    }
}
