/*
 * Packs one instance's metrics, state and uptime into a signed UDP payload and unpacks it again.
 * GetBytes serialises the packet to compact JSON, signs the JSON bytes with HMAC-SHA256 under a
 * shared key, and writes the header, the signature and the JSON with length prefixes. Parse
 * reverses this: it looks up the key for the instance ID found inside the JSON, and it returns
 * null for any packet that is malformed or whose signature does not match. Equality and hashing
 * cover the ID, the state, the uptime and every metric entry.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ModuleShared
{
    public sealed class MetricsInfoPacket : IEquatable<MetricsInfoPacket>
    {
        /// <summary>
        /// Json.NET builds this type through this constructor, matching parameters to JSON
        /// properties by name, which is how the getter-only Uptime is filled when reading.
        /// </summary>
        public MetricsInfoPacket(Guid InstanceID, ApplicationState State, IDictionary<string, MetricInfo> Metrics, SimpleTimespan Uptime)
        {
            this.InstanceID = InstanceID;
            this.Metrics = Metrics;
            this.Uptime = Uptime;
            this.State = State;
        }

        public Guid InstanceID { get; set; }

        public IDictionary<string, MetricInfo> Metrics { get; set; }

        public SimpleTimespan Uptime { get; }

        public ApplicationState State { get; set; }

        /// <summary>
        /// Used only when writing: null members and members at their default value are left out, so
        /// a metric with RawValue 0 sends no RawValue field, and the reader's initial value of 0
        /// restores it.
        /// </summary>
        private static readonly JsonSerializerSettings FormatterSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
        };

        /// <summary>
        /// The layout is the five ASCII header bytes, a 4-byte little-endian signature length, the
        /// 32-byte SHA-256 signature, a 4-byte JSON length and then the UTF-8 JSON, so a packet
        /// with 200 bytes of JSON is 245 bytes long.
        /// </summary>
        public byte[] GetBytes(string HMACKey)
        {
            string jsonString = JsonConvert.SerializeObject(this, Formatting.None, FormatterSettings);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonString);
            byte[] hmacBytes = GenerateHmac(jsonBytes, HMACKey);

            using (MemoryStream memoryStream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                writer.Write(Encoding.ASCII.GetBytes("AMP64")); // Write the header to the binary stream
                writer.Write(hmacBytes.Length);
                writer.Write(hmacBytes);

                writer.Write(jsonBytes.Length);
                writer.Write(jsonBytes);
                writer.Flush();

                return memoryStream.ToArray();
            }
        }

        public static byte[] GenerateHmac(byte[] messageBytes, string secretKey)
        {
            ASCIIEncoding encoder = new ASCIIEncoding();
            // ASCII encoding turns each non-ASCII character of the key into '?', so the sender and
            // the receiver must derive the same bytes from the key text.
            byte[] keyBytes = encoder.GetBytes(secretKey);

            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                return hmac.ComputeHash(messageBytes);
            }
        }

        public static bool ValidateHmac(byte[] receivedMessage, byte[] receivedHmacSignature, string secretKey)
        {
            byte[] hmac = GenerateHmac(receivedMessage, secretKey);
            // FixedTimeEquals returns false for arrays of different length, and its running time
            // does not depend on where the bytes differ.
            return receivedHmacSignature != null && CryptographicOperations.FixedTimeEquals(hmac, receivedHmacSignature);
        }

        public static MetricsInfoPacket Parse(byte[] packet, Func<Guid, string> HMACKeySource)
        {
            try
            {
                if (packet.Length < 32) // We need at least the HMAC + data to proceed.
                {
                    return null;
                }

                using (MemoryStream memoryStream = new MemoryStream(packet))
                using (BinaryReader reader = new BinaryReader(memoryStream))
                {
                    byte[] headerData = reader.ReadBytes(5);
                    string headerString = Encoding.ASCII.GetString(headerData);

                    if (headerString != "AMP64")
                    {
                        // Data without the header is treated as bare JSON in the older unsigned
                        // format; it is accepted only when legacy parsing is on and no key source
                        // is given, so a server that checks signatures never accepts it.
                        return (AllowLegacyPacketParsing && HMACKeySource == null) ? JsonConvert.DeserializeObject<MetricsInfoPacket>(Encoding.UTF8.GetString(packet)) : null;
                    }

                    // A packet that is cut short makes ReadInt32 throw, which the catch below
                    // turns into null, and a short signature cannot match in ValidateHmac.
                    int hashLength = reader.ReadInt32(); // Read the HMAC length
                    byte[] receivedHmacSignature = reader.ReadBytes(hashLength); // Read the HMAC signature
                    int messageLength = reader.ReadInt32(); // Read the message length
                    byte[] receivedMessage = reader.ReadBytes(messageLength); // Read the received message
                    string jsonString = Encoding.UTF8.GetString(receivedMessage);

                    // The JSON is read before the signature is checked because the key is chosen
                    // by the InstanceID inside it; if the check fails, the result is thrown away
                    // below.
                    MetricsInfoPacket result = JsonConvert.DeserializeObject<MetricsInfoPacket>(jsonString);

                    // With no key source, the signature is read but never checked.
                    if (HMACKeySource == null)
                    {
                        return result;
                    }

                    string hmacKey = HMACKeySource(result.InstanceID);
                    if (hmacKey == null)
                    {
                        return null;
                    }

                    if (!ValidateHmac(receivedMessage, receivedHmacSignature, hmacKey))
                    {
                        return null;
                    }

                    return result;
                }
            }
            catch
            {
                return null;
            }
        }

        public static bool AllowLegacyPacketParsing { get; set; } = true;

        public override int GetHashCode()
        {
            int hash = InstanceID.GetHashCode();
            hash = hash * 397 ^ State.GetHashCode();
            hash = hash * 397 ^ Uptime.GetHashCode();

            if (Metrics != null)
            {
                // Entries are combined with XOR, so their order changes the hash no more than it
                // changes Equals.
                foreach (var kvp in Metrics)
                {
                    hash ^= kvp.Key.GetHashCode() * 397 ^ (kvp.Value?.GetHashCode() ?? 0);
                }
            }

            return hash;
        }

        public override bool Equals(object obj)
        {
            MetricsInfoPacket other = obj as MetricsInfoPacket;
            return other != null && Equals(other);
        }

        public bool Equals(MetricsInfoPacket other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (InstanceID != other.InstanceID)
                return false;

            if (State != other.State)
                return false;

            if (Uptime != other.Uptime)
                return false;

            // Compares counts safely when Metrics is null: if both are null, the counts match and
            // the next test returns true; if only one is null, a null is compared with a number
            // and the method returns false.
            if (Metrics?.Count != other.Metrics?.Count)
                return false;

            if (Metrics == null)
                return true;

            foreach (var kvp in Metrics)
            {
                if (!other.Metrics.TryGetValue(kvp.Key, out MetricInfo val))
                    return false;

                if (!kvp.Value.Equals(val))
                    return false;
            }

            return true;
        }
    }
}
