/*
 * Holds one opened port: transport protocol, port number, IP family, free-text comment and an
 * optional backend rule handle. Equality and hashing use only protocol, port and comment, so two
 * rules that differ only in IP family or handle compare equal.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using InstanceManagerPlugin;

namespace FirewallManagerPlugin
{
    public class FirewallRule : IEquatable<FirewallRule>
    {
        public PortProtocol Protocol { get; set; }
        public int Port { get; set; }
        public NetProtocol Ipprotocol { get; set; }
        public string Comment { get; set; }
        public string RuleId { get; set; }

        /// <summary>
        /// Lets JSON deserialization and object initializers build a rule property by property.
        /// </summary>
        public FirewallRule() { }
        public FirewallRule(PortProtocol protocol, int port, NetProtocol ipprotocol = NetProtocol.IPv4, string comment = "", string ruleid = "")
        {
            Protocol = protocol;
            Port = port;
            Ipprotocol = ipprotocol;
            Comment = comment;
            RuleId = ruleid;
        }
        public override bool Equals(object obj)
        {
            return Equals(obj as FirewallRule);
        }

        public bool Equals(FirewallRule other)
        {
            return other is not null &&
                   Protocol == other.Protocol &&
                   Port == other.Port &&
                   Comment == other.Comment;
        }

        public override int GetHashCode()
        {
            int hashCode = 414838105;
            hashCode = hashCode * -1521134295 + Protocol.GetHashCode();
            hashCode = hashCode * -1521134295 + Port.GetHashCode();
            // Hashes the same three fields that Equals compares, so equal rules hash alike; the
            // default string comparer gives a null Comment a fixed hash instead of throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Comment);
            return hashCode;
        }

        public override string ToString()
        {
            // For example, port 25565, TCP, IPv4 and comment mc give 25565/TCP (IPv4) - mc; a
            // blank comment drops the dash part.
            return $"{Port}/{Protocol} ({Ipprotocol}){(string.IsNullOrWhiteSpace(Comment) ? "" : " - " + Comment)}";
        }

        public static bool operator ==(FirewallRule left, FirewallRule right)
        {
            // The default comparer handles nulls first: two nulls are equal, and null never equals
            // a rule. Otherwise it calls Equals(FirewallRule).
            return EqualityComparer<FirewallRule>.Default.Equals(left, right);
        }

        public static bool operator !=(FirewallRule left, FirewallRule right)
        {
            return !(left == right);
        }
    }
}
