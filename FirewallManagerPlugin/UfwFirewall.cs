/*
 * Opens, closes and lists ports through the ufw command found on the path. Adds and deletes name
 * one protocol per rule, so Both is split into TCP and UDP, and a delete passes only the port and
 * protocol. Listing parses ufw status on each call and reads IPv6 rules as separate entries.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using InstanceManagerPlugin;
using ModuleShared;

namespace FirewallManagerPlugin
{
    public class UfwFirewall : IFirewallManager
    {
        private readonly string utilPath;
        /// <summary>
        /// Matches status lines such as 25565/tcp ALLOW Anywhere # mc, giving port 25565, tcp and
        /// comment mc; a (v6) after the protocol sets group 3 and marks the rule IPv6. Rules from a
        /// specific source, or without a protocol such as 22 ALLOW Anywhere, do not match and are
        /// not listed.
        /// </summary>
        private readonly Regex ufwRegex =
            new(@"^(\d+)\/(tcp|udp)( \(v6\))?\s+ALLOW\s+Anywhere(?: \(v6\))?\s*(?:# (.+?))?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public UfwFirewall()
        {
            utilPath = Utilities.GetEnvPathContaining("ufw");
        }

        public string Name => "UFW";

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
                return ActionResult.FailureReason("UFW is not installed.");
            }
            // Double quotes and backslashes are removed so the comment cannot end the quoted
            // argument early; for port 25565, TCP and comment mc the command is allow from any to
            // any port 25565 proto tcp comment "mc".
            string safeComment = Comment?.Replace("\"", "").Replace("\\", "");
            string options =
                $@"allow from any to any port {Port} proto {Protocol.ToString().ToLower()} comment ""{safeComment}""";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"ufw allow failed with return code {exitCode}");
            }
            return ActionResult.Success;
        }

        public ActionResult DeleteRule(FirewallRule rule)
        {
            return DeleteRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            // ufw takes one protocol per rule, so Both removes the TCP rule then the UDP rule that
            // AddRule made.
            if (Protocol == PortProtocol.Both)
            {
                ActionResult result = DeleteRule(PortProtocol.TCP, Port, Comment);
                if (!result.Status)
                {
                    return result;
                }
                return DeleteRule(PortProtocol.UDP, Port, Comment);
            }
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return ActionResult.FailureReason("UFW is not installed.");
            }

            // The comment is not passed, so the caller's Comment plays no part in which rule ufw
            // deletes.
            string options = $"delete allow from any to any port {Port} proto {Protocol.ToString().ToLower()}";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"ufw delete failed with return code {exitCode}");
            }

            return ActionResult.Success;
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                throw new InvalidOperationException("UFW is not installed.");
            }

            // Because listing is lazy, the not-installed exception above surfaces on first
            // enumeration; an inactive ufw prints no rule lines and gives an empty list.
            string output = Utilities.GetUtilityOutput(utilPath, "status");
            foreach (string line in output.Split(Environment.NewLine))
            {
                Match match = ufwRegex.Match(line);
                if (match.Success)
                {
                    // The regex admits only tcp or udp, so this parse succeeds; a port too large
                    // for int fails TryParse and the line is skipped.
                    Enum.TryParse(match.Groups[2].Value, true, out PortProtocol protocol);
                    if (int.TryParse(match.Groups[1].Value, out int port))
                    {
                        // A v6 rule for the same port, protocol and comment is listed as a second
                        // entry, which FirewallRule.Equals treats as equal to the IPv4 one.
                        NetProtocol ipprotocol = match.Groups[3].Success ? NetProtocol.IPv6 : NetProtocol.IPv4;
                        string comment = match.Groups[4].Value ?? "";
                        yield return new FirewallRule(protocol, port, ipprotocol, comment);
                    }
                }
            }
        }
    }
}
