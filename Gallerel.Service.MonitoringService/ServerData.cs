/*
 * Groups an HTTP status code, a WebException and a result string as one value.
 */
using System.Net;

namespace Gallerel.Service.MonitoringService
{
    public class ServerData
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public WebException Exception { get; set; }

        public string Result { get; set; }
    }
}
