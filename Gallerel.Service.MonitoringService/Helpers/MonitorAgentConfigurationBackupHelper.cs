/*
 * Fetches a monitor agent's configuration export over HTTP and wraps the outcome in a ServerData.
 * Both entry points request the base ServiceURL plus '/exportconfiguration'. RequestMethodDefault
 * calls the agent directly with an optional X-ApiKey header and unwraps the body from an
 * ApiCollection. RequestMethodServiceBusRelay first signs the request with a token built from
 * relay keys and returns the raw body. Both share ETagStore, keyed by full request URI, to send
 * If-None-Match and remember each successful reply's ETag. Both record HTTP errors, including 304
 * Not Modified, as a status code and exception instead of throwing.
 */
using IBSS.Libraries.Api.Extensions;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using log4net;

namespace Gallerel.Service.MonitoringService.Helpers
{
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Utils;
    using IBSS.Libraries.Utils.Extensions;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Static helpers; the shared state they rely on is ETagStore and the requestTries field.
    /// </summary>
    public class MonitorAgentConfigurationBackupHelper
    {
        /// <summary>
        /// Named logger used by both request paths for request details, ETag handling and failures.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("MonitorAgentConfigurationBackupHelper");

        /// <summary>
        /// Path segment appended to the agent's base URL; the trailing-slash check before each use
        /// ensures exactly one separator.
        /// </summary>
        private const string EXPORTCONFIGURATION = "exportconfiguration";

        /// <summary>
        /// Direct request. On success HttpStatusCode is OK and Result holds the string unwrapped
        /// from the ApiCollection. On a WebException Result stays unset and Exception holds the
        /// error, with the status code filled in when a response came back.
        /// </summary>
        public static ServerData RequestMethodDefault(MonitorAgent source)
        {
            var requestUri = source.ServiceURL;

            // e.g. 'base' and 'base/' both become 'base/exportconfiguration'. An empty ServiceURL
            // makes Last() throw before any request is made.
            if (requestUri.Last() != '/')
            {
                requestUri += "/";
            }

            requestUri +=  EXPORTCONFIGURATION;

            log.Debug($"Requesting data from URL: '{requestUri}'");

            var serverData = new ServerData();
            var webRequest = (HttpWebRequest)WebRequest.Create(requestUri);

            // A cached tag from the last successful reply for this exact URI lets the agent answer
            // 304 when nothing changed, which arrives in the catch below as a WebException.
            var eTagMemoryCachedValue = ETagStore.GetValue(requestUri);

            if (!string.IsNullOrEmpty(eTagMemoryCachedValue))
            {
                webRequest.Headers.Set("If-None-Match", eTagMemoryCachedValue);
            }
            else
            {
                webRequest.Headers.Set("If-None-Match", null);
            }

            // Timeout is in seconds: e.g. 30 gives 30000 ms, while a missing, zero or negative
            // value falls back to 120 s, i.e. 120000 ms.
            if (source.Timeout != null && source.Timeout > 0)
            {
                log.Debug($"Request Timeout: {source.Timeout.Value} Seconds");
                webRequest.Timeout = (int)SecondsToMilliseconds(source.Timeout.Value);
            }
            else
            {
                webRequest.Timeout = (int)SecondsToMilliseconds(120);
            }

            if (source.AuthenticationEnabled)
            {
                webRequest.Headers.Set("X-ApiKey", source.AuthenticationKey);
            }

            try
            {
                // HttpWebRequest throws WebException for non-success statuses, so the lines after
                // this one only run on a success reply.
                using var resp = webRequest.GetResponse() as HttpWebResponse;

                var respStream = resp.GetResponseStream();

                using var reader = new StreamReader(respStream);

                var respStr = reader.ReadToEnd();

                var apiCollection = JsonConvert.DeserializeObject<ApiCollection>(respStr);

                var collectionStr = apiCollection.ToObject<string>();

                var eTagReceived = resp.Headers.Get("ETag");

                if (!string.IsNullOrEmpty(eTagReceived))
                {
                    log.Debug("ETag found: " + eTagReceived);
                    // The tag is stored only after the body has been read and deserialized; a JSON
                    // failure is not caught by the WebException handler and leaves the previous
                    // tag in place.
                    ETagStore.AddOrUpdate(requestUri, eTagReceived);
                }
                else
                {
                    log.Debug("Empty ETag found. Reason: This might be the initial call to server.");
                }

                serverData.HttpStatusCode = HttpStatusCode.OK;
                serverData.Result = collectionStr;
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    HttpStatusCode status = ((HttpWebResponse)webEx.Response).StatusCode;

                    // 400 and 404 are read as the agent lacking the export and only warned about.
                    // 304 is expected and not logged. Any other status is logged as an error, and
                    // Unauthorized is logged a second time on its own.
                    if (status == HttpStatusCode.BadRequest || status == HttpStatusCode.NotFound)
                    {
                        log.Warn($"StatusCode '{status}' indicates that the export is not supported by the agent: '{source.Name}'");
                    }
                    else
                    {
                        if (status != HttpStatusCode.NotModified)
                        {
                            log.Error($"Exception while requesting data. StatusCode: {status}. Exception: {webEx}, Agent: '{source.Name}'");
                        }

                        if (status == HttpStatusCode.Unauthorized)
                        {
                            log.Error($"Response status code: {status}, Agent: '{source.Name}'");
                        }

                    }
                    // The status is kept for every response, letting callers tell 304 (unchanged)
                    // apart from real failures; the exception is recorded in either case.
                    serverData.HttpStatusCode = status;
                    // The error response holds the connection until it is closed.
                    webEx.Response.Close();
                }
                else
                {
                    // No response object means the failure happened below HTTP; webEx.Status names
                    // its kind and HttpStatusCode is left unset.
                    log.Error($"WebException thrown. Status {webEx.Status}.");
                }

                serverData.Exception = webEx;
            }
            return serverData;
        }

