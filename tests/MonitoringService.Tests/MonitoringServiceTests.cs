/*
 * Runs the built monitoring service on a free port and checks it from outside: the artifact it
 * stores, its REST answers, its SOAP API with and without the API key, and its licence-gated work
 * items. Start-up failures caused by a bad cleanup interval are checked by building Core directly
 * against stores of their own. Parallel runs are turned off, since one test starts and stops a
 * second service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Gallerel.Service.MonitoringService;
using Gallerel.Service.MonitoringService.Contracts;
using IBSS.Libraries.Common;
using IBSS.Libraries.Model.Config;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using IBSS.Libraries.Models.Generic.Artifacts;
using IBSS.Libraries.Service.Contracts;
using Newtonsoft.Json;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitoringService.Tests
{
    /// <summary>
    /// The built service under mono-service, its endpoints moved to a free port.
    /// </summary>
    public sealed class ServiceFixture : MonoService
    {
        public ServiceFixture() : base("monitoring", "Gallerel.Service.MonitoringService.exe", "MonitoringService.log")
        {
            // Port 0 lets the OS choose a free port, which is read and released before the service
            // takes it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = Path.Combine(Folder, "Gallerel.Service.MonitoringService.exe.config");
            // The endpoint in the config has to be rewritten before Start, because the service
            // reads it when it opens its host.
            File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:8734", "127.0.0.1:" + Port));
            Start("listening on");
        }

        public int Port { get; }
        public string Url(string path) => $"http://127.0.0.1:{Port}/MonitoringService/{path}";
    }

    public class MonitoringServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public MonitoringServiceTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Reread on each access: the parameter holds a JSON list of artifacts with enums written
        /// as names, and exactly one of them must be the monitoring service.
        /// </summary>
        private Artifact Artifact => JsonConvert.DeserializeObject<List<Artifact>>(
            service.Store.Read<IBSS.Libraries.Model.Config.SystemParameter>("SystemParameters").Single(p => p.Key == "ProductArtifactsPath").Value,
            new Newtonsoft.Json.Converters.StringEnumConverter()).Single(a => a.ArtifactType == IBSS.Libraries.Model.Core.ArtifactTypes.MonitoringService);

        /// <summary>
        /// Calls the service over its SOAP endpoint, with or without its API key.
        /// </summary>
        private ApiCollection Call(Func<IMonitoringService, ApiCollection> call, bool withKey = true)
        {
            // The SOAP endpoint is at /soap/MonitoringService on the same port as the REST paths.
            var channel = new ChannelFactory<IMonitoringService>(new BasicHttpBinding(), $"http://127.0.0.1:{service.Port}/soap/MonitoringService").CreateChannel();
            // The scope ties the outgoing HTTP headers to this call only.
            using (new OperationContextScope((IContextChannel)channel))
            {
                var request = new HttpRequestMessageProperty();
                if (withKey) request.Headers["X-ApiKey"] = Artifact.XApiKey;
                // Attached even without the key, so a call without it goes out with no X-ApiKey
                // header.
                OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = request;
                return call(channel);
            }
        }

        [Fact]
        public void TheStartWritesANewApiKeyAndOpensTheHost()
        {
            // The stored Uri is the REST base address without a trailing slash.
            Assert.Equal(new Uri(service.Url("").TrimEnd('/')), Artifact.Uri);
            Assert.Equal(43, Artifact.XApiKey.Length);
            Assert.Contains("ServiceApi listening on " + $"http://127.0.0.1:{service.Port}/soap/MonitoringService", service.Log);
        }

        [Fact]
        public void WorkItemsRunOnTheirTimersAndStopAtTheLicenceGate()
        {
            // Waits long enough for the alarm recurrence timer to log its licence line at least
            // twice.
            Thread.Sleep(6000);
            foreach (var item in new[] { "PluginCheckerWorkerItem", "AlarmRecurrenceWorkItem", "AutoHealingWorkerItem", "DatabaseCleanupWorkItem" })
            {
                Assert.Contains(item + ": the product key is not valid; the work item does nothing.", service.Log);
            }
            Assert.True(service.Log.Split('\n').Count(l => l.Contains("AlarmRecurrenceWorkItem: the product key")) >= 2);
            // With the licence gate closed, no resources are written.
            Assert.Empty(service.Store.Read<IBSS.Libraries.Model.Config.Resource>("Resources"));
        }

        [Fact]
        public void IsAliveAndInformationAnswer()
        {
            using (var http = new HttpClient())
            {
                // IsAlive answers with the plain body "true".
                Assert.Equal("true", http.GetStringAsync(service.Url("IsAlive")).Result);
                var info = http.GetStringAsync(service.Url("Information")).Result;
                Assert.Contains("\"ServiceName\"", info);
                Assert.Contains("Gallerel.Service.MonitoringService", info);
            }
        }

        [Fact]
        public void ExecuteTestReportsThatNoAlarmPluginIsLoaded()
        {
            var result = Call(api => api.ExecuteTest(new Alarm { AlarmId = 1 }, MonitorStatusCode.Error));
            Assert.Equal("No Alarm Plugins are loaded, can not execute the Alarm Plugin test!", result.Collection.Error.Message);
            // Without the API key, the same call returns the error code 401.
            Assert.Equal("401", Call(api => api.ExecuteTest(new Alarm { AlarmId = 1 }, MonitorStatusCode.Error), withKey: false).Collection.Error.Code);
        }

        [Fact]
        public void SyncAndResourceUpdatesNeedARunningSynchronizer()
        {
            // The coordinator starts no synchronizer while the licence gate holds.
            Assert.Equal("No Monitoring Agent with id 1 is being synchronized.", Call(api => api.SyncMonitorAgent(1, 1)).Collection.Error.Message);
            Assert.Equal("No Monitoring Agent with id 99 is being synchronized.", Call(api => api.SyncSource(99, 1)).Collection.Error.Message);
            // A resource update for an agent that is not being synchronized returns 404.
            Assert.Equal("404", Call(api => api.ResourceUpdated(new Resource { ResourceId = 5, MonitorAgentId = 1 })).Collection.Error.Code);
        }

        [Fact]
        public void AMissingOrNonNumericCleanUpIntervalStopsTheStart()
        {
            // A store of its own, so its changed parameter does not reach the running service.
            var folder = Path.Combine(Path.GetTempPath(), "monitoring-start-" + Guid.NewGuid().ToString("N"));
            var store = new JsonStore("Data Source=" + folder);
            store.Update<IBSS.Libraries.Model.Config.SystemParameter>("SystemParameters", rows => rows.Single(p => p.Key == "CleanUpTimerInterval").Value = "soon");
            IServiceSettings settings = new Gallerel.Service.MonitoringService.Models.ExtendedServiceSettings { ConnectionString = "Data Source=" + folder, ServiceName = "test" };
            // The constructor reads the interval and refuses "soon" with an ArgumentException that
            // quotes the value.
            var ex = Assert.Throws<ArgumentException>(() => new Core(ref settings));
            Assert.Equal("Delete old monitor events timer interval value is not a valid double. Value='soon'", ex.Message);

            // Core caches the parameter per store, so the missing case gets a store of its own.
            var missing = folder + "-missing";
            new JsonStore("Data Source=" + missing).Update<IBSS.Libraries.Model.Config.SystemParameter>("SystemParameters", rows => rows.RemoveAll(p => p.Key == "CleanUpTimerInterval"));
            IServiceSettings other = new Gallerel.Service.MonitoringService.Models.ExtendedServiceSettings { ConnectionString = "Data Source=" + missing, ServiceName = "test" };
            // A missing parameter is reported with an empty value.
            Assert.Equal("Delete old monitor events timer interval value is not a valid double. Value=''", Assert.Throws<ArgumentException>(() => new Core(ref other)).Message);
        }

        [Fact]
        public void StopClosesTheHost()
        {
            // A second service, so stopping it leaves the shared fixture's host open.
            var stopping = new ServiceFixture();
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                Assert.Equal("true", http.GetStringAsync(stopping.Url("IsAlive")).Result);
                stopping.Stop();
                // After Stop, the request fails within the 5-second client timeout.
                Assert.ThrowsAny<Exception>(() => http.GetStringAsync(stopping.Url("IsAlive")).Result);
            }
        }
    }
}
