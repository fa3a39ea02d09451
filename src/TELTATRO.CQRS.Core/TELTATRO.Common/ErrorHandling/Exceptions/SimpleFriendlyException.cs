namespace TELTATRO.Common.ErrorHandling.Exceptions;

/// <summary>An error with a message meant for the user beside the technical one.</summary>
public class SimpleFriendlyException : Exception
{
    public string FriendlyMessage { get; }
    public string? CallingSignature { get; }

    /// <summary>
    /// Message carries the technical text. FriendlyMessage is kept apart and does not appear in
    /// Message.
    /// </summary>
    public SimpleFriendlyException(string message, string friendlyMessage, string? callingSignature = null) : base(message)
    {
        FriendlyMessage = friendlyMessage;
        CallingSignature = callingSignature;
    }
}
