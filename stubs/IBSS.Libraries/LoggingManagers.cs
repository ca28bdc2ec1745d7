// Stand-in for the shared library's log-store data access that the logging service uses
// (IBSS.Libraries.Core managers, DAL.Config, DAL.Log, Core.Helpers): the rows are kept in the JSON
// store; events belong to the log database whose time span holds their LogDateTime.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IBSS.Libraries.Common;
using IBSS.Libraries.Model.BizTalkLogAgent;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.SystemParameters;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Model.Log.MessageProcessing;
using IBSS.Libraries.Utils.Helpers;
using Newtonsoft.Json;

namespace IBSS.Libraries.Model.Log.MessageProcessing
{
    public class LogPointMetric
    {
        public DateTime Period { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// How many events of one message type passed one endpoint, and when.
    /// </summary>
    public class LogPoint
    {
        public int? LogPointId { get; set; }
        public EndPoint EndPoint { get; set; }
        public MessageType MessageType { get; set; }
        public long Count { get; set; }
        public List<LogPointMetric> Metrics { get; set; } = new List<LogPointMetric>();
        public DateTime? LastSeen { get; set; }
        public DateTime? FirstSeen { get; set; }
    }
}

namespace IBSS.Libraries.Model.Config.SystemParameters
{
    public class DatabaseMaintenance
    {
        public bool Enabled { get; set; } = true;
    }
}

namespace IBSS.Libraries.DAL.Base
{
    /// <summary>
    /// Base of the data contexts: the store of the connection string and the user.
    /// </summary>
    public abstract class DataContext
    {
        protected readonly JsonStore store;
        protected readonly string user;

        protected DataContext(string connectionString, string user)
        {
            store = new JsonStore(connectionString);
            this.user = user;
        }

        /// <summary>
        /// The log database whose span holds the time, or the active one.
        /// </summary>
        protected static bool InDatabase(DateTimeOffset time, LogDatabase database)
            => database == null || (time.UtcDateTime >= database.StartDate && (database.EndDate == null || time.UtcDateTime < database.EndDate));
    }
}

namespace IBSS.Libraries.DAL.Config
{
    public class LogDatabases : Base.DataContext
    {
        public LogDatabases(string connectionString, string user) : base(connectionString, user) { }

        public List<LogDatabase> SelectAllNoneActive(bool includeReadOnly) => store.Read<LogDatabase>(Model.Config.Tables.Tables.LogDatabases)
            .Where(d => d.EndDate != null && (includeReadOnly || !d.IsReadOnly)).ToList();

        public bool CheckAvailability(LogDatabase database) => store.Read<LogDatabase>(Model.Config.Tables.Tables.LogDatabases).Any(d => d.LogDatabaseId == database.LogDatabaseId && d.IsAvailable);

        /// <summary>
        /// Setting a database's recovery model is a SQL Server feature, not available here.
        /// </summary>
        public void SetRecoveryFull(LogDatabase database, Guid correlationId) => throw new NotSupportedException("Recovery models are a SQL Server feature; no SQL Server is reachable here.");
    }

    public class SearchFields : Base.DataContext
    {
        public SearchFields(string connectionString, string user) : base(connectionString, user) { }

        /// <summary>
        /// The search fields with an expression for the message type (or a global one, when asked).
        /// </summary>
        public IList<SearchField> SelectForMessageType(int messageTypeId, bool onlyGlobal)
        {
            return store.Read<SearchField>("SearchFields")
                .Select(f =>
                {
                    f.SearchFieldExpressions = f.SearchFieldExpressions.Where(e => (!onlyGlobal && e.MessageTypes.Any(m => m.MessageTypeId == messageTypeId)) || e.IsGlobal).ToList();
                    return f;
                })
                .Where(f => f.SearchFieldExpressions.Count > 0)
                .ToList();
        }
    }
}

namespace IBSS.Libraries.DAL.Log
{
    /// <summary>
    /// Reads the events waiting to be processed or counted.
    /// </summary>
    public class MessageData : Base.DataContext
    {
        public MessageData(string connectionString, string user) : base(connectionString, user) { }

