/*
 * Carries the stream identifier and both versions from a failed optimistic-concurrency save, so
 * callers can inspect the mismatch and decide whether to reload and retry.
 */
namespace TELTATRO.CQRS.Core.Exceptions
{
    /// <summary>Thrown when optimistic-concurrency save fails because another transaction has already advanced the stream version.</summary>
    public class ExpectedVersionConflictException : Exception
    {
        public string StreamID { get; }
        public long ExpectedVersion { get; }
        public long ActualVersion { get; }

        /// <summary>
        /// The message includes all three arguments, so logging it alone is enough to see the
        /// mismatch.
        /// </summary>
        public ExpectedVersionConflictException(string streamID, long expectedVersion, long actualVersion)
            : base($"Events not saved to stream '{streamID}': expected stream version {expectedVersion} but the stream is at version {actualVersion}.  Reload the aggregate and retry the command.")
        {
            StreamID = streamID;
            ExpectedVersion = expectedVersion;
            ActualVersion = actualVersion;
        }
    }
}
