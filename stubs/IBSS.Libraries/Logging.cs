// Stand-in for the shared library's log-store models and helpers that the logging service uses
// (IBSS.Libraries.Model.Log.MessageProcessing, Model.Config search fields and repository,
// Common.*): the rows and pure helpers. The parts that only wrap SQL Server are in SqlServer.cs.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Log;
using Newtonsoft.Json;

namespace IBSS.Libraries.Model.Log.MessageProcessing
{
    public class ContextToProcess
    {
        public byte[] Context { get; set; }
        public bool IsCompressed { get; set; }
    }

    public class BodyToProcess
    {
        public Guid BodyId { get; set; }
        public bool IsFragmented { get; set; }
        public SqlBytes Body { get; set; }
        public long? Size { get; set; }
    }

    /// <summary>
    /// An event waiting in a log database to be processed.
    /// </summary>
    public class EventToProcess
    {
        public Guid EventId { get; set; }
        public LogDatabase LogDatabase { get; set; }
        public int LogAgentValueId { get; set; }
        public DateTimeOffset LogDateTime { get; set; }
        public ContextToProcess ContextToProcess { get; set; }
        public List<BodyToProcess> BodiesToProcess { get; set; } = new List<BodyToProcess>();
        public Guid? MessageGUID { get; set; }
        public Guid? LocalInterchangeId { get; set; }
        public string ApplicationInterchangeId { get; set; }
        public long? TotalSize { get; set; }
        public int? EndPointId { get; set; }
        public int? MessageTypeId { get; set; }
        public string OriginalMessageTypeName { get; set; }
        public Direction EndPointDirection { get; set; }
        public EventDirection? EventDirection { get; set; }
        public ProcessingState ProcessingState { get; set; }
        public bool IsProbablyXML { get; set; }
        public bool IsProbablyJSON { get; set; }
    }

    /// <summary>
    /// What processing found for the default context properties of one event.
    /// </summary>
    public class DefaultContextPropertyValues
    {
        public ProcessingState ProcessingState { get; set; }
        public int MessageTypeId { get; set; }
        public Guid InterchangeIdGuid { get; set; }
        public string ApplicationInterchangeId { get; set; }
        public string LogText { get; set; }
        public long? LogStatus { get; set; }
        public string ProcessingServerName { get; set; }
    }
}

namespace IBSS.Libraries.Model.Config
{
    /// <summary>
    /// The directions of endpoints and of services: the numbers match the REST API's
    /// LogEventEndPointDirection.
    /// </summary>
    public enum Direction
    {
        Receive = 0,
        Received = Receive,
        Send = 1,
        Sent = Send,
        TwoWayReceive = 2,
        ReceiveReverse = TwoWayReceive,
        TwoWaySend = 3,
        TwoWaySent = TwoWaySend,
        SendReverse = TwoWaySend,
        RouteFail = 4,
        Error = 5,
    }

    public class MessageType
    {
        public int? MessageTypeId { get; set; }
        public string Name { get; set; }
    }

    public class EndPoint
    {
        public int? EndPointId { get; set; }
        public string Name { get; set; }
        public Direction DirectionId { get; set; }
    }

    public class LogAgent
    {
        public int LogAgentValueId { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public BizTalkLogAgent.BizTalkLogAgent BizTalkLogAgent { get; set; }
    }

    public enum KnownSearchFieldDataTypes
    {
        String,
        Integer,
        LongInteger,
        RealNonEU,
        Real,
        Guid,
        DateTime,
    }

    public class SearchFieldExpressionType
    {
        public int? SearchFieldExpressionTypeId { get; set; }
        public string Name { get; set; }
        public Guid PluginGUID { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class SearchFieldExpression
    {
        public int? SearchFieldExpressionId { get; set; }
        public int SearchFieldId { get; set; }
        public string Expression { get; set; }
        public bool IsGlobal { get; set; }
        public bool SuppressWarnings { get; set; }
        public SearchFieldExpressionType SearchFieldExpressionType { get; set; }
        public List<MessageType> MessageTypes { get; set; } = new List<MessageType>();
    }

    public class SearchField
    {
        public int? SearchFieldId { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public List<SearchFieldExpression> SearchFieldExpressions { get; set; } = new List<SearchFieldExpression>();

        public KnownSearchFieldDataTypes GetKnownSearchFieldDataType()
            => Enum.TryParse(DataType, true, out KnownSearchFieldDataTypes type) ? type : KnownSearchFieldDataTypes.String;
    }

    public class Comment
    {
        public string Text { get; set; }
        public DateTimeOffset Created { get; set; }
        public Guid EventId { get; set; }
    }
}

namespace IBSS.Libraries.Model.BizTalkLogAgent
{
    public class BizTalkLogAgent
    {
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// The latest tracked times the BizTalk log agent has read, per tracking source.
    /// </summary>
    public class LastDateTimeForTracked
    {
        public Dictionary<string, DateTime> LastDateTimes { get; set; } = new Dictionary<string, DateTime>();

        public DateTime? GetMinDateTime() => LastDateTimes.Count == 0 ? (DateTime?)null : LastDateTimes.Values.Min();
    }
}
