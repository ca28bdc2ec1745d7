/*
 * Finds the machine's public IPv4 address by asking external HTTP resolvers, keeps it in static
 * cache fields for an hour, and uses it to tell whether that address sits on a local interface.
 * TryGetExternalIP guards the shared cache with a one-slot semaphore, and IsDirectConnection
 * builds on it. IsBehindCGNAT separately runs a short traceroute and looks for carrier-grade NAT
 * addresses among the hops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

namespace ModuleShared;

public static class ExtNetworkInfo
{
    static IPAddress CachedExternalIP = null;
    static bool AttemptedExtIPFetch = false;
    /// <summary>
    /// Starts a day in the past, so the cache never counts as fresh before a successful fetch.
    /// </summary>
    static DateTime? ExtIPLastRefreshed = DateTime.UtcNow.AddDays(-1);
    private static readonly TimeSpan ExtIPRefreshInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// One slot: only one caller at a time reads or refreshes the cache fields, and every return
    /// path below gives the slot back.
    /// </summary>
    private static readonly SemaphoreSlim IPFetchLimiter = new(1, 1);
    private static DateTime? LastFailedIPFetch = null;
    private static readonly string[] ipv4resolvers = [
        "https://api.ipify.org/",
        "https://v4.ident.me/"
    ];
    /// <summary>
    /// The two-second timeout bounds how long a slow resolver can hold up callers queued on the
    /// semaphore.
    /// </summary>
    private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    public static IPAddress TryGetExternalIP()
    {
        IPFetchLimiter.Wait();
        if (CachedExternalIP is not null
            && ExtIPLastRefreshed.HasValue
            && ExtIPLastRefreshed.Value.Add(ExtIPRefreshInterval) > DateTime.UtcNow)
        {
            if (IPFetchLimiter.CurrentCount == 0) IPFetchLimiter.Release();
            return CachedExternalIP;
        }
        var IPFailureValid = LastFailedIPFetch.HasValue && DateTime.UtcNow.Subtract(LastFailedIPFetch.Value).TotalSeconds < 5; //If we've failed the loop, wait at least 5 seconds before attempting again
        // An expired cache is refetched; within 5 seconds of a failed fetch the else branch returns
        // the old value.
        if (!IPFailureValid)
        {
            foreach (var resolver in ipv4resolvers)
            {
                try
                {
                    if (!AttemptedExtIPFetch)
                    {
                        AttemptedExtIPFetch = true;
                    }
                    // Blocks on the request; a timeout or HTTP error throws into the empty catch,
                    // and a body that isn't an IP address hits continue, so either way the next
                    // resolver is tried.
                    var response = httpClient.GetStringAsync(resolver).UnwrapTask();
                    if (!IPAddress.TryParse(response, out var IP))
                        continue;
                    CachedExternalIP = IP;
                    ExtIPLastRefreshed = DateTime.UtcNow;
                    LastFailedIPFetch = null; //Reset the failure timer
                    if (IPFetchLimiter.CurrentCount == 0) IPFetchLimiter.Release();
                    return CachedExternalIP;
                }
                catch
                {

                }
            }
            LastFailedIPFetch = DateTime.UtcNow; //Something went wrong, set the timer
            if (IPFetchLimiter.CurrentCount == 0) IPFetchLimiter.Release();
            // When every resolver fails, the previous address is still returned if one was ever
            // fetched.
            return CachedExternalIP ?? IPAddress.None;
        }
        else
        {
            if (IPFetchLimiter.CurrentCount == 0) IPFetchLimiter.Release();
            return CachedExternalIP ?? IPAddress.None;
        }
    }
    public static bool IsDirectConnection
    {
        get
        {
            var extIP = TryGetExternalIP();
            if (extIP == IPAddress.None) return false;
            // Direct when one of the host's own resolved addresses equals the public address.
            var addrs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            return Array.Exists(addrs, ip => ip.Equals(extIP));
        }
    }
    private static bool IsCGNATIP(IPAddress address)
    {
        if (address == null) return false;
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] bytes = address.GetAddressBytes();
        return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
    }
    /// <summary>
    /// Traces the route towards the outside world and checks the hops with <seealso cref="IsCGNATIP(IPAddress)"/>
    /// </summary>
    /// <returns>True if a carrier-grade NAT address appears within the first four hops</returns>
    public static async Task<bool> IsBehindCGNAT()
    {
        string args = OperatingSystem.IsWindows() ? "-d -4 -h 4 -w 100 8.8.8.8" : "-m 4 -4 8.8.8.8";
        string proc = OperatingSystem.IsWindows() ? "tracert" : "traceroute";
        // Without the tool on the PATH the answer is false rather than an error.
        if (Utilities.GetEnvPathContaining(proc)is null)
        {
            return false;
        }
        var output = await Utilities.GetUtilityOutputAsync(proc, args, "");
        if (string.IsNullOrWhiteSpace(output)) return false;
        var matches = Regex.Matches(output, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
        var IPs = matches.Select(m => IPAddress.Parse(m.Value));
        return IPs.Any(IsCGNATIP);
    }
}
