namespace TELTATRO.Common.ErrorHandling.Exceptions;

/// <summary>An error raised by a service, with the signature of the call that failed.</summary>
public class SimpleMessageServiceException : Exception
{
    public string? CallingSignature { get; }

    /// <summary>
    /// CallingSignature stays null when omitted and is not added to Message.
    /// </summary>
    public SimpleMessageServiceException(string message, string? callingSignature = null) : base(message)
    {
        CallingSignature = callingSignature;
    }
}
