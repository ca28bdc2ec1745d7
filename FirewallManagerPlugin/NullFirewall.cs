/*
 * Manager that changes nothing: every add and delete reports failure, and the rule list is always
 * empty. PluginMain returns it when no supported firewall tool is found.
 */
using System;
using System.Collections.Generic;
using ModuleShared;

namespace FirewallManagerPlugin
{
    public class NullFirewall : IFirewallManager
    {
        public string Name => "null";

        public bool SupportsBothProtocolsInSingleRule => false;

        public ActionResult AddRule(FirewallRule rule) => ActionResult.Failure;

        public ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "") => ActionResult.Failure;

        public ActionResult DeleteRule(FirewallRule rule) => ActionResult.Failure;

        public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "") => ActionResult.Failure;

        public IEnumerable<FirewallRule> GetFirewallRules() => Array.Empty<FirewallRule>();
    }
}
