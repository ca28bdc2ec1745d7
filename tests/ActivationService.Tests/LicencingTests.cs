/*
 * Tests the licensing client against a licence server process started on the local machine. A
 * class fixture runs the certificate script, takes a free loopback port, and starts the server DLL
 * from the build folder that matches the tests' own configuration. It then waits for a "listening"
 * line on the server's output and publishes the endpoint in the LICENCE_SERVER_URI environment
 * variable. All tests in the class share that one server, and it is killed on dispose. The
 * server's captured output serves as a log, so a test can tell whether a request reached it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using CaldaNix.LicencingClient;
using PluginHost;
using Xunit;

namespace ActivationService.Tests
{
    /// <summary>
    /// Makes and trusts the TLS certificate, then runs the licensing server stand-in on 127.0.0.1
    /// and points the client at it.
    /// </summary>
    public sealed class LicenceServerFixture : IDisposable
    {
        /// <summary>
        /// Process handle kept only so Dispose can kill the server.
        /// </summary>
        private readonly Process server;
        /// <summary>
        /// Collects every line the server writes to standard output. The output event thread
        /// appends to it and tests read it through Log, so both sides lock it.
        /// </summary>
        private readonly StringBuilder log = new();

        public LicenceServerFixture()
        {
            // Walks up from the test output folder to the directory that holds All.sln, so the
            // stubs paths resolve from wherever the tests run.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "All.sln"))) root = root.Parent;
            var stubs = Path.Combine(root.FullName, "stubs");
            var dir = Path.Combine(stubs, "LicenceServer");
            // Waits for the script to exit, so the .crt and .key files exist before the server is
            // started with them.
            Process.Start("sh", new[] { Path.Combine(stubs, "make-cert.sh") }).WaitForExit();

            int port;
            // Binding to port 0 lets the OS choose a free loopback port. The probe is released at
            // the end of the using block so the server can bind that port.
            using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            // For an output folder such as .../bin/Debug/net10.0/, trimming the slash and taking
            // the parent gives .../bin/Debug. Its file name, "Debug", picks the server build with
            // the same configuration.
            var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            var dll = Path.Combine(dir, "bin", configuration, "net10.0", "LicenceServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", new[] { dll, $"--port={port}", $"--cert={stubs}/localhost.crt", $"--key={stubs}/localhost.key" }) { RedirectStandardOutput = true });
            var ready = new TaskCompletionSource();
            // Each line is logged under the lock. The first line containing "listening" completes
            // ready, and TrySetResult lets later matching lines pass without throwing. The
            // null-conditional covers the null Data sent at end of stream.
            server.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); if (e.Data?.Contains("listening") == true) ready.TrySetResult(); };
            server.BeginOutputReadLine();
            // Blocks until the listening line arrives or 30 seconds pass, whichever comes first.
            ready.Task.Wait(TimeSpan.FromSeconds(30));
            // Process-wide setting: the service path /v2/service.svc on the port chosen above.
            Environment.SetEnvironmentVariable("LICENCE_SERVER_URI", $"https://127.0.0.1:{port}/v2/service.svc");
        }

        /// <summary>
        /// Returns a snapshot taken under the lock, so a test can compare the log before and after
        /// a call.
        /// </summary>
        public string Log { get { lock (log) return log.ToString(); } }

        public void Dispose() => server.Kill();
    }

    public class LicencingTests : IClassFixture<LicenceServerFixture>
    {
        private readonly LicenceServerFixture server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own empty temp
        /// directory and starts with no licence file.
        /// </summary>
        private readonly string licenceFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "licence.dat");

        public LicencingTests(LicenceServerFixture server) => this.server = server;

        /// <summary>
        /// A new client on each call, with the panel's public key and this test's licence file
        /// path.
        /// </summary>
        private Licencing Client() => new(LicenceCommands.PanelPublicKey()) { LicenceFile = licenceFile };

        /// <summary>
        /// A licence file in the right layout, signed by a key that is not the panel's.
        /// </summary>
        private void WriteForeignLicenceFile()
        {
            // Writes three Int32 headers (the data length, 128 and 8), then the data, then a
            // 128-byte and an 8-byte block, matching those two header values.
            using var writer = new BinaryWriter(File.Create(licenceFile));
            // UTF-16 text, so these 18 characters give 36 bytes, and 36 is the first header value.
            var data = Encoding.Unicode.GetBytes("{\"Owner\":\"nobody\"}");
            writer.Write(data.Length);
            writer.Write(128);
            writer.Write(8);
            writer.Write(data);
            writer.Write(new byte[128]);
            writer.Write(new byte[8]);
        }

        [Fact]
        public void CheckActivationStateNeedsAFileThePanelsKeySigned()
        {
            // With no file the state is NoLicenceFile, and the out hash is an empty string rather
            // than null.
            Assert.Equal(Licencing.LicenceState.NoLicenceFile, Client().CheckActivationState(out var hash));
            Assert.Equal("", hash);
            WriteForeignLicenceFile();
            var client = Client();
            // A file in the right layout under another key is reported as NoMatchingMachineId, and
            // its Owner is not copied into Info.
            Assert.Equal(Licencing.LicenceState.NoMatchingMachineId, client.CheckActivationState(out _));
            Assert.Null(client.Info.Owner);
        }

        [Fact]
        public void PreferredMachineHashComesFromThePrimaryInterface()
        {
            var device = Process.Start(new ProcessStartInfo("sh", new[] { "-c", "ip r g 1.0.0.0 | grep -o 'dev [^ ]*' | cut -d' ' -f2" }) { RedirectStandardOutput = true }).StandardOutput.ReadToEnd().Trim();
            var mac = File.ReadAllText($"/sys/class/net/{device}/address").Trim().Replace(":", "").ToUpperInvariant();
            // The expected hash is Base64 of the UTF-8 bytes of the device name followed by the
            // MAC. For example, "eth0" and "AABBCCDDEEFF" encode the string "eth0AABBCCDDEEFF".
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(device + mac)), Client().GetPreferredMachineHash());
        }

        [Fact]
        public async Task ActivationIsRefusedAndWritesNoLicence()
        {
            var before = server.Log;
            // A key that is not a GUID is refused on the client, so the server log stays
            // unchanged.
            Assert.Equal(Licencing.ActivationResult.InvalidKey, await Client().PerformActivation("not-a-key", 8080));
            Assert.Equal(before, server.Log);

            // A well-formed but unknown GUID does reach the server. The server refuses it, no
            // licence file is written, and the refusal appears in the server log.
            Assert.Equal(Licencing.ActivationResult.NoSuchKey, await Client().PerformActivation(Guid.NewGuid().ToString(), 8080));
            Assert.False(File.Exists(licenceFile));
            Assert.Contains("PerformActivation: refused", server.Log);
        }

        [Fact]
        public async Task RefreshIsRefused()
        {
            // Refreshing with no licence on record gives NoSuchKey and still writes no file.
            Assert.Equal(Licencing.ActivationResult.NoSuchKey, await Client().RefreshActivation(8080));
            Assert.False(File.Exists(licenceFile));
        }

        [Fact]
        public async Task RequeryRefusalDeletesTheLicenceFile()
        {
            WriteForeignLicenceFile();
            var client = Client();
            // Loads the foreign file into this client before the requery. Refusal then returns
            // false and removes the file.
            client.CheckActivationState(out _);
            Assert.False(await client.Requery(8080));
            Assert.False(File.Exists(licenceFile));
        }

        [Fact]
        public async Task LicenceInfoRefusesMalformedKeysAndTheServerRefusesTheRest()
        {
            // A malformed key throws ArgumentException before any request, and for the list form
            // one bad entry is enough.
            await Assert.ThrowsAsync<ArgumentException>(() => Client().GetLicenceInfo("nope"));
            await Assert.ThrowsAsync<ArgumentException>(() => Client().GetLicenceInfos(new[] { Guid.NewGuid().ToString(), "nope" }));
            // Well-formed unknown keys reach the server, which answers with a FaultException
            // carrying this message, for single and list lookups alike.
            var fault = await Assert.ThrowsAsync<FaultException>(() => Client().GetLicenceInfo(Guid.NewGuid().ToString()));
            Assert.Equal("The licence key is not known.", fault.Message);
            await Assert.ThrowsAsync<FaultException>(() => Client().GetLicenceInfos(new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() }));
        }
    }
}
