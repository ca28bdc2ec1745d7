// Stand-in for the shared library's common helpers (IBSS.Libraries.Common.*).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using IBSS.Libraries.Models.Generic.Api.Collection_Json;
using IBSS.Libraries.Models.Generic.Validation;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace IBSS.Libraries.Common
{
    /// <summary>
    /// Where the library keeps its tables in place of the databases: one JSON file per table in the
    /// folder that the connection string's Data Source names, shared by the programs of one machine.
    /// A table with no file yet starts from data/&lt;table&gt;.json beside this library.
    /// </summary>
    public sealed class JsonStore
    {
        private static readonly object Gate = new object();

        public JsonStore(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };
            var source = builder.TryGetValue("Data Source", out var ds) ? ds.ToString() : builder.TryGetValue("Server", out var s) ? s.ToString() : null;
            if (string.IsNullOrWhiteSpace(source))
            {
                throw new ArgumentException("The connection string names no Data Source folder.");
            }
            Folder = Path.GetFullPath(source);
        }

        public string Folder { get; }

        private string TablePath(string table) => Path.Combine(Folder, table + ".json");

        // CodeBase rather than Location: a shadow-copied assembly still finds the data beside its original.
        private static string SeedPath(string table) => Path.Combine(Path.GetDirectoryName(new Uri(typeof(JsonStore).Assembly.CodeBase).LocalPath), "data", table + ".json");

        public List<T> Read<T>(string table)
        {
            lock (Gate)
            {
                using (Lock())
                {
                    return ReadUnlocked<T>(table);
                }
            }
        }

        /// <summary>
        /// Reads the table, lets the change edit its rows and writes it back, all under the lock.
        /// </summary>
        public TResult Update<T, TResult>(string table, Func<List<T>, TResult> change)
        {
            lock (Gate)
            {
                using (Lock())
                {
                    var rows = ReadUnlocked<T>(table);
                    var result = change(rows);
                    var temp = TablePath(table) + ".tmp";
                    File.WriteAllText(temp, JsonConvert.SerializeObject(rows, Formatting.Indented));
                    if (File.Exists(TablePath(table))) File.Delete(TablePath(table));
                    File.Move(temp, TablePath(table));
                    return result;
                }
            }
        }

        public void Update<T>(string table, Action<List<T>> change) => Update<T, bool>(table, rows => { change(rows); return true; });

        private List<T> ReadUnlocked<T>(string table)
        {
            var path = File.Exists(TablePath(table)) ? TablePath(table) : SeedPath(table);
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) ?? new List<T>() : new List<T>();
        }

        /// <summary>
        /// A lock file held open without sharing, so that other processes wait their turn.
        /// </summary>
        private IDisposable Lock()
        {
            Directory.CreateDirectory(Folder);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try
                {
                    return new FileStream(Path.Combine(Folder, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(20);
                }
            }
        }
    }
}

namespace IBSS.Libraries.Common.Generic
{
    /// <summary>
    /// A guid whose last six bytes are a timestamp, so that guids made later sort after earlier
    /// ones in SQL Server's uniqueidentifier order. Converts to and from Guid.
    /// </summary>
    public struct SequentialGuid
    {
        private static long lastTicks;

        public SequentialGuid(Guid value) => Value = value;

        public Guid Value { get; }

        public static SequentialGuid NewSequentialGuid()
        {
            long ticks;
            long seen;
            do
            {
                seen = Interlocked.Read(ref lastTicks);
                ticks = Math.Max(DateTime.UtcNow.Ticks, seen + 1);
            } while (Interlocked.CompareExchange(ref lastTicks, ticks, seen) != seen);

            var bytes = Guid.NewGuid().ToByteArray();
            var stamp = BitConverter.GetBytes(ticks / 10);
            Array.Reverse(stamp);
            Array.Copy(stamp, 2, bytes, 10, 6);
            return new SequentialGuid(new Guid(bytes));
        }

        public static implicit operator Guid(SequentialGuid guid) => guid.Value;

        public static implicit operator SequentialGuid(Guid guid) => new SequentialGuid(guid);

        public override string ToString() => Value.ToString();
    }

    public static class TimeSpans
    {
        /// <summary>
        /// The span cut down to whole multiples of that many seconds.
        /// </summary>
        public static TimeSpan Floor(TimeSpan span, int seconds) => TimeSpan.FromSeconds(Math.Floor(span.TotalSeconds / seconds) * seconds);

        /// <summary>
        /// E.g. "1 hour, 2 minutes, 3 seconds"; under a second, the milliseconds.
        /// </summary>
        public static string ToReadableString(TimeSpan span)
        {
            var parts = new List<string>();
            void Add(int value, string unit) { if (value > 0) parts.Add($"{value} {unit}{(value == 1 ? "" : "s")}"); }
            Add(span.Days, "day");
            Add(span.Hours, "hour");
            Add(span.Minutes, "minute");
            Add(span.Seconds, "second");
            return parts.Count > 0 ? string.Join(", ", parts) : $"{span.Milliseconds} ms";
        }
    }

    public static partial class Strings
    {
        /// <summary>
        /// The text as a UTF-8 stream at position 0; null gives an empty stream.
        /// </summary>
        public static MemoryStream GenerateStreamFromString(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s ?? ""));
    }

    public static class Jsons
    {
        /// <summary>
        /// Deserializes without throwing: on failure the value is default and the errors say why,
        /// titled with the name of what was read.
        /// </summary>
        public static bool TryDeserializeObject<T>(string json, string name, out T value, out List<Error> errors)
        {
            var found = new List<Error>();
            try
            {
                value = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    Error = (_, e) => { found.Add(new Error { Title = name, Message = e.ErrorContext.Error.Message }); e.ErrorContext.Handled = true; }
                });
            }
            catch (Exception ex)
            {
                found.Add(new Error { Title = name, Message = ex.Message });
                value = default;
            }

            if (found.Count > 0)
            {
                value = default;
            }
            errors = found;
            return found.Count == 0;
        }
    }
}

namespace IBSS.Libraries.Common.Cache
{
    public sealed class CacheManager
    {
        public static CacheManager Instance { get; } = new CacheManager();

        private readonly ConcurrentDictionary<string, ICacheProvider> caches = new ConcurrentDictionary<string, ICacheProvider>();

        private CacheManager() { }

        /// <summary>
        /// One cache store per name in the process, so callers that name the same cache share it.
        /// </summary>
        public ICacheProvider GetCache(string name) => caches.GetOrAdd(name ?? "", _ => new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
    }
}

namespace IBSS.Libraries.Common.Validation
{
    public static class EntityValidator
    {
        /// <summary>
        /// Checks the entity's data annotations, all of them.
        /// </summary>
        public static EntityValidationResult Validate<T>(T entity)
        {
            var results = new List<ValidationResult>();
            if (entity == null)
            {
                results.Add(new ValidationResult("No object was given."));
            }
            else
            {
                Validator.TryValidateObject(entity, new ValidationContext(entity), results, true);
            }
            return new EntityValidationResult(results);
        }
    }
}
