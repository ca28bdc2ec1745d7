/*
 * Starts the monitoring service. The constructor reads the clean-up interval and the artifact list
 * from cached system parameters, gives the monitoring-service artifact a newly generated API key
 * and saves it back, then starts the work items and hosts the web API. StartWorkerThreads waits
 * for one plugin check before it registers the other items. The source coordinator it returns
 * shares its synchronizer collection by reference with both the API and the auto-healing item.
 * Stop closes the web host and then stops all work items.
 */
using IBSS.Libraries.Api;
using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Core;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Tables;
using IBSS.Libraries.Model.Core;
using IBSS.Libraries.Model.Core.Events;
using IBSS.Libraries.Models.Generic.Artifacts.Extentions;
using LazyCache;
using IBSS.Libraries.Plugins.Core.Sources;
using IBSS.Libraries.Service;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Service.Core;
using IBSS.Libraries.Service.Utils;
using IBSS.Libraries.Service.WorkItems;
using IBSS.Libraries.Service.WorkItems.Base;
using Gallerel.Service.MonitoringService.Models;
using Gallerel.Service.MonitoringService.WorkItems;
using System;
using System.Configuration;
using System.Diagnostics;

namespace Gallerel.Service.MonitoringService
{
    public class Core : CoreServiceWorkItemController
    {
        /// <summary>
        /// Cache in front of the store for the settings' connection string. Each GetOrAdd call here
        /// keeps the loaded parameter for up to five minutes.
        /// </summary>
        private readonly LazyCache.IAppCache _cache;
        /// <summary>
        /// These three values are the intervals passed to the source coordinator, plugin checker
        /// and source configuration backup work items.
        /// </summary>
        private int _checkForChangesInterval = 30000;
        private int _checkForPluginChangesInterval = 120000;
        private int _checkForSourceConfigurationBackupInterval = 14400000;

        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {

            _cache = new global::LazyCache.CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));

