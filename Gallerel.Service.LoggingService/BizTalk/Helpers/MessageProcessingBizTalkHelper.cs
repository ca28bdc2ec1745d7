// Stand-in: the real helper reads the message type of a BizTalk event from BizTalk's tracking
// database when the event's context does not name it. BizTalk and its tracking data exist only on
// Windows servers that are not reachable here, so this helper uses what the context itself holds:
// BizTalk's own MessageType system property.
using IBSS.Libraries.Common.Data;
using IBSS.Libraries.Model.Log.MessageProcessing;
using IBSS.Libraries.Service.Contracts;
using System.Collections.Generic;

namespace Gallerel.Service.LoggingService.BizTalk.Helpers
{
    public class MessageProcessingBizTalkHelper
    {
        private const string BizTalkMessageType = "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType";

        public MessageProcessingBizTalkHelper(ref IServiceSettings settings, string domainUser)
        {
        }

        /// <summary>
        /// The message type name to use: the one already found, else BizTalk's MessageType context
        /// property (which is also handed back as the context value), else the event's original name.
        /// </summary>
        public string ResolveMessageTypeFromBizTalk(IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, string originalMessageTypeName, string currentMessageTypeName, ref string contextValue)
        {
            if (!string.IsNullOrWhiteSpace(currentMessageTypeName))
            {
                return currentMessageTypeName;
            }

            var fromContext = contextProperties.GetStringValueFromDictionary(BizTalkMessageType);
            if (!string.IsNullOrWhiteSpace(fromContext))
            {
                contextValue = fromContext;
                return fromContext;
            }

            return originalMessageTypeName;
        }
    }
}
