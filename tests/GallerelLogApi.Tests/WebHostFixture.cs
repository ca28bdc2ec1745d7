/*
 * Starts the built WebHost as a child process for tests, each in a new temp folder on a free
 * loopback port, and blocks until it announces that it is listening. Every output and error line
 * is kept under one lock for failure messages, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GallerelLogApi.Tests
{
    /// <summary>
    /// Runs the built WebHost under Mono, as the README starts it, on a free port and in a folder of
    /// its own, so that its store (the connection string's Data Source) is fresh.
    /// </summary>
    public sealed class WebHostFixture : IDisposable
    {
        private readonly Process host;
        private readonly StringBuilder output = new StringBuilder();

        public WebHostFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "webhost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the host
            // can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebHost.exe");
            var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["WEBHOST_PORT"] = Port.ToString();
            host = Process.Start(psi);
            var ready = new ManualResetEvent(false);
            host.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); if (e.Data?.StartsWith("WebHost listening") == true) ready.Set(); };
            host.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            // Reading starts before the wait, and only a stdout line beginning with the ready text
            // releases it; after 60 seconds the collected output goes into the exception.
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            if (!ready.WaitOne(TimeSpan.FromSeconds(60)))
            {
                throw new InvalidOperationException("WebHost did not start: " + Output);
            }
            ConnectionString = $"Data Source={Path.Combine(Folder, "store")}";
        }

        public string Folder { get; }
        public int Port { get; }
        public string ConnectionString { get; }
        public string Url(string path) => $"http://127.0.0.1:{Port}/{path}";
        public string Output { get { lock (output) return output.ToString(); } }

        public void Dispose()
        {
            // Any exception from Kill is swallowed, so disposal never fails.
            try { host.Kill(); } catch { }
        }
    }
}
