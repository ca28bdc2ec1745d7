/*
 * Processes logged events from a log database in batches. Each event gets its flag-based direction
 * normalized and its message type resolved. Search field values are collected from context keys
 * and from plugins when the body is small enough, then checked against each field's data type. The
 * values, any rewritten context and a final processing state are written inside one transaction
 * per event. ProcessEventsInDatabase and CountEventsInDatabase keep taking batches while the
 * previous batch came back full and the work item is not stopping. The counting path only adds
 * events to per-batch log point metrics, which both paths merge in a finally block.
 */
using IBSS.Libraries.Common.Data;
using IBSS.Libraries.Common.EDI;
using IBSS.Libraries.Common.Generic;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Contracts.LogRestApi;
using IBSS.Libraries.Core;
using IBSS.Libraries.Core.Helpers;
using IBSS.Libraries.DAL.Base;
using IBSS.Libraries.DAL.Config;
using IBSS.Libraries.DAL.Log;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.SystemParameters;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Model.Log.MessageProcessing;
using IBSS.Libraries.Packager;
using IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using IBSS.Libraries.Plugins.Exceptions;
using LazyCache;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gallerel.Service.LoggingService.BizTalk.Helpers;
using Gallerel.Service.LoggingService.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Xml;

namespace Gallerel.Service.LoggingService.Helpers
{
    public partial class EventProcessingHelper
    {
        /// <summary>
        /// Shared by every instance. The batch loops also write to the ILog passed in, so run-level
        /// messages and per-event messages can go to different loggers.
        /// </summary>
        static readonly ILog _log = LogManager.GetLogger("EventProcessingHelper");
        /// <summary>
        /// Static, so every instance in the process shares its entries, each with its own expiry:
        /// the memo-reset marker under cacheKey, the body size limit, the context filter parameter,
        /// the EDIFACT format string, the per-message-type plugin expression lists and the batch
        /// size parameter.
        /// </summary>
        static IAppCache _cache = new CachingService(IBSS.Libraries.Common.Cache.CacheManager.Instance.GetCache("EventProcessingHelper"));

        /// <summary>
        /// These three fields form a one-entry body cache managed only by GetMessageStreamReader.
        /// The reader, its id and the part stream behind a fragmented body are replaced together
        /// when another body is asked for, and that is where the old ones are disposed.
        /// </summary>
        private StreamReader _cachedMessageBody;
        private string _cachedMessageBodyId;
        private MessageDataPartStream _cachedMessagePartStream;

        private readonly string _connectionString;
        private readonly string _domainUser;
        /// <summary>
        /// Used to select both the batches to process and the batches to count; each selection is
        /// limited by the batch size passed in.
        /// </summary>
        private readonly MessageData messageDataContext;
        private readonly AuditManager _auditManager;
        private readonly LogAgentManager _logAgentManager;
        private readonly EventManager _eventManager;
        private readonly MessageManager _messageManager;
        private readonly MessageDataManager _messageDataManager;
        private readonly MessageTypeManager _messageTypeManager;
        private readonly SystemParameterManager _systemParameterManager;
        /// <summary>
        /// Holds the same object as the settings argument, cast to the extended type, so later code
        /// can hand it on where IServiceSettings is expected.
        /// </summary>
        private readonly ExtendedServiceSettings _settings;

        /// <summary>
        /// In test mode repository binding is skipped, plugin failures are rethrown as
        /// PluginExtractException, and most warning logs and audits for missing plugin values are
        /// not written.
        /// </summary>
        private readonly bool _isTest;
        /// <summary>
        /// Not readonly, because ClearMessageTypes and ProcessEvents swap in new dictionaries. Each
        /// maps a message type id to its search fields as read from the database.
        /// </summary>
        private Dictionary<int, IList<SearchField>> _searchFieldsForMessageTypeId;
        /// <summary>
        /// Holds the metrics of the current batch only, keyed by (EndPointId, MessageTypeId). It is
        /// replaced at the start of every batch and read in that batch's finally block.
        /// </summary>
        private Dictionary<KeyValuePair<int, int>, LogPoint> _logPoints;
        /// <summary>
        /// Memo from message type name to id. It spares a CreateIfNotExists round trip for names
        /// already seen since the last reset.
        /// </summary>
        private Dictionary<string, int> _messageTypes;
        private readonly SearchFieldValues _searchFieldValuesContext;
        private readonly LogDatabases _logDatabasesContext;
        private readonly LogPoints _logPointsContext;
        /// <summary>
        /// Created on the first event from a BizTalk log agent that needs type resolution, then
        /// reused by this instance.
        /// </summary>
        private MessageProcessingBizTalkHelper messageProcessingBizTalkHelper;
        private readonly RepositoryBindingHelper _repositoryBindingHelper;
        /// <summary>
        /// Fixed at construction. The batch loops continue only while a batch returns exactly this
        /// many events.
        /// </summary>
        private readonly int _batchSize;
        private readonly LogPointMetricHelper _logPointMetricHelper;

        /// <summary>
        /// The settings argument is cast to ExtendedServiceSettings, so any other settings type
        /// throws InvalidCastException here. Every manager and data object gets the same connection
        /// string and domain user.
        /// </summary>
        public EventProcessingHelper(ref IBSS.Libraries.Service.Contracts.IServiceSettings settings, string domainUser, bool isTest, RepositoryBindingHelper repositoryBindingHelper, int batchSize)
        {
            _settings = (ExtendedServiceSettings)settings;
            _isTest = isTest;
            _connectionString = settings.ConnectionString;
            _domainUser = domainUser;
            messageDataContext = new MessageData(_connectionString, domainUser);
            _auditManager = new AuditManager(_connectionString, domainUser);
            _logAgentManager = new LogAgentManager(_connectionString, domainUser);
            _eventManager = new EventManager(_connectionString, domainUser);
            _searchFieldValuesContext = new SearchFieldValues(_connectionString, _domainUser);
            _logPointsContext = new LogPoints(_connectionString, _domainUser);
            _messageTypeManager = new MessageTypeManager(_connectionString, _domainUser);
            _messageManager = new MessageManager(_connectionString, _domainUser);
            _messageDataManager = new MessageDataManager(_connectionString, _domainUser);
            // Reads the connection string through the cast reference. That is the same object as
            // settings, so the value matches _connectionString.
            _systemParameterManager = new SystemParameterManager(_settings.ConnectionString, _domainUser);
            _logDatabasesContext = new LogDatabases(_settings.ConnectionString, _domainUser);
            _repositoryBindingHelper = repositoryBindingHelper;
            _batchSize = batchSize;
            _logPointMetricHelper = new LogPointMetricHelper(_connectionString, _domainUser);
        }

        /// <summary>
        /// Calls ProcessEvents repeatedly while each batch comes back full. Example: with
        /// _batchSize 500, runs returning 500, 500 and 120 give three runs, and the third ends the
        /// loop. The work item state is checked before each batch, so a stop request takes effect
        /// between batches and never inside one.
        /// </summary>
        internal void ProcessEventsInDatabase(IBSS.Libraries.Model.Config.LogDatabase logDatabase, IBSS.Libraries.Service.WorkItems.Base.WorkItem workItem, ILog log, List<ProcessingPlugin> processingPlugins, string cacheKey, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper)
        {
            // Assigned on every path that reaches the while test, because the stopping branch
            // leaves through break.
            int processedCount;

            do
            {
                if (workItem.State != IBSS.Libraries.Service.WorkItems.Base.WorkItemState.StopPending && workItem.State != IBSS.Libraries.Service.WorkItems.Base.WorkItemState.Stopped)
                {
                    // Availability is checked before every batch. An unavailable database returns
                    // at once, so the collection calls after processing are skipped for that run.
                    if (!_logDatabasesContext.CheckAvailability(logDatabase))
                    {
                        log.Error("Log database is not available and events cannot be processed " + logDatabase.DatabaseOnServerToString());
                        return;
                    }

                    // The return value is the number of events selected, not the number that
                    // succeeded. A batch whose events all failed still counts as full and triggers
                    // another run.
                    processedCount = ProcessEvents(cacheKey, _batchSize, processingPlugins, logDatabase, logAuditHelper);

                    // Do cleanup!
                    GC.Collect();
                    GC.Collect();

                    // The message only says whether the batch was empty. Counts and timings come
                    // from the statistics line written inside ProcessEvents.
                    log.Info("Completed run processing of events - " + (processedCount > 0 ? "Found events to process" : "No more events to process"));
                }
                else
                {
                    break;
                }

            }
            while (processedCount == _batchSize);
        }

        /// <summary>
        /// Handles one batch. It resets the batch metrics, refreshes the memos when the cache
        /// marker has lapsed, selects up to batchSize events and runs ProcessMessage on each, then
        /// merges metrics and logs a summary. It returns how many events were selected, or 0 when
        /// none were.
        /// </summary>
        public int ProcessEvents(string cacheKey, int batchSize, List<ProcessingPlugin> processingPlugins, IBSS.Libraries.Model.Config.LogDatabase logDatabase, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper)
        {
            // Replaced rather than cleared, so points from a previous batch never reach this
            // batch's merge.
            _logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();

            // The bool itself is never used. What matters is that ClearMessageTypes runs whenever
            // the entry for this cacheKey is missing or has expired. That empties the message type
            // and search field memos at most once every five minutes, so database changes are
            // picked up.
            _cache.GetOrAdd<bool>(cacheKey, () => ClearMessageTypes(), DateTimeOffset.Now.AddMinutes(5));

            // Because _cache is static, another instance may already hold the marker entry. The
            // callback then does not run for this instance, so the memos can still be null here
            // and are created on demand.
            if (_searchFieldsForMessageTypeId == null)
            {
                _searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();
            }

            if (_messageTypes == null)
            {
                _messageTypes = new Dictionary<string, int>();
            }

            _log.Info("Started to select messages to process from database [" + logDatabase.Server + "].[" + logDatabase.Database + "]");

            // The stopwatch first times the selection query, then is restarted to time the
            // per-event work alone.
            var sw = new Stopwatch();

            sw.Start();

            // The result is keyed by a Guid. Only the values are used below, in the dictionary's
            // enumeration order.
            var messagesToProcess = messageDataContext.SelectMessagesToProcess(batchSize, logDatabase);

            if (messagesToProcess.Count > 0)
            {

                _log.Info(string.Format("Started processing {0} messages from database [{1}].[{2}], took {3} milliseconds to get messages", messagesToProcess.Count, logDatabase.Server, logDatabase.Database, sw.ElapsedMilliseconds));
                sw.Restart();

                MessageProcessingStatistic statistics = new MessageProcessingStatistic();
                // The bounds start at opposite extremes so the first event sets both. Events at
                // 10:05, 10:00 and 10:02 leave minLogDatetime at 10:00 and maxLogDatetime at
                // 10:05.
                var minLogDatetime = DateTimeOffset.MaxValue;
                var maxLogDatetime = DateTimeOffset.MinValue;

                try
                {
                    foreach (KeyValuePair<Guid, EventToProcess> message in messagesToProcess)
                    {
                        if (message.Value.LogDateTime > maxLogDatetime)
                        {
                            maxLogDatetime = message.Value.LogDateTime;
                        }

                        if (message.Value.LogDateTime < minLogDatetime)
                        {
                            minLogDatetime = message.Value.LogDateTime;
                        }

                        // Incremented before ProcessMessage, so NumberOfItems counts every event
                        // attempted, including ones that end Failed.
                        statistics.NumberOfItems++;
                        // Only statistics come back from each event. An event's failures are
                        // handled inside ProcessMessage, so the loop continues with the next
                        // event.
                        var messageStatistics = ProcessMessage(message.Value, processingPlugins);
                        // Only sizes, failures and inserted value counts are summed. The item
                        // count is kept by the loop itself.
                        statistics.TotalSize += messageStatistics.TotalSize;
                        statistics.NumberOfItemsFailed += messageStatistics.NumberOfItemsFailed;
                        statistics.TotalNumberOfSearchFieldValues += messageStatistics.TotalNumberOfSearchFieldValues;
                    }
                }
                catch
                {
                    // Exceptions that escape ProcessMessage leave this method after the finally
                    // block has merged the metrics gathered so far.
                    throw;
                }
                finally
                {
                    // Save and complete metrics!
                    try
                    {
                        // This runs in finally, so counts gathered before an exception are still
                        // merged. A metrics failure is only logged and never hides the original
                        // exception.
                        var savedLogPoints = _logPointsContext.Merge(_logPoints.Select(kv => kv.Value).ToList());
                        // Complete receives both the rows returned by Merge and the in-memory
                        // points they came from.
                        _logPointMetricHelper.Complete(savedLogPoints, _logPoints);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to save metrics to database: '" + logDatabase.DatabaseOnServerToString() + "'", ex);
                    }
                }

                sw.Stop();

                // The summary reports the span between the earliest and latest LogDateTime in the
                // batch, after TimeSpans.Floor and ToReadableString have shaped it for reading.
                _log.Info(string.Format("Statistics: Processing time: {0} milliseconds using [{1}].[{2}], #Number of messages: {3}, #Failed to process: {4}, #Search Field Values Inserted: {5}, Total Size in bytes: {6}, First Event time: {7}, Last Event time: {8}, Time difference: {9}", sw.ElapsedMilliseconds, logDatabase.Server, logDatabase.Database, statistics.NumberOfItems, statistics.NumberOfItemsFailed, statistics.TotalNumberOfSearchFieldValues, statistics.TotalSize, minLogDatetime, maxLogDatetime, IBSS.Libraries.Common.Generic.TimeSpans.ToReadableString(IBSS.Libraries.Common.Generic.TimeSpans.Floor(maxLogDatetime.Subtract(minLogDatetime), 1))));

                // Returning the selected count, not the success count, keeps the caller's
                // full-batch test independent of failures.
                return messagesToProcess.Count;
            }
            else
            {
                // In case we have messageTypes cached
                _searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();

                // An empty batch also ends the caller's loop for any positive batch size, since 0
                // is then below it.
                _log.Info("Found no messages to process in the database: '" + logDatabase.DatabaseOnServerToString() + "'");

                return 0;
            }
        }

