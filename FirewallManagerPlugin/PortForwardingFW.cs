/*
 * Opens ports by asking a UPnP router, through the Open.Nat library, to forward them to this host.
 * Construction starts device discovery in the background. Each rule operation then blocks up to
 * the same 3000 ms on a wait handle that discovery sets once a device is stored. Adds are
 * confirmed by reading the mapping back, while listings skip expired mappings and come back empty
 * when no device was found.
 */
using Open.Nat;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
    public class PortForwardingFW : IFirewallManager
    {
        private const string TimedoutMsg = "Firewall operation timed out due to lack of available UPnP device.";
        public string Name => "UPnP Port Forwarding";

        public bool SupportsBothProtocolsInSingleRule => false;

        /// <summary>
        /// Only Setup assigns this, and it does so before Wait is set, so code that has passed
        /// WaitForAvailability can dereference it.
        /// </summary>
        private NatDevice? Device;

        public event EventHandler<EventArgs>? DiscoveryComplete;
        /// <summary>
        /// Milliseconds, used both as the discovery cancellation delay and as the limit of each
        /// later wait.
        /// </summary>
        private readonly int discoveryTimeout = 3000;

        public PortForwardingFW()
        {
            // Not awaited, so the constructor returns at once. Wait, though declared further down,
            // already exists because field initializers run before the constructor body.
            Task.Run(Setup);
        }

        private async Task Setup()
        {
            NatDiscoverer discoverer = new NatDiscoverer();
            CancellationTokenSource source = new CancellationTokenSource(discoveryTimeout);
            try
            {
                Device = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, source);
                // Wait is only signalled on success, so after a failed discovery every later call
                // waits the full timeout before giving up; it is set before the handlers run, so
                // one that throws cannot keep it unset.
                Wait.Set();
                DiscoveryComplete?.Invoke(this, EventArgs.Empty);
            }
            catch(NatDeviceNotFoundException)
            {
                // Discovery raises this when no device answers before the token cancels, and
                // Device stays null.
                Utilities.DefaultLogger.Warning("No PMP device responded.");
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger.WriteException(ex);
            }
        }

        /// <summary>
        /// One per instance, so only this instance's own discovery signals it.
        /// </summary>
        private readonly EventWaitHandle Wait = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Blocks the caller for up to 3000 ms while discovery is pending, and returns at once
        /// after a successful discovery.
        /// </summary>
        public bool Test()
        {
            return WaitForAvailability();
        }

        private bool WaitForAvailability()
        {
            return Wait.WaitOne(discoveryTimeout);
        }

        public ActionResult AddRule(FirewallRule rule)
        {
            return AddRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            if (!WaitForAvailability())
            {
                return ActionResult.FailureReason(TimedoutMsg);
            }

            // The public and private ports are both Port. The mapping is then read back for this
            // protocol and port, and only a found mapping counts as success.
            Device.CreatePortMapAsync(new Mapping(Protocol, Port, Port, 0, Comment)).UnwrapTask();
            var mapping = Device.GetSpecificMappingAsync(Protocol, Port).UnwrapTask();
            if (mapping != null)
                return ActionResult.Success;

            return ActionResult.Failure;
        }

        public ActionResult DeleteRule(FirewallRule rule)
        {
            return DeleteRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            if (!WaitForAvailability())
            {
                return ActionResult.FailureReason(TimedoutMsg);
            }
            // Success is returned without reading the mappings back, unlike AddRule.
            Device.DeletePortMapAsync(new Mapping(Protocol, Port, Port, Comment)).UnwrapTask();
            return ActionResult.Success;
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            // Unlike the command-line managers, a missing device yields an empty list instead of
            // an exception.
            if (!WaitForAvailability())
            {
                yield break;
            }

            // Expired mappings are dropped; each rule takes the public port and uses the mapping
            // description as its comment, with RuleId left unset.
            var mappings = Device.GetAllMappingsAsync().UnwrapTask().Where(r => !r.IsExpired());
            foreach (var mapping in mappings)
            {
                yield return new FirewallRule
                {
                    Comment = mapping.Description,
                    Protocol = mapping.Protocol,
                    Ipprotocol = InstanceManagerPlugin.NetProtocol.IPv4,
                    Port = mapping.PublicPort
                };
            }
        }
    }
}
