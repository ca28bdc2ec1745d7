/*
 * Runs the recurrence synchronisation on each tick of the work item. A RecurrenceSyncer is built
 * once from the shared service settings and the current user, and Run calls its Sync only while
 * the base class reports a valid serial key; failures are caught, so the next interval runs as
 * usual.
 */
namespace Gallerel.Service.MonitoringService.WorkItems
{
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using Gallerel.Service.MonitoringService.Models;

    /// <summary>
    /// AlarmRecurrenceWorkItem
    /// </summary>
    /// <seealso cref="IBSS.Libraries.CoreServices.CoreServiceWorkItem" />
    internal class AlarmRecurrenceWorkItem : CoreServiceWorkItem
    {
        private readonly ExtendedServiceSettings _settings;
        private readonly RecurrenceSyncer _recurrenceSyncer;

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmRecurrenceWorkItem"/> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        internal AlarmRecurrenceWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "AlarmRecurrenceWorkItem";
            // The cast throws InvalidCastException when the settings object is not an
            // ExtendedServiceSettings, so construction fails instead of continuing with the wrong
            // settings.
            this._settings = (ExtendedServiceSettings)settings;
            this._recurrenceSyncer = new RecurrenceSyncer(ref settings, currentUser);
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
                    this._recurrenceSyncer.Sync();
                }
                catch (System.Exception ex)
                {
                    // A failed sync is recorded twice and is not rethrown: once in the diagnostics
                    // log with the exception, and once in the audit log with the exception text.
                    var message = this.WorkItemName + ": There is problem with the Recurrence Run";
                    this.LogError(message, ex);

                    auditManager.Save(
                            string.Format("{0}. Exception: {1}", message, ex),
                            IBSS.Libraries.Model.Log.LogAuditLevel.Error);
                }
            }
        }
    }
}