        /// <summary>
        /// Works like the processing loop, but each batch is only counted into endpoint metrics. An
        /// unavailable database breaks out of the loop here instead of returning, so the collection
        /// calls after the loop still run.
        /// </summary>
        internal void CountEventsInDatabase(LogDatabase logDatabase, IBSS.Libraries.Service.WorkItems.Base.WorkItem workItem, ILog log, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper)
        {
            int processedCount;

            do
            {
                if (workItem.State != IBSS.Libraries.Service.WorkItems.Base.WorkItemState.StopPending && workItem.State != IBSS.Libraries.Service.WorkItems.Base.WorkItemState.Stopped)
                {
                    if (!_logDatabasesContext.CheckAvailability(logDatabase))
                    {
                        log.Error("Log database is not available and events cannot be counted " + logDatabase.DatabaseOnServerToString());
                        break;
                    }

                    // Counting takes no plugins or cache key, so the message type memo is never
                    // reset by this path, only created if missing.
                    processedCount = ProcessCountEvents(_batchSize, logDatabase, logAuditHelper);

                    log.Info("Completed run processing of events to be counted - " + (processedCount > 0 ? " Found events to count" : "No more events to count"));
                }
                else
                {
                    break;
                }

            }
            while (processedCount == _batchSize);

            // Do cleanup!
            GC.Collect();
            GC.Collect();

        }

        /// <summary>
        /// Counts one batch. It reuses the message type memo, selects the events marked for
        /// counting, and runs CountEvent on each inside the same metrics try/finally as
        /// ProcessEvents. It returns the selected count, or 0.
        /// </summary>
        internal int ProcessCountEvents(int batchSize, LogDatabase logDatabase, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper)
        {
            _logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();

            if (_messageTypes == null)
            {
                _messageTypes = new Dictionary<string, int>();
            }

            _log.Info("Started to select events to be counted from database [" + logDatabase.Server + "].[" + logDatabase.Database + "]");

            var sw = new Stopwatch();

            sw.Start();

            // Events come from their own selection query, apart from the processing one, and are
            // keyed by Guid in the same way.
            var messagesToCount = messageDataContext.SelectEventsToBeCounted(batchSize, logDatabase);

            if (messagesToCount.Count > 0)
            {

                _log.Info(string.Format("Started counting {0} events from database [{1}].[{2}], took {3} milliseconds to get events", messagesToCount.Count, logDatabase.Server, logDatabase.Database, sw.ElapsedMilliseconds));

                sw.Restart();

                MessageProcessingStatistic statistics = new MessageProcessingStatistic();
                var minLogDatetime = DateTimeOffset.MaxValue;
                var maxLogDatetime = DateTimeOffset.MinValue;

                try
                {
                    foreach (KeyValuePair<Guid, EventToProcess> message in messagesToCount)
                    {
                        if (message.Value.LogDateTime > maxLogDatetime)
                        {
                            // These bounds are kept as UTC values, for the summary log only.
                            maxLogDatetime = message.Value.LogDateTime.UtcDateTime;
                        }

                        if (message.Value.LogDateTime < minLogDatetime)
                        {
                            minLogDatetime = message.Value.LogDateTime.UtcDateTime;
                        }

                        statistics.NumberOfItems++;
                        // The statistics CountEvent returns are ignored. Only NumberOfItems is
                        // tallied for the summary line.
                        CountEvent(message.Value, logAuditHelper);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Save and complete metrics!
                    try
                    {
                        // As in ProcessEvents, the merge runs in finally, so events counted before
                        // a failure still reach the database.
                        var savedLogPoints = _logPointsContext.Merge(_logPoints.Select(kv => kv.Value).ToList());
                        _logPointMetricHelper.Complete(savedLogPoints, _logPoints);
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to save metrics to database", ex);
                    }
                }

                sw.Stop();

                // The event time bounds printed here are UTC values, unlike the processing
                // summary, which keeps each event's own offset.
                _log.Info(string.Format("Counting the events took {0} milliseconds [{1}].[{2}]. Number of messages {3}, Event time: {4} between {5}", sw.ElapsedMilliseconds, logDatabase.Server, logDatabase.Database, statistics.NumberOfItems, minLogDatetime, maxLogDatetime));

                return messagesToCount.Count;
            }
            else
            {
                // Unlike ProcessEvents, an empty count batch leaves the search field memo as it is
                // and writes no log line here.
                return 0;
            }
        }

        /// <summary>
        /// Counts one event. It normalizes the direction without context, resolves the message type
        /// from the event alone, then adds it to the batch metrics and marks it Counted in one
        /// transaction. The statistics object it returns is never filled.
        /// </summary>
        private MessageProcessingStatistic CountEvent(EventToProcess eventToProcess, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper)
        {
            MessageProcessingStatistic statistics = new MessageProcessingStatistic();

            var defaultContextPropertyValues = new DefaultContextPropertyValues { ProcessingState = ProcessingState.Counted };

            try
            {
                logAuditHelper.StartTimer();

                ProcessEventDirection(eventToProcess);

                // With a null context, no context key can supply a name and body sniffing is
                // skipped. The type comes from BizTalk resolution for BizTalk agents, or else from
                // the event's original name or existing id.
                defaultContextPropertyValues.MessageTypeId = CreateMessageTypeIfNotExists(logAuditHelper, null, ref eventToProcess);

                // Counting and the status update share one transaction. As in ProcessMessage, a
                // failure in either is logged and the event recorded as Failed outside it, so the
                // event is not selected again.
                using (TransactionScope tc = new TransactionScope(TransactionScopeOption.Required))
                {
                    // Throws when the event has no EndPointId, which rolls back the scope and
                    // lands in the catch below.
                    CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);

                    _eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

                    tc.Complete();
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("Failed to count event in Log database [{0}].[{1}], EventId='{2}', MessageGUID='{3}', Error: {4}", eventToProcess.LogDatabase.Server, eventToProcess.LogDatabase.Database, eventToProcess.EventId, eventToProcess.MessageGUID, ex.Message);

                _log.Error(message, ex);

                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));

                // The failure update runs outside the rolled-back scope, so it is saved on its
                // own. If this update throws as well, the exception leaves CountEvent and ends the
                // batch in ProcessCountEvents.
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

                _eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
            }

            return statistics;
        }

        /// <summary>
        /// Runs only as the cache factory in ProcessEvents, and the true it returns is what the
        /// cache stores. Replacing both memos makes the next lookups read message types and search
        /// fields from the database again.
        /// </summary>
        private bool ClearMessageTypes()
        {
            _searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();
            _messageTypes = new Dictionary<string, int>();
            return true;
        }

        /// <summary>
        /// Processes one event and returns its statistics. It decompresses and protects the
        /// context, fills default properties and resolves the direction and message type. It
        /// collects search field values from context and, within the size limit, from plugins, then
        /// checks their data types. One transaction then writes values, context and event state.
        /// Any exception becomes a Failed update instead of leaving the method.
        /// </summary>
        protected virtual MessageProcessingStatistic ProcessMessage(EventToProcess eventToProcess, List<ProcessingPlugin> processingPlugins)
        {
            var statistics = new MessageProcessingStatistic();

            // A fresh correlation id per event ties together every audit row written for this
            // event, including the comment inserted for an oversized body.
            var logAuditHelper = new IBSS.Libraries.Utils.Helpers.LogAuditHelper("Logging Service", "Process Message") { CorrelationId = SequentialGuid.NewSequentialGuid() };
            logAuditHelper.StartTimer();

            // Starts as Completed. Later steps may lower it to CompletedWithWarnings through
            // SetCompletedWithWarnings or set Failed directly.
            var defaultContextPropertyValues = new DefaultContextPropertyValues { ProcessingState = ProcessingState.Completed };
            // Null stands for no context. Repository binding, context write-back and the context
            // plugin paths all test for it.
            IDictionary<string, object> contextValueCollection = null;

            try
            {
                // A placeholder until the memoized list for the message type is fetched below.
                IList<SearchField> searchFields = new List<SearchField>();

                if (eventToProcess.ContextToProcess != null)
                {
                    // The context is decompressed according to its IsCompressed flag and passed
                    // through ProtectContextValues. Both casts require a Dictionary<string,
                    // object>, so any other result throws InvalidCastException and sends the event
                    // to the failure path.
                    contextValueCollection = (Dictionary<string, object>)_messageManager.ProtectContextValues((Dictionary<string, object>)DecompressorFactory.Decompressor.DecompressContext(eventToProcess.ContextToProcess.Context, eventToProcess.ContextToProcess.IsCompressed));
                    // Direction is resolved from the context here, so the exchange pattern rules
                    // can apply.
                    ProcessEventDirection(eventToProcess, contextValueCollection);

                    // The interchange id is looked up only when the event has no non-empty one.
                    // Three context keys are tried in order, and the first non-empty Guid wins.
                    if (!(eventToProcess.LocalInterchangeId.HasValue && eventToProcess.LocalInterchangeId.Value != Guid.Empty))
                    {
                        defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextValueCollection, DefaultContextProperties.InterchangeID);

                        if(defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
                        {
                            defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextValueCollection, DefaultContexProperties.InterchangeID);

                            if (defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
                            {
                                defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextValueCollection, DefaultContexProperties.InterchangeIDFromBizTalk);
                            }
                        }

                        // Only a found Guid is copied onto the event. When all three keys are
                        // empty, LocalInterchangeId keeps whatever it held before.
                        if (defaultContextPropertyValues.InterchangeIdGuid != Guid.Empty)
                        {
                            eventToProcess.LocalInterchangeId = defaultContextPropertyValues.InterchangeIdGuid;
                        }
                    }

                    // The same fallback order applies to the application interchange id, using
                    // three context keys. A value found here is copied onto the event.
                    if (String.IsNullOrWhiteSpace(eventToProcess.ApplicationInterchangeId))
                    {
                        defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContextProperties.ApplicationInterchangeId);

                        if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                        {
                            defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContexProperties.ApplicationInterchangeId);

                            if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                            {
                                defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextValueCollection, "IM.DefaultProperties/1.0#ApplicationInterchageId");
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                        {
                            eventToProcess.ApplicationInterchangeId = defaultContextPropertyValues.ApplicationInterchangeId;
                        }
                    }

                    // LogText, LogStatus and ProcessingServerName go only into the default
                    // property values, which UpdateProcessedEvent receives later. LogText and the
                    // server name fall back to a second key, while LogStatus is read from one key.
                    defaultContextPropertyValues.LogText = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContextProperties.LogText);

