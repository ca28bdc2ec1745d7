/*
 * Sends this instance's CPU, memory and user counts as signed packets over UDP to a fixed host and
 * port. The constructor only stores settings and subscribes to state changes; nothing is sent
 * until Init has opened the socket and started a repeating timer. After that, each timer tick and
 * each state change calls UpdateMetrics. UpdateMetrics builds a MetricsInfoPacket, signs it with
 * the pre-shared key and sends it, with a semaphore letting only one send run at a time.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace ModuleShared
{
    public sealed class MetricsInfoPublisher : IDisposable
    {
        private readonly IApplicationWrapper app;
        private readonly IHasSimpleUserList userList;
        private readonly IPlatformInfo platform;
        private readonly IAMPInstanceInfo instance;
        private readonly ILogger log;
        private readonly string host;
        private readonly int port;
        private readonly string PSK;
        private readonly int reportingInterval;
        private UdpClient client;
        private System.Timers.Timer timer;
        private bool MetricsSetup = false;
        private readonly SemaphoreSlim sendlock = new SemaphoreSlim(1, 1);

        public MetricsInfoPublisher(IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance, ILogger log, string Host, int Port, string HMACPSK, int ReportingInterval = 5000)
        {
            this.app = app;
            // Throws at construction when the application does not expose a user list, so userList
            // is never null afterwards.
            userList = app as IHasSimpleUserList ?? throw new ArgumentException("App must have a user list");
            this.platform = platform;
            this.instance = instance;
            this.log = log;
            host = Host;
            port = Port;
            PSK = HMACPSK;
            // Intervals below 500 ms are raised to 500, so 100 becomes 500 while 5000 stays as it
            // is.
            reportingInterval = Math.Max(ReportingInterval, 500);

            app.StateChanged += App_StateChanged;
        }

        private void App_StateChanged(object sender, ApplicationStateChangeEventArgs e)
        {
            UpdateMetrics();
        }

        /// <summary>
        /// Has an event-handler signature, so it can be attached to any event to trigger a send.
        /// </summary>
        public void ScheduleHandler(object sender, EventArgs e)
        {
            UpdateMetrics();
        }

        public bool Init()
        {
            try
            {
                client = new UdpClient
                {
                    ExclusiveAddressUse = false
                };

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Connect on a UDP socket only sets the default destination, which lets Send below
                // leave out the address; no handshake takes place, so a host that is not listening
                // is not detected here.
                client.Connect(host, port);

                log.Info($"Metrics publishing is enabled at udp://{host}:{port}.");

                // Set before the timer starts, because UpdateMetrics returns at once while this
                // flag is false.
                MetricsSetup = true;
                timer = new System.Timers.Timer(reportingInterval);
                // Elapsed runs on thread-pool threads, so ticks can overlap each other and overlap
                // state-change calls, which is why UpdateMetrics takes sendlock.
                timer.Elapsed += (object s, ElapsedEventArgs e) => UpdateMetrics();
                timer.Start();

                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Failed to set up metrics publishing at udp://{host}:{port}");
                log.WriteException(ex);
                return false;
            }
        }

        public void UpdateMetrics()
        {
            if (!MetricsSetup)
            {
                return;
            }

            if (app.State == ApplicationState.Indeterminate)
            {
                return;
            }

            sendlock.Wait();
            try
            {
                int cpu = app.GetCPUUsage();
                int ram = app.GetRAMUsage();
                int maxram = app.MaxRAMUsage;

                // An application that reports no memory cap is measured against the host's
                // installed RAM; with MiniPlatformInfo that value is also 0, and Percent then
                // reads 0.
                if (maxram == 0)
                {
                    maxram = platform.InstalledRAMMB;
                }

                int users = userList?.Users.Count ?? 0;
                int maxUsers = userList?.MaxUsers ?? 0;

                string color1 = "#239B2D";
                string color2 = "#239B2D";
                string color3 = "#FFF";

                // If the model name contains this text, in any letter case, the CPU bar switches
                // to the alternate colour pair.
                if (platform.CPUInfo.ModelName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
                {
                    color1 = "#A8221A";
                    color2 = "#A8221A";
                    color3 = "#FFF";
                }

                var metrics = new System.Collections.Generic.Dictionary<string, MetricInfo>
                {
                    { "CPU Usage",      new MetricInfo{ RawValue = cpu,   MaxValue = 100,           Color = color1,   Color2 = color2, Color3 = color3,   Units = "%"  }},
                    { "Memory Usage",   new MetricInfo{ RawValue = ram,   MaxValue = maxram,        Color = "#246BA0",                 Color3 = "#FFF",   Units = "MB" }},
                    { "Active Users",   new MetricInfo{ RawValue = users, MaxValue = maxUsers,      Color = "#7B249E",                 Color3 = "#FFF"                 }},
                };

                // Metrics that the application reports itself are added after the three built-in
                // entries.
                if (app is IReportMetrics reportingApp && reportingApp.Metrics != null)
                    metrics.AddRange(reportingApp.Metrics);

                MetricsInfoPacket packet = new MetricsInfoPacket(instance.InstanceId, app.State, metrics, SimpleTimespan.FromTimespan(app.Uptime));
                byte[] bytes = packet.GetBytes(PSK);
                client.Send(bytes, bytes.Length);
            }
            catch (Exception ex)
            {
                // Failures are logged only at debug level and do not stop the timer, so the next
                // tick tries again.
                log.Debug("Exception posting server metrics.");
                log.WriteException(ex);
            }
            finally
            {
                if (sendlock.CurrentCount == 0)
                {
                    sendlock.Release();
                }
            }
        }

        /// <summary>
        /// Unsubscribes before disposing, so later state changes no longer call UpdateMetrics.
        /// </summary>
        public void Dispose()
        {
            app.StateChanged -= App_StateChanged;
            timer?.Dispose();
            client?.Dispose();
            sendlock.Dispose();
        }
    }
}