        private Dictionary<Guid, EventToProcess> Select(int batchSize, LogDatabase database, ProcessingState state)
        {
            var bodies = store.Read<MessageBody>("MessageBodies").ToLookup(b => b.EventId);
            var context = store.Read<ContextProperty>("ContextProperties").ToLookup(c => c.EventId);
            return store.Read<Event>("Events")
                .Where(e => e.ProcessingState == state && InDatabase(e.LogDateTime, database))
                .OrderBy(e => e.LogDateTime)
                .Take(batchSize)
                .ToDictionary(e => e.Id, e => new EventToProcess
                {
                    EventId = e.Id,
                    LogDatabase = database,
                    LogAgentValueId = e.AgentSourceId,
                    LogDateTime = e.LogDateTime,
                    MessageGUID = e.Id,
                    LocalInterchangeId = e.LocalInterchangeId,
                    ApplicationInterchangeId = e.ApplicationInterchangeId,
                    TotalSize = e.Size,
                    EndPointId = e.EndpointTypeId,
                    OriginalMessageTypeName = e.OriginalMessageTypeName,
                    EndPointDirection = (Direction)e.EndpointDirection,
                    EventDirection = e.EventDirection,
                    ProcessingState = e.ProcessingState,
                    ContextToProcess = new ContextToProcess { Context = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(context[e.Id].ToDictionary(c => c.Name, c => (object)c.Value))), IsCompressed = false },
                    BodiesToProcess = bodies[e.Id].Select(b => new BodyToProcess { BodyId = Guid.NewGuid(), Body = new SqlBytes(Compress(b.Body)), Size = b.Body?.LongLength }).ToList(),
                });
        }

        private static byte[] Compress(byte[] body)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                return output.ToArray();
            }
        }

        public Dictionary<Guid, EventToProcess> SelectMessagesToProcess(int batchSize, LogDatabase database) => Select(batchSize, database, ProcessingState.None);

        public Dictionary<Guid, EventToProcess> SelectEventsToBeCounted(int batchSize, LogDatabase database) => Select(batchSize, database, ProcessingState.Completed);
    }

    public class SearchFieldValue
    {
        public Guid EventId { get; set; }
        public int SearchFieldId { get; set; }
        public string Value { get; set; }
    }

    public class SearchFieldValues : Base.DataContext
    {
        public SearchFieldValues(string connectionString, string user) : base(connectionString, user) { }

        public void Delete(EventToProcess e) => store.Update<SearchFieldValue>("SearchFieldValues", rows => rows.RemoveAll(v => v.EventId == e.EventId));

        public int Insert(EventToProcess e, Dictionary<int, HashSet<string>> values)
        {
            var rows = values.SelectMany(v => v.Value.Select(value => new SearchFieldValue { EventId = e.EventId, SearchFieldId = v.Key, Value = value })).ToList();
            store.Update<SearchFieldValue>("SearchFieldValues", list => list.AddRange(rows));
            return rows.Count;
        }
    }

    public class LogPoints : Base.DataContext
    {
        public LogPoints(string connectionString, string user) : base(connectionString, user) { }

        /// <summary>
        /// Adds the counts to the stored log points of the same endpoint and message type.
        /// </summary>
        public List<LogPoint> Merge(List<LogPoint> points) => store.Update<LogPoint, List<LogPoint>>("LogPoints", rows =>
        {
            var saved = new List<LogPoint>();
            foreach (var point in points)
            {
                var row = rows.FirstOrDefault(r => r.EndPoint?.EndPointId == point.EndPoint?.EndPointId && r.MessageType?.MessageTypeId == point.MessageType?.MessageTypeId);
                if (row == null)
                {
                    point.LogPointId = rows.Select(r => r.LogPointId ?? 0).DefaultIfEmpty(0).Max() + 1;
                    rows.Add(row = point);
                }
                else
                {
                    row.Count += point.Count;
                    if (point.LastSeen > row.LastSeen || row.LastSeen == null) row.LastSeen = point.LastSeen;
                    if (point.FirstSeen < row.FirstSeen || row.FirstSeen == null) row.FirstSeen = point.FirstSeen;
                }
                saved.Add(row);
            }
            return saved;
        });
    }

    public class MessageContexts : Base.DataContext
    {
        public MessageContexts(string connectionString, string user) : base(connectionString, user) { }

        /// <summary>
        /// Replaces the event's context properties with the (compressed) context given.
        /// </summary>
        public void Update(byte[] compressedContext, Guid eventId, LogDatabase database)
        {
            var context = Packager.DecompressorFactory.Decompressor.DecompressContext(compressedContext, true);
            store.Update<ContextProperty>("ContextProperties", rows =>
            {
                rows.RemoveAll(c => c.EventId == eventId);
                rows.AddRange(context.Select(c => new ContextProperty { EventId = eventId, Name = c.Key, Value = Convert.ToString(c.Value) }));
            });
        }
    }

    /// <summary>
    /// The body of a fragmented message, put back together.
    /// </summary>
    public class MessageDataPartStream : Base.DataContext, IDisposable
    {
        private readonly Guid eventId;

        public MessageDataPartStream(string connectionString, Guid eventId, string user, LogDatabase database) : base(connectionString, user)
        {
            this.eventId = eventId;
        }

        public StreamReader GetMessageBodyStream()
        {
            var parts = store.Read<MessageBody>("MessageBodies").Where(b => b.EventId == eventId).OrderBy(b => b.Index).SelectMany(b => b.Body ?? new byte[0]).ToArray();
            return new StreamReader(new MemoryStream(parts), Encoding.UTF8);
        }

        public void Dispose() { }
    }
}

