using TELTATRO.Common.Logging;

namespace TELTATRO.Common.SimpleLogging.Console;

public class ConsoleErrorLogger : IErrorLogger
{
    public void AddToSystemLog(string message, LogMetaData? metaData = null) => Write("INFO", message, metaData);

    /// <summary>
    /// Exception.ToString includes the type, the message, the stack trace and any inner exceptions.
    /// </summary>
    public void AddToErrorLog(Exception exception, LogMetaData? metaData = null) => Write("ERROR", exception.ToString(), metaData);

    public void AddWarningToErrorLog(string message, LogMetaData? metaData = null) => Write("WARNING", message, metaData);

    private static void Write(string level, string message, LogMetaData? metaData)
    {
        var context = metaData?.ToString();
        // The timestamp is UTC in the sortable "u" format. Context is appended in parentheses only
        // when the metadata yields text, so LogMetaData.None adds nothing.
        System.Console.WriteLine($"{DateTime.UtcNow:u} [{level}] {message}" + (string.IsNullOrEmpty(context) ? "" : $" ({context})"));
    }
}
