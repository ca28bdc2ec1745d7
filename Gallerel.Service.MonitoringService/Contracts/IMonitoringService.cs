/*
 * Declares the WCF web contract of the monitoring service: four POST operations, each returning an
 * ApiCollection, that test an alarm plugin, sync a source or a monitor agent within a timeout, and
 * react to an updated resource.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

using IBSS.Libraries.Contracts.ServiceContracts;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;

using Gallerel.Service.MonitoringService.Models;
using IBSS.Libraries.Model.Config;

namespace Gallerel.Service.MonitoringService.Contracts
{
    [ServiceContract]
    public interface IMonitoringService : ICoreServices, IBaseContract
    {
        /// <summary>
        /// Callers compiled against this interface who omit status get Inactive.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        ApiCollection ExecuteTest(Alarm alarm, MonitorStatusCode status = MonitorStatusCode.Inactive);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json)]
        ApiCollection SyncSource(int sourceId, int timeout);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json)]
        ApiCollection SyncMonitorAgent(int monitorAgentId, int timeout);

        /// <summary>
        /// Bare body style means the JSON body is the Resource itself, not wrapped in an object
        /// named after the parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Json)]
        ApiCollection ResourceUpdated(Resource oldResource);
    }
}
