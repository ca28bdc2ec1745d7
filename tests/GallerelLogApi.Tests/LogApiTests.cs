/*
 * Tests the log service's SOAP endpoints, its REST endpoints and its API class against a web host
 * fixture. Whatever the service stores is read back from a JSON store opened with the fixture's
 * connection string. SOAP calls go through WCF channels over BasicHttpBinding to URLs the fixture
 * builds. The tests check stored events with their bodies and filtered context properties, error
 * receipts and critical audits for unknown agent sources, the one-way and sessionful endpoints,
 * liveness, and one receipt per event from a batch. Parallel runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using Gallerel.LogApi;
using IBSS.Libraries.Common;
using IBSS.Libraries.Contracts.LogApi;
using IBSS.Libraries.Contracts.LogApi.Data;
using IBSS.Libraries.Contracts.LogRestApi;
using LogAudit = IBSS.Libraries.Model.Log.LogAudit;
using LogAuditLevel = IBSS.Libraries.Model.Log.LogAuditLevel;
using MessageBody = IBSS.Libraries.Model.Log.MessageBody;
using ContextProperty = IBSS.Libraries.Model.Log.ContextProperty;
using ProcessingState = IBSS.Libraries.Model.Log.ProcessingState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallerelLogApi.Tests
{
    public class LogApiTests : IClassFixture<WebHostFixture>
    {
        private readonly WebHostFixture host;

        public LogApiTests(WebHostFixture host) => this.host = host;

        /// <summary>
        /// Each call builds a new channel factory and channel for contract T at the fixture's URL
        /// for the service.
        /// </summary>
        private T Client<T>(string service) => new ChannelFactory<T>(new BasicHttpBinding(), host.Url(service)).CreateChannel();

        /// <summary>
        /// Every event gets the same endpoint fields, a 3-byte message and three key values, two of
        /// them named with a Secret prefix. Each call also gets a new activity id.
        /// </summary>
        private static Event NewEvent(string text) => new Event
        {
            LogDateTime = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero),
            LogText = text,
            LogStatusId = 1,
            EndPointName = "Orders",
            EndPointUri = "file:///in/orders",
            EndPointType = 1,
            EndPointDirection = 0,
            ProcessingMachineName = "host1",
            ServiceInstanceActivityId = Guid.NewGuid(),
            Message = new byte[] { 1, 2, 3 },
            KeyValues = new Dictionary<string, string> { ["SecretToken"] = "x", ["SecretKey"] = "y", ["OrderId"] = "42" },
        };

        /// <summary>
        /// Reads the Events collection afresh on every access, so the polling loop below sees new
        /// writes.
        /// </summary>
        private List<IBSS.Libraries.Model.Log.Event> StoredEvents => new JsonStore(host.ConnectionString).Read<IBSS.Libraries.Model.Log.Event>("Events");

        [Fact]
        public void LogEventStoresTheEventWithItsBodyAndFilteredContext()
        {
            // The second argument is the agent source id, stored as AgentSourceId.
            var receipt = Client<ILogApiService>("LogApiService").LogEvent(NewEvent("LogApiService"), 1);
            Assert.Equal(LogStatus.Success, receipt.LogStatus);
            // The receipt carries the id as a string, parsed to find the stored event.
            var id = Guid.Parse(receipt.EventId);

            var stored = StoredEvents.Single(e => e.Id == id);
            Assert.Equal("LogApiService", stored.LogText);
            Assert.Equal(1, stored.AgentSourceId);
            Assert.Equal("Orders", stored.EndpointName);
            Assert.Equal(1, stored.EndpointTypeId);
            var store = new JsonStore(host.ConnectionString);
            // The message bytes are stored as a separate MessageBodies entry keyed by the event
            // id.
            Assert.Equal(new byte[] { 1, 2, 3 }, store.Read<MessageBody>("MessageBodies").Single(b => b.EventId == id).Body);
            // The seeded ContextPropertiesFilters parameter removes every property named ^Secret.
            Assert.Equal(new[] { "OrderId" }, store.Read<ContextProperty>("ContextProperties").Where(c => c.EventId == id).Select(c => c.Name));
        }

        [Fact]
        public void AnEventTheStoreRefusesGivesAnErrorReceiptAndACriticalAudit()
        {
            // Agent source 99 is unknown. The call still returns a receipt, with Error status, and
            // a Critical audit is written.
            var receipt = Client<ILogApiService>("LogApiService").LogEvent(NewEvent("unknown agent"), 99);
            Assert.Equal(LogStatus.Error, receipt.LogStatus);
            Assert.Contains("The log agent source 99 is not known.", receipt.ErrorMessage);
            Assert.Contains(new JsonStore(host.ConnectionString).Read<LogAudit>("LogAudits"), a => a.LogAuditLevel == LogAuditLevel.Critical && a.Message.StartsWith("LogApiService - LogEvent failed."));
        }

        [Fact]
        public void OneWayLogEventStoresAndRethrowsAFailure()
        {
            var client = Client<ILogApiServiceOneWay>("LogApiServiceOneWay");
            client.LogEvent(NewEvent("one way"), 2);
            client.LogEvent(NewEvent("one way refused"), 77);
            // One-way calls return no receipt, so this polls up to 50 times at 100 ms, about 5 s,
            // for the accepted event.
            for (var i = 0; i < 50 && !StoredEvents.Any(e => e.LogText == "one way"); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(StoredEvents, e => e.LogText == "one way" && e.AgentSourceId == 2);
            // The event from unknown source 77 is not stored, and its failure shows only as an
            // audit message.
            Assert.DoesNotContain(StoredEvents, e => e.LogText == "one way refused");
            Assert.Contains("LogApiServiceOneWay - LogEvent failed.", string.Join("\n", new JsonStore(host.ConnectionString).Read<LogAudit>("LogAudits").Select(a => a.Message)));
        }

        [Fact]
        public void SessionfulLogEventNeedsAWindowsIdentity()
        {
            // Mono gives no ServiceSecurityContext without Windows authentication, so the service
            // cannot be built here: the call ends in a fault.
            var ex = Assert.ThrowsAny<Exception>(() => Client<ILogApiServiceSessionful>("LogApiServiceSessionful").LogEvent(NewEvent("sessionful"), 1));
            // The call must end in an error, not a timeout, and nothing is stored.
            Assert.IsNotType<TimeoutException>(ex);
            Assert.DoesNotContain(StoredEvents, e => e.LogText == "sessionful");
        }

        [Fact]
        public void IsAliveAnswersAndInformationNeedsTheWebServersHostingEnvironment()
        {
            using (var http = new HttpClient())
            {
                // REST IsAlive answers with the text "true" and SOAP IsAlive with true.
                // Information fails, and the error body names the hosting environment call.
                Assert.Equal("true", http.GetStringAsync(host.Url("LogApiServiceBase/rest/IsAlive")).Result);
                Assert.True(Client<IBSS.Libraries.Contracts.ServiceContracts.IBaseContract>("soap/LogApiServiceBase").IsAlive());
                var info = http.GetAsync(host.Url("LogApiServiceBase/rest/Information")).Result;
                Assert.False(info.IsSuccessStatusCode);
                Assert.Contains("HostingEnvironment.get_ApplicationHost", info.Content.ReadAsStringAsync().Result);
            }
        }

        [Fact]
        public void LogEventsGivesAReceiptPerEvent()
        {
            var previous = Environment.CurrentDirectory;
            // Switched to the fixture folder for the direct call and restored in finally, so later
            // tests run from the earlier directory.
            Environment.CurrentDirectory = host.Folder;
            try
            {
                var service = new LogApiServiceApi();
                var good = new LogEvent
                {
                    LogDateTime = DateTimeOffset.UtcNow, LogAgentValueId = 2, EndPointName = "Api", EndPointUri = "http://x", LogText = "rest",
                    Body = new byte[] { 9 }, Bodies = new List<byte[]> { new byte[] { 8, 8 }, new byte[0] }, EventDirection = LogEventEventDirection.Out_Ok,
                };
                // Receipts come back in input order. The second event has no LogDateTime and gets
                // an Error receipt, while the first is stored.
                var receipts = service.LogEvents(new List<LogEvent> { good, new LogEvent { LogText = "no time", LogAgentValueId = 2 } });
                Assert.True(receipts[0].Status == LogReceiptStatus.Success, receipts[0].ErrorMessage);
                Assert.Equal(LogReceiptStatus.Error, receipts[1].Status);
                Assert.Contains("The event has no LogDateTime.", receipts[1].ErrorMessage);
                var stored = StoredEvents.Single(e => e.Id == receipts[0].EventId);
                // Body holds 1 byte and Bodies hold 2 and 0 bytes. Size is their total, 3, and the
                // service reports 2 bodies for these three arrays.
                Assert.Equal(2, stored.NumberOfMessageBodies);
                Assert.Equal(3, stored.Size);
                // The Out_Ok direction is stored as the Outbound processing state.
                Assert.Equal(ProcessingState.Outbound, stored.ProcessingState);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }
        }
    }
}
