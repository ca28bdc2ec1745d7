/*
 * Implements ILogger by writing each message as "[level] text" to a supplied StringWriter. It then
 * raises MessageLogged with the same text, the level name, an empty origin and a UTC timestamp.
 * Every level method funnels into WriteLine, and the FormattableString overloads first turn the
 * message into a RawString or a string.
 */
namespace ModuleShared;

public class StringWriterLogger : ILogger
{
    private readonly StringWriter _sw;
    public StringWriterLogger(StringWriter sw) => _sw = sw;

    public event EventHandler<LogEventArgs>? MessageLogged;

    void WriteLine(LogLevels level, string line)
    {
        // The line is written before the event is raised, so a handler reading the writer already
        // sees it.
        _sw.WriteLine($"[{level}] {line}");
        MessageLogged?.Invoke(this, new LogEventArgs()
        {
            Level = level.ToString(),
            Message = line,
            Origin = "",
            Timestamp = DateTime.UtcNow,
        });
    }

    public void Activity(RawString message) => WriteLine(LogLevels.Activity, message.Value);
    /// <summary>
    /// The speaker and message are joined as "who : message" in both the written line and the
    /// event.
    /// </summary>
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
    /// <summary>
    /// Never prompts: returns an empty string whatever the prompt, default value or Hidden flag.
    /// </summary>
    public string Query(string Prompt, string DefaultValue = "", bool Hidden = false) => "";

    /// <summary>
    /// Context names are ignored, so output carries no context.
    /// </summary>
    public void SetContext(string Name)
    {
    }
}
