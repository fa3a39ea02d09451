namespace TELTATRO.Common.Logging;

/// <summary>
/// Every method takes optional metadata. Null means the entry carries no tenant, aggregate or tags.
/// </summary>
public interface IErrorLogger
{
    void AddToSystemLog(string message, LogMetaData? metaData = null);

    void AddToErrorLog(Exception exception, LogMetaData? metaData = null);

    void AddWarningToErrorLog(string message, LogMetaData? metaData = null);
}
