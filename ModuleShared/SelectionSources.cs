/*
 * Builds dictionaries of local IP addresses for selection lists, keyed by address text and
 * labelled with the address plus its interface description or loopback family. Interface addresses
 * starting with 169.254 and IPv6 link-local ones are excluded, and repeats of an address are
 * dropped. Wildcard entries are added where the list calls for them. DockerIPSelectionSource
 * reuses these lists to swap a specific binding for the first usable local address of the same
 * family.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ModuleShared
{
    public static class SelectionSources
    {
        public static IDictionary<string, string> IPSelectionSource(object context, IApplicationWrapper app)
        {
            var specifics = SpecificIPSelectionSource(null, null);
            specifics[IPAddress.Any.ToString()] = "0.0.0.0 (Any IPv4 Address)";

            return specifics;
        }

        public static IDictionary<string, string> IPSelectionSourcev6(object context, IApplicationWrapper app)
        {
            // Each interface yields its IPv4 and IPv6 unicast addresses, and loopbacks are
            // labelled with their family instead of the interface description, e.g. "::1 (Loopback
            // (IPv6))".
            var output = NetworkInterface.GetAllNetworkInterfaces()
               .Select(i => i.GetIPProperties().UnicastAddresses.Where(a => (a.Address.AddressFamily == AddressFamily.InterNetwork ||
                                                                            a.Address.AddressFamily == AddressFamily.InterNetworkV6) &&
                                                                            !a.Address.ToString().StartsWith("169.254") &&
                                                                            !a.Address.IsIPv6LinkLocal)
               .Select(a => {
                   return new
                   {
                       KEY = a.Address.ToString(),
                       VALUE = $"{a.Address} ({(IPAddress.IsLoopback(a.Address) ? "Loopback (" + (a.Address.AddressFamily == AddressFamily.InterNetwork ? "IPv4":"IPv6") + ")" : i.Description)})"
                   };
               })
               )
               .Where(c => c.Any())
               .SelectMany(c => c)
               .GroupBy(c => c.KEY)
               .Select(c => c.First())
               .ToDictionary(a => a.KEY, a => a.VALUE);

            // GroupBy above keeps only the first interface's entry per address, so ToDictionary
            // sees no duplicate keys; the wildcards are then set by index, replacing any matching
            // entry.
            output[IPAddress.IPv6Any.ToString()] = ":: (Any IPv6 Address)";
            output[IPAddress.Any.ToString()] = "0.0.0.0 (Any IPv4 Address)";

            return output;
        }

        public static IDictionary<string, string> SpecificIPSelectionSource(object context, IApplicationWrapper app)
        {
            var output = NetworkInterface.GetAllNetworkInterfaces()
               .Select(i => i.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && 
                                                                            !a.Address.ToString().StartsWith("169.254") &&
                                                                            !a.Address.IsIPv6LinkLocal)
               .Select(a => {
                   return new
                   {
                       KEY = a.Address.ToString(),
                       VALUE = $"{a.Address} ({(IPAddress.IsLoopback(a.Address) ? (a.Address.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6") + " Loopback" : i.Description)})"
                   };
               })
               )
               .Where(c => c.Any())
               .SelectMany(c => c)
               .GroupBy(c => c.KEY)
               .Select(c => c.First())
               .ToDictionary(a => a.KEY, a => a.VALUE);

            return output;
        }

        public static IPAddress DockerIPSelectionSource(IPAddress currentBinding)
        {
            // Wildcard and loopback bindings are returned unchanged; any other address is
            // replaced.
            if (!currentBinding.Equals(IPAddress.Any) &&
                    !currentBinding.Equals(IPAddress.IPv6Any) &&
                    !currentBinding.Equals(IPAddress.Loopback) &&
                    !currentBinding.Equals(IPAddress.IPv6Loopback))
            {
                // specific sources

                var sources = ModuleShared.SelectionSources.SpecificIPSelectionSource(null, null);

                if (currentBinding.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Takes the text before the first space of each label, which is the address,
                    // and keeps the IPv4 ones that are not loopback, in interface order.
                    var opts = sources.Values.Select(v => v.Split(' ')[0])
                           .Where(v => IPAddress.TryParse(v, out IPAddress p) && p.AddressFamily == AddressFamily.InterNetwork && !p.Equals(IPAddress.Loopback))
                           .Select(IPAddress.Parse)
                           .ToList();

                    // Returns the first such address, which need not be the current binding, or
                    // null when there is none.
                    return opts.FirstOrDefault();
                }
                else if (currentBinding.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // IPv6 addresses come from the source that lists both families.
                    var opts = IPSelectionSourcev6(null, null).Values.Select(v => v.Split(' ')[0])
                           .Where(v => IPAddress.TryParse(v, out IPAddress p) && p.AddressFamily == AddressFamily.InterNetworkV6 && !p.Equals(IPAddress.IPv6Loopback) && !p.Equals(IPAddress.IPv6Any))
                           .Select(IPAddress.Parse)
                           .ToList();

                    return opts.FirstOrDefault();
                }

                // A binding of any other address family falls back to the IPv4 wildcard.
                return IPAddress.Any;
            }

            return currentBinding;
        }
    }
}
