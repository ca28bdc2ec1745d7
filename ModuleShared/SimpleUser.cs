using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ModuleShared
{
    public class SimpleUser
    {
        /// <summary>
        /// Parameterless constructor leaves Name null, so UID and ToString can yield null or throw
        /// until Name is set.
        /// </summary>
        public SimpleUser() { }
        /// <summary>
        /// Creates an instance of SimpleUser. Name is mandatory, the rest are all optional, and may be null or empty string.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Id">Defaults to Name.</param>
        /// <param name="SessionID"></param>
        public SimpleUser(string Name, string Id = null, string SessionID = null, IPEndPoint RemoteEndpoint = null)
        {
            if (String.IsNullOrEmpty(Name)) throw new ArgumentException("Name must be a non-empty string.");
            this.Name = Name;
            // Only a null Id falls back to Name; an empty string is kept as given, and UID then
            // falls back to a hash of Name.
            this.Id = Id == null ? Name : Id;
            this.SessionID = SessionID;
            this.RemoteEndpoint = RemoteEndpoint;
        }

        /// <summary>
        /// Current socket ID
        /// </summary>
        public string Id { get; set; }
        public string SessionID { get; set; }
        /// <summary>
        /// Username
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// User tags.
        /// </summary>
        public List<string> Tags { get; set; }
        /// <summary>
        /// This property prevents simulating a user changing their ID just by logging out and in using a different session ID.
        /// </summary>
        public string UID
        {
            get
            {
                if (string.IsNullOrEmpty(Id))
                    return Math.Abs(Name.GetHashCode()).ToString();
                return Id;
            }
        }

        /// <summary>
        /// The endpoint is not serialized; IPAddress and Port expose it instead, giving an empty
        /// string and 0 when it is null.
        /// </summary>
        [JsonIgnore]
        public IPEndPoint RemoteEndpoint { get; set; }
        public string IPAddress
        {
            get { return RemoteEndpoint?.Address.ToString() ?? string.Empty; }
        }
        public int Port
        {
            get { return RemoteEndpoint?.Port ?? 0; }
        }

        /// <summary>
        /// A totally unique identifier for every user, persistent as long as their Amp session is open.
        /// Joining again on a different line counts as a separate user for this ID (and should give you the same session ID anyway, depending on session IP settings).
        /// </summary>
        public Guid UserSessionId { get; } = Guid.NewGuid();
        /// <summary>
        /// In UTC
        /// </summary>
        public DateTime JoinTime { get; set; } = DateTime.UtcNow;
        public TimeSpan TimeLoggedIn => DateTime.UtcNow.Subtract(JoinTime);

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Equality rests on Id alone, so two users with the same Id but different sessions compare
        /// equal. A null Id on the other side is never equal, even to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SimpleUser op))
            {
                return false;
            }
            else if (op.Id is null)
            {
                return false;
            }
            return op.Id.Equals(Id);
        }

        /// <summary>
        /// Kept consistent with Equals: equal Ids give equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            // The ID may be null, but we can't let the hash code function error out.
            return Id?.GetHashCode() ?? 0;
        }
    }
}
