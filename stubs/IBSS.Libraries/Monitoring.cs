// Stand-in for the shared library's monitoring models (IBSS.Libraries.Model.Config) and their
// managers (IBSS.Libraries.Core): rows of the JSON store, with the queries the services make.
using System;
using System.Collections.Generic;
using System.Linq;
using IBSS.Libraries.Common;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Interfaces;
using IBSS.Libraries.Model.Config.Tables;
using IBSS.Libraries.Model.Core.Events;
using IBSS.Libraries.Plugins.Core.AlarmPlugin.Models;
using Newtonsoft.Json;

namespace IBSS.Libraries.Model.Config.Tables
{
    /// <summary>
    /// The JSON store's table names.
    /// </summary>
    public static class Tables
    {
        public const string MonitorAgents = "MonitorAgents";
        public const string Categories = "Categories";
        public const string Applications = "Applications";
        public const string Resources = "Resources";
        public const string MonitorViews = "MonitorViews";
        public const string Alarms = "Alarms";
        public const string AlarmRecurrences = "AlarmRecurrences";
        public const string Stylesheets = "Stylesheets";
        public const string UserNotifications = "UserNotifications";
        public const string Integrations = "Integrations";
        public const string CustomFields = "CustomFields";
        public const string CustomMetaDatas = "CustomMetaDatas";
        public const string DistributedNotifications = "DistributedNotifications";
        public const string MonitorAgentConfigurationBackups = "MonitorAgentConfigurationBackups";
        public const string LogDatabases = "LogDatabases";
        public const string MonitorEvents = "MonitorEvents";
    }
}

namespace IBSS.Libraries.Model.Config.Interfaces
{
    /// <summary>
    /// A row that a monitor agent reports: categories, applications and resources.
    /// </summary>
    public interface IMonitorAgentItem
    {
        int? MonitorAgentId { get; set; }
        bool IsDeleted { get; set; }
    }
}

namespace IBSS.Libraries.Model.Core.Events
{
    /// <summary>
    /// A monitoring event kept in a log database.
    /// </summary>
    public class MonitorEvent
    {
        public Guid Id { get; set; }
        public int LogDatabaseId { get; set; }
        public int? ResourceId { get; set; }
        public DateTime LogDateTime { get; set; }
        public string LogText { get; set; }
    }
}

namespace IBSS.Libraries.Model.Config
{
    public enum ConnectionType { Default, ServiceBusRelay }

    /// <summary>
    /// Ordered from the best to the worst, so that the greater of two is the worse.
    /// </summary>
    public enum MonitorStatusCode
    {
        Inactive = 0,
        OK = 1,
        Warning = 2,
        Unavailable = 3,
        ConnectionError = 4,
        CONNECTIONERROR = ConnectionError,
        MessageError = 5,
        Error = 6,
        UNKNOWN = 7,
    }

    public enum MonitorConnectionErrorCode { None, MonitorAgentNotAvailable }

    public enum AlarmTriggerTypes { StatusChange, RepeatInterval }

    public enum TimeUnit { Seconds, Minutes, Hours, Days, Weeks, Months, Years }

    public enum StylesheetTemplateType { XSLT, Liquid }

    public enum NotificationType { AlarmStatus }

    public class TimeInterval
    {
        public TimeUnit Unit { get; set; }
        public int Quantity { get; set; }
    }

    public class MonitorAgent
    {
        public int? MonitorAgentId { get; set; }
        public string Name { get; set; }
        public int PollingInterval { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public string ServiceURL { get; set; }
        public int? Timeout { get; set; }
        public bool AuthenticationEnabled { get; set; }
        public string AuthenticationKey { get; set; }
        public bool IsDeleted { get; set; }
        public string LogText { get; set; }
        public int? RetryCount { get; set; }
        public int? RetryInterval { get; set; }
        public string Environment { get; set; }
        public string Server { get; set; }
        public string Version { get; set; }
        public string AgentType { get; set; }
        public bool IsSupportingMetrics { get; set; }
        public bool IsSupportingDynamicValues { get; set; }
        public bool IsAlive { get; set; }
        public DateTime? LastSync { get; set; }
        [JsonIgnore] public List<Category> Categories { get; set; } = new List<Category>();
        [JsonIgnore] public List<Application> Applications { get; set; } = new List<Application>();
        [JsonIgnore] public List<Resource> Resources { get; set; } = new List<Resource>();
    }

