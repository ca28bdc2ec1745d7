/*
 * Describes a port that a module needs, with defaults of port 27015, both protocols and a range of
 * one, and can be built from a provisioning setting.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public class PortRequirement
    {
        public PortRequirement() { }

        public string Ref {  get; set; }
        public string Name { get; set; }
        public PortProtocol Protocol { get; set; } = PortProtocol.Both;
        public int Port { get; set; } = 27015;
        public int Offset { get; set; } = 0;
        public int Range { get; set; } = 1;
        public string Description { get; set; } = string.Empty;
        public List<PortRequirement> ChildPorts { get; set; } = null;

        public bool IsDelayedOpen { get; set; }

        public bool Hidden { get; set; }

        public static PortRequirement FromProvisionSetting(ProvisionSettingInfo p)
        {
            var result = new PortRequirement();

            result.Description = p.Description;
            result.Node = p.Node;
            // Maps TCPPort to TCP and UDPPort to UDP; TCPUDPPort and any other type give Both.
            result.Protocol = p.CustomFieldType == "TCPUDPPort"
                ? PortProtocol.Both : p.CustomFieldType == "TCPPort"
                ? PortProtocol.TCP : p.CustomFieldType == "UDPPort"
                ? PortProtocol.UDP : PortProtocol.Both;

            result.Ref = p.Node;
            result.Name = p.Node;
            // A default value that is not a boxed int becomes port 0.
            result.Port = (p.DefaultValue as int?).GetValueOrDefault();

            return result;
        }

        public override string ToString()
        {
            return $"{Name} ({Protocol})";
        }

        /// <summary>
        /// Node is left out of JSON, while Ref and Name, which FromProvisionSetting fills with the
        /// same value, are written.
        /// </summary>
        [JsonIgnore]
        public string Node { get; set; } = null;
        public bool Required { get; set; } = false;
    }
}
