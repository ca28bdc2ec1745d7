// Stand-in for the shared library's data managers (IBSS.Libraries.Core): each keeps its rows in the
// JSON store named by the connection string.
using System;
using System.Collections.Generic;
using System.Linq;
using IBSS.Libraries.Common;
using IBSS.Libraries.Core.Exceptions;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;

namespace IBSS.Libraries.Core.Exceptions
{
    /// <summary>
    /// The log store refused an event.
    /// </summary>
    [Serializable]
    public class LogAPIException : Exception
    {
        public LogAPIException(string message) : base(message) { }
        public LogAPIException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace IBSS.Libraries.Core
{
    public static class SystemParameterKeys
    {
        public const string ContextPropertiesFilters = "ContextPropertiesFilters";
        public const string ProductArtifactsPath = "ProductArtifactsPath";
        public const string CleanUpTimerInterval = "CleanUpTimerInterval";
        public const string CustomerName = "CustomerName";
        public const string ProductKey = "ProductKey";
        public const string DaysToKeepMonitorEvents = "DaysToKeepMonitorEvents";
        public const string EnvironmentName = "EnvironmentName";
        public const string Version = "Version";
        public const string AllowRepositoryAutomapping = "AllowRepositoryAutomapping";
        public const string AvailabilityGroupBackupPath = "AvailabilityGroupBackupPath";
        public const string DatabaseMaintenance = "DatabaseMaintenance";
        public const string DaysToKeepLogAudits = "DaysToKeepLogAudits";
        public const string DaysToSplitDatabaseOn = "DaysToSplitDatabaseOn";
        public const string EDIMessageTypeParseString = "EDIMessageTypeParseString";
        public const string ImLogAccessRoles = "ImLogAccessRoles";
        public const string ImLogLocations = "ImLogLocations";
        public const string ImLogServiceUsers = "ImLogServiceUsers";
        public const string LogDatabaseName = "LogDatabaseName";
        public const string LogDatabaseRecovery = "LogDatabaseRecovery";
        public const string MessageProcessingBatchSize = "MessageProcessingBatchSize";
        public const string MessageProcessingMaxBodySize = "MessageProcessingMaxBodySize";
        public const string MissingEventsDays = "MissingEventsDays";
        public const string SearchFieldExpressionTypesPluginFolder = "SearchFieldExpressionTypesPluginFolder";
        public const string SizeToSplitDatabaseOn = "SizeToSplitDatabaseOn";
        public const string SqlPackageExecutable = "SqlPackageExecutable";
    }

    public class AuditManager
    {
        private readonly JsonStore store;
        private readonly string user;

        public AuditManager(string connectionString, string user)
        {
            store = new JsonStore(connectionString);
            this.user = user;
        }

        /// <summary>
        /// Appends an audit row and returns it.
        /// </summary>
        public LogAudit Save(string message, LogAuditLevel level)
        {
            return Save(new LogAudit { Id = Guid.NewGuid(), Message = message, LogAuditLevel = level, Created = DateTime.UtcNow });
        }

        public LogAudit Save(LogAudit audit)
        {
            audit.CreatedBy = audit.CreatedBy ?? user;
            store.Update<LogAudit>("LogAudits", rows => rows.Add(audit));
            return audit;
        }
    }

    public class SystemParameterManager
    {
        private readonly JsonStore store;
        private readonly string user;

        public SystemParameterManager(string connectionString, string user)
        {
            store = new JsonStore(connectionString);
            this.user = user;
        }

        /// <summary>
        /// The stored parameter of that key, or null when there is none.
        /// </summary>
        public SystemParameter GetByKey(string key) => store.Read<SystemParameter>("SystemParameters").FirstOrDefault(p => p.Key == key);

        /// <summary>
        /// Adds the parameter, or replaces the one with its key.
        /// </summary>
        public SystemParameter Save(SystemParameter parameter, Guid correlationId) => Save(parameter);

        public SystemParameter Save(SystemParameter parameter)
        {
            parameter.Changed = DateTime.UtcNow;
            parameter.ChangedBy = user;
            store.Update<SystemParameter>("SystemParameters", rows =>
            {
                rows.RemoveAll(p => p.Key == parameter.Key);
                rows.Add(parameter);
            });
            return parameter;
        }
    }

    /// <summary>
    /// Writes events from log agents into the log store: the event, its message bodies and its
    /// context properties. An event without a time, or from a log agent source the store does not
    /// know, is refused, as is one the store cannot write.
    /// </summary>
    public class ExternalLogManager
    {
        private readonly JsonStore store;
        private readonly string user;

        public ExternalLogManager(string connectionString, string user)
        {
            store = new JsonStore(connectionString);
            this.user = user;
        }

        public Guid? Log(Event evt, byte[] message, IDictionary<string, string> context, Guid correlationId)
            => Log(evt, message == null ? new List<byte[]>() : new List<byte[]> { message }, context, correlationId);

        public Guid? Log(Event evt, List<byte[]> bodies, IDictionary<string, string> context, Guid correlationId)
        {
            if (evt == null)
            {
                throw new LogAPIException("No event was given.");
            }
            if (evt.LogDateTime == default(DateTimeOffset))
            {
                throw new LogAPIException("The event has no LogDateTime.");
            }

            try
            {
                if (!store.Read<LogAgentSource>("LogAgentSources").Any(s => s.Id == evt.AgentSourceId))
                {
                    throw new LogAPIException($"The log agent source {evt.AgentSourceId} is not known.");
                }

                var id = Common.Generic.SequentialGuid.NewSequentialGuid();
                evt.Id = id;
                evt.CorrelationId = correlationId;
                evt.Created = DateTime.UtcNow;
                evt.CreatedBy = user;
                store.Update<Event>("Events", rows => rows.Add(evt));
                store.Update<MessageBody>("MessageBodies", rows => rows.AddRange((bodies ?? new List<byte[]>()).Select((b, i) => new MessageBody { EventId = id, Index = i, Body = b })));
                store.Update<ContextProperty>("ContextProperties", rows => rows.AddRange((context ?? new Dictionary<string, string>()).Select(c => new ContextProperty { EventId = id, Name = c.Key, Value = c.Value })));
                return id;
            }
            catch (LogAPIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new LogAPIException("The event could not be stored: " + ex.Message, ex);
            }
        }
    }
}
