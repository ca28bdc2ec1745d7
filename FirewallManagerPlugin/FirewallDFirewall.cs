/*
 * Opens and closes ports through firewalld's firewall-cmd and keeps its own JSON record of the
 * ports it opened. GetFirewallRules lists rules from that record, not from firewalld. Each add or
 * delete changes the permanent configuration and then reloads so the running firewall picks up the
 * change. The constructor loads the record once. After that, AddRule and DeleteRule change the
 * in-memory list and then rewrite the whole file.
 */
using Newtonsoft.Json;
using ModuleShared;
using System.Collections.Generic;
using System.IO;

// This class manages firewalld managed firewalls
namespace FirewallManagerPlugin
{
    public class FirewallDFirewall : IFirewallManager
    {
        private readonly string utilPath;
        /// <summary>
        /// JSON record of the rules this manager has opened; the constructor reads it once and
        /// SaveRules overwrites it in full.
        /// </summary>
        const string dataPath = "/etc/ampfirewall.json";
        public string Name => "FirewallD";

        public bool SupportsBothProtocolsInSingleRule => false;
        /// <summary>
        /// Starts empty and stays empty when the record file is missing; rules opened outside this
        /// class never appear here.
        /// </summary>
        private readonly List<FirewallRule> existingRules = new();


        public FirewallDFirewall()
        {
            // A blank path means firewall-cmd was not found, so every add and delete fails before
            // anything runs, while listing still returns the record.
            utilPath = Utilities.GetEnvPathContaining("firewall-cmd");
            if (File.Exists(dataPath))
            {
                existingRules = JsonConvert.DeserializeObject<List<FirewallRule>>(File.ReadAllText(dataPath), 
                    new JsonSerializerSettings
                    {
                        ObjectCreationHandling = ObjectCreationHandling.Replace
                    });
                // Deserialization gives null when the file holds JSON null; the empty list keeps
                // later adds and listings from dereferencing null.
                if (existingRules == null)
                {
                    Utilities.DefaultLogger.Warning("Unable to load existing firewall data!");
                    existingRules = new List<FirewallRule>();
                }
            }
        }

        private void SaveRules()
        {
            // Serializes the whole list each time, so after this call the file matches the
            // in-memory list exactly.
            File.WriteAllText(dataPath,JsonConvert.SerializeObject(existingRules));
        }
        public ActionResult AddRule(FirewallRule rule)
        {
            return AddRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult AddRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            // Both becomes a TCP rule then a UDP rule; a TCP failure returns at once without
            // trying UDP, while a UDP failure leaves the TCP port open and recorded.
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
                return ActionResult.FailureReason("firewall-cmd is not installed.");
            }
            // --permanent changes only the stored configuration, and the --reload after it applies
            // that to the running firewall; for example, port 25565 with TCP gives
            // --add-port=25565/tcp --permanent.
            string options = $"--add-port={Port}/{Protocol.ToString().ToLower()} --permanent";
            int exitCode = Utilities.RunUtility(utilPath, options);
            // Reload runs only if the add succeeded, and its exit code then decides the result, so
            // a failed reload returns failure without recording the rule.
            if (exitCode == 0)
            {
                exitCode = Utilities.RunUtility(utilPath, "--reload");
            }
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"firewall-cmd add-port failed with return code {exitCode}");
            }
            // Only a port that the firewall took is recorded and saved.
            existingRules.Add(new FirewallRule(Protocol,Port,InstanceManagerPlugin.NetProtocol.IPv4,Comment));
            SaveRules();
            return ActionResult.Success;
        }

        public ActionResult DeleteRule(FirewallRule rule)
        {
            return DeleteRule(rule.Protocol, rule.Port, rule.Comment);
        }

        public ActionResult DeleteRule(PortProtocol Protocol, int Port, string Comment = "")
        {
            // As in AddRule, Both is the TCP rule then the UDP rule.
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
                return ActionResult.FailureReason("firewall-cmd is not installed.");
            }
            // For example, --remove-port=25565/udp --permanent, followed by --reload only when
            // that succeeds.
            string options = $"--remove-port={Port}/{Protocol.ToString().ToLower()} --permanent";
            int exitCode = Utilities.RunUtility(utilPath, options);
            if (exitCode == 0)
            {
                exitCode = Utilities.RunUtility(utilPath, "--reload");
            }
            // The record is pruned before the exit code is checked, so a failed removal still
            // drops the rule from the list and the file. The comment must match: a rule saved with
            // comment mc stays recorded when DeleteRule is called with an empty comment.
            existingRules.RemoveAll(r => r.Port == Port && r.Protocol == Protocol && r.Comment == Comment);
            SaveRules();
            if (exitCode != 0)
            {
                return ActionResult.FailureReason($"firewall-cmd remove-port failed with return code {exitCode}");
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Returns the live list, not a copy, so the sequence reflects later adds and deletes.
        /// </summary>
        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            return existingRules;
        }
    }
}