namespace IBSS.Libraries.Core.Helpers
{
    /// <summary>
    /// Counts log points per minute while a batch is processed.
    /// </summary>
    public class LogPointMetricHelper
    {
        public LogPointMetricHelper(string connectionString, string user) { }

        public List<LogPointMetric> CreateMetrics() => new List<LogPointMetric>();

        public void Add(LogPoint logPoint)
        {
            var minute = Common.Generic.DateTimes.StartOf(DateTime.UtcNow, Common.Generic.DateTimes.Unit.Minute);
            var metric = logPoint.Metrics.FirstOrDefault(m => m.Period == minute);
            if (metric == null) logPoint.Metrics.Add(metric = new LogPointMetric { Period = minute });
            metric.Count++;
        }

        /// <summary>
        /// Gives the saved log points the metrics counted for them.
        /// </summary>
        public void Complete(List<LogPoint> saved, Dictionary<KeyValuePair<int, int>, LogPoint> counted)
        {
            foreach (var point in saved)
            {
                var key = new KeyValuePair<int, int>(point.EndPoint?.EndPointId ?? 0, point.MessageType?.MessageTypeId ?? 0);
                if (counted.TryGetValue(key, out var source) && !ReferenceEquals(source, point)) point.Metrics.AddRange(source.Metrics);
            }
        }
    }

    public static class ContextPropertiesFiltersHelper
    {
        /// <summary>
        /// Removes every context property whose name an enabled filter matches; true when any was.
        /// </summary>
        public static bool RemoveContextProperties(ContextPropertiesFilters filters, ref IDictionary<string, object> contextProperties)
        {
            if (filters == null || !filters.Enabled || filters.Filters == null || contextProperties == null) return false;
            var removed = false;
            foreach (var filter in filters.Filters.Where(f => f.Enabled && !string.IsNullOrWhiteSpace(f.RegExFilter)))
            {
                var regex = new Regex(filter.RegExFilter, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(25));
                foreach (var key in contextProperties.Keys.Where(k => regex.IsMatch(k)).ToList())
                {
                    removed |= contextProperties.Remove(key);
                }
            }
            return removed;
        }
    }
}

