/*
 * Each call to Run that passes the serial key check hands the currently active log database to
 * EventProcessingHelper to process events. It also asks the helper to count events, at most once
 * per five minutes. The batch size is read once at construction and reused by every run. The time
 * of the last count is the only state carried from one run to the next.
 */
using System;
using System.Collections.Generic;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Models.Generic.Base.Time;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Utils.Helpers;
using log4net;
using Gallerel.Service.LoggingService.Helpers;
using Gallerel.Service.LoggingService.Models;

namespace Gallerel.Service.LoggingService.WorkItems
{
	internal class EventProcessingActiveDatabaseWorkItem : CoreServiceWorkItem
	{
		private readonly int batchSize;

		private readonly List<ProcessingPlugin> _processingPlugins;

		private IServiceSettings _settings;

		/// <summary>
		/// Starts at DateTime.MinValue, so the first run always counts. It is set before
		/// CountEventsInDatabase is called, so a count that throws still waits another five
		/// minutes.
		/// </summary>
		private DateTime lastCountEventCheck;

		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("EventProcessingActiveDatabaseWorkItem");

		internal EventProcessingActiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
			: base(interval, currentUser, ref settings)
		{
			WorkItemName = "EventProcessingActiveDatabaseWorkItem";
			_settings = settings;
			_processingPlugins = processingPlugins;

			lastCountEventCheck = DateTime.MinValue; // Since shall start immediately

			EventProcessingHelper.GetSystemParameters(auditManager,
				systemParameterManager,
				out batchSize);
		}
		protected override void Run()
		{
			if (IsSerialKeyValid)
			{
				// Created per run, so each run gets its own sequential correlation id, which the
				// processing and counting calls share.
				var log = new LogAuditHelper("Logging Service", "Count Events (Active)")
				{
					CorrelationId = SequentialGuid.NewSequentialGuid()
				};

				// The cast throws InvalidCastException if the settings object is not an
				// ExtendedServiceSettings.
				var cacheKey = ((ExtendedServiceSettings)_settings).CacheKey_SearchFieldsInMessageTypes_ActiveDatabase;

				var manager = new LogDatabasesManager(_settings.ConnectionString, CurrentUser);
				var databaseToProcess = manager.SelectActiveLogDatabase();

				var repositoryHelper = new RepositoryBindingHelper(ref _settings, CurrentUser);
				var helper = new EventProcessingHelper(ref _settings, CurrentUser, false, repositoryHelper,batchSize);

				_log.Info("Perform processing and count of events in the active log database: " + databaseToProcess.Database + "@" + databaseToProcess.Server);

				// Always process
				helper.ProcessEventsInDatabase(databaseToProcess, this, _log, _processingPlugins, cacheKey, log);

				// Count on interval
				if (lastCountEventCheck < DateTime.Now.AddMinutes(-5))
				{
					lastCountEventCheck = DateTime.Now;
					helper.CountEventsInDatabase(databaseToProcess, this, _log, log);
				}
			}
		}

	}
}
