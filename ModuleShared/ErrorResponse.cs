/*
 * Error payload holding a title, a message and an optional stack trace, set only through its
 * constructors.
 */
namespace ModuleShared;

public class ErrorResponse
{
    private ErrorResponse() { }
    public ErrorResponse(string Title, string format, params object[] args)
    {
        this.Title = Title;
        // With no arguments the format is taken literally, so braces in it don't need escaping.
        Message = args.Length == 0 ? format : string.Format(format, args);
    }
    public ErrorResponse(string Title, string StackTrace, string format, params object[] args)
    {
        this.Title = Title;
        this.StackTrace = StackTrace;
        Message = args.Length == 0 ? format : string.Format(format, args);
    }

    public string Title { get; private set; }
    public string Message { get; private set; }
    public string StackTrace { get; private set; }
}
