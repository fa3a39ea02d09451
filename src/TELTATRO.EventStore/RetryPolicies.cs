/*
 * Builds Polly retry policies, one async and one blocking, that share one backoff, one logging
 * scheme and one filter for which exceptions are worth retrying. Callers pass the logger through
 * the Polly context under the "Logger" key; without it, retries still run but nothing is logged.
 */
using System;
using Polly;
using Polly.Retry;
using TELTATRO.Common.Logging;


namespace TELTATRO.EventStore;

class RetryPolicies
{
  private static readonly Random Jitter = Random.Shared;

  public static AsyncRetryPolicy RetryPolicyHandlingExceptions
  {
    // Each read of this property builds a new policy. It allows up to five retries after the first
    // failure, so at most six attempts.
    get => Policy
      .Handle<Exception>(ex => ShouldRetryException(ex))
      .WaitAndRetryAsync(5, (retryAttempt, context) =>
        {
          // The wait grows exponentially with 0–999 ms of jitter added: attempt 1 waits 2s,
          // attempt 5 waits 32s, and attempt 3 with jitter 400 waits 8.4s.
          var baseDelay = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
          var jitter = TimeSpan.FromMilliseconds(Jitter.Next(0, 1000));
          var delay = baseDelay + jitter;
          return delay;
        },
        (exception, timeSpan, retryCount, context) =>
        {
          context.TryGetValue("Logger", out var logger);
          var message = $"Failed to send/receive data, retry #{retryCount} in {timeSpan.TotalSeconds:F1}s -- " +
                        exception.Message;
          // The first two retries go to the system log. From the third on, the message is wrapped
          // with the original exception and sent to the error log.
          if (retryCount < 3) (logger as IErrorLogger)?.AddToSystemLog(message, LogMetaData.None);
          else (logger as IErrorLogger)?.AddToErrorLog(new Exception(message, exception), LogMetaData.None);
        });
  }

  public static RetryPolicy RetryPolicyHandlingExceptionsSync
  {
    // This uses the same filter, backoff and logging as the async policy, but it blocks the
    // calling thread while it waits.
    get => Policy
      .Handle<Exception>(ex => ShouldRetryException(ex))
      .WaitAndRetry(5, (retryAttempt, context) =>
        {
          var baseDelay = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
          var jitter = TimeSpan.FromMilliseconds(Jitter.Next(0, 1000));
          var delay = baseDelay + jitter;
          return delay;
        },
        (exception, timeSpan, retryCount, context) =>
        {
          context.TryGetValue("Logger", out var logger);
          var message = $"Failed to send/receive data, retry #{retryCount} in {timeSpan.TotalSeconds:F1}s -- " +
                        exception.Message;
          if (retryCount < 3) (logger as IErrorLogger)?.AddToSystemLog(message, LogMetaData.None);
          else (logger as IErrorLogger)?.AddToErrorLog(new Exception(message, exception), LogMetaData.None);
        });
  }

  private static bool ShouldRetryException(Exception exception)
  {
    // The message is lowercased so the phrase checks match any casing. A null message becomes
    // empty and matches nothing.
    var message = exception.Message?.ToLowerInvariant() ?? string.Empty;

    if (message.Contains("is deleted") || message.Contains("stream deleted") || message.Contains("streamdeleted"))
      return false;

    if (message.Contains("stream not found") || message.Contains("streamnotfound"))
      return false;

    if (message.Contains("wrong expected version") || message.Contains("wrongexpectedversion"))
      return false;

    if (message.Contains("access denied") || message.Contains("unauthorized") || message.Contains("forbidden"))
      return false;

    // Invalid-operation and argument errors are treated as permanent, so a retry would fail the
    // same way.
    if (exception is InvalidOperationException)
      return false;

    if (exception is ArgumentException || exception is ArgumentNullException || exception is ArgumentOutOfRangeException)
      return false;

    var exceptionTypeName = exception.GetType().Name.ToLowerInvariant();
    if (exceptionTypeName.Contains("streamdeleted") ||
        exceptionTypeName.Contains("streamnotfound") ||
        exceptionTypeName.Contains("wrongexpectedversion") ||
        exceptionTypeName.Contains("accessdenied"))
      return false;

    // Any exception not classed as permanent above is retried.
    return true;
  }
}
