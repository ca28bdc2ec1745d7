/*
 * Listens on a UDP port on all interfaces and parses each datagram as a MetricsInfoPacket, using
 * the given key lookup. It raises MetricsReceived for each packet that parses and passes the
 * signature check. Init starts the receive loop on the thread pool, and Dispose stops it by
 * cancelling the token and closing the socket.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public sealed class MetricsInfoServer : IDisposable
    {
        private UdpClient client;
        private CancellationTokenSource token;
        private readonly int port;
        /// <summary>
        /// Raised on the receive loop's thread, and handlers finish before the next datagram is
        /// read.
        /// </summary>
        public event EventHandler<EventArgs<MetricsInfoPacket>> MetricsReceived;
        private readonly ILogger log;
        private readonly Func<Guid, string> keySource;

        public MetricsInfoServer(int Port, ILogger log, Func<Guid, string> HMACKeySource)
        {
            port = Port;
            this.log = log;
            keySource = HMACKeySource;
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
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                token = new CancellationTokenSource();
                Task.Run(() => WaitForPackets(token.Token));
                log.Info($"Metrics server started OK on port {port}");
                return true;
            }
            catch
            {
                // Any setup failure, such as the port being unavailable for binding, returns false
                // without logging.
                return false;
            }
        }

        private async Task WaitForPackets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    UdpReceiveResult data = await client.ReceiveAsync(token);
                    // Packets without the header, packets that fail the signature check and
                    // packets whose key lookup returns null all come back as null and are dropped
                    // without notice.
                    MetricsInfoPacket packet = MetricsInfoPacket.Parse(data.Buffer, keySource);
                    if (packet != null)
                    {
                        MetricsReceived?.Invoke(this, new EventArgs<MetricsInfoPacket>(packet));
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // A failed receive or a throwing handler loses that packet, not the server.
                    log.WriteException(ex);
                }
            }
        }

        public void Dispose()
        {
            // Cancelling first ends the pending ReceiveAsync, so the loop stops without logging a
            // receive on a closed socket.
            token?.Cancel();
            client?.Dispose();
        }
    }
}