                    if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.LogText))
                    {
                        defaultContextPropertyValues.LogText = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContexProperties.LogText);
                    }

                    defaultContextPropertyValues.LogStatus = DataDictionary.GetLongValueFromDictionary(contextValueCollection, DefaultContextProperties.LogStatus);

                    defaultContextPropertyValues.ProcessingServerName = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContextProperties.ProcessingServerName);

                    if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ProcessingServerName))
                    {
                        defaultContextPropertyValues.ProcessingServerName = DataDictionary.GetStringValueFromDictionary(contextValueCollection, DefaultContexProperties.ProcessingServerName);
                    }
                }
                else
                {
                    // Without context, direction follows the endpoint direction alone.
                    ProcessEventDirection(eventToProcess);
                }

                // The message type must be resolved before the repository binding and the search
                // field lookup, because both are keyed on its id.
                defaultContextPropertyValues.MessageTypeId = CreateMessageTypeIfNotExists(logAuditHelper, contextValueCollection, ref eventToProcess);

                // A null helper from the constructor turns binding off just as
                // AllowRepositoryBinding false does. Events without a context are never bound.
                if (contextValueCollection != null && !_isTest && _repositoryBindingHelper != null && _repositoryBindingHelper.AllowRepositoryBinding)
                {
                    // Run repository bind check!
                    _repositoryBindingHelper.RepositoryBinding(logAuditHelper, contextValueCollection, ref eventToProcess, defaultContextPropertyValues.MessageTypeId);
                }

                // Search fields are memoized per message type id until ClearMessageTypes, or a run
                // with no events, resets the memo.
                if (!_searchFieldsForMessageTypeId.ContainsKey(defaultContextPropertyValues.MessageTypeId))
                {
                    // Reached only on a memo miss, so a message type's search fields are read at
                    // most once until the memo is reset.
                    var sfDb = new SearchFields(_connectionString, _domainUser);
                    var searchFieldsForMessageType = sfDb.SelectForMessageType(defaultContextPropertyValues.MessageTypeId, false);
                    _searchFieldsForMessageTypeId.Add(defaultContextPropertyValues.MessageTypeId, searchFieldsForMessageType);
                }

                searchFields = _searchFieldsForMessageTypeId[defaultContextPropertyValues.MessageTypeId];

                // Context-key values start the dictionary. Plugin values are later added to the
                // same per-field sets, so an identical value from both sources is stored once.
                var valuesList = ExtractSearchFieldValuesFromContextKey(ref logAuditHelper, searchFields, eventToProcess, ref defaultContextPropertyValues, contextValueCollection);

                // Check message size before doing further processing!
                var bodySizeThreshold = _cache.GetOrAdd<long>(SystemParameterKeys.MessageProcessingMaxBodySize, () => (long.Parse(_systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingMaxBodySize).Value) * 1024 * 1024), DateTimeOffset.Now.AddMinutes(5));


                var ignoreEvent = false;

                // The size recorded with the event is checked first, so an oversized body can be
                // ignored without being read. With no bodies at all the size is cleared to null.
                if (eventToProcess.BodiesToProcess == null || eventToProcess.BodiesToProcess.Count == 0)
                {
                    // With no bodies, GetAndUpdateBodySize is still called below and returns null,
                    // so statistics.TotalSize stays 0 for such an event.
                    eventToProcess.TotalSize = null;
                }
                else if (eventToProcess.TotalSize.HasValue && eventToProcess.TotalSize > bodySizeThreshold)
                {
                    ignoreEvent = true;
                }

                if (!ignoreEvent)
                {
                    // The size is measured again from the bodies, because the recorded value may
                    // be missing or out of date. Plugins run only if this measured size is within
                    // the limit as well.
                    eventToProcess.TotalSize = GetAndUpdateBodySize(eventToProcess);

                    if (eventToProcess.TotalSize.HasValue)
                    {
                        statistics.TotalSize = eventToProcess.TotalSize.Value;
                    }

                    // Example: a recorded size of null but a measured 15728640 bytes (15 MB)
                    // against a 10 MB limit still ignores the event, after measuring.
                    if (eventToProcess.TotalSize.HasValue && eventToProcess.TotalSize > bodySizeThreshold)
                    {
                        ignoreEvent = true;
                    }
                }

                if (!ignoreEvent)
                {
                    // Skipped for ignored events, so an oversized body is never handed to a
                    // plugin.
                    valuesList = GetSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList, searchFields, eventToProcess, ref defaultContextPropertyValues, processingPlugins, contextValueCollection);
                }

                // Data type checks run even for ignored events, on the values taken from the
                // context.
                valuesList = VerifyAndUpdateDataTypes(ref logAuditHelper, searchFields, eventToProcess, ref defaultContextPropertyValues, valuesList);

                // Start database transaction!
                using (TransactionScope tc = new TransactionScope(TransactionScopeOption.Required))
                {
                    // Events in state None have any existing search field values deleted before
                    // the insert. All other events are counted into the endpoint metrics instead.
                    if (eventToProcess.ProcessingState == ProcessingState.None)
                    {
                        // Runs before the insert, so reprocessing a None event does not leave
                        // earlier values for it beside the new ones.
                        _searchFieldValuesContext.Delete(eventToProcess);
                    }
                    else
                    {
                        CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);
                    }

                    // Insert is called only with at least one field. Its return value becomes the
                    // inserted-value count for the batch statistics.
                    if (valuesList != null && valuesList.Count > 0)
                    {
                        statistics.TotalNumberOfSearchFieldValues = _searchFieldValuesContext.Insert(eventToProcess, valuesList);
                    }

                    if (contextValueCollection != null && eventToProcess.ContextToProcess != null && contextValueCollection.Count > 0)
                    {
                        // Filtering works on the dictionary by ref and may remove entries. On any
                        // filter error hasBeenRemoved stays false and the context is left as it
                        // was.
                        RemoveContextProperties(eventToProcess, logAuditHelper, defaultContextPropertyValues, ref contextValueCollection, out bool hasBeenRemoved);

                        // The context is written back when it was stored uncompressed or when
                        // filters removed properties. That leaves a stored compressed context
                        // untouched unless it actually changed.
                        if (eventToProcess.ContextToProcess.IsCompressed == false || hasBeenRemoved)
                        {
                            // Save compressed context.
                            SaveCompressedContext(eventToProcess, contextValueCollection);
                        }
                    }

                    // An oversized event still commits its context values and context changes. It
                    // is then marked Failed, and a comment with the limit in MB is added.
                    if (ignoreEvent)
                    {
                        // The total size in the message is the measured one when measuring ran, or
                        // the recorded one when the recorded size alone caused the ignore.
                        var message = string.Format("Ignored to process the event. The body is too large, {0}, EventId='{1}', MessageGUID='{2}', MessageTypeId ='{3}', OriginalMessageTypeName='{4}', TotalSize={5}", eventToProcess.LogDatabase.DatabaseOnServerToString(), eventToProcess.EventId, eventToProcess.MessageGUID, defaultContextPropertyValues.MessageTypeId, eventToProcess.OriginalMessageTypeName, eventToProcess.TotalSize);

                        // Log it
                        _log.Error(message);
                        _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));

                        var commentManager = new CommentManager(_connectionString, _domainUser);
                        var comment = new Comment
                        {
                            Text = string.Format("[Logging Service] Processing State for the event was set to failed since body size was bigger than the threshold of {0} MB", bodySizeThreshold / 1024 / 1024),
                            Created = DateTimeOffset.Now,
                            EventId = eventToProcess.EventId
                        };
                        // CorrelationId was set at the start of this method, so its Value is
                        // present. LogDatabaseId.Value must also be set on the event's log
                        // database.
                        commentManager.Insert(comment, eventToProcess.LogDatabase.LogDatabaseId.Value, logAuditHelper.CorrelationId.Value);

                        // Set after the context writes, so an ignored event keeps its context
                        // values and any filtered context but ends as Failed.
                        defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                    }

                    // Also counts Failed states set earlier, for example by a deleted expression
                    // type, a missing plugin or a plugin timeout, not only oversized bodies.
                    if (defaultContextPropertyValues.ProcessingState == ProcessingState.Failed)
                    {
                        statistics.NumberOfItemsFailed++;
                    }

                    // The event status update happens inside the same transaction as the value
                    // insert, so both are saved together or not at all.
                    _eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

                    // End of database transaction!
                    tc.Complete();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above, including a transaction that was rolled back,
                // lands here. The event is then recorded as Failed outside that transaction.
                var message = string.Format("Failed to process event in Log database [{0}].[{1}], EventId='{2}', MessageGUID='{3}', MessageTypeId ='{4}', OriginalMessageTypeName='{5}', TotalSize={6}, Error: {7}", eventToProcess.LogDatabase.Server, eventToProcess.LogDatabase.Database, eventToProcess.EventId, eventToProcess.MessageGUID, defaultContextPropertyValues.MessageTypeId, eventToProcess.OriginalMessageTypeName, eventToProcess.TotalSize, ex.Message);

                _log.Error(message, ex);

                // CorrelationId here is the one created for this event, so the error audit joins
                // the event's other audit rows.
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));

                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

                // If this update also throws, the exception leaves ProcessMessage and ends the
                // batch loop in ProcessEvents after metrics are merged.
                _eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

                // Incremented here and not at the Failed check inside the transaction, which the
                // exception skipped.
                statistics.NumberOfItemsFailed++;
            }

            return statistics;
        }

        /// <summary>
        /// Applies the JSON filter set stored in a system parameter to the context, and reports
        /// through removed whether anything was taken out. Every error is logged and audited and
        /// leaves removed false. The caller then writes the context back only if it was stored
        /// uncompressed.
        /// </summary>
        private void RemoveContextProperties(EventToProcess eventToProcess, IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper,
                    DefaultContextPropertyValues defaultContextPropertyValues, ref IDictionary<string, object> contextProperties, out bool removed)
        {
            removed = false;

            try
            {
                // The filter parameter is cached for 15 minutes. A missing parameter or an empty
                // value means no properties are removed.
                var contextPropertiesFiltersSystemParameter = _cache.GetOrAdd(SystemParameterKeys.ContextPropertiesFilters, () => { return _systemParameterManager.GetByKey(SystemParameterKeys.ContextPropertiesFilters); }, DateTimeOffset.Now.AddMinutes(15));

                if (contextPropertiesFiltersSystemParameter == null)
                {
                    // Not present in db
                    return;
                }

                if (!String.IsNullOrWhiteSpace(contextPropertiesFiltersSystemParameter.Value))
                {
                    // Malformed JSON makes DeserializeObject throw, which also lands in the catch
                    // below.
                    var contextPropertiesFilters = JsonConvert.DeserializeObject<ContextPropertiesFilters>(contextPropertiesFiltersSystemParameter.Value);

                    // JSON that deserializes to null is treated as an error. It is caught below,
                    // logged and audited, and the context is left unfiltered.
                    if (contextPropertiesFilters == null)
                    {
                        // Just break here...
                        throw new Exception("There is a problem with the value for System Parameter " + SystemParameterKeys.ContextPropertiesFilters + ". Value='" + contextPropertiesFiltersSystemParameter.Value + "'");
                    }

                    // The helper receives the dictionary by ref. Its boolean result becomes
                    // removed, which decides whether a compressed context is written back.
                    removed = ContextPropertiesFiltersHelper.RemoveContextProperties(contextPropertiesFilters, ref contextProperties);
                }
            }
            catch (Exception ex)
            {
                // The audit row goes under the event's correlation id, alongside the other audit
                // rows for this event.
                var message = string.Format("There is a problem with the Context properties filter in use to remove Context properties. Please review the diagnostics file for additional information, {0}, EventId='{1}', MessageGUID='{2}', MessageTypeId ='{3}', OriginalMessageTypeName='{4}', TotalSize={5}", eventToProcess.LogDatabase.DatabaseOnServerToString(), eventToProcess.EventId, eventToProcess.MessageGUID, defaultContextPropertyValues.MessageTypeId, eventToProcess.OriginalMessageTypeName, eventToProcess.TotalSize);

                // Log it
                _log.Error(message, ex);
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Adds one event to the batch metrics. Example: three events for endpoint 4 and message
        /// type 9 logged at 10:00, 09:58 and 10:03 give one point with Count 3, FirstSeen 09:58 and
        /// LastSeen 10:03, stored as UTC.
        /// </summary>
        private void CountAndAddToMetrics(EventToProcess eventToProcess, DefaultContextPropertyValues defaultContextPropertyValues)
        {
            LogPoint logPoint;
            // Metrics are grouped per (EndPointId, MessageTypeId) within one batch.
            // EndPointId.Value throws if the event has no endpoint.
            KeyValuePair<int, int> tuple = new KeyValuePair<int, int>(eventToProcess.EndPointId.Value, defaultContextPropertyValues.MessageTypeId);

            if (!_logPoints.ContainsKey(tuple))
            {
                // A new point starts with Count 1, and both FirstSeen and LastSeen at this event's
                // time.
                logPoint = new LogPoint
                {
                    EndPoint = new EndPoint { EndPointId = eventToProcess.EndPointId },
                    MessageType = new MessageType { MessageTypeId = defaultContextPropertyValues.MessageTypeId },
                    Count = 1,
                    Metrics = _logPointMetricHelper.CreateMetrics(),
                    LastSeen = eventToProcess.LogDateTime.UtcDateTime,
                    FirstSeen = eventToProcess.LogDateTime.UtcDateTime,
                };

                _logPoints.Add(tuple, logPoint);
            }
            else
            {
                // Points are shared by reference, so the changes below reach the dictionary
                // without storing the point again.
                logPoint = _logPoints[tuple];

                // LastSeen and FirstSeen are widened to nullable DateTimeOffset for the
                // comparison. If either is null the comparison is false and the stored value
                // stays.
                if ((DateTimeOffset?)logPoint.LastSeen < eventToProcess.LogDateTime)
                {
                    logPoint.LastSeen = eventToProcess.LogDateTime.UtcDateTime;
                }

                if ((DateTimeOffset?)logPoint.FirstSeen > eventToProcess.LogDateTime)
                {
                    logPoint.FirstSeen = eventToProcess.LogDateTime.UtcDateTime;
                }

                logPoint.Count++;
            }

            // Metrics are added for every counted event, both new and existing points. They are
            // saved together in the finally block of the batch.
            _logPointMetricHelper.Add(logPoint);
        }

        /// <summary>
        /// Normalizes the flag-set EventDirection of BizTalk log agent events. The flags are first
        /// reduced to one base direction. Then either the context's exchange pattern or, with no
        /// context, the endpoint direction alone may OR in a paired flag. When a context is present
        /// but its pattern is missing or not an integer, only the reduced direction is written
        /// back.
        /// </summary>
        private void ProcessEventDirection(EventToProcess messageToProcess, IDictionary<string, object> contextProperties = null)
        {
            // Direction is rewritten only for events from a BizTalk log agent that already carry a
            // direction.
            if (messageToProcess.EventDirection != null && _logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
            {
                IBSS.Libraries.Model.Log.EventDirection eventDirection;

                // ReceivePortResponse takes precedence over SendPortRequest when both flags are
                // set. Any other combination is kept unchanged.
                if (messageToProcess.EventDirection.Value.HasFlag(IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse))
                {
                    eventDirection = IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse;
                }
                else if (messageToProcess.EventDirection.Value.HasFlag(IBSS.Libraries.Model.Log.EventDirection.SendPortRequest))
                {
                    eventDirection = IBSS.Libraries.Model.Log.EventDirection.SendPortRequest;
                }
                else
                {
                    // An unchanged combination keeps every flag it had, so the equality tests
                    // below never match it.
                    eventDirection = messageToProcess.EventDirection.Value;
                }

                if (contextProperties != null)
                {
                    // The pattern is read as a string and then parsed, so only context values
                    // holding an integer are used.
                    string messageExchangePattern = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageExchangePattern");

                    int messageExchangePatternValue;
                    // The request/response flags are added only when the exchange pattern parses
                    // as an integer. The direction is then saved and the method returns.
                    if (!string.IsNullOrEmpty(messageExchangePattern) && int.TryParse(messageExchangePattern, out messageExchangePatternValue))
                    {

                        // Utifrån Gallerel, kalla de för Exchange Patterns
                        // 1 = InSolicitRequestResponse
                        // 2 = InSolicitResponse
                        // 3 = InRelayRequestResponse
                        // 4 = InRelayResponse

                        if (messageToProcess.EndPointDirection == Direction.Receive || messageToProcess.EndPointDirection == Direction.ReceiveReverse)
                        {
                            if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse && messageExchangePatternValue == 1)
                            {
                                // Detektera Request
                                eventDirection |= IBSS.Libraries.Model.Log.EventDirection.ReceivePortRequest;
                            }
                            if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.SendPortRequest && messageExchangePatternValue == 1)
                            {
                                // Detektera Response
                                eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SendPortResponse;
                            }
                        }
                        else if (messageToProcess.EndPointDirection == Direction.Send || messageToProcess.EndPointDirection == Direction.SendReverse)
                        {
                            // Computed once from the reduced direction and used only by the
                            // pattern 3 branch.
                            bool sendPortOrOrchestrationRequest = eventDirection.HasFlag(IBSS.Libraries.Model.Log.EventDirection.SendPortRequest) ||
                                        eventDirection.HasFlag(IBSS.Libraries.Model.Log.EventDirection.OrchestrationPortResponse) ||
                                                                    eventDirection.HasFlag(IBSS.Libraries.Model.Log.EventDirection.PipelinePortOut);

                            // Example: a send endpoint with direction ReceivePortResponse and
                            // pattern 1 ends as ReceivePortResponse | OrchestrationPortRequest.
                            if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse && messageExchangePatternValue == 1)
                            {
                                // Detektera Request
                                eventDirection |= IBSS.Libraries.Model.Log.EventDirection.OrchestrationPortRequest;
                            }
                            else if (sendPortOrOrchestrationRequest && messageExchangePatternValue == 3)
                            {
                                // For pattern 3 on the send side, IsSolicitResponse equal to
                                // "true" (ignoring case) marks a solicit response. Anything else,
                                // including a missing value, marks a solicit request.
                                var isSolicitResponse = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#IsSolicitResponse");

                                if (Strings.Compare(isSolicitResponse, "true", true))
                                {
                                    // Detektera Response
                                    eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SolicitPortResponse;
                                }
                                else
                                {
                                    // Detektera Request
                                    eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SolicitPortRequest;
                                }
                            }
                            else if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse && messageExchangePatternValue == 4)
                            {
                                // For pattern 4 with a receive response, a missing
                                // InterchangeSequenceNumber means relay request. If the number is
                                // present it means orchestration request.
                                var interchangeSequenceNumber = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeSequenceNumber");

                                if (string.IsNullOrEmpty(interchangeSequenceNumber))
                                {
                                    // Detektera Request
                                    eventDirection |= IBSS.Libraries.Model.Log.EventDirection.RelayPortRequest;
                                }
                                else
                                {
                                    // Detektera Request
                                    eventDirection |= IBSS.Libraries.Model.Log.EventDirection.OrchestrationPortRequest;
                                }
                            }
                            else if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.SendPortRequest && messageExchangePatternValue == 4)
                            {
                                // Detektera Response
                                eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SendPortResponse;
                            }
                        }

                        // The early return skips the final write below, which would store the same
                        // value again.
                        messageToProcess.EventDirection = eventDirection;

                        return;
                    }
                }
                else
                {
                    // With no context, only exact single-flag directions gain a paired flag, based
                    // on the endpoint direction. Reverse endpoint directions are left as they are.
                    if (messageToProcess.EndPointDirection == Direction.Receive)
                    {
                        // Example: a Receive endpoint with direction ReceivePortResponse and no
                        // context ends as ReceivePortResponse | ReceivePortRequest.
                        if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse)
                        {
                            eventDirection |= IBSS.Libraries.Model.Log.EventDirection.ReceivePortRequest;
                        }
                        if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.SendPortRequest)
                        {
                            eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SendPortResponse;
                        }
                    }
                    else if (messageToProcess.EndPointDirection == Direction.Send)
                    {
                        // Example: a Send endpoint with direction SendPortRequest and no context
                        // ends as SendPortRequest | SolicitPortRequest.
                        if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.ReceivePortResponse)
                        {
                            eventDirection |= IBSS.Libraries.Model.Log.EventDirection.OrchestrationPortRequest;
                        }
                        if (eventDirection == IBSS.Libraries.Model.Log.EventDirection.SendPortRequest)
                        {
                            eventDirection |= IBSS.Libraries.Model.Log.EventDirection.SolicitPortRequest;
                        }
                    }

                }

                // Reached when there is no context, or when the context has no usable pattern.
                // Either way the reduced direction is stored.
                messageToProcess.EventDirection = eventDirection;

            }
        }

        /// <summary>
        /// Bodies that cannot be read are skipped. The result is the sum of the bodies that could
        /// be read, or null when that sum is zero.
        /// </summary>
        private long? GetAndUpdateBodySize(EventToProcess messageToProcess)
        {
            // Counts bytes from stream lengths. Only the unreadable-length fallback for fragmented
            // bodies counts characters instead.
            long totalBodySize = 0;

            if (messageToProcess.BodiesToProcess != null)
            {

                foreach (BodyToProcess b in messageToProcess.BodiesToProcess)
                {
                    try
                    {
                        // Taken from the one-entry cache, so for a multi-body event each body
                        // replaces the previous reader in turn.
                        var sr = GetMessageStreamReader(messageToProcess, b);

                        if (sr != null)
                        {
                            long bodyLength;

                            // The stored size of a fragmented body is never corrected here. Only
                            // non-fragmented bodies are written back below.
                            if (b.IsFragmented)
                            {
                                try
                                {
                                    // Some fragmented streams cannot report their length. The
                                    // fallback rereads the whole message and counts characters,
                                    // not bytes.
                                    bodyLength = sr.BaseStream.Length;
                                }
                                catch
                                {
                                    // Use this instead
                                    using (var partStream = new MessageDataPartStream(_connectionString, messageToProcess.MessageGUID.Value, _domainUser, messageToProcess.LogDatabase))
                                    using (var msgReader = partStream.GetMessageBodyStream())
                                    {
                                        // A separate part stream is opened and disposed here, and
                                        // the cached reader is left as it is.
                                        bodyLength = msgReader.ReadToEnd().Length;
                                    }
                                }
                            }
                            else
                            {
                                // The body is decompressed a second time only to learn the stream
                                // type. The reader used for the other length comes from the cache.
                                var stream = DecompressorFactory.Decompressor.DecompressMessageStream(b.Body.Value);
                                // For a DtaSpy part stream the uncompressed length is used. Other
                                // streams report the length of their base stream.
                                if (stream.GetType() == typeof(DtaSpy.BizTalkMessagePartStream))
                                {
                                    bodyLength = ((DtaSpy.BizTalkMessagePartStream)stream).UncompressedLength;
                                }
                                else
                                {
                                    bodyLength = sr.BaseStream.Length;
                                }

                                // The stored size of a non-fragmented body is corrected when it
                                // differs from the measured one.
                                if (b.Size != bodyLength)
                                {
                                    // Example: a stored Size of 2048 with a measured 2100 updates
                                    // the stored row to 2100. The in-memory body record is not
                                    // changed here.
                                    _messageDataManager.Update(messageToProcess.LogDatabase, messageToProcess.MessageGUID.Value, b.BodyId, bodyLength);
                                }
                            }

                            totalBodySize += bodyLength;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Example: bodies of 100 bytes and one unreadable body give 100, while two bodies of 0
            // bytes give null, the same as having no bodies.
            return totalBodySize > 0 ? totalBodySize : (long?)null;
        }

        /// <summary>
        /// The context is always compressed with DTASpyCompressor before it is saved, whatever form
        /// it was read from.
        /// </summary>
        private void SaveCompressedContext(EventToProcess messageToProcess, IDictionary<string, object> context)
        {
            byte[] compressedContext = new DTASpyCompressor().CompressContext(context);

            new MessageContexts(_connectionString, _domainUser).Update(compressedContext, messageToProcess.MessageGUID.Value, messageToProcess.LogDatabase);
        }

        /// <summary>
        /// Returns 0 when no name can be resolved and the event has no type id, or when resolving
        /// fails. Failures are logged and audited, not thrown.
        /// </summary>
        protected virtual int CreateMessageTypeIfNotExists(IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess)
        {
            // Captured before any resolution, because the BizTalk helper receives the event by ref
            // and the comparison with the original name below needs the value as it came in.
            var originalMessageTypeName = messageToProcess.OriginalMessageTypeName;

            try
            {
                var messageTypeName = originalMessageTypeName;
                string contextValue = null;

                if (contextProperties != null)
                {
                    // The name comes from one of three context keys, tried in order. Body sniffing
                    // and BizTalk resolution run only when none of them has a value.
                    contextValue = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeName);

                    if (string.IsNullOrWhiteSpace(contextValue))
                    {
                        contextValue = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContexProperties.MessageTypeName);
                    }

                    if (!String.IsNullOrWhiteSpace(contextValue))
                    {
                        messageTypeName = contextValue;
                    }
                    else
                    {
                        contextValue = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContexProperties.MessageTypeNameFromBizTalk);

                        if (!string.IsNullOrWhiteSpace(contextValue))
                        {
                            messageTypeName = contextValue;
                        }
                    }
                }

                // Entered whenever no context key supplied a name, which includes every call with
                // a null context.
                if (string.IsNullOrWhiteSpace(contextValue))
                {
                    // Try to the resolve the message type based on the body content 
                    if (contextProperties != null)
                    {
                        string extractFromBody = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeExtractFromBody);

                        if (string.IsNullOrWhiteSpace(extractFromBody))
                        {
                            extractFromBody = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContexProperties.MessageTypeExtractFromBody);
                        }

                        bool useDynamicMessageType;

                        // Body sniffing requires the extract-from-body flag to parse as true. The
                        // first body that yields a name wins.
                        if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0 && bool.TryParse(extractFromBody, out useDynamicMessageType) && useDynamicMessageType)
                        {
                            foreach (BodyToProcess bodyToProcess in messageToProcess.BodiesToProcess)
                            {
                                string tempMessageTypeName;

                                // Sniffing runs on the cached reader of each body in turn, and a
                                // failed body moves on to the next.
                                if (GetMessageTypeName(ref messageToProcess, bodyToProcess, out tempMessageTypeName))
                                {
                                    messageTypeName = tempMessageTypeName;
                                    break;
                                }
                            }
                        }
                    }

                    // BizTalk resolution runs after sniffing. It receives the name found so far
                    // plus the original name, and whatever it returns replaces messageTypeName.
                    if (_logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
                    {
                        if (messageProcessingBizTalkHelper == null)
                        {
                            IBSS.Libraries.Service.Contracts.IServiceSettings serviceSettings = _settings;
                            // A local of the interface type is needed because a ref argument must
                            // be a variable of exactly that type, and a readonly field cannot be
                            // passed by ref outside the constructor.
                            messageProcessingBizTalkHelper = new MessageProcessingBizTalkHelper(ref serviceSettings, _domainUser);
                        }

                        messageTypeName = messageProcessingBizTalkHelper.ResolveMessageTypeFromBizTalk(contextProperties, ref messageToProcess, originalMessageTypeName, messageTypeName, ref contextValue);
                    }
                }

                // Example: no name found and MessageTypeId 7 returns 7. No name and no id returns
                // 0.
                if (string.IsNullOrWhiteSpace(messageTypeName))
                {
                    // Use default !
                    if (messageToProcess.MessageTypeId.HasValue)
                    {
                        return messageToProcess.MessageTypeId.Value;
                    }

                    return 0;
                }

                if (messageToProcess.MessageTypeId.HasValue)
                {
                    // An existing positive id is kept when the resolved name equals the original
                    // one, which avoids a lookup.
                    if (messageToProcess.MessageTypeId.Value > 0 && messageTypeName == originalMessageTypeName)
                    {
                        return messageToProcess.MessageTypeId.Value;
                    }
                }

                // Names are memoized with their ids until ClearMessageTypes. CreateIfNotExists is
                // called once per new name.
                if (!_messageTypes.ContainsKey(messageTypeName))
                {
                    // Needs the helper's CorrelationId to have a value. The new or existing type's
                    // id must be set as well.
                    var messageTypeId = _messageTypeManager.CreateIfNotExists(messageTypeName, logAuditHelper.CorrelationId.Value).MessageTypeId.Value;
                    _messageTypes.Add(messageTypeName, messageTypeId);
                }

                return _messageTypes[messageTypeName];
            }
            catch (Exception ex)
            {
                var message = string.Format("Failed to create and/or identify Message Type for EventId='{0}', MessageGUID='{1}', OriginalMessageTypeName='{2}'.", messageToProcess.EventId, messageToProcess.MessageGUID, messageToProcess.OriginalMessageTypeName);

                _log.Error(message, ex);
                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
            }

            // Reached only after the catch. Later lookups then use 0 as the message type id, so
            // only global expressions and fields linked to id 0 apply.
            return 0;
        }

        /// <summary>
        /// Names a body's message type from its content. The attempts run in order: the XML root
        /// element, then a JSON $schema token, then an EDIFACT UNH header. Each attempt swallows
        /// its own errors so the next one can run. Returns true on the first success and false
        /// otherwise.
        /// </summary>
        private bool GetMessageTypeName(ref EventToProcess messageToProcess, BodyToProcess bodyToProcess, out string messageTypeName)
        {
            messageTypeName = null;

            try
            {
                // For an empty body the cached reader is null, and the reader constructor then
                // throws, moving control on to the JSON attempt.
                XmlTextReader reader = new XmlTextReader(GetMessageStreamReader(messageToProcess, bodyToProcess));
                // DTD declarations are skipped instead of being processed or rejected, so a body
                // with a DOCTYPE can still be named.
                reader.DtdProcessing = DtdProcessing.Ignore;
                // Skips the XML declaration, comments and whitespace to reach the first element.
                // Text that is not XML throws here.
                reader.MoveToContent();
                // Example: a root element Order in namespace urn:a gives "urn:a#Order". A root
                // with no namespace gives just "Order".
                messageTypeName = reader.NamespaceURI + (string.IsNullOrEmpty(reader.NamespaceURI) ? string.Empty : "#") + reader.LocalName;
                // Only the start of the document is read, so a body is marked as XML once its root
                // element parses.
                messageToProcess.IsProbablyXML = true;
                return true;
            }
            catch
            {
            }

            // The body is read to the end once here and shared by the JSON and EDIFACT attempts; a
            // body with no content gives null, which both attempts reject.
            var bodyString = GetMessageStreamReader(messageToProcess, bodyToProcess)?.ReadToEnd();

            try
            {
                JToken t = JToken.Parse(bodyString);

                // Set as soon as the body parses, even when no schema is found and the EDIFACT
                // attempt follows.
                messageToProcess.IsProbablyJSON = true;

                // A JSON body counts as typed only if it has a non-empty $schema token. The first
                // distinct trimmed value is used.
                var jschema = t.SelectTokens(".$schema").Select(s => ((string)s).Trim()).Distinct().FirstOrDefault();

                if (!String.IsNullOrEmpty(jschema))
                {
                    messageTypeName = jschema;
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Start parsing EDIFACT UNH - UNT
                try
                {
                    var specialCharString = "";

                    // Maybe the  UNA Edifact segment is correctly defined in the message!
                    if (bodyString.Length >= 9 && Strings.Compare(bodyString.Substring(0, 3), "UNA") && bodyString.Substring(0, 9).Length == 9)
                    {
                        specialCharString = bodyString.Substring(0, 9);
                    }

                    EDIParser edParser = new EDIParser(specialCharString);

                    // A null result means no UNH header was found, and the method goes on to
                    // return false.
                    IDictionary<string, string> unhParts = edParser.ParseEdifactUnhHeader(bodyString);

                    if (unhParts != null)
                    {
                        // The format comes from a system parameter cached for five minutes under
                        // its key.
                        var stringFormat = _cache.GetOrAdd<string>(SystemParameterKeys.EDIMessageTypeParseString, () => _systemParameterManager.GetByKey(SystemParameterKeys.EDIMessageTypeParseString).Value, DateTimeOffset.Now.AddMinutes(5));

                        // Field names in the configured format become positional placeholders. For
                        // example, "{MessageType}_{MessageVersionNumber}" becomes "{1}_{2}" and is
                        // then filled from the UNH parts. MessageTypeSubFunctionIdentification goes
                        // first, since it holds the shorter MessageType.
                        stringFormat = stringFormat.Replace("MessageTypeSubFunctionIdentification", "7").Replace("MessageReferenceNumber", "0").Replace("MessageType", "1").Replace("MessageVersionNumber", "2").Replace("MessageReleaseNumber", "3").Replace("ControllingAgencyCoded", "4").Replace("AssociationAssignedCode", "5").Replace("CodeListDirectoryVersionNumber", "6");

                        // Now replace the placeholders using values from current message
                        messageTypeName = string.Format(stringFormat, unhParts["MessageReferenceNumber"], unhParts["MessageType"], unhParts["MessageVersionNumber"], unhParts["MessageReleaseNumber"], unhParts["ControllingAgencyCoded"], unhParts["AssociationAssignedCode"], unhParts["CodeListDirectoryVersionNumber"], unhParts["MessageTypeSubFunctionIdentification"]);

                        if (!String.IsNullOrEmpty(messageTypeName))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }

            }
            catch (Exception ex)
            {
                _log.Error(string.Format("GetMessageTypeName: Failed to find Message Type. OriginalMessageType='{0}', IsFragmented='{1}', EventId='{2}'.",
                            messageToProcess.OriginalMessageTypeName, bodyToProcess.IsFragmented, messageToProcess.EventId), ex);
            }

            return false;
        }

        /// <summary>
        /// Builds the first search field value dictionary, keyed by SearchFieldId, with one set of
        /// strings per field. Example: two expressions for field 5 whose keys both hold "A" give
        /// {5: {"A"}}, because the set drops the duplicate.
        /// </summary>
        protected virtual Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromContextKey(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DefaultContextPropertyValues defaultContextPropertyValues, IDictionary<string, object> contextProperties)
        {
            var dict = new Dictionary<int, HashSet<string>>();

            // Type id 1 selects the expressions that read directly from context keys. Values are
            // stringified with string.Format, and blank ones count as missing.
            foreach (SearchFieldExpression searchFieldExpression in GetSearchFieldExpressions(searchFields, 1, defaultContextPropertyValues.MessageTypeId))
            {
                try
                {
                    object v;

                    // A null context makes every expression count as missing. A null value also
                    // counts as missing, since formatting null gives an empty string.
                    if (contextProperties != null && contextProperties.TryGetValue(searchFieldExpression.Expression, out v) && !String.IsNullOrWhiteSpace(string.Format("{0}", v)))
                    {
                        // Endast "globala" värden kan nämligen gå in mer en en gång i processen.
                        if (dict.ContainsKey(searchFieldExpression.SearchFieldId))
                        {
                            dict[searchFieldExpression.SearchFieldId].Add(string.Format("{0}", v));
                        }
                        else
                        {
                            dict.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { string.Format("{0}", v) });
                        }
                    }
                    else
                    {
                        // A missing value warns only for non-global expressions that do not
                        // suppress warnings. Non-global expressions that suppress warnings are
                        // logged at info level only.
                        if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
                        {
                            defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                            var message = string.Format("The context key '{0}' could not be found in within Context Values, SearchFieldId='{1}', EventId='{2}'", searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId);
                            _log.Warn(message);
                            _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                        }
                        else if (!searchFieldExpression.IsGlobal)
                        {
                            var message = string.Format("The context key '{0}' could not be found in within Context Values, SearchFieldId='{1}', EventId='{2}'", searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId);
                            _log.Info(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error in one expression does not stop the others.
                    defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                    var message = string.Format("Failed to extract context key '{0}' from Context Values, SearchFieldId='{1}', EventId='{2}', Error='{3}'", searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId, ex.Message);
                    _log.Error(message, ex);
                    _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Error));
                }
            }

            return dict;
        }

        private ProcessingState SetCompletedWithWarnings(DefaultContextPropertyValues defaultContextPropertyValues)
        {
            // Failed is never downgraded, so a warning can only raise Completed to
            // CompletedWithWarnings.
            return defaultContextPropertyValues.ProcessingState == ProcessingState.Failed ? defaultContextPropertyValues.ProcessingState : ProcessingState.CompletedWithWarnings;
        }

        /// <summary>
        /// Runs the plugin expressions against each body in turn, or once with no body, and adds
        /// their values to valuesList. The expression list comes from the searchFields and plugins
        /// of whichever call first misses the cache. Calls made within the next minute reuse it,
        /// whatever lists they pass.
        /// </summary>
        public Dictionary<int, HashSet<string>> GetSearchFieldValuesFromPlugins(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DefaultContextPropertyValues defaultContextPropertyValues, List<ProcessingPlugin> processingPlugin, IDictionary<string, object> contextProperties)
        {
            int messageTypeId = defaultContextPropertyValues.MessageTypeId;

            // Example: message type 42 gives the key "MessageType_Id_42".
            string cacheKey = string.Format("MessageType_Id_{0}", messageTypeId);

            // The expression list lives in the static cache for one minute under a key built only
            // from the message type id. Every instance of this helper shares that entry, so search
            // field changes show up within about a minute.
            var pluginCollectionIdsForUdf = _cache.GetOrAdd<List<IBSS.Libraries.Model.Config.SearchFieldExpression>>(cacheKey, () => this.GetSearchFieldExpressionsByMessageType(searchFields, messageTypeId, processingPlugin), DateTimeOffset.Now.AddMinutes(1));

            // With no plugin expressions, valuesList comes back unchanged.
            if (pluginCollectionIdsForUdf.Count > 0)
            {

                if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0)
                {
                    foreach (BodyToProcess bodyToProcess in messageToProcess.BodiesToProcess)
                    {
                        // For an empty non-fragmented body this reader is null, and that body's
                        // plugins then run without a stream.
                        StreamReader sr = GetMessageStreamReader(messageToProcess, bodyToProcess);

                        valuesList = ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList, messageToProcess, ref defaultContextPropertyValues, processingPlugin, pluginCollectionIdsForUdf, sr, contextProperties);
                    }
                }
                else
                {
                    valuesList = ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList, messageToProcess, ref defaultContextPropertyValues, processingPlugin, pluginCollectionIdsForUdf, null, contextProperties);
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Concatenates the expressions for each plugin's type id, in plugin order. Unloaded
        /// plugins still contribute expressions here. Because ExtractSearchFieldValuesFromPlugins
        /// matches loaded plugins only, such expressions later mark the event Failed.
        /// </summary>
        private List<SearchFieldExpression> GetSearchFieldExpressionsByMessageType(IList<SearchField> searchFields, int messageTypeId, List<ProcessingPlugin> pluginSearchFieldExpressionTypes)
        {
            List<SearchFieldExpression> searchFieldExpressions = new List<SearchFieldExpression>();

            foreach (var expressionType in pluginSearchFieldExpressionTypes)
            {
                foreach (SearchFieldExpression fieldExpression in this.GetSearchFieldExpressions(searchFields, expressionType.SearchFieldExpressionType.SearchFieldExpressionTypeId.Value, messageTypeId))
                {
                    searchFieldExpressions.Add(fieldExpression);
                }
            }

            return searchFieldExpressions;
        }

        /// <summary>
        /// For each expression, picks the first loaded plugin with the same type id. That plugin
        /// gets a private copy of the body and, for context plugins, of the context, and the call
        /// is dispatched on the plugin's direct base type. Errors for one expression become
        /// warnings, or exceptions in test mode. An expression with no matching plugin marks the
        /// event Failed.
        /// </summary>
        public Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromPlugins(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, EventToProcess messageToProcess, ref DefaultContextPropertyValues defaultContextPropertyValues, List<ProcessingPlugin> processingPlugins, List<SearchFieldExpression> pluginCollectionIdsForUdf, StreamReader streamReader, IDictionary<string, object> contextProperties)
        {

            // Holds this body's bytes for the whole call and is disposed at the end, after every
            // plugin has been given its copy.
            using (MemoryStream stream = new MemoryStream())
            {
                if (streamReader != null)
                {
                    // The body is copied once into a local buffer, and the shared reader is
                    // rewound both before and after the copy. That way other users of the cached
                    // reader see position 0.
                    streamReader.BaseStream.Position = 0;
                    streamReader.BaseStream.CopyTo(stream);
                    streamReader.BaseStream.Position = 0;
                }

                foreach (var searchFieldExpression in pluginCollectionIdsForUdf)
                {
                    // The first loaded plugin whose expression type id matches wins, and any later
                    // match is ignored.
                    var pluginSearchFieldExpressionType = processingPlugins.FirstOrDefault(p => p.Loaded && p.SearchFieldExpressionType.SearchFieldExpressionTypeId == searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId);

                    if (pluginSearchFieldExpressionType != null)
                    {
                        try
                        {
                            // An expression type marked deleted fails the event and skips only
                            // this expression. The remaining expressions are still run.
                            if (searchFieldExpression.SearchFieldExpressionType.IsDeleted)
                            {
                                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                                _auditManager.Save(string.Format("Gallerel Logging Service: The Search Field Expression Type '{0}' with id '{1}' is marked as deleted!", searchFieldExpression.SearchFieldExpressionType.Name, searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId), LogAuditLevel.Error);

                                continue;
                            }

                            // The using disposes the buffer even when the alias below is set to
                            // null.
                            using (MemoryStream streamToPlugin = new MemoryStream())
                            {
                                MemoryStream messageStreamToPlugin = streamToPlugin;

                                if (streamReader != null)
                                {
                                    // Each plugin gets its own fresh copy of the buffer at
                                    // position 0. A plugin that reads or closes its stream cannot
                                    // affect the next plugin.
                                    stream.Position = 0;
                                    stream.CopyTo(messageStreamToPlugin);
                                    messageStreamToPlugin.Position = 0;
                                }
                                else
                                {
                                    // With no body, plugins get a null stream. The single-value
                                    // and multiple-value plugins are skipped in that case, while
                                    // the context/body plugins still run on the context.
                                    messageStreamToPlugin = null;
                                }

                                Type pluginType = pluginSearchFieldExpressionType.Plugin.GetType();
                                Type baseType1 = typeof(IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldExpressionType);
                                Type baseType2 = typeof(IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldMultipleValuesExpressionType);
                                Type baseType3 = typeof(IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldContextBodyExpressionType);
                                Type baseType4 = typeof(IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldContextBodyMultipleExpressionType);
                                Type baseType5 = typeof(IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldContextBodyResolverExpressionType);

                                // Dispatch compares the direct base type exactly. A plugin that
                                // derives from one of these bases through an intermediate class
                                // does not match the first two branches and falls into the context
                                // branch.
                                if (pluginType.BaseType == baseType1)
                                {
                                    if (streamReader != null)
                                    {
                                        valuesList = GetValueFromSingleValuePlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginSearchFieldExpressionType.Plugin, messageStreamToPlugin, ref defaultContextPropertyValues);
                                    }
                                }
                                else if (pluginType.BaseType == baseType2)
                                {
                                    if (streamReader != null)
                                    {
                                        valuesList = GetValueFromMultipleValuesPlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginSearchFieldExpressionType.Plugin, messageStreamToPlugin, ref defaultContextPropertyValues);
                                    }
                                }
                                else
                                {
                                    KeyValuePair<string, object>[] keyValuePairArray;

                                    if (contextProperties == null || contextProperties.Count == 0)
                                    {
                                        keyValuePairArray = new KeyValuePair<string, object>[0];
                                    }
                                    else
                                    {
                                        // The context is copied into a new dictionary for each
                                        // plugin call, so a plugin that changes it does not alter
                                        // the context saved later.
                                        keyValuePairArray = new KeyValuePair<string, object>[contextProperties.Count];
                                        contextProperties.CopyTo(keyValuePairArray, 0);
                                    }

                                    // Plugins on any other direct base type reach neither call, so
                                    // they add nothing and raise no warning.
                                    if (pluginType.BaseType == baseType3 || pluginType.BaseType == baseType5)
                                    {
                                        // Resolver plugins take the same path, so they must also
                                        // implement ISearchFieldContextBodyExpressionType or the
                                        // cast in DoWorkGetValueFromContextBodyPlugin throws.
                                        valuesList = GetValueFromContextBodyPlugin(ref logAuditHelper, valuesList, pluginSearchFieldExpressionType.Plugin, searchFieldExpression, messageStreamToPlugin, keyValuePairArray.ToDictionary(kvp => kvp.Key, kvp => kvp.Value), ref defaultContextPropertyValues);
                                    }
                                    else if (pluginType.BaseType == baseType4)
                                    {
                                        valuesList = GetValueFromContextBodyMultiplePlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginSearchFieldExpressionType.Plugin, messageStreamToPlugin, ref defaultContextPropertyValues, keyValuePairArray.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // In test mode a PluginExtractException is rethrown so tests can
                            // assert on it. Otherwise the failure becomes a warning on the event.
                            if (_isTest && ex is PluginExtractException)
                            {
                                throw;
                            }

                            // Global or warning-suppressed expressions fail silently here. In test
                            // mode the state still drops but nothing is logged.
                            if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
                            {
                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                if (!_isTest)
                                {
                                    // Skip log errors/exceptions IN Test Mode since we are not asserting using Exceptions!
                                    var message = (string.Format("Gallerel Logging Service: Failed to extract value during the processing of message from log server='{0}'. Log database='{1}'. MessageTypeId='{2}'. OriginalMessageTypeName='{3}'. EventId='{4}', MessageGUID='{5}'. SearchFieldExpressionId='{6}', Plugin Name='{7}', Plugin Guid={8}' Exception details: {9}", messageToProcess.LogDatabase.Server, messageToProcess.LogDatabase.Database, defaultContextPropertyValues.MessageTypeId, messageToProcess.OriginalMessageTypeName, messageToProcess.EventId, messageToProcess.MessageGUID, searchFieldExpression.SearchFieldId, pluginSearchFieldExpressionType.Plugin.Name, pluginSearchFieldExpressionType.Plugin.PluginGUID, ex));
                                    _log.Error(message, ex);

                                    _auditManager.Save(message, LogAuditLevel.Error);
                                }
                            }
                        }
                        // Skips the Failed marking below, which is meant only for expressions with
                        // no matching plugin.
                        continue;
                    }

                    // Reached only when no loaded plugin matches the expression's type id. That
                    // marks the whole event Failed.
                    defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

                    if (!_isTest)
                    {
                        // Skip log errors/exceptions IN Test Mode since we are not asserting using Exceptions!
                        var message = (string.Format("Gallerel Logging Service: Failed to extract value during the processing of message from log server='{0}'. Log database='{1}'. MessageTypeId='{2}'. OriginalMessageTypeName='{3}'. EventId='{4}', MessageGUID='{5}'. SearchFieldExpressionId='{6}', Exception details: The plugin with id='{7}' is not available on the server.", messageToProcess.LogDatabase.Server, messageToProcess.LogDatabase.Database, defaultContextPropertyValues.MessageTypeId, messageToProcess.OriginalMessageTypeName, messageToProcess.EventId, messageToProcess.MessageGUID, searchFieldExpression.SearchFieldId, searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId));
                        _log.Error(message);

                        _auditManager.Save(message, LogAuditLevel.Error);
                    }
                }
            }

            return valuesList;
        }

        /// <summary>
        /// One signature shared by both timed plugin calls, so each can run through BeginInvoke.
        /// The result is returned as object and cast by each caller. Delegate BeginInvoke needs
        /// .NET Framework; .NET Core throws PlatformNotSupportedException.
        /// </summary>
        delegate object PluginWorkDelegate(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin);

        /// <summary>
        /// The context argument is not used here. The plugin must implement
        /// ISearchFieldMultipleValuesExpressionType, or the cast throws and is caught by the
        /// caller.
        /// </summary>
        private List<string> DoWorkGetValueFromMultipleValuesPlugin(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin)
        {
            return ((IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces.ISearchFieldMultipleValuesExpressionType)plugin).ExtractValuesFromMessage(expression, messageStreamToPlugin);
        }

        /// <summary>
        /// Passes the copied context and the body copy, which may be null, to the plugin's event
        /// extraction.
        /// </summary>
        private HashSet<string> DoWorkGetValueFromContextBodyPlugin(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin)
        {
            return ((IBSS.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces.ISearchFieldContextBodyExpressionType)plugin).ExtractValuesFromEvent(expression, contextPropertiesToPlugin, messageStreamToPlugin);
        }

        /// <summary>
        /// Runs a context/body plugin with a 30-second cap and adds its non-blank values to the
        /// field's set. A load-reference failure or a timeout marks the event Failed. Other errors
        /// only feed the warning message, or are wrapped and thrown in test mode.
        /// </summary>
        private Dictionary<int, HashSet<string>> GetValueFromContextBodyPlugin(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, ISearchFieldExpressionTypeBase plugin, SearchFieldExpression searchFieldExpression, MemoryStream messageStreamToPlugin, IDictionary<string, object> contextPropertiesToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
        {
            HashSet<string> values = null;
            var numberOfResults = 0;
            var pluginError = string.Empty;

            try
            {
                // Do work with timeout!
                PluginWorkDelegate work = new PluginWorkDelegate(DoWorkGetValueFromContextBodyPlugin);
                IAsyncResult asyncHandle = work.BeginInvoke(plugin, searchFieldExpression.Expression, contextPropertiesToPlugin, messageStreamToPlugin, null, null);

                if (!asyncHandle.IsCompleted)
                {
                    // The plugin runs on a thread-pool thread through BeginInvoke, and the wait is
                    // capped at 30 seconds. When time runs out a TimeoutException is raised and
                    // the event is marked Failed. The plugin call itself is not cancelled and may
                    // keep running in the background.
                    asyncHandle.AsyncWaitHandle.WaitOne(30 * 1000, false); // Wait max 30 seconds!
                    if (!asyncHandle.IsCompleted)
                    {
                        throw new TimeoutException("Timeout extracting data from plugin");
                    }
                }

                // EndInvoke rethrows any exception from the plugin, which the handlers below then
                // sort by type.
                values = (HashSet<string>)work.EndInvoke(asyncHandle);
            }
            catch (PluginLoadReferenceException ex2)
            {
                // A plugin that cannot load its references fails the whole event, not just this
                // expression.
                _log.Error("Problem with plugin '" + plugin.Name + "'", ex2);
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex2.Message;
            }
            catch (TimeoutException ex)
            {
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex.Message;
            }
            catch (Exception ex)
            {
                // Outside test mode, a plain plugin exception leaves the state as it is. It only
                // lowers it through the no-values warning below.
                if (_isTest)
                {
                    throw new PluginExtractException("Failed with GetValueFromContextBodyPlugin", ex);
                }
                else
                {
                    pluginError = ex.Message;
                }
            }

            if (values != null)
            {
                foreach (string str in values)
                {
                    if (!String.IsNullOrWhiteSpace(str))
                    {
                        if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                        {
                            valuesList[searchFieldExpression.SearchFieldId].Add(str);
                        }
                        else
                        {
                            valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { str });
                        }
                        // One more value found!
                        numberOfResults++;
                    }
                }
            }

            // A warning is raised only when no non-blank value came back. Blank strings from the
            // plugin are ignored and not counted.
            if (numberOfResults == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!_isTest)
                {
                    // Skip log errors/exceptions IN Test Mode since we are not asserting using Exceptions!
                    pluginError = pluginError != string.Empty ? ", Error='" + pluginError + "'" : string.Empty;
                    var message = string.Format("No values were extracted using plugin '{0}', Expression='{1}', SearchFieldId='{2}', MessageTypeId='{3}'. {4}", plugin.Name, searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, defaultContextPropertyValues.MessageTypeId, pluginError);

                    _log.Warn(message);

                    _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Same flow as the context/body path, but the plugin returns a List and receives no
        /// context. Here pluginError is set before the test-mode rethrow.
        /// </summary>
        private Dictionary<int, HashSet<string>> GetValueFromMultipleValuesPlugin(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, SearchFieldExpression searchFieldExpression, ISearchFieldExpressionTypeBase plugin, MemoryStream messageStreamToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
        {
            List<string> values = null;
            var numberOfResults = 0;
            var pluginError = string.Empty;

            try
            {
                // Do work with timeout!
                PluginWorkDelegate work = new PluginWorkDelegate(DoWorkGetValueFromMultipleValuesPlugin);
                IAsyncResult asyncHandle = work.BeginInvoke(plugin, searchFieldExpression.Expression, null, messageStreamToPlugin, null, null); // contextPropertiesToPlugin is set to null!

                if (!asyncHandle.IsCompleted)
                {
                    // Same 30-second cap as the context/body plugin path. A timeout here also
                    // marks the event Failed, not merely CompletedWithWarnings.
                    asyncHandle.AsyncWaitHandle.WaitOne(30 * 1000, false); // Wait max 30 seconds!
                    if (!asyncHandle.IsCompleted)
                    {
                        throw new TimeoutException("Timeout extracting data from plugin");
                    }
                }

                // A List may hold repeats, and the field's set keeps one copy of each.
                // numberOfResults still counts every non-blank item.
                values = (List<string>)work.EndInvoke(asyncHandle);
            }
            catch (PluginLoadReferenceException ex2)
            {
                _log.Error("Problem with plugin '" + plugin.Name + "'", ex2);
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex2.Message;
            }
            catch (TimeoutException ex)
            {
                defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                pluginError = ex.Message;
            }
            catch (Exception ex)
            {
                pluginError = ex.Message;
                if (_isTest)
                {
                    throw new PluginExtractException("Failed with GetValueFromMultipleValuesPlugin", ex);
                }
            }

            if (values != null)
            {
                foreach (string str in values)
                {
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                        {
                            valuesList[searchFieldExpression.SearchFieldId].Add(str);
                        }
                        else
                        {
                            valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { str });
                        }
                        // One more value found!
                        numberOfResults++;
                    }
                }
            }

            if (numberOfResults == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!_isTest)
                {
                    // Skip log errors/exceptions IN Test Mode since we are not asserting using Exceptions!
                    pluginError = !String.IsNullOrWhiteSpace(pluginError) ? ", Error='" + pluginError + "'" : string.Empty;
                    var message = string.Format("No values were extracted using plugin '{0}', Expression='{1}', SearchFieldId='{2}', MessageTypeId='{3}'. {4}", plugin.Name, searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, defaultContextPropertyValues.MessageTypeId, pluginError);

                    _log.Warn(message);
                    _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Runs on the calling thread with no time limit and adds one non-blank value to the
        /// field's set. A null or blank value adds nothing, and global or suppressed expressions
        /// then stay silent.
        /// </summary>
        private Dictionary<int, HashSet<string>> GetValueFromSingleValuePlugin(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, SearchFieldExpression searchFieldExpression, ISearchFieldExpressionTypeBase plugin, MemoryStream messageStreamToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
        {
            string value = ((ISearchFieldExpressionType)plugin).ExtractValueFromMessage(searchFieldExpression.Expression, messageStreamToPlugin);

            // This plugin type runs without the timeout, on the calling thread. Its exceptions
            // reach the caller's catch.
            if (!String.IsNullOrWhiteSpace(value))
            {
                // Endast "globala" värden kan nämligen gå in mer en en gång i processen.
                if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                {
                    // Warning! the HashSet will not overwrite the value if it exists!
                    valuesList[searchFieldExpression.SearchFieldId].Add(value);
                }
                else
                {
                    valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { value });
                }
            }
            else if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!_isTest)
                {
                    // Skip log errors/exceptions IN Test Mode since we are not asserting using Exceptions!
                    var message = string.Format("No value was extracted using plugin '{0}', Expression='{1}' SearchFieldId='{2}'.",
                                plugin.Name, searchFieldExpression.Expression, searchFieldExpression.SearchFieldId);

                    _log.Warn(message);

                    _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Error, LogAuditLevel.Warning));
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Checks every collected value against its search field's known data type. Invalid values
        /// are queued for removal, with a warning on the event, and some valid ones are queued for
        /// rewriting. Both queues are applied after the scan, and the same dictionary is returned,
        /// changed in place. Types other than the six handled cases pass unchecked.
        /// </summary>
        private Dictionary<int, HashSet<string>> VerifyAndUpdateDataTypes(ref IBSS.Libraries.Utils.Helpers.LogAuditHelper logAuditHelper, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DefaultContextPropertyValues defaultContextPropertyValues, Dictionary<int, HashSet<string>> searchFieldValuesToInsert)
        {
            var searchFieldValuesToDelete = new Dictionary<int, HashSet<string>>();

            var replacSearchFieldValues = new Dictionary<int, ReplacSearchFieldValues>();
            SearchField searchField = null;
            var searchFieldId = 0;

            foreach (KeyValuePair<int, HashSet<string>> kvp in searchFieldValuesToInsert)
            {
                // The search field is looked up again only when the key changes. First throws if a
                // value belongs to an id missing from the list, and that fails the event.
                if (searchField == null || searchField.SearchFieldId != kvp.Key)
                {
                    // Example: values for fields 3, 3 and 8 trigger two lookups, since the search
                    // field is kept while the key stays 3.
                    searchField = searchFields.Where(sf => sf.SearchFieldId == kvp.Key).First();
                    searchFieldId = searchField.SearchFieldId.Value;
                }

                // The switch below handles Integer, LongInteger, RealNonEU, Guid, Real and
                // DateTime. Any other known type leaves the values as they are.
                var knownDataType = searchField.GetKnownSearchFieldDataType();

                foreach (var value in kvp.Value)
                {
                    switch (knownDataType)
                    {
                        case KnownSearchFieldDataTypes.Integer:
                            int intValue;
                            // Parsing uses the current culture. Example: "12" passes, while "12.0"
                            // and "3000000000" are removed, the latter because it overflows an
                            // int.
                            if (!int.TryParse(value, out intValue))
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Integer", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);

                                _log.Warn(message);

                                // Data type warnings are audited with Success status at Warning
                                // level, unlike the missing-key warnings, which use Error status.
                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }

                            break;
                        case KnownSearchFieldDataTypes.LongInteger:
                            long longValue;
                            // Example: "3000000000" passes as a long, while "3e9" is removed.
                            if (!long.TryParse(value, out longValue))
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Long Integer", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);

                                _log.Warn(message);

                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }

                            break;
                        case KnownSearchFieldDataTypes.RealNonEU:
                            float realNonEU;
                            // Parsing uses the current culture. A value containing a comma that
                            // parses is stored with a dot. A value that parses only once its dots
                            // are made commas is kept as it was. Only a value that fails both
                            // attempts is dropped.
                            if (float.TryParse(value, out realNonEU))
                            {
                                // Example, under a comma-decimal culture: "1,5" parses and is
                                // queued to become "1.5". "1.5" fails, parses as "1,5" on the
                                // retry, and is kept as "1.5". "abc" fails both and is removed.
                                if (value.IndexOf(',') > -1)
                                {
                                    // Replace with . for following values, since we cannot guarantee the use of either decimal or . 
                                    if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                    {
                                        replacSearchFieldValues[searchFieldId].Old.Add(value);
                                        replacSearchFieldValues[searchFieldId].New.Add(value.Replace(',', '.'));
                                    }
                                    else
                                    {
                                        replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues { Old = new HashSet<string> { value }, New = new HashSet<string> { value.Replace(',', '.') } });
                                    }
                                }
                            }
                            else if (!float.TryParse(value.Replace('.', ','), out realNonEU))
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Real number with 2 decimals", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);

                                _log.Warn(message);

                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }

                            break;
                        case KnownSearchFieldDataTypes.Guid:
                            Guid guidValue;
                            // Valid Guids are rewritten in the default "D" format, so differently
                            // formatted inputs collapse to one stored form.
                            if (System.Guid.TryParse(value, out guidValue))
                            {
                                // Replace with formatted correct value!
                                if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                {
                                    replacSearchFieldValues[searchFieldId].Old.Add(value);
                                    // Example: a Guid written in braces or with uppercase letters
                                    // becomes the 36-character lowercase hyphenated form.
                                    replacSearchFieldValues[searchFieldId].New.Add(guidValue.ToString());
                                }
                                else
                                {
                                    replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues { Old = new HashSet<string> { value }, New = new HashSet<string> { guidValue.ToString() } });
                                }
                            }
                            else
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an GUID", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);
                                
                                _log.Warn(message);

                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }

                            break;
                        case KnownSearchFieldDataTypes.Real:
                            double realValue;
                            // Same rules as RealNonEU, but parsed as a double, so values beyond
                            // float range are accepted here.
                            if (double.TryParse(value, out realValue))
                            {
                                if (value.IndexOf(',') > -1)
                                {
                                    // Replace with . for following values, since we cannot guarantee the use of either decimal or . 
                                    if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                    {
                                        replacSearchFieldValues[searchFieldId].Old.Add(value);
                                        replacSearchFieldValues[searchFieldId].New.Add(value.Replace(',', '.'));
                                    }
                                    else
                                    {
                                        replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues { Old = new HashSet<string> { value }, New = new HashSet<string> { value.Replace(',', '.') } });
                                    }
                                }
                            }
                            else if (!double.TryParse(value.Replace('.', ','), out realValue))
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not of a Double Data Type", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);

                                _log.Warn(message);

                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }

                            break;
                        case KnownSearchFieldDataTypes.DateTime:
                            DateTimeOffset dateTimeValue;
                            // Valid date values are kept in their original text and are not
                            // rewritten to one format.
                            if (!DateTimeOffset.TryParse(value, out dateTimeValue))
                            {
                                if (searchFieldValuesToDelete.ContainsKey(searchFieldId))
                                {
                                    searchFieldValuesToDelete[searchFieldId].Add(value);
                                }
                                else
                                {
                                    searchFieldValuesToDelete.Add(searchFieldId, new HashSet<string> { value });
                                }

                                defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);
                                
                                var message = string.Format("Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Date time with offset", searchField.Name, searchField.SearchFieldId, messageToProcess.EventId, value);

                                _log.Warn(message);

                                _auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success, LogAuditLevel.Warning));
                            }
                            break;
                    }
                }
            }

            // Clean up values
            foreach (KeyValuePair<int, HashSet<string>> kvp in searchFieldValuesToDelete)
            {
                // Invalid values are removed first, then replaced values are swapped. A HashSet
                // means duplicates after the replacement collapse into one entry.
                searchFieldValuesToInsert[kvp.Key].ExceptWith(searchFieldValuesToDelete[kvp.Key]);
            }

            // Example, under a comma-decimal culture: field 7 holding {"1,5", "1.5"} loses "1,5"
            // and gains "1.5", leaving {"1.5"}.
            foreach (KeyValuePair<int, ReplacSearchFieldValues> kvp in replacSearchFieldValues)
            {
                searchFieldValuesToInsert[kvp.Key].ExceptWith(replacSearchFieldValues[kvp.Key].Old);
                searchFieldValuesToInsert[kvp.Key].UnionWith(replacSearchFieldValues[kvp.Key].New);
            }

            return searchFieldValuesToInsert;
        }

        /// <summary>
        /// Returns a reader for one body, reusing the cached reader when the same body is asked for
        /// again. Otherwise it disposes the previous reader and part stream and builds a new one.
        /// Returns null for a non-fragmented body with no data.
        /// </summary>
        private StreamReader GetMessageStreamReader(EventToProcess messageToProcess, BodyToProcess bodyToProcess)
        {

            // Cache/reuse stream for performance!
            var cacheId = string.Format("{0}-{1}-{2}", messageToProcess.MessageGUID, bodyToProcess.BodyId, messageToProcess.LogDatabase.LogDatabaseId);

            // Only one body stream is kept, keyed on message, body and log database. Callers that
            // ask for the same body get the same reader back, rewound to the start. Asking for
            // another body replaces the cached one.
            if (_cachedMessageBody != null && String.Compare(_cachedMessageBodyId, cacheId) == 0 &&
                _cachedMessageBody.BaseStream.CanRead && _cachedMessageBody.BaseStream.CanSeek)
            {
                // Earlier readers such as the size check or the XML probe leave the position at
                // the end. Rewinding here, and dropping what the reader buffered, lets each later
                // reader start from the first byte.
                _cachedMessageBody.BaseStream.Position = 0;
                _cachedMessageBody.DiscardBufferedData();
                return _cachedMessageBody;
            }

            // The previous body's reader, and the part stream behind it, are released first.
            _cachedMessageBody?.Dispose();
            _cachedMessagePartStream?.Dispose();
            _cachedMessagePartStream = null;

            StreamReader streamReader;

            // The part stream is kept in a field so it can be disposed when the next body replaces
            // it.
            if (bodyToProcess.IsFragmented)
            {
                _cachedMessagePartStream = new MessageDataPartStream(_connectionString, messageToProcess.MessageGUID.Value, _domainUser, messageToProcess.LogDatabase);
                streamReader = _cachedMessagePartStream.GetMessageBodyStream();
            }
            else
            {
                if (bodyToProcess.Body == null || bodyToProcess.Body.IsNull)
                {
                    // Returning null is what lets callers skip an empty body, for example in
                    // measuring and in the plugin dispatch.
                    streamReader = null;
                }
                else
                {
                    streamReader = DecompressorFactory.Decompressor.DecompressMessageStreamReader(bodyToProcess.Body.Value);
                }
            }

            // A null reader is stored too. The next request for the same body finds no reader and
            // builds it again.
            _cachedMessageBodyId = cacheId;
            _cachedMessageBody = streamReader;

            return _cachedMessageBody;
        }

        /// <summary>
        /// Scans every field and expression on each call and caches nothing itself. The plugin path
        /// caches its results through GetSearchFieldExpressionsByMessageType and the static cache.
        /// </summary>
        protected virtual List<SearchFieldExpression> GetSearchFieldExpressions(IList<SearchField> searchFields, int searchFieldExpressionTypeId, int messageTypeId)
        {
            // An expression applies if it is of the requested type and is either global or linked
            // to this message type.
            return (from sf in searchFields
                    from sfe in sf.SearchFieldExpressions
                    where sfe.SearchFieldExpressionType.SearchFieldExpressionTypeId == searchFieldExpressionTypeId &&
                          (sfe.IsGlobal || sfe.MessageTypes.Any(mt => mt.MessageTypeId == messageTypeId))
                    select sfe).ToList();
        }

        /// <summary>
        /// Old and New hold the original and rewritten values per search field id. They are applied
        /// after the scan, so the set is not changed while it is being iterated.
        /// </summary>
        private struct ReplacSearchFieldValues
        {
            public HashSet<string> Old;
            public HashSet<string> New;
        }

        internal static void GetSystemParameters(AuditManager auditManager, SystemParameterManager systemParameterManager, out int iBatchSize)
        {
            // The batch size is cached for five minutes. A missing or non-integer value throws an
            // ArgumentException.
            var batchSize = _cache.GetOrAdd<SystemParameter>("MessageProcessingBatchSize", () => systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingBatchSize), DateTimeOffset.Now.AddMinutes(5));

            // Example: a stored value of "250" sets iBatchSize to 250. "250.0", an empty value or
            // a missing parameter throws.
            if (batchSize == null || !int.TryParse(batchSize.Value, out iBatchSize))
            {
                throw new ArgumentException("Gallerel Logging Service: Batch size value is not of a valid integer data type");
            }

            var logAuditHelper = new IBSS.Libraries.Utils.Helpers.LogAuditHelper("Logging Service", "Message Processing Worker") { CorrelationId = SequentialGuid.NewSequentialGuid() };

        }
    }
}
