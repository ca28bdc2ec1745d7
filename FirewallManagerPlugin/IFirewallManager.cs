/*
 * Contract for a firewall backend that adds and deletes port rules, given as a FirewallRule or as
 * protocol, port and comment, and lists existing rules.
 */
using ModuleShared;

using System.Collections.Generic;

namespace FirewallManagerPlugin {
  public interface IFirewallManager {
    string Name { get; }
    bool SupportsBothProtocolsInSingleRule { get; }

    ActionResult AddRule(FirewallRule rule);
    ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "");

    ActionResult DeleteRule(FirewallRule rule);
    ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "");

    IEnumerable<FirewallRule> GetFirewallRules();

  }
}
