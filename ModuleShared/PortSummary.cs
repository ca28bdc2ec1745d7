/*
 * Holds the protocol, port, name and flags reported for a port, built either from a provisioning
 * setting or from a PortRequirement.
 */
using System.Collections.Generic;

namespace ModuleShared
{
    public class PortSummary
    {
        public PortSummary() { }

        public static PortSummary FromProvisionSetting(ProvisionSettingInfo p) {
            var result = new PortSummary();

            // TCP and UDP types map directly, and anything else gives Both.
            result.Protocol = p.CustomFieldType == "TCPUDPPort" 
                ? PortProtocol.Both : p.CustomFieldType == "TCPPort" 
                ? PortProtocol.TCP : p.CustomFieldType == "UDPPort" 
                ? PortProtocol.UDP : PortProtocol.Both;

            result.Name = p.Node;
            result.Port = (p.DefaultValue as int?).GetValueOrDefault();

            return result;
        }

        public static PortSummary FromRequirement(PortRequirement p)
        {
            // Copies only these five fields; the requirement's Ref, Offset, Range, Description and
            // child ports are dropped.
            return new PortSummary() { Protocol = p.Protocol, Port = p.Port, Name = p.Name, IsDelayedOpen = p.IsDelayedOpen, Required = p.Required }; 
        }
        
        public bool IsDelayedOpen { get; set; }
        public PortProtocol Protocol { get; set; } = PortProtocol.Both;
        public int Port { get; set; } = 27015;
        public string Name { get; set; } = "";
        public bool Required { get; set; }
    }
}
