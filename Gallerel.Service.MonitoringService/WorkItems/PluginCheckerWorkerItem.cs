/*
 * Keeps the alarm plugins and custom field plugins in step on each tick while the serial key is
 * valid. The two syncers are built once in the constructor over the extended settings. Each run
 * gives both of them a new audit log helper with a fresh correlation id, syncing alarm plugins
 * first and custom field plugins second.
 */
namespace Gallerel.Service.MonitoringService.WorkItems
{
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// PluginCheckerWorkerItem
    /// </summary>
    /// <seealso cref="IBSS.Libraries.CoreServices.CoreServiceWorkItem" />
    internal class PluginCheckerWorkerItem : CoreServiceWorkItem
    {
        private readonly ExtendedServiceSettings _settings;
        private readonly AlarmPluginSyncer _alarmPluginSyncer;
        private readonly CustomFieldPluginSyncer _customFieldPluginSyncer;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginCheckerWorkerItem"/> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        internal PluginCheckerWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "PluginCheckerWorkerItem";
            this._settings = (ExtendedServiceSettings)settings;
            var log = new IBSS.Libraries.Utils.Helpers.LogAuditHelper("Monitoring Service", "Plugin Checker Worker");

            log.StartTimer();
            // The syncers are created here because _settings is readonly, and C# lets a readonly
            // field be passed by ref only inside a constructor.
            this._alarmPluginSyncer = new AlarmPluginSyncer(currentUser, ref _settings, log);
            this._customFieldPluginSyncer = new CustomFieldPluginSyncer(currentUser, ref _settings, log);
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            if (this.IsSerialKeyValid)
            {
                try
                {
                    var log = new IBSS.Libraries.Utils.Helpers.LogAuditHelper("Monitoring Service", "Plugin Checker Worker") { CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid() };
                    log.StartTimer();
                    // Both syncs share one try block, so an exception from the alarm sync skips
                    // the custom field sync until the next tick. The exception text is saved to
                    // the audit log with level Error.
                    this._alarmPluginSyncer.Sync(log, false);
                    this._customFieldPluginSyncer.Sync(log, false);
                }
                catch (System.Exception exc)
                {
                    this.auditManager.Save($"Gallerel Monitoring Service: {exc}", IBSS.Libraries.Model.Log.LogAuditLevel.Error);
                }
            }
        }
    }
}
