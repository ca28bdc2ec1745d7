using IBSS.Libraries.Common.Cache;
using IBSS.Libraries.Common.ProductSecurity;
using IBSS.Libraries.Core;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Model.Config.Interfaces;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Models.Generic.ProductSecurity;
using IBSS.Libraries.Plugins.Core.Alarms;
using IBSS.Libraries.Service.Contracts;
using IBSS.Libraries.Utils.Extensions;
using IBSS.Libraries.Utils.Helpers;
using LazyCache;
using log4net;
using Gallerel.Service.MonitoringService.Helpers;
using Gallerel.Service.MonitoringService.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Gallerel.Service.MonitoringService
{
    /// <summary>
    /// Instances keep state between cycles: the ETag, the retry counter and both status caches. The
    /// same instance must therefore be reused for an agent, or change detection starts from scratch
    /// and every first request goes out without If-None-Match.
    /// </summary>
    public class SourceSyncer
    {
        #region members
        private readonly AuditManager _auditManager;
        private readonly MonitorEventManager _monitorEventManager;
        private readonly MonitorAgentManager _monitorAgentManager;
        private readonly ResourceManager _resourceManager;
        private readonly ApplicationManager _applicationManager;
        private readonly CategoryManager _categoryManager;
        private readonly AlarmManager _alarmManager;
        private readonly DistributedNotificationManager _distributedNotificationManager;
        private readonly IntegrationManager _integrationManager;
        private readonly CustomFieldManager _customFieldManager;
        private readonly CustomMetaDataManager _customMetaDataManager;
        private readonly MonitorViewManager _monitorViewManager;
        private readonly UserNotificationManager _userNotificationManager;
        /// <summary>
        /// Used only inside the cache factories in ExecuteAlarm and GetProductStatus, so the
        /// database is read for a parameter only when its cached entry is missing or has expired.
        /// </summary>
        private readonly SystemParameterManager systemParameterManager;
        private readonly StylesheetManager _stylesheetManager;
        /// <summary>
        /// LazyCache service wrapping the cache that CacheManager returns for the connection
        /// string; it holds the customer name, environment name and product key, each with a
        /// 15-minute absolute expiry.
        /// </summary>
        private readonly IAppCache _cache;
        private readonly int _sourceId;
        /// <summary>
        /// Stored as given by the constructor. From the first SyncAndNotify on, it holds
        /// milliseconds: the agent's PollingInterval on normal cycles, or the retry interval after
        /// a failure. It is public so code outside this class can read it.
        /// </summary>
        public double sourcePollingInterval;
        /// <summary>
        /// Count of consecutive failed attempts, shared by both failure handlers. It is reset to 0
        /// after a successful mapping or a 304 in HandleRequestException. While it is non-zero,
        /// requests carry no ETag, so a retry asks for the full body again.
        /// </summary>
        public int requestTries;
        private readonly ILog _log;
        public SourceHelper _sourceHelper;
        private readonly ExtendedServiceSettings _settings;
        /// <summary>
        /// Last non-empty ETag from any successful response. It is null until the first such
        /// response and is only ever replaced, never cleared.
        /// </summary>
        private string _eTag;

        // Dictionary<MessageViewId, (MessageViewStatus, Resources<ResourceId, Resources>)>
        private Dictionary<int, (MonitorStatusCode, Dictionary<int, MonitorStatusCode>)> monitorViewsOldStatus;

        // Dictionary<ResourceId, expectedStatus>
        private Dictionary<int, MonitorStatusCode> resourcesOldStatus;

        // True if UpdateResource was called
        private bool resourcesWereUpdated;
        #endregion

        /// <summary>
        /// Builds all managers on the same connection string and user, then seeds both status
        /// caches from the database, so construction already performs several queries. The settings
        /// argument must be an ExtendedServiceSettings; any other IServiceSettings makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public SourceSyncer(double interval, string currentUser, ref IServiceSettings settings, int sourceId)
        {
            _settings = (ExtendedServiceSettings)settings;

            sourcePollingInterval = interval;
            // The logger name embeds the agent id, for example "SourceSyncer_MonitorAgentId_7" for
            // source id 7.
            _log = LogManager.GetLogger(string.Format("SourceSyncer_MonitorAgentId_{0}", sourceId));
            _sourceHelper = new SourceHelper(currentUser, ref settings, sourceId);

            // The stopwatch covers the whole constructor, including the cache seeding below, and
            // the elapsed time is logged at DEBUG.
            var perfTimerConstructor = new Stopwatch();
            perfTimerConstructor.Start();

            _cache = new CachingService(CacheManager.Instance.GetCache(settings.ConnectionString));
            _sourceId = sourceId;

            _auditManager = new AuditManager(settings.ConnectionString, currentUser);
            _monitorEventManager = new MonitorEventManager(settings.ConnectionString, currentUser);
            _monitorAgentManager = new MonitorAgentManager(settings.ConnectionString, currentUser);
            _resourceManager = new ResourceManager(settings.ConnectionString, currentUser);
            _applicationManager = new ApplicationManager(settings.ConnectionString, currentUser);
            _categoryManager = new CategoryManager(settings.ConnectionString, currentUser);
            _alarmManager = new AlarmManager(settings.ConnectionString, currentUser);
            _distributedNotificationManager = new DistributedNotificationManager(settings.ConnectionString, currentUser);
            _integrationManager = new IntegrationManager(settings.ConnectionString, currentUser);
            _customFieldManager = new CustomFieldManager(settings.ConnectionString, currentUser);
            _customMetaDataManager = new CustomMetaDataManager(settings.ConnectionString, currentUser);
            _monitorViewManager = new MonitorViewManager(settings.ConnectionString, currentUser);
            _userNotificationManager = new UserNotificationManager(settings.ConnectionString, currentUser);
            systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            _stylesheetManager = new StylesheetManager(settings.ConnectionString, currentUser);

            // Only views that already have a status code are cached, each starting with an empty
            // resource map that the loop below fills. A duplicate MessageViewId from GetAllStatus
            // would make ToDictionary throw ArgumentException.
            monitorViewsOldStatus = _monitorViewManager.GetAllStatus().Where(
                mvs => mvs.StatusCode.HasValue)
                .ToDictionary(
                    mvs => mvs.MessageViewId,
                    mvs => (mvs.StatusCode.Value, new Dictionary<int, MonitorStatusCode>()));
            resourcesOldStatus = new Dictionary<int, MonitorStatusCode>();

            // For each resource of this agent, records its expected status globally and in every
            // cached view that contains it. Views that are not cached are passed over by
            // SetOldStatusForResourcesInMonitorView. Each resource must have a ResourceId, because
            // Value is read without a check.
            foreach (var res in _resourceManager.GetByMonitorAgentId(_sourceId))
            {
                UpdateOldStatus(res, _monitorViewManager.GetMonitorViewsByResource(res.ResourceId.Value).ToList());
            }

            perfTimerConstructor.Stop();
            _sourceHelper.Log(string.Format("Time elapsed in source sync constructor: {0} ms", perfTimerConstructor.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
            perfTimerConstructor.Reset();
        }

        /// <summary>
        /// Requests data from Messsage Source based ConnectonType.
        /// ConnectionType.Default via URL.
        /// ConnectionType.ServiceBusRelay via relay service.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public ServerData RequestSourceData(MonitorAgent source)
        {
            // Picks the transport by ConnectionType and times the request. Both transports catch
            // only WebException and report it through ServerData.Exception. Other exceptions, such
            // as an empty ServiceURL making Last() throw, propagate to the caller.
            var perfTimerRequestSourceData = new Stopwatch();
            perfTimerRequestSourceData.Start();

            ServerData result;

            if (source.ConnectionType == ConnectionType.ServiceBusRelay)
            {
                result = RequestMethodServiceBusRelay(source);
            }
            else
            {
                result = RequestMethodDefault(source);
            }

            perfTimerRequestSourceData.Stop();

            _sourceHelper.Log(string.Format("Time elapsed in RequestData: {0} ms", perfTimerRequestSourceData.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);

            perfTimerRequestSourceData.Reset();

            return result;
        }

        /// <summary>
        /// Handles the creation and executes a HTTP Request when using Service Bus Relay connection type.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private ServerData RequestMethodServiceBusRelay(MonitorAgent source)
        {
            // Handle service bus relay connection type
            var sharedAccessKeyName = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKeyName");
            // AuthenticationKey holds several named relay values here. The extension method
            // extracts the key name, the shared key and the API key sent as X-ApiKey.
            var sharedAccessKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKey");
            var apiKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("AuthenticationKey");

            // The token is built from ServiceURL as configured, before the slash and "source" are
            // added below.
            var token = ServiceBusRelayHelper.CreateToken(source.ServiceURL, sharedAccessKeyName, sharedAccessKey);

            var url = source.ServiceURL;

            if (url.Last() != '/')
            {
                url += "/";
            }

            url += "source";

            _sourceHelper.Log("Requesting data from URL: '" + url + "'", SourceHelper.LogLevel.DEBUG);

            var serverData = new ServerData();

            var wrq = (HttpWebRequest)WebRequest.Create(url);

            // The relay token goes in Authorization. The separate API key is added as X-ApiKey
            // further down, only when authentication is enabled.
            wrq.Headers.Set("Authorization", token);
            
            // Set ETag if present
            if (!string.IsNullOrEmpty(_eTag) && requestTries == 0)
            {
                wrq.Headers.Set("If-None-Match", _eTag);
            }
            else
            {
                wrq.Headers.Set("If-None-Match", null);
            }

            // Set timeout of the request, if not set 120 s is default.
            if (source.Timeout != null && source.Timeout > 0)
            {
                _sourceHelper.Log(string.Format("Request Timeout: {0} Seconds", source.Timeout.Value), SourceHelper.LogLevel.DEBUG);

                wrq.Timeout = (int)SecondsToMilliseconds(source.Timeout.Value);
            }
            else
            {
                // Default, i.e. if not set, set timeout to 120 seconds
                wrq.Timeout = (int)SecondsToMilliseconds(120);
            }

            // If polling uses Authentication, then add header
            if (source.AuthenticationEnabled)
            {
                wrq.Headers.Set("X-ApiKey", apiKey);
            }

            try
            {
                // HttpWebRequest reports non-success answers, 304 included, as WebException. That
                // is why Not Modified is handled in the catch below.
                using var wrp = wrq.GetResponse();
                var body = new StreamReader(wrp.GetResponseStream()).ReadToEnd();
                var eTag = wrp.Headers.Get("ETag");

                // An empty ETag header leaves the stored one in place, so the next first-attempt
                // request still sends the older value.
                if (!string.IsNullOrEmpty(eTag))
                {
                    _sourceHelper.Log("ETag found: " + eTag, SourceHelper.LogLevel.DEBUG);
                    _eTag = eTag;
                }
                else
                {
                    _sourceHelper.Log($"Empty ETag found. Possible Reason: This might be the initial call to server, Agent: {source.Name}.", SourceHelper.LogLevel.DEBUG);
                }

                serverData.Result = body;
            }

            catch (WebException wex)
            {
                // When the server answered, the status code is always copied. A 401 is logged as
                // an error without a body. A 304 is not treated as an error and leaves Result
                // null. Any other status has its error body read into Result.
                if (wex.Response is HttpWebResponse response)
                {
                    var responseStatus = response.StatusCode;

                    _sourceHelper.Log(string.Format("WebException thrown. StatusCode {0}, Agent: {1}.", responseStatus, source.Name), SourceHelper.LogLevel.DEBUG);

                    // If it's unauthorized add a Log Exception
                    if (responseStatus == HttpStatusCode.Unauthorized)
                    {
                        _sourceHelper.Log(string.Format("Response status code: {0}", responseStatus), SourceHelper.LogLevel.ERROR);
                    }
                    else if (responseStatus != HttpStatusCode.NotModified)
                    {
                        _sourceHelper.Log(string.Format("Exception while requesting data. StatusCode: {0}, Agent: {1}. Exception: {2}", responseStatus, source.Name, wex), SourceHelper.LogLevel.ERROR);
                        serverData.Result = GetErrorFromResponse(wex);
                    }

                    serverData.HttpStatusCode = responseStatus;
                }
                else
                {
                    // No HTTP response exists here, for example on a timeout or name resolution
                    // failure. HttpStatusCode is not set, so HandleRequestException sees no 304 or
                    // 401 and counts this as an ordinary failure.
                    _sourceHelper.Log(string.Format("WebException thrown. Status {0}, Agent: {1}", wex.Status, source.Name), SourceHelper.LogLevel.DEBUG);
                }

                // Exception is set on every failure path, 304 included. SyncAndNotify uses a
                // non-null Exception as its single signal that no body is available to map.
                serverData.Exception = wex;
            }

            return serverData;
        }

        /// <summary>
        /// Rewinds the error response stream and reads it to the end as the error body. Any failure
        /// while reading, including a stream that is not a MemoryStream or a response that is not
        /// an HttpWebResponse, is logged at ERROR and yields null instead of throwing.
        /// </summary>
        public string GetErrorFromResponse(WebException wex)
        {
            try
            {
                string bodyContent;

                using (var stream = (MemoryStream)(wex.Response as HttpWebResponse).GetResponseStream())
                {
                    stream.Position = 0;
                    
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        bodyContent = reader.ReadToEnd();
                    }

                    _sourceHelper.Log("Error Body: '" + bodyContent + "'", SourceHelper.LogLevel.DEBUG);
                }

                return bodyContent;
            }
            catch (Exception ex)
            {
                _sourceHelper.Log(string.Format("GetErrorFromResponse: There is a problem reading the response for Web Exception: '{0}'", wex), SourceHelper.LogLevel.ERROR, ex);
            }

            return null;
        }

        /// <summary>
        /// Handles the creation and execution of the HTTP Request for a monitoring agent based on Default (URL) connection type.
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private ServerData RequestMethodDefault(MonitorAgent source)
        {
            var url = source.ServiceURL;

            if (url.Last() != '/')
            {
                url += "/";
            }

            url += "source";

            _sourceHelper.Log("Requesting data from URL: '" + url + "'", SourceHelper.LogLevel.DEBUG);

            var serverData = new ServerData();

            var wrq = (HttpWebRequest)WebRequest.Create(url);

            // Set ETag if present
            if (!string.IsNullOrEmpty(_eTag) && requestTries == 0)
            {
                wrq.Headers.Set("If-None-Match", _eTag);
            }
            else
            {
                wrq.Headers.Set("If-None-Match", null);
            }           

            // Set Timeout of the request, if not set 120 s is default
            if (source.Timeout != null && source.Timeout > 0)
            {
                _sourceHelper.Log(string.Format("Request Timeout: {0} Seconds", source.Timeout.Value), SourceHelper.LogLevel.DEBUG);

                wrq.Timeout = (int)SecondsToMilliseconds(source.Timeout.Value);
            }
            else
            {
                // Default, i.e. if not set, set timeout to 120 seconds
                wrq.Timeout = (int)SecondsToMilliseconds(120);
            }

            // If polling uses Authentication, then add header
            if (source.AuthenticationEnabled)
            {
                // Here AuthenticationKey is used verbatim, whereas the relay path extracts a named
                // value from it.
                wrq.Headers.Set("X-ApiKey", source.AuthenticationKey);
            }

            try
            {
                using var wrp = wrq.GetResponse();
                var body = new StreamReader(wrp.GetResponseStream()).ReadToEnd();

                var eTag = wrp.Headers.Get("ETag");

                if (!string.IsNullOrEmpty(eTag))
                {
                    _sourceHelper.Log("ETag found: " + eTag, SourceHelper.LogLevel.DEBUG);
                    _eTag = eTag;
                }
                else
                {
                    _sourceHelper.Log("Empty ETag found. Reason: This might be the initial call to server.", SourceHelper.LogLevel.DEBUG);
                }
                
                serverData.Result = body;
            }

            catch (WebException wex)
            {
                if (wex.Response is HttpWebResponse response)
                {
                    var responseStatus = response.StatusCode;

                    _sourceHelper.Log(string.Format("WebException thrown. StatusCode {0}.", responseStatus), SourceHelper.LogLevel.DEBUG);

                    // If it's unauthorized add a Log Exception
                    if (responseStatus == HttpStatusCode.Unauthorized)
                    {
                        _sourceHelper.Log(string.Format("Response status code: {0}", responseStatus), SourceHelper.LogLevel.ERROR);
                    }
                    else if (responseStatus != HttpStatusCode.NotModified)
                    {
                        _sourceHelper.Log(string.Format("Exception while requesting data. StatusCode: {0}. Exception: {1}", responseStatus, wex), SourceHelper.LogLevel.ERROR);
                        serverData.Result = GetErrorFromResponse(wex);
                    }

                    serverData.HttpStatusCode = responseStatus;
                }
                else
                {
                    _sourceHelper.Log(string.Format("WebException thrown. Status: {0}.", wex.Status), SourceHelper.LogLevel.DEBUG);
                }

                serverData.Exception = wex;
            }

            return serverData;
        }

        /// <summary>
        /// Sync and Notify
        /// </summary>
        /// <param name="isDeleted"><c>True</c> if Monitor Agent is archived or deleted.</param>
        /// <param name="logAuditHelper"></param>
        public void SyncAndNotify(out bool isDeleted, ref LogAuditHelper logAuditHelper)
        {
            var perfTimerSyncAndNotify = new Stopwatch();
            perfTimerSyncAndNotify.Start();

            _sourceHelper.Log(string.Format("Executing SyncAndNotify for agent: {0}", _sourceId), SourceHelper.LogLevel.DEBUG);

            // The agent row is reloaded each cycle, so edits to its polling interval, retry
            // settings or deleted flag take effect on the next poll.
            var source = _monitorAgentManager.GetById(_sourceId, true);

            // Overwrites any retry interval set by the previous cycle's failure handler; for
            // example, PollingInterval 60 gives 60000 ms.
            this.sourcePollingInterval = SecondsToMilliseconds(source.PollingInterval);

            // A deleted agent returns before any request or sync, leaving all data untouched.
            if (source.IsDeleted)
            {
                isDeleted = true;
                _sourceHelper.Log(string.Format("Monitoring Agent with id {0} is flagged as deleted. Exiting SyncAndNotify", _sourceId), SourceHelper.LogLevel.INFO);
                return;
            }
            else
            {
                isDeleted = false;
            }

            // Detects view status changes made elsewhere since the last cycle. The result matters
            // only on the 304 path below, where it decides whether Notify still runs.
            bool statusChanged = CompareMonitorViewStatus();

            // The current database children are loaded so the diff helpers, and the failure
            // handlers that walk source.Resources, work from fresh rows.
            source.Categories = _categoryManager.GetByMonitorAgentId(_sourceId).ToList();
            source.Applications = _applicationManager.GetByMonitorAgentId(_sourceId).ToList();
            source.Resources = _resourceManager.GetByMonitorAgentId(_sourceId);

            // The flag is snapshotted and cleared before the request, so it is consumed once
            // whichever path the cycle takes.
            bool resourcesWereUpdatedBeforeRequest = resourcesWereUpdated;
            resourcesWereUpdated = false;

            var serverData = this.RequestSourceData(source);

            // A 304 with pending resource updates or a view status change only notifies, because
            // there is nothing to map. A 304 without changes, and every other failure, go to
            // HandleRequestException, which treats a 304 as success.
            if (serverData.Exception != null)
            {
                if (serverData.HttpStatusCode == HttpStatusCode.NotModified && (resourcesWereUpdatedBeforeRequest || statusChanged))
                {
                    // ServerData.Result is null when HttpStatusCode is 304
                    this.Notify(ref logAuditHelper);
                    return;
                }
                else
                {
                    this.HandleRequestException(ref isDeleted, source, serverData, ref logAuditHelper);
                    return;
                }
            }

            MonitorAgent externalSource;

            try
            {
                _sourceHelper.Log(string.Format("Start mapping response to model for agent {0}...", _sourceId), SourceHelper.LogLevel.DEBUG);
                // Mapping goes into a fresh agent that carries only the id and name, so fields
                // absent from the response stay at their defaults instead of inheriting database
                // values.
                externalSource = _sourceHelper.MapJsonResponseToMonitorAgentModel(new MonitorAgent() { MonitorAgentId = source.MonitorAgentId, Name = source.Name }, serverData.Result, ref logAuditHelper);
                _sourceHelper.Log(string.Format("... End mapping response to model for agent {0}", _sourceId), SourceHelper.LogLevel.DEBUG);
            }
            catch (Exception ex)
            {
                HandleMapJsonResponseToSourceModelException(source, serverData, ref logAuditHelper, ex);
                return;
            }
            
            // The Polling was done successfully, reset variables
            _monitorAgentManager.AliveStatus(source, true);
            requestTries = 0;

            if (source.LogText != null)
            {
                source.LogText = null;
                _monitorAgentManager.SaveLogText(source, null);
            }

            // Returns the same instance, updated and saved only if one of six reported fields
            // differs.
            source = this.SyncMonitorAgent(source, externalSource, ref logAuditHelper);

            SyncCategories(source, externalSource, ref logAuditHelper);

            // Re-reads active categories after the sync and folds them into the external model, so
            // the application step works with the rows just written, newly inserted ones included.
            source.Categories = _categoryManager.GetActiveByMonitorAgentId(_sourceId).ToList();
            externalSource = _sourceHelper.UpdateExternalSourceWithCategories(source, externalSource);

            SyncApplications(source, externalSource, ref logAuditHelper);

            // Active applications are refreshed in the same way before resources, which are synced
            // last.
            source.Applications = _applicationManager.GetActiveByMonitorAgentId(_sourceId).ToList();
            externalSource = _sourceHelper.UpdateExternalSourceWithApplications(source, externalSource);

            SyncResources(source, externalSource, ref logAuditHelper);

            // Notify users about the sync
            this.Notify(ref logAuditHelper);

            perfTimerSyncAndNotify.Stop();

            _sourceHelper.Log(string.Format("Time elapsed in SyncAndNotify  for agent: '{0}': {1} ms", this._sourceId, perfTimerSyncAndNotify.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);

            perfTimerSyncAndNotify.Reset();
        }

        /// <summary>
        /// Saves the old status for the specific updated resource.
        /// </summary>
        /// <param name="oldResource">Returns true when the resources was updated.</param>
        public bool AddUpdatedResource(Resource oldResource)
        {
            if (oldResource.ResourceId.HasValue)
            {
                resourcesWereUpdated |= UpdateOldStatus(oldResource, _monitorViewManager.GetMonitorViewsByResource(oldResource.ResourceId.Value).ToList());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sync MonitorAgent
        /// </summary>
        /// <param name="monitorAgent"></param>
        /// <param name="externalMonitorAgent"></param>
        /// <param name="logAuditHelper"></param>
        /// <returns></returns>
        private MonitorAgent SyncMonitorAgent(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
        {
            // All six reported fields are copied and saved together as soon as any one of them
            // differs; otherwise nothing is written.
            if (monitorAgent.Environment != externalMonitorAgent.Environment ||
                monitorAgent.Server != externalMonitorAgent.Server ||
                monitorAgent.Version != externalMonitorAgent.Version ||
                monitorAgent.AgentType != externalMonitorAgent.AgentType ||
                monitorAgent.IsSupportingMetrics != externalMonitorAgent.IsSupportingMetrics ||
                monitorAgent.IsSupportingDynamicValues != externalMonitorAgent.IsSupportingDynamicValues)
            {
                _sourceHelper.Log("SyncMonitorAgent: Updating the Monitoring Agent, " + monitorAgent.Name, SourceHelper.LogLevel.DEBUG);

                monitorAgent.Environment = externalMonitorAgent.Environment;
                monitorAgent.Server = externalMonitorAgent.Server;
                monitorAgent.Version = externalMonitorAgent.Version;
                monitorAgent.AgentType = externalMonitorAgent.AgentType;
                monitorAgent.IsSupportingMetrics = externalMonitorAgent.IsSupportingMetrics;
                monitorAgent.IsSupportingDynamicValues = externalMonitorAgent.IsSupportingDynamicValues;

                _monitorAgentManager.SaveSync(monitorAgent, logAuditHelper.CorrelationId);
            }

            return monitorAgent;
        }

        /// <summary>
        /// Sync Categories
        /// </summary>
        /// <param name="monitorAgent"></param>
        /// <param name="externalMonitorAgent"></param>
        /// <param name="logAuditHelper"></param>
        private void SyncCategories(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
        {
            // Check for categories to delete
            var categoriesToDelete = _sourceHelper.GetCategoriesToDelete(monitorAgent, externalMonitorAgent);

            if (categoriesToDelete.Count > 0)
            {
                _sourceHelper.Log(string.Format("Deleting {0} categories in the model no longer part of the response for agent: {1}.", categoriesToDelete.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Category x in categoriesToDelete)
                {
                    _categoryManager.Delete(x, logAuditHelper.CorrelationId);
                }
            }

            // Check for categories to insert
            var categoriesToInsert = _sourceHelper.GetCategoriesToInsert(monitorAgent, externalMonitorAgent);

            if (categoriesToInsert.Count > 0)
            {
                _sourceHelper.Log(string.Format("Insert {0} categories that no longer exist for agent: '{1}'", categoriesToInsert.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Category x in categoriesToInsert)
                {
                    _categoryManager.Insert(x, logAuditHelper.CorrelationId);
                }
            }

            // Check for categories to update
            var categoriesToUpdate = _sourceHelper.GetCategoriesToUpdate(monitorAgent, externalMonitorAgent);

            if (categoriesToUpdate.Count > 0)
            {
                _sourceHelper.Log(string.Format("Update {0} existing categories with the ones received for agent {1}", categoriesToUpdate.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Category x in categoriesToUpdate)
                {
                    _categoryManager.Update(x, logAuditHelper.CorrelationId);
                }
            }
        }

        /// <summary>
        /// Sync Applications
        /// </summary>
        /// <param name="monitorAgent"></param>
        /// <param name="externalMonitorAgent"></param>
        /// <param name="logAuditHelper"></param>
        private void SyncApplications(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
        {
            // Check for Applications to delete
            var applicationsToDelete = _sourceHelper.GetApplicationsToDelete(monitorAgent, externalMonitorAgent);

            if (applicationsToDelete.Count > 0)
            {
                _sourceHelper.Log(string.Format("Deleting {0} applications in model that have not been found in response for agent {1}", applicationsToDelete.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Application x in applicationsToDelete)
                {
                    _applicationManager.Delete(x, logAuditHelper.CorrelationId);
                }
            }

            // Check for applications to insert
            var applicationsToInsert = _sourceHelper.GetApplicationsToInsert(monitorAgent, externalMonitorAgent);

            if (applicationsToInsert.Count > 0)
            {
                _sourceHelper.Log(string.Format("Insert {0} applications that no longer exist for agent {1}", applicationsToInsert.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Application x in applicationsToInsert)
                {
                    _applicationManager.Insert(x, logAuditHelper.CorrelationId);
                }
            }

            // Check for applications to update
            var applicationsToUpdate = _sourceHelper.GetApplicationsToUpdate(monitorAgent, externalMonitorAgent);

            if (applicationsToUpdate.Count > 0)
            {
                _sourceHelper.Log(string.Format("Update {0} existing applications with the ones received for agent {1}.", applicationsToUpdate.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                foreach (Application x in applicationsToUpdate)
                {
                    _applicationManager.Update(x, logAuditHelper.CorrelationId);
                }
            }
        }

        /// <summary>
        /// Sync Resources
        /// </summary>
        /// <param name="source"></param>
        /// <param name="monitorAgent"></param>
        /// <param name="logAuditHelper"></param>
        private void SyncResources(MonitorAgent source, MonitorAgent monitorAgent, ref LogAuditHelper logAuditHelper)
        {
            // Check for resources to delete
            var resourcesToDelete = _sourceHelper.GetResourcesToDelete(source, monitorAgent);

            if (resourcesToDelete.Count > 0)
            {
                _sourceHelper.Log(string.Format("Deleting {0} resources in model that no longer exist for agent {1}", resourcesToDelete.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                _resourceManager.BulkDelete(resourcesToDelete, logAuditHelper.CorrelationId);
            }

            // Check for resources to insert
            var resourcesToInsert = _sourceHelper.GetResourcesToInsert(source, monitorAgent);

            if (resourcesToInsert.Count > 0)
            {
                _sourceHelper.Log(string.Format("Insert {0} resources that no longer exist for agent {1}", resourcesToInsert.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                _resourceManager.BulkInsert(resourcesToInsert, logAuditHelper.CorrelationId);
            }

            // Check for resources to update
            var resourcesToUpdate = _sourceHelper.GetResourcesToUpdate(source, monitorAgent);

            if (resourcesToUpdate.Count > 0)
            {
                _sourceHelper.Log(string.Format("Update {0} existing resources with the ones received for agent {1}", resourcesToUpdate.Count, monitorAgent.Name), SourceHelper.LogLevel.DEBUG);

                _resourceManager.BulkUpdate(resourcesToUpdate, logAuditHelper.CorrelationId);
            }
        }

        /// <summary>
        /// Handles json mapping exceptions.
        /// </summary>
        /// <param name="monitorAgent"></param>
        /// <param name="serverData"></param>
        /// <param name="logAuditHelper"></param>
        /// <param name="exception"></param>
        private void HandleMapJsonResponseToSourceModelException(MonitorAgent monitorAgent, ServerData serverData, ref LogAuditHelper logAuditHelper, Exception exception)
        {
            // Defaults are 2 retries at 5 s, lower than the 3 and 10 used for request failures. A
            // RetryCount of 0 is accepted and means giving up on the first failure, while
            // RetryInterval must be positive to override the default.
            int retryCount = 2;
            int retryInterval = 5;

            if (monitorAgent.RetryCount != null && monitorAgent.RetryCount >= 0)
            {
                retryCount = monitorAgent.RetryCount.Value;
            }
            if (monitorAgent.RetryInterval != null && monitorAgent.RetryInterval > 0)
            {
                retryInterval = monitorAgent.RetryInterval.Value;
            }

            // Every mapping failure is audited and logged, together with the raw response, before
            // the retry decision.
            var completeLogMessage = string.Format("Monitoring Agent '{0}' with id '{1}' is not available. Failed while mapping data contract. Exception: {2}", monitorAgent.Name, monitorAgent.MonitorAgentId, exception.Message);
            _auditManager.Save(logAuditHelper.CreateLog(completeLogMessage, LogAuditStatus.Failure, LogAuditLevel.Errors));

            _sourceHelper.Log(completeLogMessage, SourceHelper.LogLevel.WARNING);

            _sourceHelper.Log(string.Format("Monitoring Agent '{0}' with id '{1}' got response: '{2}'", monitorAgent.Name, monitorAgent.MonitorAgentId, serverData.Result), SourceHelper.LogLevel.WARNING);

            // Example with defaults: requestTries 0 becomes 1 and the next poll comes after 5000
            // ms. The failure that finds requestTries already at 2 takes the else branch.
            if (requestTries < retryCount)
            {
                requestTries = requestTries + 1;
                completeLogMessage = string.Format("Retrying to request source from '{0}', [{1} of {2}] in {3} second(s)", monitorAgent.Name, requestTries, retryCount, retryInterval);
                _auditManager.Save(logAuditHelper.CreateLog(completeLogMessage, LogAuditStatus.Failure, LogAuditLevel.Event));

                _sourceHelper.Log(completeLogMessage, SourceHelper.LogLevel.INFO);

                sourcePollingInterval = SecondsToMilliseconds(retryInterval);
            }
            else
            {
                // requestTries is not reset here, so later failures keep landing in this branch
                // until a successful cycle clears the counter.
                _monitorAgentManager.AliveStatus(monitorAgent, false);

                List<Resource> resources = new List<Resource>();

                var logText = "Error while mapping the Monitoring Agent: '" + monitorAgent.Name  + "' response to model, exception: '" + exception.Message + "', response: '" + serverData.Result + "'";

                // The agent's error text is written only when it differs from the stored one, so
                // repeated identical failures cause no extra writes.
                if (string.Compare(monitorAgent.LogText, logText) != 0)
                {
                    monitorAgent.LogText = logText;
                    _monitorAgentManager.SaveLogText(monitorAgent, logText);
                }

                // Only non-deleted resources whose status or text would change are collected, so
                // the bulk update may receive an empty list. Notify then alarms on the resources
                // that just became CONNECTIONERROR.
                foreach (var resource in monitorAgent.Resources)
                {
                    logText = "Monitoring Agent is not available";

                    if (!resource.IsDeleted)
                    {
                        if (resource.StatusCode != MonitorStatusCode.CONNECTIONERROR || string.Compare(resource.LogText, logText) != 0)
                        {
                            resource.StatusCode = MonitorStatusCode.CONNECTIONERROR;
                            resource.LogText = logText;
                            resource.ErrorCode = MonitorConnectionErrorCode.MonitorAgentNotAvailable;
                            resources.Add(resource);
                        }
                    }
                }

                _resourceManager.BulkUpdate(resources, logAuditHelper.CorrelationId);
                this.Notify(ref logAuditHelper);
            }
        }

        /// <summary>
        /// Handles a failed request to the Monitoring Agent.
        /// </summary>
        /// <param name="isDeleted"><c>True</c> if Monitor Agent is archived or deleted.</param>
        /// <param name="monitorAgent">Monitoring Agent</param>
        /// <param name="serverData"></param>
        /// <param name="logAuditHelper">LogAuditHelper</param>
        private void HandleRequestException(ref bool isDeleted, MonitorAgent monitorAgent, ServerData serverData, ref LogAuditHelper logAuditHelper)
        {
            // A 304 counts as success: the counter is reset and the agent marked alive. Notify is
            // not called here, because SyncAndNotify already routes a 304 with pending changes to
            // Notify.
            if (serverData.HttpStatusCode == HttpStatusCode.NotModified)
            {
                requestTries = 0;
                _monitorAgentManager.AliveStatus(monitorAgent, true);
                return;
            }

            // Defaults are 3 retries at 10 s. RetryCount 0 sends the first failure straight to the
            // unavailable branch.
            int retryCount = 3;
            int retryInterval = 10;

            if (monitorAgent.RetryCount != null && monitorAgent.RetryCount >= 0)
            {
                retryCount = monitorAgent.RetryCount.Value;
            }
            if (monitorAgent.RetryInterval != null && monitorAgent.RetryInterval > 0)
            {
                retryInterval = monitorAgent.RetryInterval.Value;
            }

            if (requestTries < retryCount)
            {
                string errorMessage;

                // A 401 returns before the counter is raised or the interval changed. While
                // retries remain, repeated 401s stay in this branch, are audited on every poll and
                // keep the normal polling interval.
                if (serverData.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    errorMessage = string.Format("The request to synchronize with the Monitoring Agent: '{0}' with id: {1} is not authorized.", monitorAgent.Name, this._sourceId);
                    _auditManager.Save(logAuditHelper.CreateLog(errorMessage, LogAuditStatus.Warning, LogAuditLevel.Errors));
                    _sourceHelper.Log(errorMessage, SourceHelper.LogLevel.WARNING);
                    return;
                }

                // Get status description
                var httpStatus = string.Empty;

                // Exception.Response is null for network-level failures, so the status description
                // stays empty in the message.
                if (serverData.Exception.Response is HttpWebResponse response)
                {
                    httpStatus = response.StatusDescription;
                }

                errorMessage = string.Format("Failed to synchronize with the Monitoring Agent: '{0}' with id: {1}. HTTP status: {2}, Exception: '{3}'", monitorAgent.Name, this._sourceId, httpStatus, serverData.Exception.Message);
                _auditManager.Save(logAuditHelper.CreateLog(errorMessage, LogAuditStatus.Warning, LogAuditLevel.Errors));

                _sourceHelper.Log(errorMessage, SourceHelper.LogLevel.WARNING);

                // Example with defaults: requestTries 0 becomes 1, the message reads "[1 of 3] in
                // 10 second(s)", and the next poll is due in 10000 ms.
                requestTries = requestTries + 1;
                errorMessage = string.Format("The request to synchronize with the Monitoring Agent : '{0}' with id: {1} will be retried. [{2} of {3}] in {4} second(s)", monitorAgent.Name, this._sourceId, requestTries, retryCount, retryInterval);
                _auditManager.Save(logAuditHelper.CreateLog(errorMessage, LogAuditStatus.Failure, LogAuditLevel.Event));

                _sourceHelper.Log(errorMessage, SourceHelper.LogLevel.INFO);

                this.sourcePollingInterval = SecondsToMilliseconds(retryInterval);
            }
            else
            {
                // Retries are exhausted: the agent is marked not alive, a detailed error text is
                // stored on the agent, and a short text is applied to its resources.
                _monitorAgentManager.AliveStatus(monitorAgent, false);

                var errorMessage = string.Format("There is a problem to connect with the Monitoring Agent: '{0}' with id {1}. Agent is not available", monitorAgent.Name, this._sourceId);
                _auditManager.Save(logAuditHelper.CreateLog(errorMessage, LogAuditStatus.Failure, LogAuditLevel.Errors));

                _sourceHelper.Log(errorMessage, SourceHelper.LogLevel.ERROR);

                List<Resource> resources = new List<Resource>();

                string httpStatus = string.Empty;

                if (serverData.Exception.Response is HttpWebResponse response)
                {
                    httpStatus = response.StatusDescription;
                }

                // The HTTP status line and the response body are appended only when present, so a
                // pure network failure yields two lines.
                StringBuilder logText = new StringBuilder();
                logText.AppendLine("Connection Error, Monitoring Agent: '" + monitorAgent.Name + "' is not available.");
                logText.AppendLine("Exception: '" + serverData.Exception.Message + "'");

                if (!string.IsNullOrEmpty(httpStatus))
                {
                    logText.AppendLine("HTTP status: " + httpStatus);
                }

                if (!string.IsNullOrEmpty(serverData.Result))
                {
                    logText.AppendLine("Response:\r\n" + serverData.Result);
                }

                errorMessage = logText.ToString();

                // The agent's error text is saved only when it changed since the last failure.
                if (string.Compare(monitorAgent.LogText, errorMessage) != 0)
                {
                    monitorAgent.LogText = errorMessage;
                    _monitorAgentManager.SaveLogText(monitorAgent, errorMessage);
                }

                errorMessage = "Monitoring Agent '" + monitorAgent.Name + "' is not available";

                // As in the mapping handler, only resources whose status or text differ are
                // collected, then bulk-updated. Notify runs afterwards to alarm on them.
                foreach (var resource in monitorAgent.Resources)
                {
                    if (!resource.IsDeleted)
                    {
                        if (resource.StatusCode != MonitorStatusCode.CONNECTIONERROR || string.Compare(resource.LogText, errorMessage) != 0)
                        {
                            resource.StatusCode = MonitorStatusCode.CONNECTIONERROR;
                            resource.LogText = errorMessage;
                            resource.ErrorCode = MonitorConnectionErrorCode.MonitorAgentNotAvailable;
                            resources.Add(resource);
                        }
                    }
                }

                _resourceManager.BulkUpdate(resources, logAuditHelper.CorrelationId);
                this.Notify(ref logAuditHelper);
            }
        }

        /// <summary>
        /// Check for distribution notification rule based on syncronization operation result
        /// </summary>
        /// <param name="logAuditHelper">LogAuditHelper</param>
        private void Notify(ref LogAuditHelper logAuditHelper)
        {
            var perfTimerNotify = new Stopwatch();
            perfTimerNotify.Start();

            var resources = _resourceManager.GetActiveByMonitorAgentId(_sourceId).ToList();
            var changedResources = _sourceHelper.GetResourcesToNotify(resources, monitorViewsOldStatus, resourcesOldStatus);
            var listOfAlarmGroups = new List<AlarmGroup>();

            _sourceHelper.Log(string.Format("Creating AlarmGroups which will be sent to ExecuteAlarm(), NumberOfResources: {0}", changedResources.Count), SourceHelper.LogLevel.DEBUG);

            int numberOfMonitorViewCalls = 0;
            int numberOfResourcesForMonitorViewCalls = 0;
            int numberOfAlarmCalls = 0;

            // One status snapshot serves both the per-view comparisons and the final cache
            // refresh, so both see the same values.
            var monitorViewsStatus = _monitorViewManager.GetAllStatus();

            // The dictionary is used only as a set of view ids in maintenance; a view under several
            // notifications is taken once.
            var monitorViewsInMaintenanceMode = _userNotificationManager.GetByMonitorViewIds(null, null, true)
                .SelectMany(a => a.MonitorViews)
                .Where(mv => mv.MonitorViewId.HasValue)
                .Select(mv => mv.MonitorViewId.Value)
                .Distinct()
                .ToDictionary(id => id, id => true);

            foreach (var changedResource in changedResources)
            {
                // The views are queried once per changed resource; the counter records these calls
                // for the summary log.
                var monitorViews = _monitorViewManager.GetMonitorViewsByResource(changedResource.ResourceId.Value).ToList();
                numberOfMonitorViewCalls++;

                bool updatedResource = false;

                foreach (var monitorView in monitorViews)
                {
                    // Check if monitor view is in maintenance mode to skip alarm calls
                    if (!monitorViewsInMaintenanceMode.ContainsKey(monitorView.MonitorViewId.Value))
                    {
                        // Check if there is a trigger that is repeating
                        bool isTriggerRepeat = monitorView.Alarms.Any(a => a.AlarmTriggerType == AlarmTriggerTypes.RepeatInterval);
                        // Every view linked to a changed resource is expected to appear in the
                        // status snapshot, because First throws InvalidOperationException
                        // otherwise. A null status is compared as UNKNOWN.
                        var monitorViewStatus = GetMonitorStatusCodeOrDefault(monitorViewsStatus.First(s => s.MessageViewId == monitorView.MonitorViewId.Value).StatusCode);
                        bool newStatus = false;

                        // A view missing from the cache, because its status was null earlier,
                        // keeps newStatus false, so only repeat-interval alarms can fire for it in
                        // this pass.
                        if (monitorViewsOldStatus.ContainsKey(monitorView.MonitorViewId.Value))
                        {
                            var oldMvStatus = monitorViewsOldStatus[monitorView.MonitorViewId.Value];

                            // Add/update resource status in monitor view cache
                            if (!oldMvStatus.Item2.ContainsKey(changedResource.ResourceId.Value))
                            {
                                // The first time a resource appears in this view's cache, the
                                // entry is seeded from the global old status or, failing that,
                                // from the current expected status, which then counts as no
                                // change.
                                oldMvStatus.Item2[changedResource.ResourceId.Value] = resourcesOldStatus.ContainsKey(changedResource.ResourceId.Value) ? resourcesOldStatus[changedResource.ResourceId.Value] : changedResource.ExpectedStatusCode;
                            }

                            // With a repeat trigger, the view is skipped when this resource's
                            // status in the view's cache equals its current expected status. For
                            // example, cached OK and now WARNING proceeds. The continue also skips
                            // the cache refresh for this pair.
                            if (isTriggerRepeat)
                            {
                                // If resource hasn't change status from what the monitor view had in cache, then we skip the monitor view
                                if (oldMvStatus.Item2[changedResource.ResourceId.Value] == changedResource.ExpectedStatusCode)
                                {
                                    continue;
                                }
                            }

                            newStatus = oldMvStatus.Item1 != monitorViewStatus;
                        }

                        // If status has not changed for this monitor view and there is not a repeat trigger, skip the mw
                        if (!newStatus && !isTriggerRepeat)
                        {
                            UpdateOldStatus(changedResource, monitorView);
                            continue;
                        }

                        // If it has been updated, update status
                        var alarms = monitorView.Alarms;

                        // If status has not changed but we have a repeat trigger, trigger alarms of that trigger
                        if (!newStatus && isTriggerRepeat)
                        {
                            alarms = monitorView.Alarms.Where(a => a.AlarmTriggerType == AlarmTriggerTypes.RepeatInterval).ToList();
                        }

                        foreach (var alarm in alarms)
                        {
                            // Groups are keyed by alarm id, specific stylesheet id and options
                            // compared with ==. One alarm used with two different stylesheets
                            // therefore forms two groups and is sent twice.
                            var alarmGroup = listOfAlarmGroups.FirstOrDefault(ag => ag.Alarm.AlarmId == alarm.AlarmId && ag.Alarm.SpecificStylesheetId == alarm.SpecificStylesheetId && ag.Alarm.SpecificOptions == alarm.SpecificOptions);

                            if (alarmGroup == null)
                            {
                                alarmGroup = new AlarmGroup
                                {
                                    Alarm = alarm
                                };
                                // The database lookup happens once per new group. It supplies
                                // Settings and, for stylesheet alarms without a specific id, the
                                // default stylesheet. Specific stylesheets are fetched later in
                                // ExecuteAlarm.
                                var alarmPartial = _alarmManager.GetById(alarm.AlarmId.Value);

                                alarmGroup.Alarm.Settings = alarmPartial.Settings;

                                if (alarm.UsingStylesheet)
                                {
                                    if (!alarm.SpecificStylesheetId.HasValue)
                                    {
                                        alarmGroup.Alarm.Stylesheet = alarmPartial.Stylesheet;
                                    }
                                }

                                numberOfAlarmCalls++;
                                listOfAlarmGroups.Add(alarmGroup);
                            }
                            // A view enters a group only once. Its full resource list and active
                            // integrations, with their custom fields and metadata, are loaded at
                            // that point and may be loaded again when the view joins another
                            // group.
                            if (!alarmGroup.MonitorViews.Any(amv => amv.MonitorViewId == monitorView.MonitorViewId))
                            {
                                monitorView.Resources = _resourceManager.GetAllByMessageViewId(monitorView.MonitorViewId.Value);
                                numberOfResourcesForMonitorViewCalls++;

                                monitorView.Integrations = _integrationManager.GetAllActiveByMessageViewId(monitorView.MonitorViewId.Value).ToList();

                                if (monitorView.Integrations != null)
                                {
                                    foreach (var integration in monitorView.Integrations)
                                    {
                                        integration.CustomFields = _customFieldManager.GetCustomFieldsByIntegrationId(integration.IntegrationId.Value);
                                        integration.CustomMetaDatas = _customMetaDataManager.GetCustomMetaDatasByIntegrationId(integration.IntegrationId.Value);
                                    }
                                }

                                alarmGroup.MonitorViews.Add(monitorView);
                            }
                            if (!alarmGroup.Resources.Any(ar => ar.ResourceId == changedResource.ResourceId))
                            {
                                alarmGroup.Resources.Add(changedResource);
                            }

                            // Carries the current view status into the alarm payload and into the
                            // sent record written in ExecuteAlarm.
                            monitorView.StatusCode = monitorViewStatus;
                        }

                        updatedResource = true;
                        UpdateOldStatus(changedResource, monitorView);
                    }
                }

                // If there are changes in resource status then clear any old mw status so that we can trigger alarms for the changes
                if (updatedResource)
                {
                    UpdateOldStatus(changedResource);
                }
            }

            // Update statuses for monitor views not in maintainance mode
            UpdateOldStatus(monitorViewsStatus.Where(mv => !monitorViewsInMaintenanceMode.ContainsKey(mv.MessageViewId)).ToList());

            ExecuteAlarm(listOfAlarmGroups, ref logAuditHelper);

            _sourceHelper.Log(string.Format("Number of DB calls MonitorViews: {0}, Resources: {1}, Alarm : {2}", numberOfMonitorViewCalls, numberOfResourcesForMonitorViewCalls, numberOfAlarmCalls), SourceHelper.LogLevel.INFO);

            perfTimerNotify.Stop();

            // Unlike the other timings in this class, this one is logged only when
            // EnableDebugOutput is set.
            if (_settings.EnableDebugOutput)
            {
                _sourceHelper.Log(string.Format("Time elapsed in Notify: {0} ms", perfTimerNotify.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
            }

            perfTimerNotify.Reset();
        }

        /// <summary>
        /// Maps a missing status to UNKNOWN so comparisons never deal with null.
        /// </summary>
        private MonitorStatusCode GetMonitorStatusCodeOrDefault(MonitorStatusCode? statusCode)
        {
            if (statusCode.HasValue)
            {
                return statusCode.Value;
            }

            return MonitorStatusCode.UNKNOWN;
        }

        /// <summary>
        /// An empty list returns at once, skipping the version, cache and licence work. Each group
        /// is matched to a loaded plugin by alarm id, built into an alarm object, sent, and
        /// recorded per view. A failing group is audited as Critical and logged as FATAL, then the
        /// loop continues with the next group.
        /// </summary>
        private void ExecuteAlarm(List<AlarmGroup> alarmGroups, ref LogAuditHelper logAuditHelper)
        {
            if (alarmGroups.Count > 0)
            {
                var perfTimerExecuteAlarm = new Stopwatch();
                perfTimerExecuteAlarm.Start();

                _sourceHelper.Log("Executing Alarm", SourceHelper.LogLevel.DEBUG);

                // The version reported in alarms is the file version of the running assembly.
                string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                // Get CustomerName and EnvironmentName from system parameters. Cached for 15 minutes
                var customerName = _cache.GetOrAdd(SystemParameterKeys.CustomerName, () => systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, DateTimeOffset.Now.AddMinutes(15));

                var environmentName = _cache.GetOrAdd(SystemParameterKeys.EnvironmentName, () => systemParameterManager.GetByKey(SystemParameterKeys.EnvironmentName).Value, DateTimeOffset.Now.AddMinutes(15));

                // The licence state is computed once per call and attached to every alarm object
                // in this batch.
                var productStatus = GetProductStatus();

                _sourceHelper.Log(string.Format("AlarmGroups bigger than 0. AlarmGroups.Count: {0}", alarmGroups.Count), SourceHelper.LogLevel.DEBUG);

                // Per-call memo, so each specific stylesheet is loaded from the database at most
                // once per ExecuteAlarm.
                List<Stylesheet> stylesheets = new List<Stylesheet>();

                foreach (AlarmGroup alarmGroup in alarmGroups)
                {
                    // The plugin must be among those loaded in settings. A group whose alarm has
                    // no matching plugin is only audited and logged, and nothing is sent for it.
                    var alarm = _settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == alarmGroup.Alarm.AlarmId).FirstOrDefault();

                    if (alarm != null)
                    {
                        try
                        {
                            _sourceHelper.Log(string.Format("Executing Alarm [Id={0}].", alarm.AlarmPluginId), SourceHelper.LogLevel.DEBUG);
                            _sourceHelper.Log(string.Format("Number of monitor views '{0}', number of resources '{1}', Environment '{2}', Customer '{3}', Version '{4}'.", alarmGroup.MonitorViews.Count, alarmGroup.Resources.Count, environmentName, customerName, version), SourceHelper.LogLevel.DEBUG);

                            var alarmObject = AlarmConvertModelContractHelper.CreateAlarmObject(alarmGroup.MonitorViews, alarmGroup.Resources, environmentName, customerName, version, _settings);

                            if (alarmObject != null)
                            {
                                alarmObject.ProductStatus = productStatus;

                                _sourceHelper.Log(string.Format("Product status: IsTrial: {0}", alarmObject.ProductStatus.IsTrial), SourceHelper.LogLevel.DEBUG);

                                Stylesheet specificStylesheet = null;

                                if (alarmGroup.Alarm.UsingStylesheet)
                                {
                                    if (alarmGroup.Alarm.SpecificStylesheetId.HasValue)
                                    {
                                        specificStylesheet = stylesheets.FirstOrDefault(s => s.StylesheetId.Value == alarmGroup.Alarm.SpecificStylesheetId.Value);
                                        if (specificStylesheet == null)
                                        {
                                            specificStylesheet = _stylesheetManager.GetById(alarmGroup.Alarm.SpecificStylesheetId.Value);
                                            stylesheets.Add(specificStylesheet);
                                        }
                                    }
                                    else
                                    {
                                        specificStylesheet = alarmGroup.Alarm.Stylesheet;
                                    }
                                }

                                // A stylesheet alarm without a specific id uses the default
                                // stylesheet copied in Notify. For other alarms specificStylesheet
                                // stays null when passed to CreateLightStylesheet.
                                var alarmDistribution = DistributeAlarmHelper.SendAlarm(alarm, alarmGroup.Alarm, alarmObject, DistributeAlarmHelper.CreateLightStylesheet(specificStylesheet));

                                foreach (var monitorView in alarmGroup.MonitorViews)
                                {
                                    // History and the sent marker are written for each view before
                                    // any distribution exception is raised, so a failed send is
                                    // still recorded per view.
                                    DistributeAlarmHelper.SaveHistory(_distributedNotificationManager, alarmDistribution, monitorView, alarmGroup.Alarm, logAuditHelper.CorrelationId);

                                    var status = monitorView.StatusCode.HasValue ? monitorView.StatusCode.Value : MonitorStatusCode.UNKNOWN;

                                    _alarmManager.SetSentForAlarmInMonitorView(alarm.AlarmPluginId, monitorView.MonitorViewId.Value, status, DateTime.UtcNow);
                                }

                                _sourceHelper.Log("Alarm executed.", SourceHelper.LogLevel.DEBUG);

                                // A distribution failure is rethrown so the catch below audits it
                                // like any other failure of this group.
                                if (alarmDistribution != null && alarmDistribution.Exception != null)
                                {
                                    throw alarmDistribution.Exception;
                                }
                            }
                            else
                            {
                                // A null alarm object is turned into an exception so it takes the
                                // same audit path as other failures.
                                throw new InvalidDataException("AlarmObject is null...");
                            }
                        }
                        catch (Exception ex)
                        {
                            var errorMsg = string.Format("Alarm plugin failed to handle distributed alarm. Alarm '{0}' with id {1} Exception '{2}'", alarm.Name, alarm.AlarmPluginId, ex);
                            _auditManager.Save(logAuditHelper.CreateLog(errorMsg, LogAuditStatus.Failure, LogAuditLevel.Critical));

                            _sourceHelper.Log(errorMsg, SourceHelper.LogLevel.FATAL);
                        }
                    }
                    else
                    {
                        var errorMsg = string.Format("Alarm plugin failed to handle distributed alarm. Alarm '{0}' with id {1}  was not found", alarmGroup.Alarm.Name, alarmGroup.Alarm.AlarmId);
                        _auditManager.Save(logAuditHelper.CreateLog(errorMsg, LogAuditStatus.Failure, LogAuditLevel.Critical));
                        _sourceHelper.Log(errorMsg, SourceHelper.LogLevel.FATAL);       
                    }
                }

                perfTimerExecuteAlarm.Stop();

                if (_settings.EnableDebugOutput)
                {
                    _sourceHelper.Log(string.Format("Time elapsed in ExecuteAlarm: {0} ms", perfTimerExecuteAlarm.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
                }

                perfTimerExecuteAlarm.Reset();
            }
        }

        /// <summary>
        /// The key is checked against the SERVICE product first and, if that check fails, against
        /// VALUEPACK; the second result is used whether or not it is valid. IsTrial and
        /// ExpirationDate are set only for a TRIAL key, so other keys leave ExpirationDate at its
        /// default.
        /// </summary>
        private ProductStatus GetProductStatus()
        {
            var productStatus = new ProductStatus();

            var customerName = _cache.GetOrAdd(SystemParameterKeys.CustomerName, () => systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, DateTimeOffset.Now.AddMinutes(15));

            var productKey = _cache.GetOrAdd(SystemParameterKeys.ProductKey, () => systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value, DateTimeOffset.Now.AddMinutes(15));

            var serialKey = SerialKeyVerification.VerifyKey((int)ProductId.SERVICE, customerName, productKey);

            if (!serialKey.IsValid)
            {
                serialKey = SerialKeyVerification.VerifyKey((int)ProductId.VALUEPACK, customerName, productKey);
            }

            productStatus.IsTrial = serialKey.Type == SerialKeyType.TRIAL;

            if (serialKey.Type == SerialKeyType.TRIAL)
            {
                productStatus.ExpirationDate = serialKey.ExpirationDate;
            }

            return productStatus;
        }

        /// <summary>
        /// Converts seconds to milliseconds
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        private double SecondsToMilliseconds(int seconds)
        {
            // The multiplication is done in int before widening to double; for example, 120 gives
            // 120000.
            return seconds * 1000;
        }

        /// <summary>
        /// Compares the current status of the monitor views with the class local dictionary.
        /// </summary>
        /// <returns>True if changes are detected, otherwise a false.</returns>
        private bool CompareMonitorViewStatus()
        {
            foreach (var mvs in _monitorViewManager.GetAllStatus())
            {
                if (mvs.StatusCode.HasValue)
                {
                    if (monitorViewsOldStatus.ContainsKey(mvs.MessageViewId))
                    {
                        if (monitorViewsOldStatus[mvs.MessageViewId].Item1 == mvs.StatusCode.Value)
                        {
                            continue;
                        }
                    }

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Updates the old status values for the given resource.
        /// </summary>
        /// <param name="r">The resource that contain the values that will be used for the updates.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool SetOldStatusForResource(Resource r)
        {
            bool newStatus = false;

            if (!resourcesOldStatus.ContainsKey(r.ResourceId.Value) || resourcesOldStatus[r.ResourceId.Value] != r.ExpectedStatusCode)
            {
                newStatus = true;
            }

            resourcesOldStatus[r.ResourceId.Value] = r.ExpectedStatusCode;

            return newStatus;
        }

        /// <summary>
        /// Updates the old status values for the the resources inside the given monitor view.
        /// </summary>
        /// <param name="r">The resource that contain the values that will be used for the updates.</param>
        /// <param name="mv">The monitor view object.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool SetOldStatusForResourcesInMonitorView(Resource r, MonitorView mv)
        {
            bool newStatus = false;

            if (this.monitorViewsOldStatus.ContainsKey(mv.MonitorViewId.Value))
            {
                var resourceDictionary = this.monitorViewsOldStatus[mv.MonitorViewId.Value].Item2;

                if (!resourceDictionary.ContainsKey(r.ResourceId.Value) || resourceDictionary[r.ResourceId.Value] != r.ExpectedStatusCode)
                {
                    newStatus = true;
                }

                resourceDictionary[r.ResourceId.Value] = r.ExpectedStatusCode;
            }

            return newStatus;
        }

        /// <summary>
        /// Updates the old status values for the given resource.
        /// </summary>
        /// <param name="r">The resource that contain the values that will be used for the updates.</param>
        /// <param name="mv">The monitor view object.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool UpdateOldStatus(Resource r, MonitorView mv)
        {
            bool newStatus = SetOldStatusForResource(r);

            if (SetOldStatusForResourcesInMonitorView(r, mv))
            {
                newStatus = true;
            }

            return newStatus;
        }

        /// <summary>
        /// Updates the old status values for the given resource.
        /// </summary>
        /// <param name="r">The resource that contain the values that will be used for the updated.</param>
        /// <param name="mvs">The monitor view objects.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool UpdateOldStatus(Resource r, List<MonitorView> mvs = null)
        {
            bool newStatus = SetOldStatusForResource(r);

            if (mvs != null)
            {
                foreach (var mv in mvs)
                {
                    SetOldStatusForResourcesInMonitorView(r, mv);
                }
            }

            return newStatus;
        }

        /// <summary>
        /// Updates the old status values for the given monitor view.
        /// </summary>
        /// <param name="mv">The monitor view object.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool UpdateOldStatus(MonitorStatus mv)
        {
            if (!mv.StatusCode.HasValue)
            {
                return false;
            }

            bool newStatus = false;

            if (monitorViewsOldStatus.ContainsKey(mv.MessageViewId))
            {
                var mvdata = monitorViewsOldStatus[mv.MessageViewId];

                if (mvdata.Item1 != mv.StatusCode.Value)
                {
                    newStatus = true;
                }

                mvdata.Item1 = mv.StatusCode.Value;
                monitorViewsOldStatus[mv.MessageViewId] = mvdata;
            }
            else
            {
                monitorViewsOldStatus[mv.MessageViewId] = (mv.StatusCode.Value, _resourceManager.GetAllByMessageViewId(mv.MessageViewId).ToDictionary(r => r.ResourceId.Value, r => r.ExpectedStatusCode));
            }

            return newStatus;
        }

        /// <summary>
        /// Updates the old status values for the given monitor view.
        /// </summary>
        /// <param name="mvs">List of monitor views objects.</param>
        /// <returns>True if a change is detected, otherwise a false.</returns>
        private bool UpdateOldStatus(List<MonitorStatus> mvs)
        {
            bool retNewStatus = false;

            foreach (var mv in mvs)
            {
                if (UpdateOldStatus(mv))
                {
                    retNewStatus = true;
                }
            }

            return retNewStatus;
        }
    }
}
