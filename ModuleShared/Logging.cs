/*
 * Routes text output into an ILogger and translates log messages. TextWriterWrapper forwards
 * writes to the logger at debug level. LogLocalization loads per-locale string tables from JSON
 * files once, then looks up translations for the session's preferred locale, falling back to the
 * server default and then "en". RawString applies that lookup whenever a string or interpolated
 * string converts to it. LoggerExtensions log an exception together with its inner-exception
 * chain. Init must run first, because the shared table starts empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ModuleShared
{
    /// <summary>
    /// This class really exists just because log4net or whatever sometimes spams error messages at the console. 
    /// That, and logging output without some kind of timestamps/context is kind of a waste of time.
    /// </summary>
    public class TextWriterWrapper : TextWriter
    {
        private readonly ILogger LogSource;
        public TextWriterWrapper(ILogger log) { LogSource = log; }

        public override Encoding Encoding => Encoding.Default;

        /// <summary>
        /// Drops one exact known message and forwards every other line at debug level.
        /// </summary>
        public override void WriteLine(string value)
        {
            // stupid RabbitMq client library throws these errors up because it's dumb
            if (value == "Got a bad hardware address length for an AF_PACKET 16 8")
            {
                return;
            }
            LogSource.Debug(value);
        }

        /// <summary>
        /// Formats with string.Format before logging, so a mismatch between placeholders and
        /// arguments throws FormatException here.
        /// </summary>
        public override void Write(string format, params object[] arg)
        {
            LogSource.Debug(string.Format(format, arg));
        }
    }

    public static class LogLocalization
    {
        /// <summary>
        /// Loads locale info from the server + client for player log message translation.
        /// </summary>
        public static void Init(string defaultLocale = "en")
        {
            // The flag is set before anything loads, so a later call returns at once even if the
            // first found no files, and files added afterwards are never read.
            if (initComplete)
            {
                return;
            }
            initComplete = true;
            DefaultServerLocale = defaultLocale;
            // The path is relative to the process working directory.
            var dir = new DirectoryInfo($"WebRoot/Locale");
            if (!dir.Exists)
            {
                Utilities.DefaultLogger.Info($"No locale data exists (Missing WebRoot/Locale directory). Translations will not be available.");
                return;
            }
            var files = dir.EnumerateFiles("*.json");
            if (!files.Any())
            {
                Utilities.DefaultLogger.Info($"No locale data exists (WebRoot/Locale contains no json files). Translations will not be available.");
                return;
            }
            foreach (FileInfo file in files)
            {
                try
                {
                    // Malformed JSON, a null LocaleName or a null Strings map throws inside this
                    // try, and that file is skipped after logging.
                    var info = JsonConvert.DeserializeObject<LocaleDataInfo>(File.ReadAllText(file.FullName));
                    // The first file loaded for a locale wins, so enumeration order decides which
                    // duplicate is used.
                    if (localeData.ContainsKey(info.LocaleName))
                    {
                        Utilities.DefaultLogger.Warning($"Duplicate locale data found for {info.LocaleName} from {file.Name}. This will be ignored.");
                        continue;
                    }
                    Utilities.DefaultLogger.Debug($"Loading locale data for {info.LocaleName} from {file.Name}...");
                    // Copied into a SortedDictionary with the default comparer, so key lookups are
                    // case-sensitive.
                    localeData[info.LocaleName] = new SortedDictionary<string, string>(info.Strings);
                }
                catch (Exception ex)
                {
                    Utilities.DefaultLogger.Error($"Error loading locale data for {file.FullName}...");
                    Utilities.DefaultLogger.WriteExceptionDebug(ex);
                }
            }
        }

        /// <summary>
        /// Lists only locales loaded from files. "en" appears only if some file declared it.
        /// </summary>
        public static IEnumerable<string> AvailableLocales => localeData.Keys;

        /// <summary>
        /// Uses the interpolated string's format text as the key, not its rendered text, then fills
        /// the original arguments into the translated format. E.g. $"Saved {n} files" has the key
        /// "Saved {0} files"; with lang "de" and the entry "{0} Dateien gespeichert", n = 3 gives
        /// "3 Dateien gespeichert".
        /// </summary>
        public static string LocaliseFormattable(FormattableString data)
        {
            // The locale comes from the current session, then DefaultServerLocale, then "en". "en"
            // and locales that were never loaded return the untranslated text.
            string lang = AmpSession.Current?.PreferredLocale ?? DefaultServerLocale ?? "en";
            if ((lang == "en") || !localeData.TryGetValue(lang, out var langDict))
            {
                return data.ToString();
            }
            if (!langDict.TryGetValue(data.Format, out var translatedFormat))
            {
                return $"MISSING TRANSLATION ({lang}) - {data} : {data.Format}";
            }
            // Bad braces, or placeholders beyond the argument count, throw here and are reported
            // below instead of propagating.
            try
            {
                return string.Format(translatedFormat, data.GetArguments());
            }
            catch
            {
                return $"BAD TRANSLATION DATA ({lang}) - {data}";
            }
        }

        /// <summary>
        /// Resolves the locale the same way as LocaliseFormattable, but the whole text is the key,
        /// so text with values already embedded matches only if that exact text is in the table.
        /// </summary>
        public static string LocaliseString(string data)
        {
            if (data is null)
            {
                return null;
            }
            string lang = AmpSession.Current?.PreferredLocale ?? DefaultServerLocale ?? "en";
            if ((lang == "en") || !localeData.TryGetValue(lang, out var langDict))
            {
                return data.ToString();
            }
            if (!langDict.TryGetValue(data, out var translatedString))
            {
                return $"MISSING TRANSLATION ({lang}) - {data}";
            }
            return translatedString;
        }

        /// <summary>
        /// Maps a locale name to a table of source text to translated text. Only Init writes it,
        /// and both lookup methods read it.
        /// </summary>
        private static readonly SortedDictionary<string, SortedDictionary<string, string>> localeData = new();

        private static bool initComplete = false;
        /// <summary>
        /// Each lookup reads this again, so changing it after Init takes effect on the next
        /// translation.
        /// </summary>
        public static string DefaultServerLocale { get; set; } = null;

        /// <summary>
        /// Shape of each locale JSON file: a locale name plus a map of source text to translated
        /// text.
        /// </summary>
        private sealed class LocaleDataInfo
        {
            public string LocaleName { get; set; } = null;
            public Dictionary<string, string> Strings { get; set; } = null;
        }
    }

    public class RawString
    {
        public string Value { get; }
        private RawString(string str)
        {
            Value = str;
        }

        /// <summary>
        /// Translates at the moment of conversion, using whichever session is current then, and
        /// keeps only the result. A null string yields a null Value.
        /// </summary>
        public static implicit operator RawString(string str) => new(LogLocalization.LocaliseString(str));

        public static implicit operator RawString(FormattableString formattable) => new(LogLocalization.LocaliseFormattable(formattable));

        public override string ToString() => Value;
    }

    public class LogEventArgs : EventArgs
    {
        public string Level { get; set; }

        public string Message { get; set; }

        public DateTime Timestamp { get; set; }

        public string Origin { get; set; }
    }
    
    public static class LoggerExtensions
    {
        /// <summary>
        /// Logs the exception and its InnerException chain, up to 11 exceptions in total: i runs
        /// from 0 and the loop stops once it passes 10. Each exception gets three Error lines: its
        /// type name, an indexed type-and-message line, and the cleaned stack trace. "Win32" and
        /// "Mono" in type names become "Platform" and "Framework".
        /// </summary>
        public static void WriteException(this ILogger log, Exception ex)
        {
            var e = ex;
            var i = 0;
            var maxInnerExceptions = 10;
            while (e != null)
            {
                log.Error(e.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework"));
                log.Error($"[{i}] ({ e.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework") }) : {e.Message}");
                log.Error(Utilities.CleanStacktrace(e.StackTrace));
                e = e.InnerException;
                i += 1;
                if (i > maxInnerExceptions)
                    return;
            }
        }

        /// <summary>
        /// Walks the chain with the same 11-exception limit as WriteException, but logs at Debug
        /// instead of Error.
        /// </summary>
        public static void WriteExceptionDebug(this ILogger log, Exception ex)
        {
            var e = ex;
            var i = 0;
            var maxInnerExceptions = 10;
            while (e != null)
            {
                log.Debug(e.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework"));
                log.Debug($"[{i}] ({ e.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework") }) : {e.Message}");
                log.Debug(Utilities.CleanStacktrace(e.StackTrace));
                e = e.InnerException;
                i += 1;
                if (i > maxInnerExceptions)
                    return;
            }
        }
    }
}
