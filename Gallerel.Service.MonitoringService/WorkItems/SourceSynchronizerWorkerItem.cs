namespace Gallerel.Service.MonitoringService.WorkItems
{
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Common.Generic;
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Utils.Helpers;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Common;
    using System;
    using System.Linq;
    using log4net;

    /// <summary>
    /// SourceSynchronizerWorkItem
    /// </summary>
    public class SourceSynchronizerWorkerItem : CoreServiceWorkItem
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("SourceSynchronizerWorkerItem");

        /// <summary>
        /// The source synchronizer
        /// </summary>
        private readonly SourceSyncer _sourceSyncer;

        /// <summary>
        /// The settings
        /// </summary>
        private readonly IServiceSettings _settings;

        /// <summary>
        /// The identifier
        /// </summary>
        private readonly int _id;

        /// <summary>
        /// The name
        /// </summary>
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceSynchronizerWorkerItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="monitorAgentId">The Monitoring Agent identifier.</param>
        /// <param name="monitorAgentName">The Monitoring Agent name.</param>
        internal SourceSynchronizerWorkerItem(double interval, string currentUser, ref IServiceSettings settings, int monitorAgentId, string monitorAgentName) : base(interval, currentUser, ref settings)
        {
            // Source name
            this._name = monitorAgentName;

            // Source id
            this._id = monitorAgentId;

            // The agent id in the name gives each per-agent worker a distinct WorkItemName.
            this.WorkItemName = string.Format("SourceSynchronizerWorkerItem({0})", this._id);
            this._settings = settings;

            this._sourceSyncer = new SourceSyncer(interval, currentUser, ref settings, this._id);
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            if (this.IsSerialKeyValid)
            {
                SequentialGuid correlationId = SequentialGuid.NewSequentialGuid();
                var log = new LogAuditHelper("Monitoring Service", "Source Synchronizer Worker") { CorrelationId = correlationId };
                try
                {
                    // The timer is reset before it starts so the duration measures only this run.
                    log.ResetTimer();
                    log.StartTimer();

                    string message = "Start " + SynchronizingNameId();
                    this.LogInformation(message);

                    bool deleted;
                    this._sourceSyncer.SyncAndNotify(out deleted, ref log);
                    if (deleted)
                    {
                        message = "Stopping worker for " + SynchronizingNameId() + ", the Monitor Agent is marked as deleted";
                        auditManager.Save(log.CreateLog(message, LogAuditStatus.Information));
                        this.LogInformation(message);
                        // The worker stops itself, but its entry stays in the coordinator
                        // dictionary until that agent drops out of the active list.
                        this.Stop();
                    }
                    else
                    {
                        //Try To set Min polling Interval from registered sources
                        this.SyncPollingInterval(_sourceSyncer.sourcePollingInterval);
                    }

                    // Created on every run, but it is saved only when the run is slow.
                    var outLog = log.CreateLog(message, LogAuditStatus.Completed, LogAuditLevel.Information);

                    // Duration is in milliseconds: runs longer than 30000 ms, 30 seconds, are
                    // audited as warnings, and faster runs write nothing to the audit store.
                    if (outLog.Duration > 30000)
                    {
                        outLog.Operation = "The operation is lengthy " + SynchronizingNameId() + " (>30 seconds)";
                        outLog.LogAuditLevel = LogAuditLevel.Warning;
                        auditManager.Save(outLog);
                    }

                    message = "Completed " + SynchronizingNameId() + ", Duration: " + IBSS.Libraries.Common.Generic.TimeSpans.ToReadableString(TimeSpan.FromMilliseconds(outLog.Duration));
                    this.LogInformation(message);
                }
                catch (Exception messageException)
                {
                    var message = "There is a problem " + SynchronizingNameId() + ", Message: " + messageException.Message;
                    _log.Error(message, messageException);
                    auditManager.Save(log.CreateLog(message + ". Please review the diagnostics file for details", LogAuditStatus.Error, LogAuditLevel.Error));
                }
            }
        }

        /// <summary>
        /// Returns a string name and id for the current synchronization
        /// </summary>
        /// <returns>String to logging operations</returns>
        private string SynchronizingNameId()
        {
            return string.Format("synchronizing Monitoring Agent '{0}' with id {1}", this._name, this._id);
        }

        /// <summary>
        /// Syncs the polling interval.
        /// </summary>
        /// <param name="interval">This interval.</param>
        public void SyncPollingInterval(double interval)
        {
            // Zero is not allowed for interval - collecting items is always done after the interval.
            interval = SourceCoordinatorWorkerItem.CheckAndGetMinPollingInterval(interval);

            // The interval is updated only on change, so repeated calls with the same value do not
            // restart the timer.
            if (this.Interval != interval)
            {
                this.UpdateInterval(interval);
            }
        }

        /// <summary>
        /// Adds the updated resource.
        /// </summary>
        /// <param name="oldResource">The old resource.</param>
        /// <returns>Boolean</returns>
        public bool AddUpdatedResource(Resource oldResource)
        {
            return this._sourceSyncer.AddUpdatedResource(oldResource);
        }
    }
}