        /// <summary>
        /// Contact a Gallerel Agent through Azure Service Bus Relay to request its configuration export.
        /// </summary>
        public static ServerData RequestMethodServiceBusRelay(MonitorAgent source)
        {
            // Generate a token from the Shared Access Key and Key Name and add it to the Authorization header.

            var azureSASKeyValueName = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKeyName");
            // AuthenticationKey holds several named values. The key name and key sign the relay
            // token, while the separate AuthenticationKey value becomes the X-ApiKey header.
            var azureSASKeyValue = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKey");
            var authenticationKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("AuthenticationKey");

            // The token is made for the base ServiceURL, not the export path, and is sent as the
            // Authorization header below.
            var token = IBSS.Libraries.Utils.Helpers.ServiceBusRelayHelper.CreateToken(source.ServiceURL, azureSASKeyValueName, azureSASKeyValue);

            var requestUri = source.ServiceURL;

            if (requestUri.Last() != '/')
            {
                requestUri += "/";
            }

            requestUri += EXPORTCONFIGURATION;

            log.Debug($"Requesting data from URL: '{requestUri}'");

            var serverData = new ServerData();
            var webRequest = (HttpWebRequest)WebRequest.Create(requestUri);

            webRequest.Headers.Set("Authorization", token);

            var eTagMemoryCachedValue = ETagStore.GetValue(requestUri);

            // The cached ETag is sent only while requestTries is 0; any other value forces a full
            // request.
            if (eTagMemoryCachedValue != null && !string.IsNullOrEmpty(eTagMemoryCachedValue) && requestTries == 0)
            {
                webRequest.Headers.Set("If-None-Match", eTagMemoryCachedValue);
            }
            else
            {
                webRequest.Headers.Set("If-None-Match", null);
            }

            if (source.Timeout != null && source.Timeout > 0)
            {
                log.Debug($"Request Timeout: {source.Timeout.Value} Seconds");
                webRequest.Timeout = (int)SecondsToMilliseconds(source.Timeout.Value);
            }
            else
            {
                webRequest.Timeout = (int)SecondsToMilliseconds(120);
            }

            if (source.AuthenticationEnabled)
            {
                webRequest.Headers.Set("X-ApiKey", authenticationKey);
            }

            try
            {
                using var resp = webRequest.GetResponse() as HttpWebResponse;

                var respStream = resp.GetResponseStream();

                using var reader = new StreamReader(respStream);

                var respStr = reader.ReadToEnd();

                var eTagReceived = resp.Headers.Get("ETag");

                if (!string.IsNullOrEmpty(eTagReceived))
                {
                    log.Debug($"ETag found: {eTagReceived}");
                    ETagStore.AddOrUpdate(requestUri, eTagReceived);
                }
                else
                {
                    log.Debug("Empty ETag found. Reason: This might be the initial call to server.");
                }

                // Result is the raw body, not unwrapped from an ApiCollection as on the direct
                // path, and HttpStatusCode is not set to OK here.
                serverData.Result = respStr;
            }
            catch (WebException webEx)
            {

                if (webEx.Response != null)
                {
                    HttpStatusCode status = ((HttpWebResponse)webEx.Response).StatusCode;

                    // Unlike the direct path, only 400 counts as export unsupported and is logged
                    // at Debug level; 404 falls into the error branch.
                    if (status == HttpStatusCode.BadRequest)
                    {
                        log.Debug($"StatusCode {status} indicates that export is not supported by the agent: '{source.Name}'");
                    }
                    else
                    {
                        if (status != HttpStatusCode.NotModified)
                        {
                            log.Error($"Exception while requesting data. StatusCode: {status}", webEx);
                        }

                        if (status == HttpStatusCode.Unauthorized)
                        {
                            log.Error($"Response status code: {status}, Agent: '{source.Name}'", webEx);
                        }
                    }

                    serverData.HttpStatusCode = status;
                    // The error response holds the connection until it is closed.
                    webEx.Response.Close();
                }
                else
                {
                    log.Error($"WebException thrown, Agent: '{source.Name}'. Status {webEx.Status}.");
                }

                serverData.Exception = webEx;
            }
            return serverData;
        }

        /// <summary>
        /// Static, so it is shared by every call; it gates the If-None-Match header in the relay
        /// path and nothing in this class changes it.
        /// </summary>
        public static int requestTries = 0;
        /// <summary>
        /// Multiplies in int before widening to double, and both callers cast the result back to
        /// int for HttpWebRequest.Timeout; e.g. 45 gives 45000.
        /// </summary>
        private static double SecondsToMilliseconds(int seconds)
        {
            return seconds * 1000;
        }
    }
}
