/*
 * Answers the monitoring API in ApiCollection envelopes: Result puts the payload in the single
 * item, and Failure sets only an error with an HTTP-style code. Agents are reached only through
 * the synchronizer dictionary handed in at construction, keyed by monitor agent id, and every call
 * that changes anything first checks the X-ApiKey header against the ApiConnection's key. The one
 * instance serves concurrent calls, so all of them share these fields.
 */
namespace Gallerel.Service.MonitoringService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using IBSS.Libraries.Api;
    using IBSS.Libraries.Core;
    using IBSS.Libraries.Model.Config;
    using IBSS.Libraries.Models.Generic.Api.Collection_Json;
    using IBSS.Libraries.Models.Generic.Artifacts;
    using IBSS.Libraries.Service.Contracts;
    using Gallerel.Service.MonitoringService.Contracts;
    using Gallerel.Service.MonitoringService.Helpers;
    using Gallerel.Service.MonitoringService.WorkItems;

    /// <summary>
    /// The service's API, one instance for the host: tests an alarm plugin, runs an agent's
    /// synchronizer now, takes word of an updated resource, and tells what the service is. Calls
    /// that change anything need the service's X-ApiKey header.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ServiceApi : IMonitoringService
    {
        private readonly string _version;
        private readonly ApiConnection _apiConnection;
        private readonly string _currentUser;
        /// <summary>
        /// Not readonly because ExecuteTest passes it by ref, which C# forbids for a readonly field
        /// outside the constructor.
        /// </summary>
        private IServiceSettings _settings;
        private readonly Core _core;
        /// <summary>
        /// The caller's own dictionary object, not a copy, so agents it adds or removes are seen
        /// here.
        /// </summary>
        private readonly Dictionary<int, SourceSynchronizerWorkerItem> _synchronizers;

        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, Core core, ref Dictionary<int, SourceSynchronizerWorkerItem> synchronizers)
        {
            _version = version;
            _apiConnection = apiConnection;
            _currentUser = currentUser;
            _settings = settings;
            _core = core;
            _synchronizers = synchronizers;
        }

        private static ApiCollection Result(object data) => new ApiCollection { Collection = new Collection { Items = new List<Item> { new Item { Data = data } } } };

        /// <summary>
        /// Leaves Items unset, so a reply holds either data or an error.
        /// </summary>
        private static ApiCollection Failure(string code, string title, string message) => new ApiCollection { Collection = new Collection { Error = new Error { Code = code, Title = title, Message = message } } };

        /// <summary>
        /// Whether the request carries the service's current API key.
        /// </summary>
        private bool Authorized()
        {
            // Outside a WCF operation Current is null, and without HTTP transport the request
            // property is absent; either way the call is refused.
            var properties = OperationContext.Current?.IncomingMessageProperties;
            var request = properties != null && properties.ContainsKey(HttpRequestMessageProperty.Name) ? (HttpRequestMessageProperty)properties[HttpRequestMessageProperty.Name] : null;
            // With no key configured every request is refused, even one without the header; the
            // header must match the key exactly, case included.
            return request != null && !string.IsNullOrEmpty(_apiConnection?.XApiKey) && request.Headers["X-ApiKey"] == _apiConnection.XApiKey;
        }

        private static ApiCollection Unauthorized() => Failure("401", "Unauthorized", "The X-ApiKey header is missing or not the service's key.");

        public ApiCollection ExecuteTest(Alarm alarm, MonitorStatusCode status = MonitorStatusCode.Inactive)
        {
            if (!Authorized()) return Unauthorized();
            try
            {
                var distribution = new TestAlarmPluginHelper(ref _settings, _currentUser).TestAlarmPlugin(alarm, status);
                // A distribution carrying an exception becomes a 500 with its message; a null
                // distribution comes back as a successful item with null data.
                return distribution?.Exception != null ? Failure("500", "ExecuteTest", distribution.Exception.Message) : Result(distribution);
            }
            catch (Exception ex)
            {
                return Failure("500", "ExecuteTest", ex.Message);
            }
        }

        /// <summary>
        /// Treats the source id as a monitor agent id.
        /// </summary>
        public ApiCollection SyncSource(int sourceId, int timeout) => SyncMonitorAgent(sourceId, timeout);

        /// <summary>
        /// Runs the agent's synchronizer now and waits for it up to timeout seconds.
        /// </summary>
        public ApiCollection SyncMonitorAgent(int monitorAgentId, int timeout)
        {
            if (!Authorized()) return Unauthorized();
            if (!_synchronizers.TryGetValue(monitorAgentId, out var synchronizer))
            {
                return Failure("404", "SyncMonitorAgent", $"No Monitoring Agent with id {monitorAgentId} is being synchronized.");
            }

            // Reset comes first, so a signal left by an earlier run cannot end the wait below
            // before the restarted run finishes.
            synchronizer.CompletedRun.Reset();
            synchronizer.Stop();
            synchronizer.Start(runningFirst: true);
            // Negative timeouts become zero, which only tests the signal; the item is true when
            // the run completed in time, e.g. a timeout of 30 waits at most 30 seconds and then
            // gives false.
            var completed = synchronizer.CompletedRun.WaitOne(TimeSpan.FromSeconds(Math.Max(0, timeout)));
            return Result(completed);
        }

        /// <summary>
        /// Hands the resource's old state to the synchronizer of the agent that reports it.
        /// </summary>
        public ApiCollection ResourceUpdated(Resource oldResource)
        {
            if (!Authorized()) return Unauthorized();
            var agentId = oldResource?.MonitorAgentId;
            // The lookup by resource id runs only when the resource names no agent; a null
            // resource, or one with neither id, ends in the 404 below.
            if (agentId == null && oldResource?.ResourceId != null)
            {
                agentId = new JsonResourceLookup(_settings.ConnectionString, _currentUser).MonitorAgentOf(oldResource.ResourceId.Value);
            }
            if (agentId == null || !_synchronizers.TryGetValue(agentId.Value, out var synchronizer))
            {
                return Failure("404", "ResourceUpdated", $"No synchronizer owns the resource {oldResource?.ResourceId}.");
            }
            return Result(synchronizer.AddUpdatedResource(oldResource));
        }

        public ApiCollection Information()
        {
            return Result(new Information
            {
                Type = ArtifactType.Service,
                Version = _version,
                Properties = new Dictionary<string, string>
                {
                    { "MachineName", Environment.MachineName },
                    { "ServiceName", _settings.ServiceName },
                    { "InstallationPath", AppDomain.CurrentDomain.BaseDirectory },
                    { "MonitoringAgents", string.Join(",", _synchronizers.Keys.OrderBy(k => k)) },
                    { "BuildInformation", FileVersionInfo.GetVersionInfo(typeof(ServiceApi).Assembly.Location).ProductVersion },
                }
            });
        }

        /// <summary>
        /// Needs no API key.
        /// </summary>
        public bool IsAlive() => true;

        public ApiCollection Actions(string filter = "") => throw new NotImplementedException();

        public ApiCollection Configuration() => throw new NotImplementedException();

        public ApiCollection SaveConfiguration(string configuration) => throw new NotImplementedException();

        public ApiCollection DiagnosticsSearch(int page = 1, int numberOfItems = 25, int level = -1, string fromDate = "", string toDate = "", string filter = "") => throw new NotImplementedException();

        public ApiCollection DiagnosticsDownload() => throw new NotImplementedException();

        private class JsonResourceLookup : ResourceManager
        {
            public JsonResourceLookup(string connectionString, string user) : base(connectionString, user) { }

            /// <summary>
            /// Loads every resource through All and takes the first one with that id; the result is
            /// null when none matches or when its agent id is null.
            /// </summary>
            public int? MonitorAgentOf(int resourceId) => All().FirstOrDefault(r => r.ResourceId == resourceId)?.MonitorAgentId;
        }
    }
}
