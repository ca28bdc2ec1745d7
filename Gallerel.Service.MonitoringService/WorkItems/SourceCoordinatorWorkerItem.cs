namespace Gallerel.Service.MonitoringService.WorkItems
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IBSS.Libraries.Common;
    using IBSS.Libraries.Common.Cache;
    using IBSS.Libraries.Common.Generic;
    using IBSS.Libraries.Common.Time;
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.Contracts;
    using IBSS.Libraries.Service.WorkItems.Base;
    using IBSS.Libraries.Service.WorkItems.Enums;
    using IBSS.Libraries.Utils.Helpers;
    using LazyCache;

    /// <summary>
    /// Polling Agent worker.
    /// </summary>
    internal class SourceCoordinatorWorkerItem : CoreServiceWorkItem
    {
        /// <summary>
        /// The source manager
        /// </summary>
        private readonly MonitorAgentManager _sourceManager;

        /// <summary>
        /// The source synchronizer worker items
        /// </summary>
        public Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;

        /// <summary>
        /// The settings
        /// </summary>
        private IServiceSettings _settings;

        /// <summary>
        /// The cache
        /// </summary>
        private readonly IAppCache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceCoordinatorWorkerItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        internal SourceCoordinatorWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "SourceCoordinatorWorkerItem";
            this._sourceManager = new MonitorAgentManager(settings.ConnectionString, currentUser);

            this._settings = settings;
            this._sourceSynchronizerWorkerItems = new Dictionary<int, SourceSynchronizerWorkerItem>();

            this._cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            LogAuditHelper log = new LogAuditHelper("Monitoring Service", "Source Coordinator Worker") { CorrelationId = IBSS.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid() };
            string message = string.Empty;
            try
            {
                log.StartTimer();

                //SerialKey
                string customerName = _cache.GetOrAdd(SystemParameterKeys.CustomerName, () => { return systemParameterManager.GetByKey(IBSS.Libraries.Core.SystemParameterKeys.CustomerName).Value; }, DateTimeOffset.Now.AddMinutes(15));
                string productKey = _cache.GetOrAdd(SystemParameterKeys.ProductKey, () => { return systemParameterManager.GetByKey(IBSS.Libraries.Core.SystemParameterKeys.ProductKey).Value; }, DateTimeOffset.Now.AddMinutes(15));
                var sk = IBSS.Libraries.Common.ProductSecurity.SerialKeyVerification.VerifyKey(IBSS.Libraries.Model.Parameter.ProductType.ServiceBus,
                    customerName,
                    productKey);
                if (!sk.IsValid)
                {
                    sk = IBSS.Libraries.Common.ProductSecurity.SerialKeyVerification.VerifyKey(IBSS.Libraries.Model.Parameter.ProductType.Logger,
                        customerName,
                        productKey);
                }

                // Without a valid ServiceBus or Logger key nothing changes, so existing
                // synchronizers keep their state.
                if (sk.IsValid)
                {

                    var sources = _sourceManager.GetAllActive();

                    //Remove stopped workeritems
                    foreach (var wkSourceKey in _sourceSynchronizerWorkerItems.Where(f => !sources.Any(s => s.MonitorAgentId == f.Key)).Select(f => f.Key).ToList())
                    {
                        // The worker item of an agent that is no longer active is stopped before
                        // its reference is dropped, so it polls no more.
                        _sourceSynchronizerWorkerItems[wkSourceKey].Stop();
                        _sourceSynchronizerWorkerItems.Remove(wkSourceKey);
                    }

                    foreach (var source in sources)
                    {
                        //Check if hard pollinginterval setting for source is ok.
                        if (source.PollingInterval < 30)
                        {
                            message = string.Format("SourceCoordinatorWorkerItem: Polling interval is below the recommended value. The system changed the value from '{0} sec' to '30 sec'", source.PollingInterval);
                            source.PollingInterval = 30;
                            var outLog = log.CreateLog(message, LogAuditStatus.Completed, LogAuditLevel.Warning);
                            auditManager.Save(outLog);
                        }

                        // MonitorAgentId.Value throws if the id is null; the outer catch then
                        // abandons the rest of this pass.
                        if (!_sourceSynchronizerWorkerItems.ContainsKey(source.MonitorAgentId.Value))
                        {
                            //Create and start WorkerItem for source
                            var sourceSynchronizerWorkerItem = new SourceSynchronizerWorkerItem(
                                TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(source.PollingInterval)),
                                this.CurrentUser,
                                ref _settings,
                                source.MonitorAgentId.Value,
                                source.Name);

                            //Add WorkerItem to Dictionary
                            this._sourceSynchronizerWorkerItems.Add(source.MonitorAgentId.Value, sourceSynchronizerWorkerItem);

                            //Add Sourcesynchronizerworkeritem to coordinator
                            workItemController.AddWorkItem(sourceSynchronizerWorkerItem);
                            // Registered with the controller before it is started, so the
                            // controller tracks it from its first run.
                            sourceSynchronizerWorkerItem.Start(true);
                        }
                        else
                        {
                            //Check that background thread has the configured interval of configured snychronization of Source.
                            this._sourceSynchronizerWorkerItems[source.MonitorAgentId.Value].SyncPollingInterval(TimeHelper.SecondsToMilliseconds(CheckAndGetMinPollingInterval(source.PollingInterval)));
                        }
                    }
                }
            }
            catch (Exception messageException)
            {
                message = "SourceCoordinatorWorkerItem: There is a problem managing the source threads. " + messageException.Message;
                var auditLog = log.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error);
                string oldMessage = message + " Duration: " + TimeSpans.ToReadableString(TimeSpan.FromMilliseconds(auditLog.Duration));
                this.LogError(oldMessage, messageException);
                auditManager.Save(auditLog);
            }
        }

        /// <summary>
        /// Checks the seconds and get minimum polling interval.
        /// </summary>
        /// <param name="pollingInterval">The polling interval.</param>
        /// <returns>The minimum interval that we are willing to send requests for polling of sources from this instance.</returns>
        internal static double CheckAndGetMinPollingInterval(double pollingInterval)
        {
            // Floor of 5 seconds for any polling interval, including zero and negative values; the
            // coordinator separately raises agent values to 30 before they reach this.
            if (pollingInterval < 5)
            {
                return 5;
            }

            return pollingInterval;
        }
    }
}
