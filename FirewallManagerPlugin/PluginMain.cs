/*
 * Picks one firewall manager for the host at start-up and registers it as the IFirewallManager
 * feature; the plugin exposes no web API of its own.
 */
using System;
using ModuleShared;

namespace FirewallManagerPlugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly IFeatureManager features;
        
        public PluginMain(IFeatureManager features)
        {
            this.features = features;
        }
        public override bool HasFrontendContent => false;

        public override void Init(out WebMethodsBase? APIMethods)
        {
            APIMethods = null;
            IFirewallManager firewall = GetPlatformFirewallManager();
            features.RegisterFeature<IFirewallManager>(firewall);
        }

        /// <summary>
        /// The order of checks decides the choice: Windows first, then ufw only if its status does
        /// not report inactive, then firewall-cmd, then iptables, and finally the always-failing
        /// NullFirewall. For example, an installed ufw whose status reads Status: inactive falls
        /// through to firewalld or iptables.
        /// </summary>
        public static IFirewallManager GetPlatformFirewallManager()
        {
            if (OperatingSystem.IsWindows())
            {
                return new WindowsFirewall();
            }
            // Handled before others because looking for one of these first is less error prone
            string ufwPath = Utilities.GetEnvPathContaining("ufw");
            if (!string.IsNullOrWhiteSpace(ufwPath) && !Utilities.GetUtilityOutput(ufwPath, "status").Trim().Contains("inactive"))
            {
                return new UfwFirewall();
            }
            if (!string.IsNullOrWhiteSpace(Utilities.GetEnvPathContaining("firewall-cmd")))
            {
                return new FirewallDFirewall();
            }
            if (!string.IsNullOrWhiteSpace(Utilities.GetEnvPathContaining("iptables")))
            {
                return new IptablesFirewall();
            }

            return new NullFirewall();
        }
    }
}