namespace IBSS.Libraries.Core
{
    public class LogAgentManager : StoreManager<LogAgent>
    {
        public LogAgentManager(string connectionString, string user) : base(connectionString, user, "LogAgents") { }

        public List<LogAgent> GetAllActive() => All().Where(a => a.IsActive).ToList();

        public bool IsLogAgentBizTalkLogAgent(int logAgentValueId) => All().Any(a => a.LogAgentValueId == logAgentValueId && a.BizTalkLogAgent != null);
    }

    public class MessageTypeManager : StoreManager<MessageType>
    {
        public MessageTypeManager(string connectionString, string user) : base(connectionString, user, "MessageTypes") { }

        public MessageType CreateIfNotExists(string name, Guid correlationId) => store.Update<MessageType, MessageType>(table, rows =>
        {
            var row = rows.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (row == null) rows.Add(row = new MessageType { MessageTypeId = rows.Select(m => m.MessageTypeId ?? 0).DefaultIfEmpty(0).Max() + 1, Name = name });
            return row;
        });
    }

    public class MessageManager
    {
        private static readonly Regex Sensitive = new Regex("password|secret|pwd|apikey|token", RegexOptions.IgnoreCase);

        public MessageManager(string connectionString, string user) { }

        /// <summary>
        /// Masks the values of context properties whose names say they hold secrets.
        /// </summary>
        public IDictionary<string, object> ProtectContextValues(IDictionary<string, object> context)
        {
            foreach (var key in context.Keys.Where(k => Sensitive.IsMatch(k)).ToList())
            {
                context[key] = "********";
            }
            return context;
        }
    }

    public class CommentManager : StoreManager<Comment>
    {
        public CommentManager(string connectionString, string user) : base(connectionString, user, "Comments") { }

        public void Insert(Comment comment, int logDatabaseId, Guid correlationId) => Change(rows => rows.Add(comment));
    }

    public class EventManager : StoreManager<Event>
    {
        /// <summary>
        /// How long processed events are kept when the DaysToKeepEvents parameter is not set.
        /// </summary>
        public const int DefaultDaysToKeepEvents = 30;

        public EventManager(string connectionString, string user) : base(connectionString, user, "Events") { }

        private static bool In(Event e, LogDatabase db) => e.LogDateTime.UtcDateTime >= db.StartDate && (db.EndDate == null || e.LogDateTime.UtcDateTime < db.EndDate);

        private void DeleteEvents(Func<Event, bool> which)
        {
            var removed = new HashSet<Guid>();
            Change(rows => { foreach (var e in rows.Where(which).ToList()) { removed.Add(e.Id); rows.Remove(e); } });
            store.Update<MessageBody>("MessageBodies", rows => rows.RemoveAll(b => removed.Contains(b.EventId)));
            store.Update<ContextProperty>("ContextProperties", rows => rows.RemoveAll(c => removed.Contains(c.EventId)));
        }

        public void DeleteOldEventsAndData(LogDatabase db, LogAuditHelper log)
        {
            var days = int.TryParse(new SystemParameterManager(ConnectionString, user).GetByKey("DaysToKeepEvents")?.Value, out var d) ? d : DefaultDaysToKeepEvents;
            DeleteEvents(e => In(e, db) && e.LogDateTime < DateTimeOffset.UtcNow.AddDays(-days));
        }

        /// <summary>
        /// Removes events of the database that have neither bodies nor context, leaving those a
        /// tracking source may still be filling (newer than its last tracked time).
        /// </summary>
        public void DeleteOldEventsWithNoDataAndContext(LogDatabase db, LogAuditHelper log, List<LastDateTimeForTracked> lastDatesTracked)
        {
            var withData = new HashSet<Guid>(store.Read<MessageBody>("MessageBodies").Select(b => b.EventId).Concat(store.Read<ContextProperty>("ContextProperties").Select(c => c.EventId)));
            var tracked = lastDatesTracked?.Select(t => t.GetMinDateTime()).Where(t => t.HasValue).Select(t => t.Value).DefaultIfEmpty(DateTime.MaxValue).Min() ?? DateTime.MaxValue;
            DeleteEvents(e => In(e, db) && !withData.Contains(e.Id) && e.LogDateTime.UtcDateTime < tracked);
        }

