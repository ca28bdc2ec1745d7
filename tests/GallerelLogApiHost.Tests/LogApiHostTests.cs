/*
 * Integration tests for the log REST API, hosted in-process through ApiListener on a loopback
 * port. Each test instance gets its own temp folder and makes it the current directory, so the
 * JsonStore the API writes to is new for each test; Dispose puts the previous directory back. Send
 * makes blocking HTTP calls and returns status and body, Event builds a valid event as JSON, and
 * Stored reads the Events table straight from the store file to check what was persisted. Parallel
 * runs are turned off because the current directory is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Gallerel.LogApiHost;
using Gallerel.LogApiHost.App_Start;
using IBSS.Libraries.Common;
using IBSS.Libraries.Contracts.LogRestApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Swagger.Net;
using WebHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallerelLogApiHost.Tests
{
    /// <summary>
    /// The REST log API as the WebHost serves it (its HttpListener feeding Web API's HttpServer,
    /// configured by the API's own WebApiConfig.Register), on a free port and a store of its own
    /// (the connection string's Data Source is relative to the current folder).
    /// </summary>
    public class LogApiHostTests : IDisposable
    {
        /// <summary>
        /// Unique for each test, since xUnit builds a new class instance for every test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "logapihost-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes the current directory, so Dispose can restore
        /// it.
        /// </summary>
        private readonly string previous = Environment.CurrentDirectory;
        private readonly ApiListener listener;
        private readonly HttpClient http = new HttpClient();
        private readonly int port;

        public LogApiHostTests()
        {
            Directory.CreateDirectory(folder);
            // Set before any request, because the API resolves its store's relative Data Source
            // against the current folder, and Stored reads the store file from this folder.
            Environment.CurrentDirectory = folder;
            // Port 0 asks the OS for a free loopback port; the probe is stopped so ApiListener can
            // bind that number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener = new ApiListener($"http://127.0.0.1:{port}/");
            listener.Start();
        }

        public void Dispose()
        {
            listener.Dispose();
            http.Dispose();
            Environment.CurrentDirectory = previous;
        }

        /// <summary>
        /// Blocks on Result for each call; the body is null only when the response has no content.
        /// </summary>
        private (HttpStatusCode Status, string Body) Send(HttpMethod method, string path, string json = null)
        {
            var request = new HttpRequestMessage(method, $"http://127.0.0.1:{port}/" + path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = http.SendAsync(request).Result;
            return (response.StatusCode, response.Content?.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Agent 2 is accepted by the API and 99 is not, which the batch test relies on. Of the
        /// three context entries, only OrderId is expected to be stored.
        /// </summary>
        private static string Event(string text, int agent = 2) => JsonConvert.SerializeObject(new
        {
            LogDateTime = "2026-12-01T10:00:00Z", LogAgentValueId = agent, EndPointName = "Orders", EndPointUri = "file:///in", EndPointTypeId = 1, EndPointDirection = 0,
            LogText = text, Body = "AQID", Context = new Dictionary<string, string> { ["SecretA"] = "1", ["SecretB"] = "2", ["OrderId"] = "42" },
        });

        /// <summary>
        /// Opens a new JsonStore on every read, so each use sees the file as it is at that moment.
        /// </summary>
        private List<IBSS.Libraries.Model.Log.Event> Stored => new JsonStore("Data Source=" + Path.Combine(folder, "store")).Read<IBSS.Libraries.Model.Log.Event>("Events");

        [Fact]
        public void IsAliveAnswersTrue()
        {
            Assert.Equal((HttpStatusCode.OK, "true"), Send(HttpMethod.Get, "api/IsAlive"));
        }

        [Fact]
        public void InformationVersionReportsTheLogApisFailureAsACollectionError()
        {
            // In this host the API's version lookup fails; the test pins that the failure comes
            // back as a collection error with code 500 and a prefixed message.
            var (status, body) = Send(HttpMethod.Get, "api/Information/Version");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            var error = JObject.Parse(body)["collection"]["error"];
            Assert.Equal("500", (string)error["code"]);
            Assert.StartsWith("Error: Get LogApi version, Exception:", (string)error["message"]);
            // Inner exceptions are told by their messages, without stack traces.
            Assert.DoesNotContain("  at ", (string)error["message"]);
        }

        [Fact]
        public void LogEventRoutesStoreEventsAndGiveOkReceipts()
        {
            var (status, body) = Send(HttpMethod.Post, "api/LogEvent", Event("single"));
            Assert.Equal(HttpStatusCode.OK, status);
            var receipt = JsonConvert.DeserializeObject<LogReceipt>(body);
            Assert.Equal(LogReceiptStatus.Ok, receipt.Status);
            // Single also proves that the receipt's EventId matches exactly one stored row.
            Assert.Equal("single", Stored.Single(e => e.Id == receipt.EventId).LogText);
            var context = new JsonStore("Data Source=" + Path.Combine(folder, "store")).Read<IBSS.Libraries.Model.Log.ContextProperty>("ContextProperties").Where(c => c.EventId == receipt.EventId);
            Assert.Equal(new[] { "OrderId" }, context.Select(c => c.Name));

            // Each event in a batch gets its own receipt, in order; the unknown agent 99 fails
            // only the second event, while the first is still stored.
            var batch = JsonConvert.DeserializeObject<List<LogReceipt>>(Send(HttpMethod.Post, "api/LogEvent/Batch", $"[{Event("b1")},{Event("b2", 99)}]").Body);
            Assert.Equal(new[] { LogReceiptStatus.Ok, LogReceiptStatus.Error }, batch.Select(r => r.Status).ToArray());
            Assert.Contains("The log agent source 99 is not known.", batch[1].ErrorMessage);

            // A second route to the single-event action. The final order single, b1, old shows
            // that b2 was not stored and that rows keep the order in which they were inserted.
            var old = JsonConvert.DeserializeObject<LogReceipt>(Send(HttpMethod.Post, "api/LogEvent/LogEvent", Event("old")).Body);
            Assert.Equal(LogReceiptStatus.Ok, old.Status);
            Assert.Equal(new[] { "single", "b1", "old" }, Stored.Select(e => e.LogText));
        }

        [Fact]
        public void BodiesThatAreNotLogEventsAreRefused()
        {
            // A single object posted to the batch route is explained, not answered with "null".
            var (status, body) = Send(HttpMethod.Post, "api/LogEvent/Batch", Event("not a list"));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            var receipt = JsonConvert.DeserializeObject<List<LogReceipt>>(body).Single();
            Assert.StartsWith("Log Event was not formated as a valid JSON", receipt.ErrorMessage);
            Assert.Contains("Cannot deserialize the current JSON object", receipt.ErrorMessage);

            // An empty array and an empty body are both refused with status 500 and a message
            // naming the case.
            var empty = Send(HttpMethod.Post, "api/LogEvent/Batch", "[]");
            Assert.Equal(HttpStatusCode.InternalServerError, empty.Status);
            Assert.Contains("list of log events is empty", empty.Body);

            var nothing = Send(HttpMethod.Post, "api/LogEvent/Batch", "");
            Assert.Equal(HttpStatusCode.InternalServerError, nothing.Status);
            Assert.Contains("Nothing to do, please attach a populated Gallerel JSON Log Event", nothing.Body);

            var garbage = JsonConvert.DeserializeObject<LogReceipt>(Send(HttpMethod.Post, "api/LogEvent", "not json").Body);
            Assert.Equal(LogReceiptStatus.Error, garbage.Status);
            Assert.StartsWith("Log Event was not formated as a valid JSON", garbage.ErrorMessage);
            // Any other failure is told by its message, without a stack trace.
            var list = JsonConvert.DeserializeObject<LogReceipt>(Send(HttpMethod.Post, "api/LogEvent", "[]").Body);
            Assert.Equal(LogReceiptStatus.Error, list.Status);
            Assert.DoesNotContain("  at ", list.ErrorMessage);
            // None of the refused bodies may have written an event.
            Assert.Empty(Stored);
        }

        [Fact]
        public void ValidateRoutesCheckWithoutStoring()
        {
            var ok = JsonConvert.DeserializeObject<LogReceipt>(Send(HttpMethod.Post, "api/LogEvent/Validate", Event("valid")).Body);
            Assert.Equal(LogReceiptStatus.Ok, ok.Status);

            // This body leaves out both end point fields, uses a date the API rejects and gives
            // out-of-range direction values. The error message is itself a JSON array of problems,
            // whose titles come back in the order asserted.
            var missing = JsonConvert.DeserializeObject<LogReceipt>(Send(HttpMethod.Post, "api/LogEvent/Validate", "{\"LogDateTime\":\"1980-01-01T00:00:00Z\",\"EndPointDirection\":9,\"EndPointTypeId\":1,\"EventDirection\":42}").Body);
            Assert.Equal(LogReceiptStatus.Error, missing.Status);
            var titles = JArray.Parse(missing.ErrorMessage).Select(e => (string)e["title"]).ToList();
            Assert.Equal(new[] { "EndPointName", "EndPointUri", "LogDateTime", "EndPointDirection", "EventDirection" }, titles);
            Assert.Contains("0 = Receive, 1 = Sent, 2 = TwoWayReceive, 3 = TwoWaySend", missing.ErrorMessage);

            // The empty object fails validation on its own, leaving the first event Ok.
            var batch = JsonConvert.DeserializeObject<List<LogReceipt>>(Send(HttpMethod.Post, "api/LogEvent/Batch/Validate", $"[{Event("a")},{{}}]").Body);
            Assert.Equal(new[] { LogReceiptStatus.Ok, LogReceiptStatus.Error }, batch.Select(r => r.Status).ToArray());
            // Validation must not persist anything, not even the valid events.
            Assert.Empty(Stored);
        }

        [Fact]
        public void EnumRoutesListTheValidValues()
        {
            var types = JArray.Parse(Send(HttpMethod.Get, "api/LogEvent/EndPointTypes").Body);
            // The names come from the shared contract enum, so adding a member there changes the
            // expected list as well.
            Assert.Equal(Enum.GetNames(typeof(LogEventEndPointType)), types.Select(t => (string)t["EnumName"]));
            var directions = JArray.Parse(Send(HttpMethod.Get, "api/LogEvent/EndPointDirection").Body);
            Assert.Equal(new[] { 0, 1, 2, 3 }, directions.Select(t => (int)t["EndPointDirection"]));
            var events = JArray.Parse(Send(HttpMethod.Get, "api/LogEvent/EventDirection").Body);
            Assert.Equal(11, events.Count);
            Assert.Equal("Default", (string)events[0]["EnumName"]);
            // The first EventDirection entry is a Default whose value is null rather than a
            // number.
            Assert.Equal(JTokenType.Null, events[0]["EventDirection"].Type);
        }

        [Fact]
        public void SwaggerDocumentHasLowerCasePathsAndNoAuditFields()
        {
            var (status, body) = Send(HttpMethod.Get, "swagger/docs/v1");
            Assert.Equal(HttpStatusCode.OK, status);
            var paths = ((JObject)JObject.Parse(body)["paths"]).Properties().Select(p => p.Name).ToList();
            // The Swagger configuration is expected to lowercase every route path.
            Assert.Contains("/api/logevent/batch/validate", paths);
            Assert.Contains("/api/isalive", paths);
            Assert.All(paths, p => Assert.Equal(p.ToLowerInvariant(), p));
            // The 400 response of POST /api/logevent must carry examples.
            Assert.NotNull(JObject.Parse(body)["paths"]["/api/logevent"]["post"]["responses"]["400"]["examples"]);

            // Builds a schema registry directly with only the Gallerel filter, so this check
            // covers that filter alone: Event loses Created and CreatedBy, while LogAudit keeps
            // Created.
            var registry = new SchemaRegistry(new[] { new SwaggerGallerelStyle.ApplySkipCreatedChangedTimestampSchemaFilters() });
            registry.GetOrRegister(typeof(IBSS.Libraries.Model.Log.Event));
            registry.GetOrRegister(typeof(IBSS.Libraries.Model.Log.LogAudit));
            Assert.DoesNotContain("Created", registry.Definitions["Event"].properties.Keys);
            Assert.DoesNotContain("CreatedBy", registry.Definitions["Event"].properties.Keys);
            Assert.Contains("LogText", registry.Definitions["Event"].properties.Keys);
            Assert.Contains("Created", registry.Definitions["LogAudit"].properties.Keys);
        }
    }
}
