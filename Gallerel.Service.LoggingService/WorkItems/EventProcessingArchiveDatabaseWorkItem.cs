/*
 * Processes events in every non-active (archive) log database on each run that passes the serial
 * key check, and periodically counts them too. Databases are handled newest first by StartDate,
 * through one EventProcessingHelper built per run; the batch size is read once at construction.
 * Processing happens on every run. Counting covers all databases of a run once six hours have
 * passed since the last run that counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.CoreServices;
using IBSS.Libraries.Core;
using IBSS.Libraries.Models.Generic.Base.Time;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Utils.Helpers;
using log4net;
using Gallerel.Service.LoggingService.Helpers;
using Gallerel.Service.LoggingService.Models;

namespace Gallerel.Service.LoggingService.WorkItems
{
	class EventProcessingArchiveDatabaseWorkItem : CoreServiceWorkItem
	{
		private readonly int _batchSize;

		private readonly int _daysToKeepMessageEventsDefault;
		private readonly int _daysToKeepMessageDataDefault;
		private readonly int _daysToKeepMessageContextDefault;

		private readonly List<ProcessingPlugin> _processingPlugins;

		private IServiceSettings _settings;

		/// <summary>
		/// Starts at DateTime.MinValue, so the first run counts. It is updated only after the loop,
		/// so within one run either every database is counted or none is.
		/// </summary>
		private DateTime _lastCountEventCheck;

		private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("EventProcessingActiveDatabaseWorkItem");

		internal EventProcessingArchiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
			: base(interval, currentUser, ref settings)
		{
			WorkItemName = "EventProcessingArchiveDatabaseWorkItem";
			_settings = settings;
			_processingPlugins = processingPlugins;

			_lastCountEventCheck = DateTime.MinValue; // Since shall start immediately

			EventProcessingHelper.GetSystemParameters(auditManager,
				systemParameterManager,
				out _batchSize);

		}
		protected override void Run()
		{
			if (IsSerialKeyValid)
			{

				var log = new LogAuditHelper("Logging Service", "Count Events (Archive)")
				{
					CorrelationId = SequentialGuid.NewSequentialGuid()
				};

				var cacheKey = ((ExtendedServiceSettings)_settings).CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase;
				var databasesToProcess = new IBSS.Libraries.DAL.Config.LogDatabases(_settings.ConnectionString, CurrentUser).SelectAllNoneActive(false);
				_log.Info($"Perform processing and count of events in {databasesToProcess.Count} archive database(s)");

				var repositoryHelper = new RepositoryBindingHelper(ref _settings, CurrentUser);
				var helper = new EventProcessingHelper(ref _settings, CurrentUser, false, repositoryHelper, _batchSize);

				// Records whether any database was counted. With an empty database list it stays
				// false and the timestamp is left alone, so the next run checks again.
				var executeCount = false;

				// OrderByDescending puts the most recent StartDate first, and ToList materializes
				// that order before the loop starts.
				foreach (var database in databasesToProcess.OrderByDescending(lt => lt.StartDate).ToList())
				{
					_log.Info($"Run processing of events in database: '{database.Database}' on SQL Server instance '{database.Server}'");

					// Always process
					helper.ProcessEventsInDatabase(database, this, _log, _processingPlugins, cacheKey, log);

					if (_lastCountEventCheck < DateTime.Now.AddHours(-6))
					{
						executeCount = true;
						// Count
						helper.CountEventsInDatabase(database, this, _log, log);
					}
				}

				if (executeCount)
				{
					_lastCountEventCheck = DateTime.Now;
				}
			}
		}

	}
}
