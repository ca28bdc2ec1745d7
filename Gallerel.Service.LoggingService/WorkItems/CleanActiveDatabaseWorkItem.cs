/*
 * Runs one cleanup pass on the active log database while the maintenance and event-processing work
 * items for that database are paused. Run finds those two items in the work item controller,
 * pauses each, and waits for its HasPaused signal within a deadline from the base class. It then
 * deletes old events and data through EventManager and MessageDataManager. Extra BizTalk steps run
 * only when at least one active BizTalk log agent exists, and log audits are removed once the
 * database is old enough. The finally block resumes both items whether the pass succeeds, fails or
 * returns early.
 */
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.BizTalkLogAgent;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Service.WorkItems.Base;
using IBSS.Libraries.Utils.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Passes hours 1, so the pause deadline in GetMaxWaitTime ends one hour after the run starts.
    /// </summary>
    internal class CleanActiveDatabaseWorkItem : CleanDatabaseWorkItemBase
    {
        internal CleanActiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings, "CleanActiveDatabaseWorkItem", 1)
        {
        }

        protected override void Run()
        {
            // When the key check fails the run does nothing at all, not even logging.
            if (IsSerialKeyValid)
            {
                // The same sequential GUID correlates every audit entry of this run and is also
                // passed to DeleteLogAudits.
                var sessionId = SequentialGuid.NewSequentialGuid();
                var logAuditHelper = new LogAuditHelper("Logging Service", "Database Cleanup Worker", null)
                {
                    CorrelationId = sessionId
                };

                // Declared outside try so finally can resume whatever was found; the
                // null-conditional calls there skip items not yet looked up.
                WorkItem maintenanceWiActive = null;
                WorkItem eventProcessingPWiActive = null;
                LogDatabase logDatabase = null;

                try
                {
                    //Pausing other databases threads
                    var now = DateTime.Now.TimeOfDay;

                    // Single throws when there are zero or several maintenance items of this type;
                    // the outer catch logs it and finally still runs.
                    maintenanceWiActive = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MaintenanceActiveDatabaseWorkItem)).Single();

                    // Check so that there isn't an upgrade in progress on the database and we dont need to cleanup, this work took too long
                    if (maintenanceWiActive.State == WorkItemState.Stopped)
                        return;

                    // Reached only when maintenance is not stopped; the early return above still
                    // passes through finally, which resumes the maintenance item while this one is
                    // still null and skipped.
                    eventProcessingPWiActive = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingActiveDatabaseWorkItem)).Single();

                    maintenanceWiActive.Pause();
                    // Both waits use the same start time, so together they share one deadline: if
                    // the first takes 50 minutes, the second gets about 10. The WaitOne result is
                    // not checked, so the run carries on once the wait ends; GetMaxWaitTime throws
                    // instead when the deadline has already passed.
                    maintenanceWiActive.HasPaused.WaitOne(GetMaxWaitTime(now));

                    eventProcessingPWiActive.Pause();
                    eventProcessingPWiActive.HasPaused.WaitOne(GetMaxWaitTime(now));

                    var logDatabasesManager = new LogDatabasesManager(base._settings.ConnectionString, base.CurrentUser);
                    // Once this is set, the outer catch can name the database in its audit
                    // message.
                    logDatabase = logDatabasesManager.SelectActiveLogDatabase();

                    logAuditHelper.StartTimer();

                    var _messageDataManager = new MessageDataManager(base._settings.ConnectionString, base.CurrentUser);
                    var _eventManager = new EventManager(base._settings.ConnectionString, base.CurrentUser);

                    _log.Debug($"{WorkItemName} is starting a new run");

                    List<LogAgent> logAgents = null;
                    var checkForMissingEvents = false;
                    // This inner try keeps a failure in loading agents or deleting message data
                    // for missing events from stopping the rest of the cleanup;
                    // checkForMissingEvents stays false if the failure came before it was set.
                    try
                    {
                        var logAgentManager = new LogAgentManager(base._settings.ConnectionString, base.CurrentUser);
                        var logAgent = logAgentManager.GetAllActive();

                        // Agents without a BizTalk part, or whose BizTalk part is inactive, are
                        // dropped.
                        logAgents = logAgent.Where(la => la.BizTalkLogAgent != null && la.BizTalkLogAgent.IsActive).ToList();

                        checkForMissingEvents = logAgents.Count > 0;

                        if (checkForMissingEvents)
                        {
                            _log.Info($"{WorkItemName} Delete incomplete instances days={missingEventsDays}");
                            _messageDataManager.DeleteMessageDataForMissingEvents(logDatabase, logAgents, missingEventsDays, logAuditHelper);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Exception occurred during database cleanup DeleteMessageDataForMissingEvents", ex);
                        auditManager.Save(logAuditHelper.CreateLog($"Error during database cleanup DeleteMessageDataForMissingEvents: {ex.Message}", LogAuditStatus.Error, LogAuditLevel.Error));
                    }

                    _log.Info($"Start deleting old events and data in the active database: {logDatabase.DatabaseOnServerToString()}");
                    _eventManager.DeleteOldEventsAndData(logDatabase, logAuditHelper);

                    // Check if all dates should be sent, or only min date
                    var lastDatesTracked = new List<LastDateTimeForTracked>();

                    if (checkForMissingEvents)
                    {
                        // Collects the cached tracking record of each agent whose earliest tracked
                        // time is later than the database start; agents with no cache entry or no
                        // minimum date are left out, and an empty list is passed on when none
                        // qualifies.
                        foreach (var logAgent1 in logAgents)
                        {
                            var key = $"LastDateTimeForTracked_BizTalk_{logAgent1.LogAgentValueId}";
                            
                            var lastDateTimeForTracked = _cache.Get<LastDateTimeForTracked>(key);

                            if (lastDateTimeForTracked == null) continue;

                            if (lastDateTimeForTracked.GetMinDateTime() is { } minDateTime && minDateTime > logDatabase.StartDate)
                            {
                                lastDatesTracked.Add(lastDateTimeForTracked);
                            }
                        }
                    }

                    _log.Info($"Start deleting old events with no data or context in the active database: {logDatabase.DatabaseOnServerToString()}. Include BizTalk: {checkForMissingEvents}, BizTalk Count: {lastDatesTracked.Count}");
                    _eventManager.DeleteOldEventsWithNoDataAndContext(logDatabase, logAuditHelper, lastDatesTracked);

                    if (checkForMissingEvents)
                    {
                        _log.Info($"Start deleting any flaws from the BizTalk logging process: {logDatabase.DatabaseOnServerToString()}");
                        // Runs only with active BizTalk agents, after the deletion of events with
                        // no data or context.
                        _eventManager.DeleteDuplicatedDataAndContext(logDatabase, logAuditHelper);
                    }

                    _log.Info($"Successfully deleted old events and data from {logDatabase.DatabaseOnServerToString()}");

                    // audits have their own cleanup logic. If not time to remove logaudits, dont do it
                    if (logDatabase.StartDate < DateTime.UtcNow.AddDays(-daysToKeepLogAudits))
                    {
                        // Example: with daysToKeepLogAudits 30, a database started 40 days ago
                        // passes the check above, while one started 10 days ago is skipped.
                        _log.Info($"Start deleting Log Audits older than {daysToKeepLogAudits} days from {logDatabase.DatabaseOnServerToString()}.");
                        var nbrOfDeletes = _messageDataManager.DeleteLogAudits(logDatabase, daysToKeepLogAudits, logAuditHelper, sessionId);
                        _log.Info($"Finished the removal of Log Audits. In total the system removed {nbrOfDeletes} entries from {logDatabase.DatabaseOnServerToString()}.");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception occurred during database cleanup", ex);
                    // logDatabase may still be null when the failure came before it was selected,
                    // hence the null-conditional call in the message.
                    auditManager.Save(logAuditHelper.CreateLog($"There is a problem to perform the database cleanup on the active Log Database: {logDatabase?.DatabaseOnServerToString()}. {ex.Message}",
                        LogAuditStatus.Error, LogAuditLevel.Error));
                    return;
                }
                finally
                {
                    _log.Debug($"{WorkItemName} is no longer required to run exclusively, resuming the other threads");

                    // Resume is also called on items that were never paused, as after the early
                    // return for a stopped maintenance item.
                    maintenanceWiActive?.Resume();
                    eventProcessingPWiActive?.Resume();
                }
            }
        }
    }
}
