// Stand-in for more of the shared library's helpers that the logging service uses: string and
// time helpers, context dictionaries, EDIFACT headers, and the BizTalk-style compression of
// contexts and bodies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace IBSS.Libraries.Common.Generic
{
    public static partial class Strings
    {
        /// <summary>
        /// Whether the two strings are equal, optionally ignoring case; two nulls are equal.
        /// </summary>
        public static bool Compare(string a, string b, bool ignoreCase = false) => string.Compare(a, b, ignoreCase, CultureInfo.InvariantCulture) == 0;
    }

    public static class DateTimes
    {
        public enum Unit { Minute, Hour, Day }

        /// <summary>
        /// The start of the minute, hour or day the time falls in.
        /// </summary>
        public static DateTime StartOf(this DateTime time, Unit unit)
        {
            switch (unit)
            {
                case Unit.Minute: return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, time.Kind);
                case Unit.Hour: return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, time.Kind);
                default: return time.Date;
            }
        }
    }
}

namespace IBSS.Libraries.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Case-insensitive equality.
        /// </summary>
        public static bool Compare(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

namespace IBSS.Libraries.Utils
{
    public static class ConsoleApp
    {
        /// <summary>
        /// Writes the line in the colour when the process has a console.
        /// </summary>
        public static void WriteLine(string text, ConsoleColor color)
        {
            var previous = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ForegroundColor = previous;
        }
    }
}

namespace IBSS.Libraries.Common.Data
{
    /// <summary>
    /// Reads typed values out of an event's context properties.
    /// </summary>
    public static class DataDictionary
    {
        public static string GetStringValueFromDictionary(this IDictionary<string, object> dictionary, string key)
            => dictionary != null && key != null && dictionary.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        public static Guid GetGuidValueFromDictionary(this IDictionary<string, object> dictionary, string key)
        {
            var text = GetStringValueFromDictionary(dictionary, key);
            return Guid.TryParse(text?.Trim('{', '}'), out var guid) ? guid : Guid.Empty;
        }

        public static long? GetLongValueFromDictionary(this IDictionary<string, object> dictionary, string key)
            => long.TryParse(GetStringValueFromDictionary(dictionary, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (long?)null;
    }
}

namespace IBSS.Libraries.Common.EDI
{
    /// <summary>
    /// Reads the UNH (message header) segment of an EDIFACT interchange, with the separators of
    /// its UNA segment (or the standard ones).
    /// </summary>
    public class EDIParser
    {
        private readonly char componentSeparator = ':';
        private readonly char elementSeparator = '+';
        private readonly char segmentTerminator = '\'';

        public EDIParser(string una)
        {
            if (!string.IsNullOrEmpty(una) && una.Length >= 9 && una.StartsWith("UNA"))
            {
                componentSeparator = una[3];
                elementSeparator = una[4];
                segmentTerminator = una[8];
            }
        }

        /// <summary>
        /// The UNH fields by name, or null when the text has no UNH segment.
        /// </summary>
        public IDictionary<string, string> ParseEdifactUnhHeader(string edifact)
        {
            var segment = (edifact ?? "").Split(segmentTerminator).Select(s => s.Trim('\r', '\n', ' ')).FirstOrDefault(s => s.StartsWith("UNH" + elementSeparator));
            if (segment == null)
            {
                return null;
            }

            var elements = segment.Split(elementSeparator);
            string Element(int index) => index < elements.Length ? elements[index] : "";
            var identifier = Element(2).Split(componentSeparator);
            string Part(int index) => index < identifier.Length ? identifier[index] : "";

            return new Dictionary<string, string>
            {
                ["MessageReferenceNumber"] = Element(1),
                ["MessageType"] = Part(0),
                ["MessageVersionNumber"] = Part(1),
                ["MessageReleaseNumber"] = Part(2),
                ["ControllingAgencyCoded"] = Part(3),
                ["AssociationAssignedCode"] = Part(4),
                ["CodeListDirectoryVersionNumber"] = Part(5),
                ["MessageTypeSubFunctionIdentification"] = Part(6),
            };
        }
    }
}

namespace DtaSpy
{
    /// <summary>
    /// A message part as BizTalk's tracking stores it, decompressed as it is read.
    /// </summary>
    public class BizTalkMessagePartStream : GZipStream
    {
        public BizTalkMessagePartStream(byte[] compressed) : base(new MemoryStream(compressed), CompressionMode.Decompress)
        {
            UncompressedLength = compressed.Length >= 4 ? BitConverter.ToUInt32(compressed, compressed.Length - 4) : 0;
        }

        public long UncompressedLength { get; }
    }
}

namespace IBSS.Libraries.Packager
{
    /// <summary>
    /// Decompresses tracked contexts (JSON of the properties) and message bodies (GZip).
    /// </summary>
    public class Decompressor
    {
        public IDictionary<string, object> DecompressContext(byte[] context, bool isCompressed)
        {
            if (context == null) return new Dictionary<string, object>();
            var json = isCompressed ? new StreamReader(new GZipStream(new MemoryStream(context), CompressionMode.Decompress), Encoding.UTF8).ReadToEnd() : Encoding.UTF8.GetString(context);
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
        }

        public Stream DecompressMessageStream(byte[] body) => new DtaSpy.BizTalkMessagePartStream(body);

        public StreamReader DecompressMessageStreamReader(byte[] body) => new StreamReader(new MemoryStream(ReadAll(DecompressMessageStream(body))), Encoding.UTF8);

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    public static class DecompressorFactory
    {
        public static Decompressor Decompressor { get; } = new Decompressor();
    }

    public class DTASpyCompressor
    {
        public byte[] CompressContext(IDictionary<string, object> context)
        {
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(context ?? new Dictionary<string, object>()));
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress)) gzip.Write(json, 0, json.Length);
                return output.ToArray();
            }
        }
    }
}
