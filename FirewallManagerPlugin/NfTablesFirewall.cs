using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InstanceManagerPlugin;
using ModuleShared;

namespace FirewallManagerPlugin
{
    // Example rule listing output
    /*
    table ip filter {
        chain input {
            type filter hook input priority filter; policy accept;
            meta l4proto udp udp dport 7184 counter packets 0 bytes 0 accept comment "ccdb8553-2e92-47bf-98fa-db63590da9be" # handle 5
            meta l4proto tcp tcp dport 7183 counter packets 0 bytes 0 accept comment "9693859c-5d36-4c2e-879f-2691444b6a90" # handle 11
            tcp dport 7888 counter packets 0 bytes 0 accept comment "bb_modernmenu_main_FileServer1" # handle 16
            meta l4proto tcp tcp dport 7084 counter packets 40 bytes 15698 accept comment "fileserver instance" # handle 32
            meta l4proto udp udp dport 7082 counter packets 3804 bytes 731207 accept comment "blockly instance" # handle 37
            meta l4proto tcp tcp dport 7080 counter packets 53204 bytes 3035505 accept comment "horizons instance" # handle 49
            tcp dport 7184 counter packets 3193 bytes 998636 accept comment "bb_6455_instance_new" # handle 53
            meta l4proto tcp tcp dport 7082 counter packets 2038 bytes 1887379 accept comment "test" # handle 58
            meta l4proto udp udp dport 7084 counter packets 1130 bytes 122602 accept comment "instance that caused issue" # handle 62
            udp dport 7080 counter packets 1746 bytes 619011 accept comment "new instance" # handle 63
        }
    }
     */
    internal class NfTablesFirewall : IFirewallManager
    {
        private readonly string utilPath;
        public string Name => "nft";

        public bool SupportsBothProtocolsInSingleRule => false;

        /// <summary>
        /// Group 1 is the protocol, 2 the port, 6 the comment and 7 the handle number; the optional
        /// "meta l4proto" prefix covers both line forms in the sample above.
        /// </summary>
        private readonly Regex nftRegex =
            new(@"^\s+(?:meta l4proto )?(tcp|udp) (?:tcp|udp)? ?dport (\d+)( counter packets (\d+) bytes (\d+))? accept comment ""(.*?)""(?: # handle (\d+))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public NfTablesFirewall()
        {
            utilPath = Utilities.GetEnvPathContaining("nft");
        }

        public ActionResult AddRule(FirewallRule rule)
        {
            return AddRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            if (Protocol == PortProtocol.Both)
            {
                ActionResult result = AddRule(PortProtocol.TCP, Port, Comment);
                if (!result.Status)
                {
                    return result;
                }
                return AddRule(PortProtocol.UDP, Port, Comment);
            }
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return ActionResult.FailureReason("nft is not installed.");
            }
            string safeComment = Comment?.Replace("\"", "").Replace("\\", "");
            // The escaped quotes reach nft as literal quotes, which it needs to read the comment
            // as a string.
            string options = $"add rule filter input {Protocol.ToString().ToLower()} dport {Port} accept comment \\\"{safeComment}\\\"";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"nft allow failed with return code {exitCode}");
            }
            return ActionResult.Success;
        }

        public ActionResult DeleteRule(FirewallRule rule)
        {
            return DeleteRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return ActionResult.FailureReason("nft is not installed.");
            }
            // nft deletes by handle, not by rule text, so the rule is looked up first; the comment
            // must match exactly and only the first match is removed.
            var rule = GetFirewallRules().FirstOrDefault(r =>
                r.Protocol == Protocol && r.Port == Port && r.Comment == Comment);
            if (rule == null)
            {
                return ActionResult.FailureReason($"No rule could be found that matched {Protocol} {Port} {Comment}");
            }
            string options = $"delete rule filter input handle " + rule.RuleId;
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"nft delete failed with return code {exitCode}");
            }
            return ActionResult.Success;
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                throw new InvalidOperationException("nft is not installed.");
            }
            // The -a flag adds the "# handle N" suffix that DeleteRule relies on; nft takes its
            // options before the command.
            string output = Utilities.GetUtilityOutput(utilPath, "-a list chain filter input");
            foreach (string line in output.Split(Environment.NewLine))
            {
                Match match = nftRegex.Match(line);
                if (match.Success)
                {
                    Enum.TryParse(match.Groups[1].Value, true, out PortProtocol protocol);
                    if (int.TryParse(match.Groups[2].Value, out int port))
                    {
                        NetProtocol ipprotocol = NetProtocol.IPv4;
                        // Lines without a quoted comment fail the regex and are never listed; an
                        // empty one is listed as an empty comment.
                        string comment = match.Groups[6].Value ?? "";
                        string ruleId = match.Groups[7].Value ?? "";
                        yield return new FirewallRule(protocol, port, ipprotocol, comment, ruleId);
                    }
                }
            }
        }
    }
}
