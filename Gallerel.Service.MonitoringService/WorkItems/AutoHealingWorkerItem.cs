/*
 * Applies the auto-healing rules on each tick while the serial key is valid. Each run creates an
 * audit log helper with a new sequential correlation id and starts its timer. It then passes that
 * helper to a new AutoHealingsHelper, together with the connection string, the user, the audit
 * manager and the dictionary of per-agent synchronizer work items. That helper's Run does the
 * work. The dictionary reference comes from the constructor, so the helper works on the same
 * synchronizer items as the code that created this work item.
 */
namespace Gallerel.Service.MonitoringService.WorkItems
{
    using System.Collections.Generic;
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using IBSS.Libraries.Utils.Helpers;
    using log4net;
    using Gallerel.Service.MonitoringService.Helpers;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// AutoHealingWorkerItem
    /// IBSS.Libraries.CoreServices.CoreServiceWorkItem
    /// </summary>
    public class AutoHealingWorkerItem : CoreServiceWorkItem
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("AutoHealingWorkerItem");

        private readonly ExtendedServiceSettings _settings;
        /// <summary>
        /// This field is not readonly because Run passes it by ref to AutoHealingsHelper. C# allows
        /// a readonly field to be passed by ref only inside a constructor.
        /// </summary>
        private Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoHealingWorkerItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="sourceSynchronizerWorkerItems">The source synchronizer worker items.</param>
        public AutoHealingWorkerItem(double interval, string currentUser, ref IServiceSettings settings, ref Dictionary<int, SourceSynchronizerWorkerItem> sourceSynchronizerWorkerItems) : base(interval, currentUser, ref settings)
        {
            this._sourceSynchronizerWorkerItems = sourceSynchronizerWorkerItems;
            this.WorkItemName = "AutoHealingWorkerItem";
            this._settings = (ExtendedServiceSettings)settings;
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            if (this.IsSerialKeyValid)
            {
                var log = new LogAuditHelper("Monitoring Service", "Auto Healing Worker") { CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid() };
                try
                {
                    log.StartTimer();

                    // A new helper is made on each run, so nothing it holds carries over between
                    // ticks.
                    var worker = new AutoHealingsHelper(_settings.ConnectionString, this.CurrentUser, this.auditManager, log, ref this._sourceSynchronizerWorkerItems);
                    worker.Run();
                }
                catch (System.Exception exc)
                {
                    // Any exception from the helper ends only this run. The message goes to the
                    // diagnostics log with the full exception and to the audit log pointing there,
                    // and the next tick tries again.
                    var message = "There is a problem with the Run applying the auto healing rules. Message: " + exc.Message + ".";
                    _log.Error(message, exc);
                    auditManager.Save(
                        log.CreateLog(
                            message + " Please review the diagnostics file for details",
                            LogAuditStatus.Error,
                            LogAuditLevel.Error));
                }
            }
        }
    }
}
