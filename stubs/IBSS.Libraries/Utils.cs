// Stand-in for the shared library's utilities (IBSS.Libraries.Utils.*, Common.Time, Api): audit
// log rows with timing, relay keys and tokens, and the API key of a service.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using IBSS.Libraries.Model.Log;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using IBSS.Libraries.Models.Generic.Artifacts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBSS.Libraries.Utils.Helpers
{
    /// <summary>
    /// Builds audit rows for one operation of an application, timed from StartTimer and sharing
    /// one correlation id.
    /// </summary>
    public class LogAuditHelper
    {
        private readonly string application;
        private readonly string operation;
        private readonly Stopwatch timer = new Stopwatch();

        public LogAuditHelper(string application, string operation, string user = null)
        {
            this.application = application;
            this.operation = operation;
            this.user = user;
            CorrelationId = Guid.NewGuid();
        }

        private readonly string user;

        public Common.Generic.SequentialGuid CorrelationId { get; set; }

        /// <summary>
        /// The message with the operation and correlation id, for a log line.
        /// </summary>
        public string ToString(string message) => $"{application} - {operation} [{CorrelationId}]: {message}";

        public void StartTimer() => timer.Start();

        public void ResetTimer() => timer.Reset();

        public LogAudit CreateLog(string message, LogAuditStatus status = LogAuditStatus.Information, LogAuditLevel level = LogAuditLevel.Information) => new LogAudit
        {
            Id = Guid.NewGuid(),
            CorrelationId = CorrelationId,
            Application = application,
            Operation = operation,
            Message = message,
            LogAuditStatus = status,
            LogAuditLevel = level,
            Duration = timer.Elapsed.TotalMilliseconds,
            Created = DateTime.UtcNow,
            CreatedBy = user,
        };
    }

    public static class ServiceBusRelayHelper
    {
        /// <summary>
        /// A shared access signature token for the resource, valid for an hour.
        /// </summary>
        public static string CreateToken(string resourceUri, string keyName, string key)
        {
            var expiry = ((long)(DateTime.UtcNow.AddHours(1) - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            var encoded = WebUtility.UrlEncode(resourceUri);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? "")))
            {
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(encoded + "\n" + expiry)));
                return $"SharedAccessSignature sr={encoded}&sig={WebUtility.UrlEncode(signature)}&se={expiry}&skn={keyName}";
            }
        }
    }
}

namespace IBSS.Libraries.Utils.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The value of "name=value" in a key string of ';'-separated parts, or null.
        /// </summary>
        public static string GetServiceBusRelayAuthenticationValue(this string key, string name)
        {
            return (key ?? "").Split(';').Select(p => p.Trim()).Where(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(name.Length + 1)).FirstOrDefault();
        }
    }
}

namespace IBSS.Libraries.Common.Time
{
    public static class TimeHelper
    {
        public static double SecondsToMilliseconds(double seconds) => seconds * 1000;
    }
}

namespace IBSS.Libraries.Api.Extensions
{
    public static class ApiCollectionExtensions
    {
        /// <summary>
        /// The data of the collection's first item as T.
        /// </summary>
        public static T ToObject<T>(this ApiCollection collection)
        {
            var data = collection?.Collection?.Items?.FirstOrDefault()?.Data;
            if (data == null) return default(T);
            if (data is T value) return value;
            return JToken.FromObject(data).ToObject<T>();
        }
    }
}

namespace IBSS.Libraries.Api
{
    /// <summary>
    /// A service's API connection: its artifact and the X-ApiKey its clients must send.
    /// </summary>
    public class ApiConnection
    {
        public ApiConnection(Artifact artifact)
        {
            Artifact = artifact;
            XApiKey = artifact?.XApiKey;
        }

        public Artifact Artifact { get; }

        public string XApiKey { get; private set; }

        public string GenerateNewXApiKey()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            XApiKey = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return XApiKey;
        }
    }
}

namespace IBSS.Libraries.Models.Generic.Artifacts.Extentions
{
    public static class ArtifactExtention
    {
        public static Artifact GetArtifactFromJsonString(string json, Model.Core.ArtifactTypes type) => Extensions.ArtifactExtensions.GetArtifactFromJsonString(json, type);

        /// <summary>
        /// The artifact list with the artifact of that type replaced (or added).
        /// </summary>
        public static string SetArtifactToJsonString(string json, Artifact artifact)
        {
            var converter = new Newtonsoft.Json.Converters.StringEnumConverter();
            var list = JsonConvert.DeserializeObject<System.Collections.Generic.List<Artifact>>(json ?? "[]", converter) ?? new System.Collections.Generic.List<Artifact>();
            list.RemoveAll(a => a.ArtifactType == artifact.ArtifactType);
            list.Add(artifact);
            return JsonConvert.SerializeObject(list, converter);
        }
    }
}
