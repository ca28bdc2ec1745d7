/*
 * Writes each log call and audit entry as one timestamped line appended to a single file, then
 * raises MessageLogged with that line. Every logging method ends in WriteLine; the
 * FormattableString overloads first convert to RawString or string and then reach the same path.
 * Query, SetContext and the two audit read methods do no file work.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ModuleShared
{
    public class BasicLocalFileLogger : ILogger, IAuditLog
    {
        /// <inheritdoc />
        public event EventHandler<LogEventArgs> MessageLogged;

        /// <summary>
        /// Stays "" when the parameterless constructor runs; it is null only when null is passed to
        /// the other constructor.
        /// </summary>
        public string Filename { get; } = "";

        public BasicLocalFileLogger(string Filename = null) => this.Filename = Filename;

        public BasicLocalFileLogger() { }

        private void WriteLine(LogLevels level, string message)
        {
            // With a null filename the call does nothing at all, so MessageLogged is not raised
            // either.
            if (Filename == null)
                return;

            DateTime date = DateTime.UtcNow;
            // The prefix is padded to 34 characters so messages line up. For example, Info at
            // 14:05:09 gives "[14:05:09] [Info] ", which is 18 characters plus 16 spaces, followed
            // by ": " and the message.
            string prefix = $"[{date:HH:mm:ss}] [{level}] ".PadRight(34, ' ');
            string datedMessage = prefix + ": " + message + Environment.NewLine;

            // Write failures are swallowed, so logging never throws to callers and the event below
            // still fires.
            try
            {
                File.AppendAllText(Filename, datedMessage);
            }
            catch { }
            // The handler receives the full formatted line, including the prefix and trailing
            // newline. Timestamp reads the clock a second time, so it can differ slightly from the
            // time in the prefix.
            MessageLogged?.Invoke(this, new LogEventArgs
            {
                Level = level.ToString(),
                Message = datedMessage,
                Origin = "",
                Timestamp = DateTime.UtcNow
            });
        }

        public void Activity(RawString message) => WriteLine(LogLevels.Activity, message.Value);

        public void Chat(string who, RawString message) => WriteLine(LogLevels.Chat, $"{who} : {message}");

        public void Debug(RawString message) => WriteLine(LogLevels.Debug, message.Value);

        public void Error(RawString message) => WriteLine(LogLevels.Error, message.Value);

        public void Info(RawString message) => WriteLine(LogLevels.Info, message.Value);

        public void Notice(RawString message) => WriteLine(LogLevels.Notice, message.Value);

        public void Warning(RawString message) => WriteLine(LogLevels.Warning, message.Value);

        public void Fatal(RawString message) => WriteLine(LogLevels.Fatal, message.Value);

        public void Developer(RawString message) => WriteLine(LogLevels.Dev, message.Value);

        public void ConsoleOutput(RawString message) => WriteLine(LogLevels.Console, message.Value);

        public void Activity(FormattableString message) => Activity((RawString)message);

        public void Chat(string who, FormattableString message) => Chat(who, message.ToString());

        public void Debug(FormattableString message) => Debug((RawString)message);

        public void Developer(FormattableString message) => Developer(message.ToString());

        public void Error(FormattableString message) => Error((RawString)message);

        public void Info(FormattableString message) => Info((RawString)message);

        public void Notice(FormattableString message) => Notice((RawString)message);

        public void Warning(FormattableString message) => Warning((RawString)message);

        public void Fatal(FormattableString message) => Fatal((RawString)message);
        public void ConsoleOutput(FormattableString message) => ConsoleOutput(message.ToString());
        public void ConsoleOutput(string message) => WriteLine(LogLevels.Console, message);
        public string Query(string Prompt, string DefaultValue = "", bool Hidden = false) => "";

        public void SetContext(string Name)
        {
        }

        /// <summary>
        /// Audit entries go to the same file at Activity level, formatted as "Audit: Source/User
        /// [Category] Message".
        /// </summary>
        public void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "") => WriteLine(LogLevels.Activity, $"Audit: {Source}/{User} [{Category}] {Message}");

        /// <summary>
        /// Without a source and user, "Unknown" and "None" fill those slots.
        /// </summary>
        public void AddAuditLogEntry(Enum Category, string Message = "") => AddAuditLogEntry("Unknown", "None", Category, Message);

        /// <summary>
        /// Entries are only written, never read back, so both read methods throw every time.
        /// </summary>
        public IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters)
        {
            throw new NotSupportedException();
        }
    }
}
