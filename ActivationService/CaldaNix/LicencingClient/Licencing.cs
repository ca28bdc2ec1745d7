/*
 * Produces machine identifiers from network adapters and system tools, exchanges them with a
 * remote activation service over HTTPS, and verifies and decrypts the signed licence file that the
 * service returns. Machine hashes come lazily from CalculatemachineHashes in preference order.
 * GetMachineHash takes the first one for service requests, while CheckCurrentActivationData tries
 * them in order until one decrypts the licence file. PerformActivation and RefreshActivation write
 * the returned bytes to LicenceFile and re-check them at once, which refreshes the shared Info and
 * ActivatedMachineHash state. Requery later reads that state and deletes the file when the service
 * rejects the activation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CaldaNix.LicencingClient
{
    public static class StringExtensions
    {
        /// <summary>
        /// An empty value is found at index 0 and so returns true; a null original throws.
        /// </summary>
        public static bool Contains(this string original, string value, StringComparison comparisonType)
        {
            return original.IndexOf(value, 0, comparisonType) > -1;
        }
    }

    /// <summary>
    /// One instance holds the service client and the result of the last licence check; its methods
    /// share Info and ActivatedMachineHash without any locking.
    /// </summary>
    public class Licencing
    {
        /// <summary>
        /// Payload decrypted from the licence file by TryGetLicenceData through JSON; a fresh empty
        /// instance means no licence has been loaded.
        /// </summary>
        [Serializable]
        public class LicenceData
        {
            public string Owner { get; set; }
            /// <summary>
            /// Null means no expiry; CheckCurrentActivationData reports Expired only for a non-null
            /// value earlier than the current UTC time.
            /// </summary>
            public DateTime? Expires { get; set; }
            public DateTime? RequeryBy { get; set; }
            public Guid Grade { get; set; }
            public string GradeName { get; set; }
            /// <summary>
            /// Sent by RefreshActivation and Requery; it stays Guid.Empty until a licence file has
            /// been decrypted.
            /// </summary>
            public Guid ActivationID { get; set; }
        }

        /// <summary>
        /// Public copy of a service LicenceSummary, needed because the generated service types are
        /// internal.
        /// </summary>
        [Serializable]
        public class LicenceInfo
        {
            public Guid LicenceKey { get; set; }
            public Guid Grade { get; set; }
            public string GradeName { get; set; }
            public Guid Product { get; set; }
            public string ProductName { get; set; }
            public DateTime? Expires { get; set; }
            public int Usage { get; set; }

            internal static LicenceInfo FromResponse(ActivationService.LicenceSummary Original)
            {
                // A null summary maps to null, so GetLicenceInfos can yield null entries.
                if (Original == null) return null;

                return new LicenceInfo()
                {
                    Expires = Original.Expires,
                    Grade = Original.Grade,
                    GradeName = Original.GradeName,
                    LicenceKey = Original.LicenceKey,
                    Product = Original.Product,
                    ProductName = Original.ProductName,
                    Usage = Original.Usage
                };
            }
        }

        /// <summary>
        /// The first three values arise only on this side. The rest must keep the service's numbers
        /// because results are cast from State by number, for example LimitReached is 4.
        /// </summary>
        public enum ActivationResult
        {
            ServerUnavailable = 100,
            InvalidKey = 110,
            VerificationFailed = 500,

            // Copied from ActivationState
            Success = 0,
            NoSuchKey,
            ExpiredKey,
            DisabledKey,
            LimitReached,
            KeyIsGift = 1000
        }

        /// <summary>
        /// Outcome of CheckCurrentActivationData; only Valid lets an activation count as verified.
        /// </summary>
        public enum LicenceState
        {
            Valid = 0,
            NoLicenceFile = 10,
            NoMatchingMachineId = 20,
            UnknownFailure = 30,
            Expired = 40
        }

        /// <summary>
        /// Default service endpoint, used by the constructor unless the LICENCE_SERVER_URI
        /// environment variable is set.
        /// </summary>
        private const string serverURI = "https://auth.licensing.example/v2/service.svc";

        /// <summary>
        /// Passed to ImportCspBlob on every licence read, so it must be a CSP key blob; it is used
        /// only for signature checks.
        /// </summary>
        private readonly byte[] CSP; // Public key byte array
        private readonly Action<string> logOutput;
        private readonly ActivationService.ServiceClient LSClient;

        /// <summary>
        /// Holds the lazy iterator from CalculatemachineHashes, not its results, so each
        /// enumeration reruns adapter and process detection.
        /// </summary>
        private IEnumerable<string> CachedMachineHashes;

        /// <summary>
        /// Hash that last decrypted the licence file; null when there is no file or the check
        /// failed, and empty when no hash matched.
        /// </summary>
        public string ActivatedMachineHash { get; private set; }

        public LicenceData Info { get; private set; }

        /// <summary>
        /// A relative path resolves against the process working directory.
        /// </summary>
        public string LicenceFile { get; set; } = "licence.dat";

        private void Log(string message) => logOutput.Invoke(message);
        /// <summary>
        /// No-op sink used when no logger is given, so Log never needs a null check.
        /// </summary>
        private void EmptyMethod(string a) { }

        /// <summary>
        /// Adapters whose Description contains any of these words, ignoring case, are dropped from
        /// ViableInterfaces.
        /// </summary>
        private readonly string[] excludeAdapterKeywords = new[] {
            "tunnel",
            "bluetooth",
            "loopback",
            "docker"
        };

        /// <summary>
        /// Builds an HTTPS BasicHttpBinding client with 30 second send and receive timeouts;
        /// logging defaults to a no-op.
        /// </summary>
        public Licencing(byte[] PubKey, IPAddress outgoingIPBinding = null, Action<string> LogOutput = null)
        {
            Info = new LicenceData();
            CSP = PubKey;
            logOutput = LogOutput ?? EmptyMethod;

            BasicHttpBinding binding = new BasicHttpBinding();
            binding.Security.Mode = BasicHttpSecurityMode.Transport;

            binding.SendTimeout = TimeSpan.FromSeconds(30);
            binding.ReceiveTimeout = binding.SendTimeout;

            // LICENCE_SERVER_URI points the client at another licensing server, such as one on this machine.
            LSClient = new ActivationService.ServiceClient(binding, new EndpointAddress(Environment.GetEnvironmentVariable("LICENCE_SERVER_URI") ?? serverURI));
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

            // A specific outgoing address installs a bind delegate on the service point, and
            // wildcard addresses skip that step. Any failure is swallowed, so this option can
            // never stop construction.
            if (outgoingIPBinding != null && outgoingIPBinding != IPAddress.Any && outgoingIPBinding != IPAddress.IPv6Any)
            {
                try
                {
                    ServicePoint point = ServicePointManager.FindServicePoint(serverURI, null);
                    if (point != null)
                    {
                        point.BindIPEndPointDelegate = (sp, remote, retryCount) =>
                        {
                            // Port 0 lets the OS choose the source port. A remote of the other
                            // address family falls back to the matching wildcard so the connection
                            // can still be made.
                            if (outgoingIPBinding.AddressFamily == remote.AddressFamily)
                                return new IPEndPoint(outgoingIPBinding, 0);
                            if (remote.AddressFamily == AddressFamily.InterNetworkV6)
                                return new IPEndPoint(IPAddress.IPv6Any, 0);
                            return new IPEndPoint(IPAddress.Any, 0);
                        };
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Result of the ip route and link lookups for the primary Linux adapter; ToString gives a
        /// log-friendly form.
        /// </summary>
        class LinuxNetworkDevice
        {
            public string DeviceNode { get; set; }
            public PhysicalAddress PhysicalAddress { get; set; }
            public IPAddress IPAddress { get; set; }

            public override string ToString()
            {
                return $"{DeviceNode} {PhysicalAddress} ({IPAddress})";
            }
        }

        #region Fallback machine ID
        /// <summary>
        /// Runs lshal and extracts the smbios.system.uuid property, waiting at most five seconds.
        /// Any failure, including a missing tool, yields false and an empty string.
        /// </summary>
        bool TryGetMacOSFallbackUUID(out string UUID)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    FileName = "lshal",
                    Arguments = "-u computer -l",
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };

                Process p = Process.Start(info);

                p.WaitForExit(5000);

                Match m = Regex.Match(p.StandardOutput.ReadToEnd(), @"smbios\.system\.uuid = '(.+?)'");

                if (m.Success)
                {
                    UUID = m.Groups[1].Value;
                    return true;
                }
                else
                {
                    UUID = "";
                    return false;
                }
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        bool TryGetLinuxFallbackUUID(out string UUID)
        {
            // Use the /sbin/blkid command line tool to generate a UUID for the system
            try
            {
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    FileName = "/sbin/blkid",
                    Arguments = "",
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };

                Process p = Process.Start(info);

                p.WaitForExit();

                // Multiline makes $ match at each line end, so the first output line ending in a
                // PARTUUID value wins; spaces are then removed from the captured value.
                Regex r = new Regex(@"PARTUUID=\""([\w -]+)\""$", RegexOptions.Multiline);
                Match m = r.Match(p.StandardOutput.ReadToEnd());

                if (m.Success)
                {
                    UUID = m.Groups[1].Value.Replace(" ", "");
                    return true;
                }
                else
                {
                    UUID = "";
                    return false;
                }
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        /// <summary>
        /// Tried in order: blkid, then lshal, then a fixed constant, so CalculatemachineHashes
        /// always ends with a value.
        /// </summary>
        private string GetFallbackUUID()
        {
            if (TryGetLinuxFallbackUUID(out string value))
                return value;

            if (TryGetMacOSFallbackUUID(out value))
                return value;

            return "AMPFALLBACKUUID";
        }
        #endregion Fallback machine ID

        #region NIC List
        /// <summary>
        /// Finds the adapter holding the given unicast address; a null or unmatched address gives
        /// null.
        /// </summary>
        private static NetworkInterface GetPhysicalInterface(IPAddress ipAddress) =>
            NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => i.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(ipAddress)));

        private IEnumerable<NetworkInterface> ViableInterfaces
        {
            get
            {
                // Up adapters sort first because OperationalStatus.Up is 1. The descending type
                // order then puts Ethernet (6) before Unknown (1), ties are broken by Description,
                // and only those two types are kept.
                var working = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => !excludeAdapterKeywords.Any(k => n.Description.Contains(k, StringComparison.InvariantCultureIgnoreCase)))
                    .OrderBy(n => n.OperationalStatus)
                    .ThenByDescending(n => n.NetworkInterfaceType)
                    .ThenBy(n => n.Description)
                    .Where(iface => iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || iface.NetworkInterfaceType == NetworkInterfaceType.Unknown);

                // All is true on an empty list, so virtual adapters are removed only when at least
                // one non-virtual adapter remains.
                if (working.All(p => p.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase)) == false)
                    working = working.Where(n => !n.Description.Contains("virtual", StringComparison.InvariantCultureIgnoreCase)); //Strip out virtual adapters if possible

                // ToList fixes the result, so the deferred filters run once per property read.
                return working.ToList();
            }
        }
        #endregion NIC List

        #region Update Machine Hash
        /// <summary>
        /// Yields hashes in preference order. On Linux, detected by /sbin/ip, the ip-derived
        /// primary hash comes first, then the NetworkInterface for the routed IP; elsewhere the
        /// primary adapter hash comes first. Every viable adapter and finally the fallback UUID
        /// follow. The same adapter may appear twice, which only means it is tried twice.
        /// </summary>
        private IEnumerable<string> CalculatemachineHashes()
        {
            if (File.Exists(@"/sbin/ip"))
            {
                // Linux
                // Try fetching the primary network interface first
                if (TryGetPrimaryLinuxAdapterHash(out string primaryLinuxInterfaceHash))
                    yield return primaryLinuxInterfaceHash;

                // Fall back secondary network interface detection in case somehow our primary network fetching has failed
                NetworkInterface LinuxPrimaryInterface = GetLinuxPrimaryNetworkInterface();
                if (LinuxPrimaryInterface != null)
                {
                    Log($"Primary network interface node is {LinuxPrimaryInterface.Name} with physical address {LinuxPrimaryInterface.GetPhysicalAddress()}");
                    yield return GetInterfaceHash(LinuxPrimaryInterface);
                }
            }
            else
            {
                // Windows
                // Try fetching the primary network interface first
                if (TryGetPrimaryWindowsAdapterHash(out string WindowsAdapterHash))
                    yield return WindowsAdapterHash;
            }

            // List out all network interface cards, using the above static handler
            foreach (NetworkInterface Net in ViableInterfaces)
            {
                yield return GetInterfaceHash(Net);
            }

            yield return GetFallbackUUID();
        }

        private IEnumerable<string> GetAllMachineHashes()
        {
            // Because the cached value is an iterator, FirstOrDefault in GetMachineHash runs only
            // as far as the first yield, while ToList runs every probe.
            return CachedMachineHashes = CachedMachineHashes ?? CalculatemachineHashes();
        }

        private string GetMachineHash()
        {
            return GetAllMachineHashes().FirstOrDefault();
        }
        #endregion Update Machine Hash

        #region Primary Machine Hash detection
        #region Attempt to detect primary IP address in 5.x+ mono
        /// <summary>
        /// Connecting a UDP socket sends nothing, but it makes the OS pick a route, so
        /// LocalEndPoint reveals the source address of the default route.
        /// </summary>
        static IPAddress GetWindowsPriaryInterfaceIP()
        {
            IPAddress remoteAddress;
            // Fake IP address because C#'s SocketType.DGram doesn't actually dispatch a datagram
            string remoteHost = "1.0.0.0";

            // The literal always parses, so the DNS lookup runs only if remoteHost becomes a host
            // name.
            if (!IPAddress.TryParse(remoteHost, out remoteAddress))
            {
                remoteAddress = System.Net.Dns.GetHostEntry(remoteHost).AddressList[0];
            }

            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp ))
            {
                s.Connect(remoteAddress, 80);
                return (s.LocalEndPoint as IPEndPoint).Address;
            }
        }

        static IPAddress GetLinuxPrimaryInterfaceIP(out string DeviceNode)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "/sbin/ip",
                Arguments = "r g 1.0.0.0",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process p = Process.Start(psi);

            // A process still running after five seconds is killed, and whatever it printed is
            // still parsed.
            if (!p.WaitForExit(5000))
            {
                p.Kill();
            }

            string results = p.StandardOutput.ReadToEnd();

            Regex IPRegex = new Regex(@"1.0.0.0 via (.+?) dev (.+?) src (.+?) uid");

            Match m = IPRegex.Match(results);

            if (m.Success == false)
            {
                DeviceNode = null;
                return null;
            }

            DeviceNode = m.Groups[2].Value;

            // ID #3 is the IP
            return IPAddress.Parse(m.Groups[3].Value);
        }
        #endregion Attempt to detect primary IP address in 5.x+ mono

        #region Detect Linux Primary NIC and MAC

        static string GetIPLinuxDeviceNode(IPAddress IPAddress)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "/sbin/ip",
                Arguments = "-br addr",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process p = Process.Start(psi);

            if (!p.WaitForExit(5000))
            {
                p.Kill();
            }

            var lines = p.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // Splitting into at most three parts keeps every address in data[2]; lines with
                // fewer fields are skipped.
                var data = line.ToLower().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);

                if (data.Length != 3) continue;

                if (!data[2].Contains(IPAddress.ToString().ToLower())) continue;

                return data[0];
            }

            return null;
        }

        /// <summary>
        /// PhysicalAddress.Parse gets the address upper-cased with separators stripped, so
        /// 'aa:bb:cc:dd:ee:ff' becomes 'AABBCCDDEEFF'; a parse error returns false.
        /// </summary>
        static bool TryParsePhysicalAddress(string input, out PhysicalAddress address)
        {
            try
            {
                address = PhysicalAddress.Parse(Regex.Replace(input.ToUpperInvariant(), @"[:-]", string.Empty));
                return true;
            }
            catch
            {
                address = null;
                return false;
            }
        }

        /// <summary>
        /// ArgumentList passes DeviceNode as a single argument. The regex takes the first
        /// whitespace-bounded run of six hex pairs, as in 'eth0 UP aa:bb:cc:dd:ee:ff
        /// &lt;BROADCAST,...&gt;'.
        /// </summary>
        PhysicalAddress GetLinuxDeviceNodeMAC(string DeviceNode)
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "/sbin/ip",
                ArgumentList = { "-br", "link", "show", DeviceNode },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            Process p = Process.Start(psi);

            if (!p.WaitForExit(5000))
            {
                p.Kill();
            }

            string results = p.StandardOutput.ReadToEnd();

            Regex MACRegex = new Regex(@"\s((?:[0-9a-f]{2}[:-]?){5}[0-9a-f]{2})\s", RegexOptions.IgnoreCase);
            Match m = MACRegex.Match(results);

            if (m.Success == false)
            {
                return null;
            }

            if (!TryParsePhysicalAddress(m.Groups[1].Value, out PhysicalAddress MAC))
            {
                Log($"Unable to parse {m.Groups[1].Value} as a MAC address from {DeviceNode}");
                return null;
            }

            return MAC;
        }

        /// <summary>
        /// Combines the route lookup and the link lookup; a null from either step is logged and
        /// gives null.
        /// </summary>
        LinuxNetworkDevice GetLinuxPrimaryInterfaceInfo()
        {
            var PrimaryIP = GetLinuxPrimaryInterfaceIP(out string DeviceNode);

            if (PrimaryIP == null)
            {
                Log("No primary IP found.");
                return null;
            }

            var PrimaryMAC = GetLinuxDeviceNodeMAC(DeviceNode);

            if (PrimaryMAC == null)
            {
                Log($"No MAC address found for {DeviceNode}");
                return null;
            }

            return new LinuxNetworkDevice
            {
                IPAddress = PrimaryIP,
                DeviceNode = DeviceNode,
                PhysicalAddress = PrimaryMAC
            };
        }

        bool TryGetPrimaryLinuxAdapterHash(out string value)
        {
            value = null;
            var LinuxPrimaryInterface = GetLinuxPrimaryInterfaceInfo();

            if (LinuxPrimaryInterface == null)
            {
                return false;
            }

            byte[] bytes = LinuxPrimaryInterface.PhysicalAddress.GetAddressBytes();

            // Device node plus upper-case MAC hex with no separators, so 'eth0' and
            // 00-1A-2B-3C-4D-5E give 'eth0001A2B3C4D5E' before Base64. This text is encoded, not
            // digested, and it keys licence decryption, so changing its form stops existing
            // licence files from decrypting.
            string orig = LinuxPrimaryInterface.DeviceNode + BitConverter.ToString(bytes).Replace("-", "");

            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(orig));

            value = b64;
            Log($"Primary network interface node is {LinuxPrimaryInterface.DeviceNode} with physical address {LinuxPrimaryInterface.PhysicalAddress}");

            return true;
        }
        #endregion Detect Linux Primary NIC and MAC

        #region Detect Windows Primary NIC and MAC
        /// <summary>
        /// Uses the same encoding as the Linux primary hash, built on the NetworkInterface Id of
        /// the adapter that holds the routed source address.
        /// </summary>
        bool TryGetPrimaryWindowsAdapterHash(out string value)
        {
            value = null;

            IPAddress WindowsInterfaceIP = GetWindowsPriaryInterfaceIP();

            if (WindowsInterfaceIP == null)
            {
                Log($"No primary IP found.");
                return false;
            }

            NetworkInterface WindowsInterface = GetPhysicalInterface(WindowsInterfaceIP);

            if (WindowsInterface == null)
            {
                Log($"No MAC address found for {WindowsInterfaceIP}");
                return false;
            }

            byte[] bytes = WindowsInterface.GetPhysicalAddress().GetAddressBytes();
            string toHash = WindowsInterface.Id + BitConverter.ToString(bytes).Replace("-", "");
            string symHash = Convert.ToBase64String(Encoding.UTF8.GetBytes(toHash));

            value = symHash;
            Log($"Primary network interface ID is {WindowsInterface.Id} with physical address {WindowsInterface.GetPhysicalAddress()}");

            return true;
        }
        #endregion Detect Windows Primary NIC and MAC

        #region Detect Primary NIC for Linux Fallback
        /// <summary>
        /// A null from the route lookup passes through GetPhysicalInterface as null.
        /// </summary>
        static NetworkInterface GetLinuxPrimaryNetworkInterface()
        {
            return GetPhysicalInterface(GetLinuxPrimaryInterfaceIP(out _));
        }
        #endregion Detect Primary NIC for Linux Fallback

        #region Generate Machine hash from NIC
        /// <summary>
        /// Base64 of the UTF-8 Id plus upper-case MAC hex; used for every adapter except the
        /// ip-derived Linux primary.
        /// </summary>
        static string GetInterfaceHash(NetworkInterface Net)
        {
            byte[] bytes = Net.GetPhysicalAddress().GetAddressBytes();
            string toHash = Net.Id + BitConverter.ToString(bytes).Replace("-", "");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(toHash));
        }
        #endregion Generate Machine hash from NIC
        #endregion Primary Machine Hash detection

        /// <summary>
        /// A non-GUID key throws before any network call. The synchronous service call runs on the
        /// thread pool, and a null summary gives null.
        /// </summary>
        public async Task<LicenceInfo> GetLicenceInfo(string LicenceKey)
        {
            if (!Guid.TryParse(LicenceKey, out Guid LK)) throw new ArgumentException("Not a valid licence key");

            return LicenceInfo.FromResponse(await Task.Run(() =>
            {
                return LSClient.GetLicenceSummary(LK);
            }).ConfigureAwait(false));
        }

        public async Task<IEnumerable<LicenceInfo>> GetLicenceInfos(IEnumerable<string> LicenceKeys)
        {
            // Unparseable keys and Guid.Empty both drop out here, so the count check rejects them.
            // LicenceKeys is enumerated twice, so it must yield the same items both times.
            var Keys = LicenceKeys.Select(l => Guid.TryParse(l, out Guid k) ? k : Guid.Empty).Where(g => !g.Equals(Guid.Empty)).ToArray();

            if (Keys.Length != LicenceKeys.Count()) throw new ArgumentException("One or more invalid licence keys");

            var Results = await Task.Run(() =>
            {
                return LSClient.GetLicenceSummaries(Keys);
            }).ConfigureAwait(false);

            // Results are projected lazily, and any null summary becomes a null entry.
            return Results.Select(l => LicenceInfo.FromResponse(l));
        }

        /// <summary>
        /// Sends the first machine hash with the key and port. On success the returned bytes
        /// overwrite LicenceFile and are checked again against every hash.
        /// </summary>
        public async Task<ActivationResult> PerformActivation(string LicenceKey, int Port)
        {
            try
            {
                if (!Guid.TryParse(LicenceKey, out Guid LK)) return ActivationResult.InvalidKey;

                string machineHash = GetMachineHash();
                Log("Performing activation with machine hash " + machineHash);

                ActivationService.ActivationResult Result = await Task.Run(() =>
                {
                    return LSClient.PerformActivation(machineHash, LK, Port);
                }).ConfigureAwait(false);

                // State is cast by number; see ActivationResult.
                ActivationResult ReturnData = (ActivationResult)Result.State;

                if (Result.ActivationSuccessful)
                {
                    File.WriteAllBytes(LicenceFile, Result.Data);

                    // Only Valid counts here: Expired or no matching hash turns the result into
                    // VerificationFailed. A different matching hash is only logged.
                    bool Success = CheckCurrentActivationData(out string hash) == LicenceState.Valid;

                    if (hash != machineHash)
                    {
                        Log("Activation was successful but maching has didn't match.");
                    }

                    return Success ? ReturnData : ActivationResult.VerificationFailed;
                }
                return ReturnData;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Info is set to null when a licence check hits an unexpected error. A licence that was
        /// never decrypted still sends its empty ActivationID.
        /// </summary>
        public async Task<ActivationResult> RefreshActivation(int Port)
        {
            if (Info == null) return ActivationResult.InvalidKey;

            try
            {
                string machineHash = GetMachineHash();
                Log("Performing refresh with machine hash " + machineHash);

                ActivationService.ActivationResult Result = await Task.Run(() =>
                {
                    return LSClient.RefreshActivation(machineHash, Info.ActivationID, Port);
                }).ConfigureAwait(false);

                ActivationResult ReturnData = (ActivationResult)Result.State;

                if (Result.ActivationSuccessful)
                {
                    File.WriteAllBytes(LicenceFile, Result.Data);

                    // Same verification rule as in PerformActivation.
                    bool Success = CheckCurrentActivationData(out string hash) == LicenceState.Valid;

                    if (hash != machineHash)
                    {
                        Log("Reactivation was successful but maching has didn't match.");
                    }

                    return Success ? ReturnData : ActivationResult.VerificationFailed;
                }
                return ReturnData;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the service whether the activation still holds, using the hash that last decrypted
        /// the file if there is one. A false answer deletes LicenceFile after resetting attributes
        /// such as read-only, which would make File.Delete fail. Any exception, including a network
        /// failure, returns true and keeps the file.
        /// </summary>
        public async Task<bool> Requery(int Port)
        {
            try
            {
                bool Result = await Task.Run(() =>
                {
                    return LSClient.UpdateActivation(Info.ActivationID, ActivatedMachineHash ?? GetMachineHash(), Port);
                }).ConfigureAwait(false);

                if (Result == false)
                {
                    File.SetAttributes(LicenceFile, FileAttributes.Normal);
                    File.Delete(LicenceFile);
                }

                return Result;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Resets Info and tries each machine hash in order until one both passes the signature
        /// check and decrypts; that hash becomes ActivatedMachineHash.
        /// </summary>
        LicenceState CheckCurrentActivationData(out string MachineHash)
        {
            Info = new LicenceData();
            MachineHash = "";

            if (!File.Exists(LicenceFile))
            {
                ActivatedMachineHash = null;
                return LicenceState.NoLicenceFile;
            }
            try
            {
                LicenceState state = LicenceState.NoMatchingMachineId;

                // ToList runs every detection probe; an exception there is caught below and gives
                // UnknownFailure with Info cleared.
                foreach (string hash in GetAllMachineHashes().ToList())
                {
                    try
                    {
                        // Other errors for one hash, such as a malformed file or bad JSON, are
                        // swallowed by the inner catch so that the next hash is tried.
                        if (!TryGetLicenceData(hash))
                            continue;

                        MachineHash = hash;

                        // A null Expires never expires. A value earlier than DateTime.UtcNow gives
                        // Expired, while Info keeps the decrypted data.
                        state = (Info.Expires != null && Info.Expires < DateTime.UtcNow) ? LicenceState.Expired : LicenceState.Valid;
                        break;
                    }
                    catch { }
                }

                ActivatedMachineHash = MachineHash;

                return state;
            }
            catch
            {
                Info = null;
                ActivatedMachineHash = null;
                return LicenceState.UnknownFailure;
            }
        }

        /// <summary>
        /// File layout: three Int32 lengths, then the encrypted payload, the RSA signature and the
        /// IV with those lengths. The signature over the encrypted bytes is checked with the public
        /// key and SHA-1 before decryption. TripleDES then decrypts with a 16-byte key, the MD5 of
        /// the machine hash in UTF-16.
        /// </summary>
        bool TryGetLicenceData(string MachineHash)
        {
            try
            {
                using (RSACryptoServiceProvider RSAalg = new RSACryptoServiceProvider())
                {
                    using (TripleDESCryptoServiceProvider TripleDEs = new TripleDESCryptoServiceProvider())
                    {
                        using (MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider())
                        {
                            RSAalg.ImportCspBlob(CSP);

                            // A wrong machine hash gives a wrong key, and decryption then usually
                            // fails on padding with a CryptographicException, which returns false.
                            TripleDEs.Key = MD5.ComputeHash(Encoding.Unicode.GetBytes(MachineHash));
                            TripleDEs.Padding = PaddingMode.PKCS7;

                            using (MemoryStream BytesIn = new MemoryStream(File.ReadAllBytes(LicenceFile)))
                            {
                                using (BinaryReader BinRead = new BinaryReader(BytesIn))
                                {
                                    Int32 Count1 = BinRead.ReadInt32();
                                    Int32 Count2 = BinRead.ReadInt32();
                                    Int32 Count3 = BinRead.ReadInt32();

                                    byte[] EncryptedData = BinRead.ReadBytes(Count1);
                                    byte[] SignedData = BinRead.ReadBytes(Count2);
                                    byte[] IVec = BinRead.ReadBytes(Count3);

                                    TripleDEs.IV = IVec;

                                    if (!RSAalg.VerifyData(EncryptedData, new SHA1CryptoServiceProvider(), SignedData))
                                        return false;
                                    ICryptoTransform Transform = TripleDEs.CreateDecryptor();

                                    byte[] outBytes = Transform.TransformFinalBlock(EncryptedData, 0, EncryptedData.Length);
                                    // The plaintext is UTF-16 JSON for LicenceData, and Info is
                                    // replaced only on this path.
                                    string DataString = Encoding.Unicode.GetString(outBytes);

                                    Info = JsonConvert.DeserializeObject<LicenceData>(DataString);

                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                // Failed to import the machine state. This is expected to happen when a user is changing machine state.
                return false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Public entry for the same check; it also refreshes Info and ActivatedMachineHash.
        /// </summary>
        public LicenceState CheckActivationState(out string MachineHash)
        {
            return CheckCurrentActivationData(out MachineHash);
        }

        /// <summary>
        /// Prefers the hash that matched the licence file, and otherwise uses the first detected
        /// hash.
        /// </summary>
        public string GetPreferredMachineHash()
        {
            return ActivatedMachineHash ?? GetMachineHash();
        }
    }
}
