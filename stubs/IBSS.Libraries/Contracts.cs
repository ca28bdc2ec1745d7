// Stand-in for the shared library's service and data contracts (IBSS.Libraries.Contracts.*).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;

namespace IBSS.Libraries.Contracts.LogApi.Data
{
    [DataContract(Namespace = "http://gallerel/logapi/data")]
    public class Event
    {
        [DataMember] public string ProcessingUser { get; set; }
        [DataMember] public Dictionary<string, string> KeyValues { get; set; }
        [DataMember] public byte[] Message { get; set; }
        [DataMember] public DateTimeOffset LogDateTime { get; set; }
        [DataMember] public int? EventNumber { get; set; }
        [DataMember] public string LogText { get; set; }
        [DataMember] public int LogStatusId { get; set; }
        [DataMember] public Guid ServiceInstanceActivityId { get; set; }
        [DataMember] public int? SequenceNo { get; set; }
        [DataMember] public long? ProcessingTime { get; set; }
        [DataMember] public Guid? LocalInterchangeId { get; set; }
        [DataMember] public string ProcessingMachineName { get; set; }
        [DataMember] public string ProcessName { get; set; }
        [DataMember] public string ProcessingModuleName { get; set; }
        [DataMember] public string ProcessingModuleType { get; set; }
        [DataMember] public string ApplicationInterchangeId { get; set; }
        [DataMember] public string EndPointUri { get; set; }
        [DataMember] public string EndPointName { get; set; }
        [DataMember] public string OriginalMessageTypeName { get; set; }
        [DataMember] public int EndPointDirection { get; set; }
        [DataMember] public int EndPointType { get; set; }
    }

    [DataContract(Namespace = "http://gallerel/logapi/data")]
    public class LogReceipt
    {
        [DataMember] public string EventId { get; set; }
        [DataMember] public LogStatus LogStatus { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
    }

    [DataContract(Namespace = "http://gallerel/logapi/data")]
    public enum LogStatus
    {
        [EnumMember] Success = 0,
        [EnumMember] Error = 1,
    }
}

namespace IBSS.Libraries.Contracts.LogApi
{
    [ServiceContract(Namespace = "http://gallerel/logapi")]
    public interface ILogApiService
    {
        [OperationContract]
        LogReceipt LogEvent(Event e, int logAgentId);
    }

    [ServiceContract(Namespace = "http://gallerel/logapi")]
    public interface ILogApiServiceOneWay
    {
        [OperationContract(IsOneWay = true)]
        void LogEvent(Event e, int logAgentId);
    }

    [ServiceContract(Namespace = "http://gallerel/logapi", SessionMode = SessionMode.Allowed)]
    public interface ILogApiServiceSessionful
    {
        [OperationContract]
        LogReceipt LogEvent(Event e, int logAgentId);
    }
}

namespace IBSS.Libraries.Contracts.ServiceContracts
{
    /// <summary>
    /// The core services' own operations, beside the base contract.
    /// </summary>
    [ServiceContract(Namespace = "http://gallerel/service")]
    public interface ICoreServices
    {
    }

    /// <summary>
    /// What every Gallerel service answers: its information, liveness, configuration and
    /// diagnostics.
    /// </summary>
    [ServiceContract(Namespace = "http://gallerel/service")]
    public interface IBaseContract
    {
        [OperationContract, WebGet(UriTemplate = "Information", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Information();

        [OperationContract, WebGet(UriTemplate = "Actions?filter={filter}", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Actions(string filter = "");

        [OperationContract, WebGet(UriTemplate = "Configuration", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection Configuration();

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Configuration", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ApiCollection SaveConfiguration(string configuration);

        [OperationContract, WebGet(UriTemplate = "Diagnostics?page={page}&numberOfItems={numberOfItems}&level={level}&fromDate={fromDate}&toDate={toDate}&filter={filter}", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsSearch(int page = 1, int numberOfItems = 25, int level = -1, string fromDate = "", string toDate = "", string filter = "");

        [OperationContract, WebGet(UriTemplate = "Diagnostics/Download", ResponseFormat = WebMessageFormat.Json)]
        ApiCollection DiagnosticsDownload();

        [OperationContract, WebGet(UriTemplate = "IsAlive", ResponseFormat = WebMessageFormat.Json)]
        bool IsAlive();
    }
}

namespace IBSS.Libraries.Contracts.LogRestApi
{
    /// <summary>
    /// An event as log agents post it to the REST log API.
    /// </summary>
    public class LogEvent
    {
        public string ProcessingUser { get; set; }
        public byte[] Body { get; set; }
        public List<byte[]> Bodies { get; set; }
        public Dictionary<string, string> Context { get; set; }
        public LogEventEventDirection? EventDirection { get; set; }
        [Required] public DateTimeOffset LogDateTime { get; set; }
        [Required] public int LogAgentValueId { get; set; }
        [Required] public string EndPointName { get; set; }
        [Required] public string EndPointUri { get; set; }
        [Required] public LogEventEndPointType EndPointTypeId { get; set; }
        [Required] public LogEventEndPointDirection EndPointDirection { get; set; }
        public string OriginalMessageTypeName { get; set; }
        public string LogText { get; set; }
        public int LogStatus { get; set; }
        public Guid? ServiceInstanceActivityId { get; set; }
        public Guid? LocalInterchangeId { get; set; }
        public int? EventNumber { get; set; }
        public int? SequenceNo { get; set; }
        public long? ProcessingTime { get; set; }
        public string ProcessingMachineName { get; set; }
        public string ProcessName { get; set; }
        public string ProcessingModuleName { get; set; }
        public string ProcessingModuleType { get; set; }
        public string ApplicationInterchangeId { get; set; }
    }

    public class LogReceipt
    {
        public Guid EventId { get; set; }
        public LogReceiptStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Ok and Success are the same status under the two names the callers use.
    /// </summary>
    public enum LogReceiptStatus
    {
        Ok = 0,
        Success = Ok,
        Error = 1,
    }

    public enum LogEventEventDirection
    {
        In_Ok = 1,
        Out_Ok = 2,
        Unknown_Ok = 3,
        In_Error = 4,
        Out_Error = 5,
        Unknown_Error = 6,
        In_Fault = 7,
        Out_Fault = 8,
        Unknown_Fault = 9,
        In_Warning = 10,
        Out_Warning = 11,
        Unknown_Warning = 12,
    }

    public enum LogEventEndPointType
    {
        Unknown = 0,
        File = 1,
        Ftp = 2,
        Http = 3,
        Soap = 4,
        Sql = 5,
        Queue = 6,
        Email = 7,
    }

    public enum LogEventEndPointDirection
    {
        Receive = 0,
        Sent = 1,
        TwoWayReceive = 2,
        TwoWaySend = 3,
    }

    public class LogEventEndPointTypeEnumName
    {
        public int EndPointTypeId { get; set; }
        public string EnumName { get; set; }
    }

    public class LogEventEndPointDirectionEnumName
    {
        public int EndPointDirection { get; set; }
        public string EnumName { get; set; }
    }

    public class LogEventEventDirectionEnumName
    {
        public int? EventDirection { get; set; }
        public string EnumName { get; set; }
    }
}