    public class Category : IMonitorAgentItem
    {
        public int? CategoryId { get; set; }
        public int? MonitorAgentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Application : IMonitorAgentItem
    {
        public int? ApplicationId { get; set; }
        public int? MonitorAgentId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Resource : IMonitorAgentItem
    {
        public int? ResourceId { get; set; }
        public int? MonitorAgentId { get; set; }
        public string Name { get; set; }
        public int? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int? ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public MonitorStatusCode StatusCode { get; set; }
        public MonitorStatusCode ExpectedStatusCode { get; set; }
        public string LogText { get; set; }
        public MonitorConnectionErrorCode ErrorCode { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? LastUpdated { get; set; }
    }

    public class Stylesheet
    {
        public int? StylesheetId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Template { get; set; }
        public StylesheetTemplateType TemplateType { get; set; }
    }

    public class AlarmRecurrence
    {
        public int AlarmId { get; set; }
        public int MonitorViewId { get; set; }
        public bool TemporarilyDisableRecurrence { get; set; }
        public MonitorStatusCode LastSentStatusCode { get; set; }
        public DateTime LastSent { get; set; }
        public TimeInterval WarningTimeInterval { get; set; }
        public TimeInterval ErrorTimeInterval { get; set; }
        public TimeInterval OkTimeInterval { get; set; }
        public TimeInterval UnavailableTimeInterval { get; set; }
        public TimeInterval ConnectionErrorTimeInterval { get; set; }
    }

    public class Alarm
    {
        public int? AlarmId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Settings { get; set; }
        public string SpecificOptions { get; set; }
        public int? SpecificStylesheetId { get; set; }
        public int? StylesheetId { get; set; }
        public Stylesheet Stylesheet { get; set; }
        public bool UsingStylesheet { get; set; }
        public bool AllowRecurrence { get; set; }
        public AlarmTriggerTypes AlarmTriggerType { get; set; }
        public AlarmRecurrence Recurrence { get; set; }
    }

    public class MonitorView
    {
        public int? MonitorViewId { get; set; }
        public string Name { get; set; }
        public MonitorStatusCode? StatusCode { get; set; }
        public List<int> ResourceIds { get; set; } = new List<int>();
        public List<Alarm> Alarms { get; set; } = new List<Alarm>();
        [JsonIgnore] public List<Resource> Resources { get; set; } = new List<Resource>();
        [JsonIgnore] public List<Integration> Integrations { get; set; } = new List<Integration>();
    }

    public class MonitorStatus
    {
        public int MessageViewId { get; set; }
        public MonitorStatusCode? StatusCode { get; set; }
    }

    public class Integration
    {
        public int? IntegrationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
        public bool IsActive { get; set; }
        public List<int> MonitorViewIds { get; set; } = new List<int>();
        public List<int> ServiceIds { get; set; } = new List<int>();
        [JsonIgnore] public List<Service> Services { get; set; } = new List<Service>();
        [JsonIgnore] public List<Contract> Contracts { get; set; } = new List<Contract>();
        [JsonIgnore] public List<CustomField> CustomFields { get; set; } = new List<CustomField>();
        [JsonIgnore] public List<CustomMetaData> CustomMetaDatas { get; set; } = new List<CustomMetaData>();
    }

    public class CustomField
    {
        public int? CustomFieldId { get; set; }
        public int IntegrationId { get; set; }
        public int? ServiceId { get; set; }
        public int? ContractId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CustomMetaData
    {
        public int? CustomMetaDataId { get; set; }
        public int IntegrationId { get; set; }
        public int? ServiceId { get; set; }
        public int? ContractId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Who is told about which monitor views; an inactive subscription means the views are in
    /// maintenance.
    /// </summary>
    public class UserNotification
    {
        public int? UserNotificationId { get; set; }
        public string UserName { get; set; }
        public bool IsActive { get; set; }
        public List<int> MonitorViewIds { get; set; } = new List<int>();
        [JsonIgnore] public List<MonitorView> MonitorViews => MonitorViewIds.Select(id => new MonitorView { MonitorViewId = id }).ToList();
    }

    public class DistributedNotification
    {
        public Guid CorrelationId { get; set; }
        public NotificationType NotificationType { get; set; }
        public int MonitorViewId { get; set; }
        public int? AlarmId { get; set; }
        public DateTime LogDateTime { get; set; }
        public string LogText { get; set; }
        public AlarmHistoryStatusCode StatusCode { get; set; }
    }

    public class MonitorAgentConfigurationBackup
    {
        public int? MonitorAgentConfigurationBackupId { get; set; }
        public MonitorAgent MonitorAgent { get; set; }
        public byte[] Configuration { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
        public string Version { get; set; }
        public DateTime Created { get; set; }
    }

    public class LogDatabase
    {
        public int? LogDatabaseId { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string Description { get; set; }
        public bool IsRemoteServer { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsActive { get; set; }
        public bool IsAvailable { get; set; } = true;
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public string DatabaseOnServerToString() => $"[{Database}] on [{Server}]";

        public string GetConnectionString() => $"Data Source={Server};Initial Catalog={Database};Integrated Security=True";
    }
}

namespace IBSS.Libraries.Core
{
    /// <summary>
    /// Shared reading and writing of one table of the store.
    /// </summary>
    public abstract class StoreManager<T>
    {
        protected readonly JsonStore store;
        protected readonly string user;
        protected readonly string table;

        protected StoreManager(string connectionString, string user, string table)
        {
            store = new JsonStore(connectionString);
            this.user = user;
            this.table = table;
        }

        protected List<T> All() => store.Read<T>(table);

        protected void Change(Action<List<T>> change) => store.Update(table, change);

        /// <summary>
        /// Inserts the rows, giving each row without an id the next free one.
        /// </summary>
        protected void InsertWithIds(IEnumerable<T> rows, Func<T, int?> getId, Action<T, int> setId)
        {
            Change(list =>
            {
                var next = list.Select(getId).Where(i => i.HasValue).Select(i => i.Value).DefaultIfEmpty(0).Max() + 1;
                foreach (var row in rows)
                {
                    if (!getId(row).HasValue) setId(row, next++);
                    list.Add(row);
                }
            });
        }

        protected void Replace(IEnumerable<T> rows, Func<T, int?> getId)
        {
            var byId = rows.ToDictionary(r => getId(r).Value);
            Change(list =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    if (byId.TryGetValue(getId(list[i]) ?? -1, out var row)) list[i] = row;
                }
            });
        }
    }

    public class MonitorAgentManager : StoreManager<MonitorAgent>
    {
        public MonitorAgentManager(string connectionString, string user) : base(connectionString, user, Tables.MonitorAgents) { }

        public List<MonitorAgent> GetAllActive() => All().Where(a => !a.IsDeleted).ToList();

        public MonitorAgent GetById(int id, bool includeDeleted = false) => All().FirstOrDefault(a => a.MonitorAgentId == id && (includeDeleted || !a.IsDeleted));

        private void Edit(MonitorAgent agent, Action<MonitorAgent> change) => Change(list => list.Where(a => a.MonitorAgentId == agent.MonitorAgentId).ToList().ForEach(change));

        public void AliveStatus(MonitorAgent agent, bool alive) => Edit(agent, a => a.IsAlive = alive);

        public void SaveLogText(MonitorAgent agent, string logText) => Edit(agent, a => a.LogText = logText);

        /// <summary>
        /// Saves what the agent reported about itself.
        /// </summary>
        public void SaveSync(MonitorAgent agent, Guid correlationId) => Edit(agent, a =>
        {
            a.Environment = agent.Environment;
            a.Server = agent.Server;
            a.Version = agent.Version;
            a.AgentType = agent.AgentType;
            a.IsSupportingMetrics = agent.IsSupportingMetrics;
            a.IsSupportingDynamicValues = agent.IsSupportingDynamicValues;
            a.LastSync = DateTime.UtcNow;
        });
    }

    public abstract class MonitorAgentItemManager<T> : StoreManager<T> where T : class, IMonitorAgentItem
    {
        private readonly Func<T, int?> getId;
        private readonly Action<T, int> setId;

        protected MonitorAgentItemManager(string connectionString, string user, string table, Func<T, int?> getId, Action<T, int> setId) : base(connectionString, user, table)
        {
            this.getId = getId;
            this.setId = setId;
        }

        public List<T> GetByMonitorAgentId(int monitorAgentId) => All().Where(r => r.MonitorAgentId == monitorAgentId).ToList();

        public List<T> GetActiveByMonitorAgentId(int monitorAgentId) => All().Where(r => r.MonitorAgentId == monitorAgentId && !r.IsDeleted).ToList();

        public void Insert(T row, Guid correlationId) => BulkInsert(new List<T> { row }, correlationId);

        public void Update(T row, Guid correlationId) => BulkUpdate(new List<T> { row }, correlationId);

        public void Delete(T row, Guid correlationId) => BulkDelete(new List<T> { row }, correlationId);

        public void BulkInsert(List<T> rows, Guid correlationId) => InsertWithIds(rows, getId, setId);

        public void BulkUpdate(List<T> rows, Guid correlationId) => Replace(rows, getId);

        /// <summary>
        /// Marks the rows deleted; they stay for the history.
        /// </summary>
        public void BulkDelete(List<T> rows, Guid correlationId)
        {
            rows.ForEach(r => r.IsDeleted = true);
            Replace(rows, getId);
        }
    }

    public class CategoryManager : MonitorAgentItemManager<Category>
    {
        public CategoryManager(string connectionString, string user) : base(connectionString, user, Tables.Categories, c => c.CategoryId, (c, id) => c.CategoryId = id) { }
    }

    public class ApplicationManager : MonitorAgentItemManager<Application>
    {
        public ApplicationManager(string connectionString, string user) : base(connectionString, user, Tables.Applications, a => a.ApplicationId, (a, id) => a.ApplicationId = id) { }
    }

    public class ResourceManager : MonitorAgentItemManager<Resource>
    {
        public ResourceManager(string connectionString, string user) : base(connectionString, user, Tables.Resources, r => r.ResourceId, (r, id) => r.ResourceId = id) { }

        /// <summary>
        /// The live resources of a monitor view.
        /// </summary>
        public List<Resource> GetAllByMessageViewId(int monitorViewId)
        {
            var ids = store.Read<MonitorView>(Tables.MonitorViews).FirstOrDefault(v => v.MonitorViewId == monitorViewId)?.ResourceIds ?? new List<int>();
            return All().Where(r => r.ResourceId.HasValue && ids.Contains(r.ResourceId.Value) && !r.IsDeleted).ToList();
        }
    }

    public class MonitorViewManager : StoreManager<MonitorView>
    {
        public MonitorViewManager(string connectionString, string user) : base(connectionString, user, Tables.MonitorViews) { }

        public List<MonitorView> GetMonitorViewsByRecurrence() => All().Where(v => v.Alarms.Any(a => a.AllowRecurrence)).ToList();

        public List<MonitorView> GetMonitorViewsByResource(int resourceId) => All().Where(v => v.ResourceIds.Contains(resourceId)).ToList();

        /// <summary>
        /// Each view's status: the worst of its live resources, or none when it has none.
        /// </summary>
        public List<MonitorStatus> GetAllStatus()
        {
            var resources = store.Read<Resource>(Tables.Resources).Where(r => !r.IsDeleted && r.ResourceId.HasValue).ToDictionary(r => r.ResourceId.Value);
            return All().Select(v =>
            {
                var codes = v.ResourceIds.Where(resources.ContainsKey).Select(id => resources[id].ExpectedStatusCode).ToList();
                return new MonitorStatus { MessageViewId = v.MonitorViewId.Value, StatusCode = codes.Count == 0 ? (MonitorStatusCode?)null : codes.Max() };
            }).ToList();
        }
    }

    public class AlarmManager : StoreManager<Alarm>
    {
        public AlarmManager(string connectionString, string user) : base(connectionString, user, Tables.Alarms) { }

        public Alarm GetById(int alarmId)
        {
            var alarm = All().FirstOrDefault(a => a.AlarmId == alarmId);
            if (alarm?.StylesheetId != null)
            {
                alarm.Stylesheet = store.Read<Stylesheet>(Tables.Stylesheets).FirstOrDefault(s => s.StylesheetId == alarm.StylesheetId);
            }
            return alarm;
        }

        public AlarmRecurrence GetRecurrenceForAlarmInMonitorView(int alarmId, int monitorViewId)
            => store.Read<AlarmRecurrence>(Tables.AlarmRecurrences).FirstOrDefault(r => r.AlarmId == alarmId && r.MonitorViewId == monitorViewId);

        public void SetSentForAlarmInMonitorView(int alarmId, int monitorViewId, MonitorStatusCode status, DateTime sentUtc)
        {
            store.Update<AlarmRecurrence>(Tables.AlarmRecurrences, rows =>
            {
                var row = rows.FirstOrDefault(r => r.AlarmId == alarmId && r.MonitorViewId == monitorViewId);
                if (row == null)
                {
                    rows.Add(row = new AlarmRecurrence { AlarmId = alarmId, MonitorViewId = monitorViewId });
                }
                row.LastSentStatusCode = status;
                row.LastSent = sentUtc;
            });
        }
    }

    public class StylesheetManager : StoreManager<Stylesheet>
    {
        public StylesheetManager(string connectionString, string user) : base(connectionString, user, Tables.Stylesheets) { }

        public Stylesheet GetById(int stylesheetId) => All().FirstOrDefault(s => s.StylesheetId == stylesheetId);
    }

    public class UserNotificationManager : StoreManager<UserNotification>
    {
        public UserNotificationManager(string connectionString, string user) : base(connectionString, user, Tables.UserNotifications) { }

        /// <summary>
        /// The subscriptions on any of the views (all views when none are named), of one user when
        /// named, the inactive ones when asked.
        /// </summary>
        public List<UserNotification> GetByMonitorViewIds(List<int> monitorViewIds, string userName, bool inactive)
            => All().Where(n => (monitorViewIds == null || n.MonitorViewIds.Any(monitorViewIds.Contains))
                                && (userName == null || n.UserName == userName)
                                && n.IsActive != inactive).ToList();
    }

    public partial class IntegrationManager : StoreManager<Integration>
    {
        public IntegrationManager(string connectionString, string user) : base(connectionString, user, Tables.Integrations) { }

        public List<Integration> GetAllActiveByMessageViewId(int monitorViewId) => All().Where(i => i.IsActive && i.MonitorViewIds.Contains(monitorViewId)).ToList();
    }

    public partial class CustomFieldManager : StoreManager<CustomField>
    {
        public CustomFieldManager(string connectionString, string user) : base(connectionString, user, Tables.CustomFields) { }

        public List<CustomField> GetCustomFieldsByIntegrationId(int integrationId) => All().Where(f => f.IntegrationId == integrationId).ToList();
    }

    public partial class CustomMetaDataManager : StoreManager<CustomMetaData>
    {
        public CustomMetaDataManager(string connectionString, string user) : base(connectionString, user, Tables.CustomMetaDatas) { }

        public List<CustomMetaData> GetCustomMetaDatasByIntegrationId(int integrationId) => All().Where(f => f.IntegrationId == integrationId).ToList();
    }

    public class DistributedNotificationManager : StoreManager<DistributedNotification>
    {
        public DistributedNotificationManager(string connectionString, string user) : base(connectionString, user, Tables.DistributedNotifications) { }

        public void Insert(DistributedNotification notification, Guid correlationId) => Change(rows => rows.Add(notification));
    }

    public class MonitorAgentConfigurationBackupManager : StoreManager<MonitorAgentConfigurationBackup>
    {
        /// <summary>
        /// How many backups of one agent Cleanup keeps.
        /// </summary>
        public const int BackupsKept = 10;

        public MonitorAgentConfigurationBackupManager(string connectionString, string user) : base(connectionString, user, Tables.MonitorAgentConfigurationBackups) { }

        /// <summary>
        /// The latest backup of each agent, without its configuration bytes.
        /// </summary>
        public List<MonitorAgentConfigurationBackup> GetAllLightLatest() => All()
            .GroupBy(b => b.MonitorAgent.MonitorAgentId)
            .Select(g => g.OrderByDescending(b => b.Created).First())
            .Select(b => { b.Configuration = null; return b; })
            .ToList();

        public void Insert(MonitorAgentConfigurationBackup backup, Guid correlationId)
        {
            backup.Created = DateTime.UtcNow;
            InsertWithIds(new[] { backup }, b => b.MonitorAgentConfigurationBackupId, (b, id) => b.MonitorAgentConfigurationBackupId = id);
        }

        public void Cleanup(Guid correlationId) => Change(rows =>
        {
            var keep = new HashSet<MonitorAgentConfigurationBackup>(rows.GroupBy(b => b.MonitorAgent.MonitorAgentId).SelectMany(g => g.OrderByDescending(b => b.Created).Take(BackupsKept)));
            rows.RemoveAll(b => !keep.Contains(b));
        });
    }

    public partial class LogDatabasesManager : StoreManager<LogDatabase>
    {
        public LogDatabasesManager(string connectionString, string user) : base(connectionString, user, Tables.LogDatabases)
        {
            ConnectionString = connectionString;
        }

        protected string ConnectionString { get; }

        public List<LogDatabase> GetAll() => All();

        public bool IsAvailable(LogDatabase database) => All().Any(d => d.LogDatabaseId == database.LogDatabaseId && d.IsAvailable);
    }

    public class MonitorEventManager : StoreManager<MonitorEvent>
    {
        public MonitorEventManager(string connectionString, string user) : base(connectionString, user, Tables.MonitorEvents) { }

        /// <summary>
        /// Removes the monitor events kept in that log database.
        /// </summary>
        public void DeleteOldMonitorEvents(LogDatabase database, Guid correlationId) => Change(rows => rows.RemoveAll(e => e.LogDatabaseId == database.LogDatabaseId));
    }
}
