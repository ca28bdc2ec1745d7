using Newtonsoft.Json;
using System;

namespace ModuleShared
{
    public class PushedMessage
    {
        /// <summary>
        /// Private setter lets a deserializer restore the Id while callers cannot change it.
        /// </summary>
        public Guid Id { get; private set; } = Guid.NewGuid();

        [JsonIgnore]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Constructor. All parameters except 'expires' are required.
        /// </summary>
        public PushedMessage(string source, string message, int expires = 5, string requiredPermission = null)
        {
            Source = source ?? throw new ArgumentNullException("source");
            Message = message ?? throw new ArgumentNullException("message");
            RequiredPermission = requiredPermission;
            // Any negative expires means never expire; 0 expires immediately. Default 5 means five
            // seconds, not minutes.
            if (expires > -1)
                Expires = DateTime.UtcNow.AddSeconds(expires);
        }

        /// <summary>
        /// Optional. If specified, this message will stop showing up after this time.
        /// </summary>
        [JsonIgnore]
        public DateTime? Expires { get; set; }

        /// <summary>
        /// Optional. If specified, only users with this permission will see this message.
        /// </summary>
        [JsonIgnore]
        public string RequiredPermission { get; set; }

        /// <summary>
        /// True if the message has passed its expiry time. 
        /// </summary>
        public bool Expired
        {
            // Null Expires is never expired.
            get { return Expires != null ? Expires < DateTime.UtcNow : false; }
        }

        /// <summary>
        /// Required. Source of the message - usually a module ID.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Required. Actual display message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Returns age of the message in minutes, ignoring seconds.
        /// </summary>
        public int AgeMinutes
        {
            // The cast truncates, so 119 seconds gives 1.
            get { return ((int)DateTime.UtcNow.Subtract(Timestamp).TotalMinutes); }
        }

        /// <summary>
        /// Quick Tostring override that returns "[Source] Message".
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return "[" + Source + "] " + Message;
        }
    }

    /// <summary>
    /// The same as a regular pushed message, but can contain an optional data block of any serializable
    /// type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PushedMessage<T> : PushedMessage
    {
        public PushedMessage(string source, string message, int expires = 5, string requiredPermission = null)
            : base(source, message, expires, requiredPermission)
        {
        }

        public T Parameters { get; set; }

        public override string ToString()
        {
            // Null Parameters prints "No Parameters" instead of an empty string.
            return $"[{Source}] {Message} : {(Parameters?.ToString() ?? "No Parameters")}";
        }
    }
}
