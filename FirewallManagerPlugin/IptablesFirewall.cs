/*
 * Opens, closes and lists IPv4 INPUT-chain ACCEPT rules by running the iptables binary found on
 * the path. Add and delete build the same rule specification, so a delete removes only a rule
 * whose protocol, port and comment match the added one. Listing parses the text of iptables -n -L
 * INPUT line by line and keeps no record, so any rule of matching shape shows up, whoever added
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using InstanceManagerPlugin;
using ModuleShared;

namespace FirewallManagerPlugin
{
    public class IptablesFirewall : IFirewallManager
    {
        private readonly string utilPath;

        private readonly Regex iptablesRegex =
            new(@"^ACCEPT\s+(?:tcp|udp|\d).+(?<protocol>tcp|udp) dpt:(?<port>\d+)(?: \/\* (?<comment>.*?) \*\/)?$", 
                RegexOptions.IgnoreCase|RegexOptions.Compiled);
        
        public IptablesFirewall()
        {
            utilPath = Utilities.GetEnvPathContaining("iptables");
        }

        public string Name => "iptables";

        public bool SupportsBothProtocolsInSingleRule => false;


        public ActionResult AddRule(FirewallRule rule) => AddRule(rule.Protocol, rule.Port, rule.Comment);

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
                return ActionResult.FailureReason("IPTables is not installed.");
            }
            // Double quotes and backslashes are stripped so the comment stays inside the quoted
            // argument; a null comment interpolates as nothing and is written as empty quotes.
            string safeComment = Comment?.Replace("\"", "").Replace("\\", "");
            string options = $@"-A INPUT -p {Protocol.ToString().ToLower()} -m {Protocol.ToString().ToLower()} --dport {Port} -j ACCEPT -m comment --comment ""{safeComment}""";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"iptables allow failed with return code {exitCode}");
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
                return ActionResult.FailureReason("IPTables is not installed.");
            }
            string safeComment = Comment?.Replace("\"", "").Replace("\\", "");
            // Delete repeats the add specification with -D, so the comment must match: deleting
            // 25565/tcp with an empty comment does not remove a rule added with comment mc.
            string options = $@"-D INPUT -p {Protocol.ToString().ToLower()} -m {Protocol.ToString().ToLower()} --dport {Port} -j ACCEPT -m comment --comment ""{safeComment}""";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"iptables delete failed with return code {exitCode}");
            }
            return ActionResult.Success;
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            // This is an iterator, so this exception is thrown when enumeration starts, not when
            // GetFirewallRules is called.
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                throw new InvalidOperationException("iptables is not installed.");
            }
            string output = Utilities.GetUtilityOutput(utilPath, "-n -L INPUT");
            foreach (string line in output.Split(Environment.NewLine))
            {
                Match match = iptablesRegex.Match(line);
                if (match.Success)
                {
                    // The regex admits only tcp or udp, which parse case-insensitively to TCP and
                    // UDP; a port too large for int fails TryParse and the line is skipped.
                    Enum.TryParse(match.Groups["protocol"].Value, true, out PortProtocol protocol);
                    if (int.TryParse(match.Groups["port"].Value, out int port))
                    {
                        // iptables lists only the IPv4 tables, so each parsed rule is marked IPv4.
                        NetProtocol ipprotocol = NetProtocol.IPv4;
                        string comment = match.Groups["comment"].Value ?? "";
                        yield return new FirewallRule(protocol, port, ipprotocol, comment);
                    }
                }
            }
        }
    }
}
