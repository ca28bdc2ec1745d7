/*
 * Performs a nightly index reorganization of the active log database. Each run that passes the
 * serial key check reads the DatabaseMaintenance system parameter and stops if it is explicitly
 * disabled. Work is done only when the local time of day lies inside the 03:00 to 04:00 window,
 * after which the work item resets its interval to the window's next start. Before reorganizing,
 * it pauses the active clean and active event processing work items, found through the work item
 * controller, and a finally block resumes them even when pausing times out.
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
    class MaintenanceActiveDatabaseWorkItem : CoreServiceWorkItem
    {
        /// <summary>
        /// Built once from the connection string in the constructor's settings and reused for the
        /// database lookup, the index report and the reorganization.
        /// </summary>
        private readonly LogDatabasesManager _logDatabasesManager;
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("MaintenanceActiveDatabaseWorkItem");

        internal MaintenanceActiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "MaintenanceActiveDatabaseWorkItem"; 
            _logDatabasesManager = new LogDatabasesManager(settings.ConnectionString, currentUser);
        }

        protected override void Run()
        {
            try
            {
                if (IsSerialKeyValid)
                {
                    var log = new LogAuditHelper("Logging Service",
                                                 "Maintenance Active Database Worker")
                    {
                        CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid()
                    };
                    log.StartTimer();

                    // A missing parameter, or one that deserializes to null, does not block
                    // maintenance. Only an explicit Enabled of false, or JSON that fails to parse,
                    // ends the run here, and both exits return before UpdateInterval is called.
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
                                _log.Debug("Skip daily database maintenance of active database since disabled");

                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Fatal("Could not load DatabaseMaintenance from " + setting.Value, ex);

                            return;
                        }
                    }

                    // A window from 03:00 to 04:00 local time, used both to decide whether to run
                    // now and to set the next interval.
                    var intervalOfDay = new Interval(TimeSpan.FromHours(3),
                                                                                     TimeSpan.FromHours(4));

                    // Captured once and passed on, so the pause deadline in GetMaxWaitTime is
                    // measured from the moment the window check succeeded.
                    var now = DateTime.Now.TimeOfDay;
                    if (intervalOfDay.IsWithinInterval(now))
                    {
                        _log.Debug("Starting the daily database maintenance of the active database");
                        ReindexActiveDatabase(log, now);
                    }

                    // Reads the clock afresh because reindexing may have taken a while;
                    // NextStart's TimeSpan, in milliseconds plus 10, becomes the new interval.
                    var nextStart = intervalOfDay.NextStart(DateTime.Now.TimeOfDay);
                    UpdateInterval(nextStart.TotalMilliseconds + 10);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Failed with daily database maintenance of active database", ex);
            }
        }

        private void ReindexActiveDatabase(LogAuditHelper logAuditHelper, TimeSpan now)
        {
            IBSS.Libraries.Model.Config.LogDatabase logDatabase = null;

            try
            {
                logDatabase = _logDatabasesManager.SelectActiveLogDatabase();

                // Check number of indexes to reorganize
                var indexReport = _logDatabasesManager.LogDatabaseReport_Indexes(logDatabase);

                // Proceeds only when the report lists at least one index; an empty report is
                // logged and the work waits for the next window.
                if (indexReport.Count > 0)
                {
                    bool _hasPausedThreads = false;

                    // Single throws unless exactly one registered work item has this exact runtime
                    // type; that exception, like any other here, lands in the catch at the bottom
                    // and is logged.
                    var cleanActiveWorkItem =
                        workItemController
                            .GetWorkItems()
                            .Where((wi) =>
                                wi.GetType() == typeof(CleanActiveDatabaseWorkItem)
                                    )
                                .Single();

                    var eventActiveWorkItem =
                        workItemController
                            .GetWorkItems()
                            .Where((wi) =>
                                wi.GetType() == typeof(EventProcessingActiveDatabaseWorkItem)
                                    )
                                .Single();

                    // If the clean work item is mid-run, the method returns without pausing,
                    // logging or reorganizing anything, so the next chance is the following
                    // window.
                    if (cleanActiveWorkItem.State == IBSS.Libraries.Service.WorkItems.Base.WorkItemState.Running)
                    {
                        return;
                    }

                    try
                    {
                        _log.Info(string.Format("Found {0} indexes with high fragmentation count, will reorganize index after pausing active clean and processing threads", indexReport.Count));

                        // Set before the first Pause so the finally block resumes both work items
                        // even if pausing or waiting throws, for example with the TimeoutException
                        // from GetMaxWaitTime.
                        _hasPausedThreads = true;

                        cleanActiveWorkItem.Pause();
                        // Both waits are bounded by the same deadline, one hour after now, so the
                        // second wait gets only the time the first left over.
                        cleanActiveWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                        eventActiveWorkItem.Pause();
                        eventActiveWorkItem.HasPaused.WaitOne(GetMaxWaitTime(now));

                        _log.Info("Start to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString());

                        // Reorganize for better search performance
                        ReorganizeIndexOnDatabase(logAuditHelper, logDatabase);

                        _log.Info("Finished to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString());
                    }
                    finally
                    {
                        if (_hasPausedThreads)
                        {
                            // Resumes in the reverse order of pausing: event processing first,
                            // then clean.
                            eventActiveWorkItem.Resume();
                            cleanActiveWorkItem.Resume();
                        }
                    }
                } 
                else
                {
                    _log.Info("Found no indexes with high fragmentation count in active log " + logDatabase.DatabaseOnServerToString() + ", will wait until tomorrow");
                }
            }
            catch (Exception ex)
            {
                // logDatabase is still null when SelectActiveLogDatabase itself failed, so the
                // message then leaves out the database name.
                if (logDatabase != null)
                {
                    _log.Error("Failed to reorganize indexes on active log " + logDatabase.DatabaseOnServerToString(), ex);

                }
                else
                {
                    _log.Error("Failed to reorganize indexes on active log database", ex);
                }
            }
        }

        /// <summary>
        /// Returns how long waiting may still go on so that all waiting ends one hour after the
        /// given time of day. Example: with now at 03:10 and the clock reading 03:25, it returns 45
        /// minutes; if the clock already reads 04:10 or later, it throws TimeoutException instead.
        /// From 23:00 on, now plus one hour lies beyond any TimeOfDay value, so a fixed hour is
        /// returned.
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
        /// Catches its own failures, so a failed reorganization is audited as Failed and Critical,
        /// logged, and never reaches the caller. A success is audited only when at least one index
        /// changed.
        /// </summary>
        private void ReorganizeIndexOnDatabase(LogAuditHelper logAuditHelper, IBSS.Libraries.Model.Config.LogDatabase logDatabase)
        {
            string message;

            try
            {
                var numberIndexChanged = _logDatabasesManager.IndexesReorganize(logDatabase);

                if (numberIndexChanged > 0)
                {
                    message = string.Format("ReorganizeIndexOnDatabase[{0}]: Changed {1} indexes for increased performance", logDatabase.DatabaseOnServerToString(), numberIndexChanged);
                    auditManager.Save(logAuditHelper.CreateLog(message));
                    _log.Info(message);
                }
            }
            catch (Exception ex)
            {
                message = "Exception occurred during index reorganization on Log Database: '" + logDatabase.DatabaseOnServerToString() + "'. Error: " + ex.Message;
                auditManager.Save(logAuditHelper.CreateLog(message, IBSS.Libraries.Model.Log.LogAuditStatus.Failed,
                                                           IBSS.Libraries.Model.Log.LogAuditLevel.Critical));
                _log.Error(WorkItemName + " " + message, ex);
            }
        }
    }
}