        public void DeleteDuplicatedDataAndContext(LogDatabase db, LogAuditHelper log)
        {
            store.Update<MessageBody>("MessageBodies", rows =>
            {
                var duplicates = rows.GroupBy(b => (b.EventId, b.Index)).SelectMany(g => g.Skip(1)).ToList();
                duplicates.ForEach(b => rows.Remove(b));
            });
        }

        public void UpdateProcessedEvent(EventToProcess e, DefaultContextPropertyValues values) => Change(rows =>
        {
            foreach (var row in rows.Where(r => r.Id == e.EventId))
            {
                row.ProcessingState = values.ProcessingState;
                row.LogText = values.LogText ?? row.LogText;
                row.ApplicationInterchangeId = values.ApplicationInterchangeId ?? row.ApplicationInterchangeId;
            }
        });

        private string ConnectionString => "Data Source=" + store.Folder;
    }

    public class MessageDataManager : StoreManager<MessageBody>
    {
        public MessageDataManager(string connectionString, string user) : base(connectionString, user, "MessageBodies") { }

        /// <summary>
        /// Removes the bodies of the agents' events that still wait for their tracking data after
        /// that many days.
        /// </summary>
        public void DeleteMessageDataForMissingEvents(LogDatabase db, List<LogAgent> agents, int days, LogAuditHelper log)
        {
            var ids = agents.Select(a => a.LogAgentValueId).ToList();
            var missing = new HashSet<Guid>(store.Read<Event>("Events").Where(e => ids.Contains(e.AgentSourceId) && e.ProcessingState == ProcessingState.None && e.LogDateTime < DateTimeOffset.UtcNow.AddDays(-days)).Select(e => e.Id));
            Change(rows => rows.RemoveAll(b => missing.Contains(b.EventId)));
        }

        public int DeleteLogAudits(LogDatabase db, int days, LogAuditHelper log, Guid correlationId)
            => store.Update<LogAudit, int>("LogAudits", rows => rows.RemoveAll(a => a.Created < DateTime.UtcNow.AddDays(-days)));

        /// <summary>
        /// Corrects a body's stored size; the store keeps no size beside the bytes, so there is
        /// nothing to correct.
        /// </summary>
        public void Update(LogDatabase db, Guid eventId, Guid bodyId, long size) { }
    }

    public class RepositoryParameterManager : StoreManager<Parameter>
    {
        public RepositoryParameterManager(string connectionString, string user) : base(connectionString, user, "RepositoryParameters") { }

        public Parameter GetByKey(string key) => All().FirstOrDefault(p => p.Key == key);
    }
}

namespace IBSS.Libraries.Core
{
    public class SearchFieldExpressionTypeManager : StoreManager<SearchFieldExpressionType>
    {
        public SearchFieldExpressionTypeManager(string connectionString, string user) : base(connectionString, user, "SearchFieldExpressionTypes") { }

        /// <summary>
        /// The expression type of the plugin, created when the plugin is new.
        /// </summary>
        public SearchFieldExpressionType Register(Guid pluginGuid, string name, out bool created)
        {
            var isNew = false;
            var type = store.Update<SearchFieldExpressionType, SearchFieldExpressionType>(table, rows =>
            {
                var row = rows.FirstOrDefault(t => t.PluginGUID == pluginGuid);
                if (row == null)
                {
                    isNew = true;
                    rows.Add(row = new SearchFieldExpressionType { SearchFieldExpressionTypeId = rows.Select(t => t.SearchFieldExpressionTypeId ?? 0).DefaultIfEmpty(0).Max() + 1, PluginGUID = pluginGuid });
                }
                row.Name = name;
                row.IsDeleted = false;
                return row;
            });
            created = isNew;
            return type;
        }
    }
}