            try
            {
                this.LogDebug("Init");

                // Runs first, so a missing or non-numeric clean-up interval throws before any key
                // is regenerated or any work item starts.
                GetIntervals(out double cleanUpTimerInterval);

                var systemParameter = this._cache.GetOrAdd(SystemParameterKeys.ProductArtifactsPath, () => this.systemParameterManager.GetByKey(SystemParameterKeys.ProductArtifactsPath), System.DateTimeOffset.Now.AddMinutes(5));

                var artifactItem = ArtifactExtention.GetArtifactFromJsonString(systemParameter.Value, ArtifactTypes.MonitoringService);

                artifactItem.Uri = this.GetEndPointAddressByName("MonitoringServiceEndPoint");

                _apiConnection = new ApiConnection(artifactItem);
                // A new key is generated on every construction and then copied into the artifact
                // and saved, so the stored parameter carries the key this connection now uses.
                _apiConnection.GenerateNewXApiKey();

                // Store the new Api key in the system parameter.
                artifactItem.XApiKey = this._apiConnection.XApiKey;
                systemParameter.Value = ArtifactExtention.SetArtifactToJsonString(systemParameter.Value, artifactItem);
                this.systemParameterManager.Save(systemParameter, (Guid)SequentialGuid.NewSequentialGuid());

                // The returned coordinator's synchronizer collection field is passed by reference
                // to ServiceApi, so the API refers to the coordinator's own collection.
                var workItem = StartWorkerThreads(cleanUpTimerInterval, true);

                ServiceApi serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings, this, ref workItem._sourceSynchronizerWorkerItems);
                this.StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException ex)
            {
                this.LogError("Error in constructor ConfigurationErrorsException", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                this.LogError("Error in constructor Exception", ex);

                // Failures other than configuration errors are also written to the Windows event
                // log, with the service name as source, and then rethrown so construction fails.
                using var _eventLog = new System.Diagnostics.EventLog
                {
                    Source = _settings.ServiceName
                };
                _eventLog.WriteEntry(ex.ToString(), System.Diagnostics.EventLogEntryType.Error);

                throw ex;
            }
        }

        /// <summary>
        /// Registers six work items on the controller and starts them. The plugin checker and the
        /// source configuration backup pass false for runOnlyOnce; the other four pass true.
        /// </summary>
        internal SourceCoordinatorWorkerItem StartWorkerThreads(double cleanUpTimerInterval, bool firstStart)
        {
            PluginCheckerWorkerItem pluginCheckerWorkerItem = new PluginCheckerWorkerItem(_checkForPluginChangesInterval, _currentUser, ref _settings);  // Check Plugins for new releases.
            this.workItemController.AddWorkItem(pluginCheckerWorkerItem, runOnlyOnce: false);
            // Waiting on CompletedRun blocks this thread until the plugin checker's first run
            // signals, so the remaining items are only created after one plugin check has
            // finished.
            pluginCheckerWorkerItem.Start(runningFirst: true);
            pluginCheckerWorkerItem.CompletedRun.WaitOne();

            // Manages each worker item of Source Items.
            SourceCoordinatorWorkerItem sourceCoordinatorWorkerItem = new SourceCoordinatorWorkerItem(_checkForChangesInterval, _currentUser, ref _settings);
            this.workItemController.AddWorkItem(sourceCoordinatorWorkerItem, runOnlyOnce: true);

            // Checks Alarm Recurrence
            var alarmRecurrenceCheckerWorkerItem = new AlarmRecurrenceWorkItem(5000, _currentUser, ref _settings);
            this.workItemController.AddWorkItem(alarmRecurrenceCheckerWorkerItem, true);

            var databaseCleanupWorkItem = new DatabaseCleanupWorkItem(cleanUpTimerInterval, _currentUser, ref _settings);
            this.workItemController.AddWorkItem(databaseCleanupWorkItem, true);

            SourceConfigurationBackupWorkItem sourceConfigurationBackupWorkItem = new SourceConfigurationBackupWorkItem(_checkForSourceConfigurationBackupInterval, _currentUser, ref _settings);  // Back up source configuration.
            this.workItemController.AddWorkItem(sourceConfigurationBackupWorkItem, false);

            var autoHealingWorkerItem = new AutoHealingWorkerItem(10000, _currentUser, ref _settings, ref sourceCoordinatorWorkerItem._sourceSynchronizerWorkerItems);
            this.workItemController.AddWorkItem(autoHealingWorkerItem, true);

            // After starting, the controller is stored on the settings. That cast throws
            // InvalidCastException if _settings is not ExtendedServiceSettings.
            this.workItemController.StartAll();

            ((ExtendedServiceSettings)_settings).WorkItemController = this.workItemController;

            return sourceCoordinatorWorkerItem;
        }

        public void Stop()
        {
            // Setting the host to null after closing means a second Stop skips the close and only
            // stops the work items again.
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }

            this.workItemController.StopAll();
        }

        /// <summary>
        /// Throws ArgumentException when the parameter is missing or its value is not a double. For
        /// example, "abc" fails and "3600000" gives 3600000.0. double.TryParse follows the current
        /// culture's separators.
        /// </summary>
        internal void GetIntervals(out double cleanUpTimerInterval)
        {
            var cleanUpTimerIntervalParameter = this._cache.GetOrAdd(SystemParameterKeys.CleanUpTimerInterval, () => this.systemParameterManager.GetByKey(SystemParameterKeys.CleanUpTimerInterval), System.DateTimeOffset.Now.AddMinutes(5));
            if (cleanUpTimerIntervalParameter == null || !double.TryParse(cleanUpTimerIntervalParameter.Value, out cleanUpTimerInterval))
            {
                throw new ArgumentException($"Delete old monitor events timer interval value is not a valid double. Value='{cleanUpTimerIntervalParameter?.Value}'");
            }
        }
    }
}
