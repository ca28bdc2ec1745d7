/*
 * Tests the firewall plugin's backends against the real tools on the test machine. The iptables,
 * nftables and ufw backends each add, list and delete rules on fixed high ports. firewalld is
 * driven through a recording firewall-cmd script placed first on PATH. UPnP forwarding runs
 * against a router. The null and Windows backends are checked to refuse. Changes a test makes to
 * the machine, its PATH or its files are undone in finally blocks. With parallel runs disabled, no
 * two tests change the machine's firewall at once.
 */
using InstanceManagerPlugin;
using ModuleShared;
using PluginHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirewallManagerPlugin.Tests
{
    public class FirewallManagerPluginTests
    {
        /// <summary>
        /// Runs a tool for setup or cleanup; its output is not checked.
        /// </summary>
        private static string Run(string exe, string args) => Utilities.GetUtilityOutput(exe, args, null, null, true);

        [Fact]
        public void InitRegistersThePlatformFirewallManager()
        {
            var host = new Host(new Dictionary<string, string>());
            host.Load("FirewallManagerPlugin");
            // The manager that Init registered is fetched from the host's feature registry and
            // compared by type with the platform's own choice.
            var registered = host.Features.RequestFeature<IFirewallManager>();
            Assert.NotNull(registered);
            Assert.Equal(PluginMain.GetPlatformFirewallManager().GetType(), registered.GetType());
            // ufw is inactive and firewalld absent here, so iptables is picked when installed.
            Assert.Equal(Utilities.GetEnvPathContaining("iptables") != null ? "iptables" : "null", registered.Name);
        }

        [Fact]
        public void IptablesAddsListsAndDeletesRules()
        {
            var fw = new IptablesFirewall();
            // Both becomes one TCP and one UDP rule. The listed comment has the double quotes
            // stripped, which is why later calls use "both quoted".
            Assert.True(fw.AddRule(PortProtocol.Both, 34501, "both \"quoted\"").Status);
            var rules = fw.GetFirewallRules().Where(r => r.Port == 34501).ToList();
            Assert.Equal(2, rules.Count);
            Assert.Contains(new FirewallRule(PortProtocol.UDP, 34501, NetProtocol.IPv4, "both quoted"), rules);
            Assert.True(fw.DeleteRule(PortProtocol.TCP, 34501, "both quoted").Status);
            // Deleting by a FirewallRule with only protocol, port and comment set works the same
            // as the three-argument form.
            Assert.True(fw.DeleteRule(new FirewallRule(PortProtocol.UDP, 34501, comment: "both quoted")).Status);
            Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34501);
            // Deleting a rule that no longer exists reports Status false.
            Assert.False(fw.DeleteRule(PortProtocol.TCP, 34501, "both quoted").Status);

            // A rule added with no comment is listed, and deleted, like any other.
            Assert.True(fw.AddRule(PortProtocol.TCP, 34505).Status);
            // A rule added without a comment is listed with "" rather than null.
            Assert.Equal("", fw.GetFirewallRules().Single(r => r.Port == 34505).Comment);
            Assert.True(fw.DeleteRule(PortProtocol.TCP, 34505).Status);
            Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34505);
        }

        [Fact]
        public void NfTablesAddsListsAndDeletesByHandle()
        {
            // Creates the ip filter table and its input chain before the backend is used. The
            // finally flushes and deletes the chain, and the table stays.
            Run("nft", "add table ip filter");
            Run("nft", "add chain ip filter input");
            try
            {
                var fw = new NfTablesFirewall();
                Assert.True(fw.AddRule(PortProtocol.Both, 34502, "nft rule").Status);
                var rules = fw.GetFirewallRules().Where(r => r.Port == 34502).ToList();
                Assert.Equal(2, rules.Count);
                Assert.All(rules, r => Assert.Equal("nft rule", r.Comment));
                // Each listed rule carries a non-empty RuleId.
                Assert.All(rules, r => Assert.False(string.IsNullOrEmpty(r.RuleId)));
                Assert.True(fw.DeleteRule(PortProtocol.TCP, 34502, "nft rule").Status);
                // Deleting the TCP rule leaves only the UDP one for the port.
                Assert.Equal(PortProtocol.UDP, fw.GetFirewallRules().Single(r => r.Port == 34502).Protocol);
                Assert.True(fw.DeleteRule(PortProtocol.UDP, 34502, "nft rule").Status);
                Assert.False(fw.DeleteRule(PortProtocol.UDP, 34502, "nft rule").Status);
                Assert.True(fw.AddRule(PortProtocol.TCP, 34506).Status);
                Assert.True(fw.DeleteRule(PortProtocol.TCP, 34506).Status);
            }
            finally
            {
                Run("nft", "flush chain ip filter input");
                Run("nft", "delete chain ip filter input");
            }
        }

        [Fact]
        public void UfwAddsListsAndDeletesRulesWhileActive()
        {
            // --force enables without a prompt. The finally disables ufw again.
            Run("ufw", "--force enable");
            try
            {
                var fw = new UfwFirewall();
                Assert.True(fw.AddRule(PortProtocol.TCP, 34503, "ufw rule").Status);
                var rules = fw.GetFirewallRules().Where(r => r.Port == 34503).ToList();
                // One TCP rule is listed twice, once for IPv4 with its comment and once for IPv6.
                Assert.Contains(rules, r => r.Ipprotocol == NetProtocol.IPv4 && r.Comment == "ufw rule" && r.Protocol == PortProtocol.TCP);
                Assert.Contains(rules, r => r.Ipprotocol == NetProtocol.IPv6);
                // While ufw is active, the platform choice is the ufw backend.
                Assert.Equal("UfwFirewall", PluginMain.GetPlatformFirewallManager().GetType().Name);
                // A delete without a comment still removes both address-family entries.
                Assert.True(fw.DeleteRule(PortProtocol.TCP, 34503).Status);
                Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34503);
                // Both is deleted as the TCP and the UDP rule it was added as.
                Assert.True(fw.AddRule(PortProtocol.Both, 34503, "ufw both").Status);
                Assert.True(fw.DeleteRule(PortProtocol.Both, 34503).Status);
                Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34503);
            }
            finally
            {
                Run("ufw", "--force disable");
            }
        }

        [Fact]
        public void FirewallDRunsFirewallCmdAndReportsAFailedReload()
        {
            // firewalld needs a system bus that this machine lacks: a recording firewall-cmd takes
            // its place on the PATH, failing --reload when asked to.
            var dir = Directory.CreateTempSubdirectory().FullName;
            // Each run of the script appends its arguments as one line here, so the file records
            // the calls in order.
            var log = Path.Combine(dir, "calls");
            // Exits with 1 only for a --reload call made while the fail file exists, and with 0
            // otherwise.
            File.WriteAllText(Path.Combine(dir, "firewall-cmd"), $"#!/bin/sh\necho \"$@\" >> {log}\n[ \"$1\" = --reload ] && [ -e {dir}/fail ] && exit 1\nexit 0\n");
            File.SetUnixFileMode(Path.Combine(dir, "firewall-cmd"), (UnixFileMode)0x1ED);
            var path = Environment.GetEnvironmentVariable("PATH");
            // Keeps the existing JSON file under /etc, or null if there is none, so the finally
            // can restore or delete it.
            var saved = File.Exists("/etc/ampfirewall.json") ? File.ReadAllText("/etc/ampfirewall.json") : null;
            try
            {
                // Putting the temp directory first makes this script the firewall-cmd that is
                // found.
                Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
                var fw = new FirewallDFirewall();
                Assert.True(fw.AddRule(PortProtocol.Both, 34504, "game").Status);
                // Both becomes a permanent add then a reload per protocol, TCP before UDP, for
                // four calls in all.
                Assert.Equal(new[] { "--add-port=34504/tcp --permanent", "--reload", "--add-port=34504/udp --permanent", "--reload" }, File.ReadAllLines(log));
                // A new instance lists both rules, so they outlive the instance that added them.
                Assert.Equal(2, new FirewallDFirewall().GetFirewallRules().Count(r => r.Port == 34504));

                File.WriteAllText(Path.Combine(dir, "fail"), "");
                // With the failing reload the delete reports false. The fifth logged call (index
                // 4) is the TCP removal, and the TCP rule is no longer listed.
                Assert.False(fw.DeleteRule(PortProtocol.TCP, 34504, "game").Status);
                Assert.Equal("--remove-port=34504/tcp --permanent", File.ReadAllLines(log)[4]);
                Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34504 && r.Protocol == PortProtocol.TCP);
                // A port that the firewall did not take is not recorded.
                Assert.False(fw.AddRule(PortProtocol.TCP, 34507, "game").Status);
                Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34507);

                // Both is removed as its TCP and UDP entries.
                File.Delete(Path.Combine(dir, "fail"));
                Assert.True(fw.AddRule(PortProtocol.TCP, 34504, "game").Status);
                Assert.True(fw.DeleteRule(PortProtocol.Both, 34504, "game").Status);
                // Deleting Both with only a TCP rule present still issues the UDP removal.
                Assert.Contains("--remove-port=34504/udp --permanent", File.ReadAllLines(log));
                Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34504);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                if (saved == null) File.Delete("/etc/ampfirewall.json"); else File.WriteAllText("/etc/ampfirewall.json", saved);
            }
        }

        [Fact]
        public void PortForwardingMapsPortsOnTheRouter()
        {
            var fw = new PortForwardingFW();
            // Test succeeds when a router is discovered.
            Assert.True(fw.Test());
            // Another instance waits for its own discovery, not the first one's.
            for (var i = 0; i < 20; i++)
                Assert.True(new PortForwardingFW().AddRule(PortProtocol.TCP, 34508, "upnp").Status);
            Assert.True(fw.DeleteRule(PortProtocol.TCP, 34508, "upnp").Status);
            Assert.True(fw.AddRule(PortProtocol.UDP, 34505, "upnp").Status);
            // A UDP mapping is listed as an IPv4 rule carrying its comment.
            Assert.Contains(new FirewallRule(PortProtocol.UDP, 34505, NetProtocol.IPv4, "upnp"), fw.GetFirewallRules());
            Assert.True(fw.DeleteRule(new FirewallRule(PortProtocol.UDP, 34505, comment: "upnp")).Status);
            Assert.DoesNotContain(fw.GetFirewallRules(), r => r.Port == 34505);
        }

        [Fact]
        public void NullAndWindowsFirewallsRefuseOnThisMachine()
        {
            // The null backend refuses adds and deletes and lists nothing.
            var none = new NullFirewall();
            Assert.False(none.AddRule(PortProtocol.TCP, 1).Status);
            Assert.False(none.DeleteRule(PortProtocol.TCP, 1).Status);
            Assert.Empty(none.GetFirewallRules());
            // The Windows backend refuses on this machine.
            Assert.False(new WindowsFirewall().AddRule(PortProtocol.TCP, 34506, "windows").Status);
        }
    }
}
