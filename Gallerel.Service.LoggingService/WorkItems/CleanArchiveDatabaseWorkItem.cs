/*
 * Cleans every non-active log database, newest start date first, while the archive maintenance and
 * event-processing work items are paused. Run finds those two items and the active BizTalk log
 * agents before entering try, then pauses both items under a shared deadline from the base class.
 * For each database it deletes message data for missing events, duplicate data, old events, events
 * with no data or context, and old log audits. The BizTalk steps depend on whether any active
 * BizTalk agent exists and on how recent the database end date is. Both items are resumed in
 * finally.
 */
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.BizTalkLogAgent;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Service.WorkItems.Base;
using IBSS.Libraries.Utils.Helpers;
using LazyCache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Passes hours 23, which gives a real pause deadline in GetMaxWaitTime only when the run
    /// starts before 01:00; later starts get a flat one-hour wait.
    /// </summary>
    internal class CleanArchiveDatabaseWorkItem : CleanDatabaseWorkItemBase
    {
        internal CleanArchiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings, "CleanArchiveDatabaseWorkItem", 23)
        {
        }

        protected override void Run()
        {
            if (IsSerialKeyValid)
            {
                // The correlation id set here is read back from the helper when log audits are
                // deleted.
                var logAuditHelper = new LogAuditHelper("Logging Service", "Database Cleanup Worker", null)
                {
                    CorrelationId = SequentialGuid.NewSequentialGuid()
                };

                // These lookups and the agent query run before try, so a failure in them leaves
                // Run with no audit entry and no finally block; Single throws when a type has zero
                // or several items.
                var maintenanceWiArchive = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(MaintenanceArchiveDatabaseWorkItem)).Single();
                var eventProcessingPWi = workItemController.GetWorkItems().Where(wi => wi.GetType() == typeof(EventProcessingArchiveDatabaseWorkItem)).Single();

                var logAgentManager = new LogAgentManager(base._settings.ConnectionString, base.CurrentUser);
                var logAgent = logAgentManager.GetAllActive();
                var logAgents = logAgent.Where(la => la.BizTalkLogAgent != null && la.BizTalkLogAgent.IsActive)
                                        .ToList();

                // Evaluated once per run and applied to every database in the loop.
                var checkForMissingEvents = logAgents.Count > 0;

                try
                {
                    //Pausing MaintenanceWorkitem thread and EventProcessingWorkItem
                    var now = DateTime.Now.TimeOfDay;

                    var logDatabasesManager = new LogDatabasesManager(base._settings.ConnectionString, base.CurrentUser);

                    logAuditHelper.StartTimer();
                    
                    var _messageDataManager = new MessageDataManager(base._settings.ConnectionString, base.CurrentUser);
                    var _eventManager = new EventManager(base._settings.ConnectionString, base.CurrentUser);

                    // A stopped maintenance item ends the run before any pause, but finally still
                    // resumes both items.
                    if (maintenanceWiArchive.State == WorkItemState.Stopped)
                        return;

                    maintenanceWiArchive.Pause();
                    maintenanceWiArchive.HasPaused.WaitOne(GetMaxWaitTime(now));

                    eventProcessingPWi.Pause();
                    // As with the first wait, the deadline comes from the same start time, so the
                    // two waits together cannot outlast it; the WaitOne result is ignored.
                    eventProcessingPWi.HasPaused.WaitOne(GetMaxWaitTime(now));
                    _log.Debug($"{WorkItemName} is running");

                    // ToList takes a snapshot before deletions begin. An exception from any step
                    // other than the missing-events deletion leaves the loop, so databases after
                    // the failing one are not cleaned in this run.
                    foreach (var logDatabase in logDatabasesManager.SelectAllNoneActive(false).OrderByDescending(lt => lt.StartDate).ToList())
                    {
                        if (checkForMissingEvents)
                        {
                            // A failure here is audited, and the remaining steps for this database
                            // still run.
                            try
                            {
                                _log.Info($"{WorkItemName} Delete incomplete instances days={missingEventsDays}");
                                _messageDataManager.DeleteMessageDataForMissingEvents(logDatabase, logAgents, missingEventsDays, logAuditHelper);
                            }
                            catch (Exception ex)
                            {
                                _log.Error($"Exception occurred during database cleanup DeleteMessageDataForMissingEvents", ex);
                                auditManager.Save(logAuditHelper.CreateLog($"Error during database cleanup DeleteMessageDataForMissingEvents: {ex.Message}", LogAuditStatus.Error, LogAuditLevel.Error));
                            }

                            // Duplicate removal is further limited to databases that ended within
                            // the last 10 days.
                            CleanUpBizTalkLogAgentFlaws(_eventManager, logDatabase, logAuditHelper);
                        }

                        // Delete old events
                        _log.Info($"Start deleting old events and data in the archive Log Database: {logDatabase.DatabaseOnServerToString()}");
                        _eventManager.DeleteOldEventsAndData(logDatabase, logAuditHelper);

                        _log.Info($"Start deleting old events with no data or context in the archive Log Database: {logDatabase.DatabaseOnServerToString()}");
                        // Stays null, not empty, when there are no BizTalk agents or the database
                        // ended too long ago, and is passed on that way.
                        List<LastDateTimeForTracked> lastDatesTracked = null;

                        if (checkForMissingEvents)
                        {
                            // Example: with missingEventsDays 3, a database that ended 2 days ago
                            // builds the list, while one that ended 5 days ago leaves it null.
                            if (logDatabase.EndDate > DateTime.UtcNow.AddDays(-missingEventsDays))
                            {
                                lastDatesTracked = new List<LastDateTimeForTracked>();

                                foreach (var logAgent1 in logAgents)
                                {
                                    var key = $"LastDateTimeForTracked_BizTalk_{logAgent1.LogAgentValueId}";
                                    
                                    var lastDateTimeForTracked = _cache.Get<LastDateTimeForTracked>(key);

                                    if (lastDateTimeForTracked == null)
                                        continue;

                                    // Keeps only agents whose earliest cached tracked time is
                                    // later than this database's start.
                                    if (lastDateTimeForTracked.GetMinDateTime() is { } minDateTime && minDateTime > logDatabase.StartDate)
                                    {
                                        lastDatesTracked.Add(lastDateTimeForTracked);
                                    }
                                }
                            }
                        }

                        _eventManager.DeleteOldEventsWithNoDataAndContext(logDatabase, logAuditHelper, lastDatesTracked);

                        _log.Info($"Successfully deleted old events and data from {logDatabase.DatabaseOnServerToString()}");

                        // audits have their own cleanup logic. If not time to remove logaudits, dont do it
                        if (logDatabase.StartDate < DateTime.UtcNow.AddDays(-daysToKeepLogAudits))
                        {
                            // Checked per database: only those whose start date lies more than
                            // daysToKeepLogAudits days back get the audit deletion.
                            _log.Info($"Delete Log Audits older than days={daysToKeepLogAudits} from {logDatabase.DatabaseOnServerToString()}");
                            var nbrOfDeletes = _messageDataManager.DeleteLogAudits(logDatabase, daysToKeepLogAudits, logAuditHelper, logAuditHelper.CorrelationId);
                            _log.Info($"Removed {nbrOfDeletes} Log Audits that was old from {logDatabase.DatabaseOnServerToString()}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"There is a problem with the cleanup of an Archive Log Database", ex);
                    auditManager.Save(logAuditHelper.CreateLog($"There is a problem with the cleanup of an Archive Log Database: {ex.Message}", LogAuditStatus.Error, LogAuditLevel.Error));
                    // The return inside catch still runs finally, so both items resume after a
                    // failure.
                    return;
                }
                finally
                {
                    _log.Debug($"{WorkItemName} is no longer required to run exclusively resume other threads");

                    // No null checks are needed, since both items were found before try or Run had
                    // already thrown.
                    maintenanceWiArchive.Resume();
                    eventProcessingPWi.Resume();
                }
            }
        }

        /// <summary>
        /// Called only when BizTalk agents exist. Example: a database that ended 3 days ago gets
        /// duplicate data and context removed, while one that ended 12 days ago is left alone.
        /// </summary>
        private void CleanUpBizTalkLogAgentFlaws(EventManager eventManager, LogDatabase logDatabase, LogAuditHelper logAuditHelper)
        {
            if (logDatabase.EndDate > DateTime.UtcNow.AddDays(-10))
            {
                eventManager.DeleteDuplicatedDataAndContext(logDatabase, logAuditHelper);
            }
        }
    }
}
