// Stand-in for the shared library's models (IBSS.Libraries.Model.*): rows of the config and log
// stores.
using System;
using System.Collections.Generic;

namespace IBSS.Libraries.Model.Config
{
    public class Parameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class SystemParameter : Parameter
    {
        public string Description { get; set; }
        public DateTime? Changed { get; set; }
        public string ChangedBy { get; set; }
    }
}

namespace IBSS.Libraries.Model.Config.SystemParameters
{
    /// <summary>
    /// The ContextPropertiesFilters parameter: regular expressions naming context properties that
    /// are not kept.
    /// </summary>
    public class ContextPropertiesFilters
    {
        public bool Enabled { get; set; }
        public IEnumerable<ContextPropertiesFilter> Filters { get; set; }
    }

    public class ContextPropertiesFilter
    {
        public bool Enabled { get; set; }
        public string RegExFilter { get; set; }
    }
}

namespace IBSS.Libraries.Model.Core
{
    public enum ArtifactTypes
    {
        LogAPI,
        MonitoringService,
    }
}

namespace IBSS.Libraries.Model.Log
{
    public enum LogAuditLevel
    {
        LogInformation = 0,
        Information = LogInformation,
        LogWarning = 1,
        Warning = LogWarning,
        LogError = 2,
        Error = LogError,
        Errors = LogError,
        LogFatal = 3,
        Critical = LogFatal,
        Event = 4,
    }

    [Flags]
    public enum EventDirection
    {
        ReceivePortRequest = 1,
        ReceivePortResponse = 2,
        SendPortRequest = 4,
        SendPortResponse = 8,
        SolicitPortRequest = 16,
        SolicitPortResponse = 32,
        OrchestrationPortRequest = 64,
        OrchestrationPortResponse = 128,
        RelayPortRequest = 256,
        PipelinePortOut = 512,
    }

    public enum ProcessingState
    {
        None = 0,
        Inbound,
        Outbound,
        Counted,
        Completed,
        CompletedWithWarnings,
        Failed,
    }

    public enum LogAuditStatus
    {
        None,
        Pending,
        Ongoing,
        Completed,
        Success,
        Information,
        Warning,
        Error,
        Failure,
        Failed,
    }

    public class LogAudit
    {
        public Guid Id { get; set; }
        public Guid CorrelationId { get; set; }
        public string Application { get; set; }
        public string Operation { get; set; }
        public string Message { get; set; }
        public LogAuditStatus LogAuditStatus { get; set; }
        public LogAuditLevel LogAuditLevel { get; set; }
        public double Duration { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
    }

    public class LogAgentSource
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// An event in the log store.
    /// </summary>
    public class Event
    {
        public Guid Id { get; set; }
        public Guid CorrelationId { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTimeOffset LogDateTime { get; set; }
        public int AgentSourceId { get; set; }
        public string EndpointName { get; set; }
        public string EndpointUri { get; set; }
        public int EndpointTypeId { get; set; }
        public int EndpointDirection { get; set; }
        public string OriginalMessageTypeName { get; set; }
        public EventDirection? EventDirection { get; set; }
        public int? NumberOfMessageBodies { get; set; }
        public int? EventNumber { get; set; }
        public string LogText { get; set; }
        public int LogStatusId { get; set; }
        public Guid ServiceInstanceActivityId { get; set; }
        public int? SequenceNo { get; set; }
        public string ProcessingMachineName { get; set; }
        public string ProcessName { get; set; }
        public string ProcessingModuleName { get; set; }
        public string ProcessingModuleType { get; set; }
        public string ApplicationInterchangeId { get; set; }
        public Guid? LocalInterchangeId { get; set; }
        public long? ProcessingTime { get; set; }
        public ProcessingState ProcessingState { get; set; }
        public int ProcessingStateValue { get; set; }
        public long? Size { get; set; }
    }

    public class MessageBody
    {
        public Guid EventId { get; set; }
        public int Index { get; set; }
        public byte[] Body { get; set; }
    }

    public class ContextProperty
    {
        public Guid EventId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
