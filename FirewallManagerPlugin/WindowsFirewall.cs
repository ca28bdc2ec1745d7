/*
 * Manages inbound allow rules in the Windows firewall through its COM objects, which are created
 * by ProgID and used through the NetFwTypeLib interfaces. Each call fetches a fresh policy object
 * from GetProfile, so no state is kept between calls. A rule's comment becomes its firewall rule
 * name, and that name is the key deletion uses.
 */
using ModuleShared;

using NetFwTypeLib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace FirewallManagerPlugin {
  [SupportedOSPlatform("windows")]
  public class WindowsFirewall : IFirewallManager {
    private const int IPPROTO_TCP = 6;
    private const int IPPROTO_UDP = 17;

    public string Name => "Windows Advanced Firewall";
    public bool SupportsBothProtocolsInSingleRule => false;

    /// <summary>
    /// Returns null when the FwPolicy2 ProgID is not registered; callers treat that as a failure or
    /// as no rules.
    /// </summary>
    private static INetFwPolicy2 GetProfile() {
      Type? NetFwPolicy2 = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
      if (NetFwPolicy2 == null) {
        return null;
      }
      
      dynamic FwPolicy2 = Activator.CreateInstance(NetFwPolicy2);
      INetFwPolicy2 firewallPolicy = FwPolicy2;
      return firewallPolicy;
    }

    private static int GetProtocol(PortProtocol proto) {
      switch (proto) {
        case PortProtocol.TCP: return IPPROTO_TCP;
        case PortProtocol.UDP: return IPPROTO_UDP;
        // Both collapses to TCP, so a single AddRule call with Both opens the TCP port only.
        case PortProtocol.Both:return IPPROTO_TCP;
        default:return 0;
      }
    }

    private static PortProtocol GetProtocol(int proto) {
      switch (proto) {
        case IPPROTO_TCP: return PortProtocol.TCP;
        case IPPROTO_UDP: return PortProtocol.UDP;
        // Any protocol number other than 6 or 17, such as ICMP's 1, is reported as TCP.
        default: return PortProtocol.TCP;
      }
    }

    public ActionResult AddRule(FirewallRule rule) {
      return AddRule(rule.Protocol, rule.Port, rule.Comment);
    }

    public ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "") {
      try {
        Type? NetFwRule = Type.GetTypeFromProgID("HNetCfg.FwRule");
        // A missing ProgID makes CreateInstance throw, and the catch below returns that
        // exception's message as the failure reason.
        dynamic FwRule = Activator.CreateInstance(NetFwRule!);
        INetFwRule firewallRule = FwRule;
        firewallRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
        firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
        firewallRule.Protocol = GetProtocol(Protocol);
        firewallRule.LocalPorts = Port.ToString();
        // The comment becomes the rule name, which DeleteRule later matches on.
        firewallRule.Name = Comment;
        firewallRule.Description = "Automatically created by ADS/AIM";
        firewallRule.Enabled = true;
        firewallRule.Grouping = "AMP Instances";

        INetFwPolicy2? firewallPolicy = GetProfile();
        if (firewallPolicy == null) {
          return ActionResult.Failure;
        }

        firewallPolicy.Rules.Add(firewallRule);
        return ActionResult.Success;
      } catch (Exception ex) {
        return ActionResult.FailureReason(ex.Message);
      }
    }

    public ActionResult DeleteRule(FirewallRule rule) {
      return DeleteRule(rule.Protocol, rule.Port, rule.Comment);
    }

    public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "") {
      INetFwPolicy2? firewallPolicy = GetProfile();
      if (firewallPolicy == null) {
        return ActionResult.Failure;
      }

      // Rules are removed by name alone, so Protocol and Port play no part here.
      firewallPolicy.Rules.Remove(Comment);
      return true;
    }

    public IEnumerable<FirewallRule> GetFirewallRules() {
      INetFwPolicy2? fwPolicy2 = GetProfile();
      if (fwPolicy2 == null) {
        yield break;
      }

      // Keeps only inbound allow rules that are not tied to a program, which leaves plain port
      // rules.
      IEnumerable<INetFwRule>? rules = fwPolicy2.Rules.Cast<INetFwRule>().Where(r => r.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW && r.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN && string.IsNullOrWhiteSpace(r.ApplicationName));
      foreach (INetFwRule rule in rules) {
        // Rules whose LocalPorts fail to parse or yield no ports are skipped, and a multi-port
        // rule reports only the first port its range yields.
        if (SparseRange.TryParse(rule.LocalPorts, out SparseRange ports) && ports.Any()) {
          int port = ports.FirstOrDefault();
          yield return new FirewallRule(GetProtocol(rule.Protocol), port, InstanceManagerPlugin.NetProtocol.TCP, rule.Name, "");
        }
      }
    }
  }
}
