/*
 * Builds the logging service's background work when constructed and stops it on Stop. The plugin
 * check and the database creation each run alone first, and the constructor waits for each in
 * turn. Only then are the seven recurring items registered and started together. The plugin list
 * is passed by reference to the plugin checker and to both event-processing items, so they share
 * one list. A failure anywhere in the constructor is logged, written as a critical audit entry and
 * rethrown.
 */
namespace Gallerel.Service.LoggingService
{
    using System;
    using System.Collections.Generic;
    using IBSS.Libraries.CoreServices;
    using IBSS.Libraries.Model.Log;
    using IBSS.Libraries.Service.Contracts;
    using Gallerel.Service.LoggingService.Models;
    using Gallerel.Service.LoggingService.WorkItems;

    /// <summary>
    /// Service core: loads the search-field plugins, makes sure a log database exists, then starts
    /// the processing, cleaning, maintenance and statistics work items in one controller, where
    /// they find each other by type.
    /// </summary>
    public class Core : CoreServiceWorkItemController
    {
        /// <summary>
        /// Intervals in milliseconds.
        /// </summary>
        private const double PluginCheckInterval = 120000;
        /// <summary>
        /// 3600000 ms is one hour. The archive cleaning below runs every 86400000 ms, or 24 hours.
        /// </summary>
        private const double CreateDatabaseInterval = 3600000;
        /// <summary>
        /// Active events are processed every 10 seconds and archived ones every 60 seconds.
        /// </summary>
        private const double EventProcessingActiveInterval = 10000;
        private const double EventProcessingArchiveInterval = 60000;
        private const double CleanActiveInterval = 3600000;
        private const double CleanArchiveInterval = 86400000;
        private const double MaintenanceInterval = 60000;
        private const double StatisticsInterval = 60000;

        private List<ProcessingPlugin> _processingPlugins = new List<ProcessingPlugin>();

        public Core(ref IServiceSettings settings)
            : base(typeof(Core), ref settings)
        {
            try
            {
                LogDebug("Init");

                var pluginChecker = new PluginCheckerWorkerItem(PluginCheckInterval, _currentUser, ref _settings, ref _processingPlugins);
                workItemController.AddWorkItem(pluginChecker);
                pluginChecker.Start(runningFirst: true);
                // Blocks until the first plugin check signals CompletedRun, so the processing
                // items added below start with the plugins already loaded.
                pluginChecker.CompletedRun.WaitOne();

                var createDatabase = new CreateDatabaseWorkItem(CreateDatabaseInterval, _currentUser, ref _settings);
                workItemController.AddWorkItem(createDatabase);
                createDatabase.Start(runningFirst: true);
                // Waits the same way for the database creator, but its failure is only logged and
                // startup goes on.
                createDatabase.CompletedRun.WaitOne();
                if (createDatabase.CriticalErrorExeption != null)
                {
                    // Without a log database the processing items find nothing to do; the creator
                    // keeps trying on its timer.
                    LogError("No log database could be created or reached", createDatabase.CriticalErrorExeption);
                }

                workItemController.AddWorkItem(new EventProcessingActiveDatabaseWorkItem(EventProcessingActiveInterval, _currentUser, ref _settings, ref _processingPlugins));
                workItemController.AddWorkItem(new EventProcessingArchiveDatabaseWorkItem(EventProcessingArchiveInterval, _currentUser, ref _settings, ref _processingPlugins));
                workItemController.AddWorkItem(new CleanActiveDatabaseWorkItem(CleanActiveInterval, _currentUser, ref _settings));
                workItemController.AddWorkItem(new CleanArchiveDatabaseWorkItem(CleanArchiveInterval, _currentUser, ref _settings));
                workItemController.AddWorkItem(new MaintenanceActiveDatabaseWorkItem(MaintenanceInterval, _currentUser, ref _settings));
                workItemController.AddWorkItem(new MaintenanceArchiveDatabaseWorkItem(MaintenanceInterval, _currentUser, ref _settings));
                workItemController.AddWorkItem(new StatisticsWorkerItem(StatisticsInterval, _currentUser, ref _settings));

                // The controller is put on the settings only after every item has been added and
                // started.
                workItemController.StartAll();
                ((ExtendedServiceSettings)_settings).WorkItemController = workItemController;
            }
            catch (Exception ex)
            {
                LogError("Error in constructor Exception", ex);
                // The audit entry goes to the database behind the settings' connection string, so
                // a failed start is recorded even though the constructor then throws.
                new IBSS.Libraries.Core.AuditManager(settings.ConnectionString, _currentUser).Save($"Gallerel Logging Service could not start: {ex.Message}", LogAuditLevel.Critical);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        public void Stop()
        {
            // Stops every registered work item, including the plugin checker and the database
            // creator that were started on their own in the constructor.
            workItemController.StopAll();
        }
    }
}
