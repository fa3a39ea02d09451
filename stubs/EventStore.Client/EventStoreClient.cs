// Stand-in for the EventStoreDB client (package EventStore.Client), which no registry here serves; no EventStoreDB server can be had either.
// It holds only the types and members that TELTATRO.EventStore calls. The "server" is an in-memory database, shared by every
// client in the process that names the same address (host resolved to IPv4, and port): streams with revisions, the $all log
// in commit order, expected-version appends that skip event IDs already in the stream, deletes, tombstones and catch-up
// subscriptions to $all.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace EventStore.Client;

public enum Direction { Forwards, Backwards }

public enum ReadState { StreamNotFound, Ok }

public enum SubscriptionDroppedReason { Disposed, SubscriberError, ServerError }

public readonly record struct Uuid(Guid Value)
{
    public static Uuid FromGuid(Guid value) => new(value);
    public static Uuid NewUuid() => new(Guid.NewGuid());
    public Guid ToGuid() => Value;
    public override string ToString() => Value.ToString();
}

public readonly record struct Position(ulong CommitPosition)
{
    public static readonly Position Start = new(0);
    public static readonly Position End = new(ulong.MaxValue);
}

public readonly record struct StreamPosition(ulong Value)
{
    public static readonly StreamPosition Start = new(0);
    public static readonly StreamPosition End = new(ulong.MaxValue);
    public long ToInt64() => (long)Value;
}

public readonly record struct StreamRevision(ulong Value)
{
    public static readonly StreamRevision None = new(ulong.MaxValue);
    public static StreamRevision FromStreamPosition(ulong position) => new(position);
    public long ToInt64() => Value == ulong.MaxValue ? -1 : (long)Value;
}

public readonly record struct StreamState(int Kind)
{
    public static readonly StreamState Any = new(0);
    public static readonly StreamState NoStream = new(1);
}

public sealed class FromAll
{
    public static readonly FromAll Start = new();
}

public record UserCredentials(string Username, string Password);

public sealed class EventData(Uuid eventId, string type, ReadOnlyMemory<byte> data, ReadOnlyMemory<byte>? metadata = null, string contentType = "application/json")
{
    public Uuid EventId { get; } = eventId;
    public string Type { get; } = type;
    public ReadOnlyMemory<byte> Data { get; } = data;
    public ReadOnlyMemory<byte> Metadata { get; } = metadata ?? ReadOnlyMemory<byte>.Empty;
}

public sealed record EventRecord(string EventStreamId, Uuid EventId, StreamPosition EventNumber, string EventType,
    ReadOnlyMemory<byte> Data, ReadOnlyMemory<byte> Metadata, DateTime Created, Position Position);

public readonly struct ResolvedEvent(EventRecord record)
{
    public EventRecord Event { get; } = record;
    public string OriginalStreamId => Event.EventStreamId;
    public StreamPosition OriginalEventNumber => Event.EventNumber;
}

public interface IWriteResult
{
    StreamRevision NextExpectedStreamRevision { get; }
}

public record SuccessResult(StreamRevision NextExpectedStreamRevision = default) : IWriteResult;

public record WrongExpectedVersionResult(string StreamName, StreamRevision NextExpectedStreamRevision, StreamRevision ActualStreamRevision) : IWriteResult;

public record DeleteResult(Position LogPosition);

public class StreamDeletedException(string streamName) : Exception($"Event stream '{streamName}' is deleted.");

public class WrongExpectedVersionException(string streamName, long expected, long actual)
    : Exception($"Append failed due to wrong expected version. Stream: {streamName}, expected version: {expected}, actual version: {actual}.");

public class EventStoreClientOperationOptions
{
    public bool ThrowOnAppendFailure { get; set; } = true;
}

public interface IEventFilter
{
    bool IsMatch(string streamID);
}

public sealed class StreamFilter : IEventFilter
{
    private readonly string[] _prefixes;
    private StreamFilter(string[] prefixes) => _prefixes = prefixes;
    public static IEventFilter Prefix(params string[] prefixes) => new StreamFilter(prefixes);
    public bool IsMatch(string streamID) => _prefixes.Any(p => streamID.StartsWith(p, StringComparison.Ordinal));
}

public sealed class SubscriptionFilterOptions(IEventFilter filter, uint checkpointInterval = 1,
    Func<StreamSubscription, Position, CancellationToken, Task>? checkpointReached = null)
{
    public IEventFilter Filter { get; } = filter;
    public Func<StreamSubscription, Position, CancellationToken, Task>? CheckpointReached { get; } = checkpointReached;
}

public sealed class StreamSubscription;

public class EventStoreClientConnectivitySettings
{
    public Uri Address { get; set; } = new("https://localhost:2113");
    public bool Insecure { get; set; }
}

public class EventStoreClientSettings
{
    public EventStoreClientConnectivitySettings ConnectivitySettings { get; } = new();
    public UserCredentials? DefaultCredentials { get; set; }
    public string? ConnectionName { get; set; }
    public ILoggerFactory? LoggerFactory { get; set; }

    /// <summary>Reads esdb://[user:password@]host[:port][?tls=false].</summary>
    public static EventStoreClientSettings Create(string connectionString)
    {
        // Only host, port, credentials and tls=false are read in this stub; the real parser also
        // takes several hosts, esdb+discover and other settings.
        var uri = new Uri(connectionString);
        var insecure = connectionString.Contains("tls=false", StringComparison.OrdinalIgnoreCase);
        var settings = new EventStoreClientSettings();
        settings.ConnectivitySettings.Address = new UriBuilder(insecure ? "http" : "https", uri.Host, uri.Port < 0 ? 2113 : uri.Port).Uri;
        settings.ConnectivitySettings.Insecure = insecure;
        if (uri.UserInfo.Split(':', 2) is [var user, var password])
            settings.DefaultCredentials = new UserCredentials(Uri.UnescapeDataString(user), Uri.UnescapeDataString(password));
        return settings;
    }
}

public sealed class ReadStreamResult : IAsyncEnumerable<ResolvedEvent>
{
    private readonly Lazy<ResolvedEvent[]?> _events; // null: the stream was never written

    internal ReadStreamResult(Func<ResolvedEvent[]?> read) => _events = new Lazy<ResolvedEvent[]?>(read);

    public Task<ReadState> ReadState => GetReadState();

    private async Task<ReadState> GetReadState() => _events.Value is null ? Client.ReadState.StreamNotFound : Client.ReadState.Ok;

    public async IAsyncEnumerator<ResolvedEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        foreach (var resolvedEvent in _events.Value ?? Array.Empty<ResolvedEvent>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return resolvedEvent;
        }
    }
}

public class EventStoreClient : IDisposable
{
    private readonly Database _database;

    public EventStoreClient(EventStoreClientSettings settings) => _database = Database.For(settings.ConnectivitySettings.Address);

    /// <summary>
    /// Disposing does nothing in this stub, unlike the real client, which releases its gRPC
    /// channel.
    /// </summary>
    public void Dispose() { } // the database stays for the other clients of its server; there is no connection to close

    /// <summary>
    /// The deadline, credentials, link resolution and cancellation token are ignored in this stub,
    /// unlike the real client, which applies them.
    /// </summary>
    public ReadStreamResult ReadStreamAsync(Direction direction, string streamName, StreamPosition revision, long maxCount = long.MaxValue,
        bool resolveLinkTos = false, TimeSpan? deadline = null, UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
        => new(() => _database.ReadStream(streamName, direction, revision, maxCount));

    public async IAsyncEnumerable<ResolvedEvent> ReadAllAsync(Direction direction, Position position, long maxCount = long.MaxValue,
        bool resolveLinkTos = false, TimeSpan? deadline = null, UserCredentials? userCredentials = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var record in _database.ReadAll(direction, position, maxCount))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new ResolvedEvent(record);
        }
    }

    public Task<IWriteResult> AppendToStreamAsync(string streamName, StreamState expectedState, IEnumerable<EventData> eventData,
        Action<EventStoreClientOperationOptions>? configureOperationOptions = null, TimeSpan? deadline = null,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
        => Append(streamName, expectedState == StreamState.NoStream ? -1 : null, eventData, configureOperationOptions);

    public Task<IWriteResult> AppendToStreamAsync(string streamName, StreamRevision expectedRevision, IEnumerable<EventData> eventData,
        Action<EventStoreClientOperationOptions>? configureOperationOptions = null, TimeSpan? deadline = null,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
        => Append(streamName, expectedRevision.ToInt64(), eventData, configureOperationOptions);

    /// <summary>Deletes the stream; it may be written again.</summary>
    public Task<DeleteResult> DeleteAsync(string streamName, StreamState expectedState, TimeSpan? deadline = null,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
        => Task.FromResult(_database.Delete(streamName, tombstone: false));

    /// <summary>Deletes the stream for good: reading or writing it afterwards fails.</summary>
    public Task<DeleteResult> TombstoneAsync(string streamName, StreamState expectedState, TimeSpan? deadline = null,
        UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
        => Task.FromResult(_database.Delete(streamName, tombstone: true));

    /// <summary>Catches up from the start of $all: each matching event, then a checkpoint at the end of the log.</summary>
    public async Task<StreamSubscription> SubscribeToAllAsync(FromAll start,
        Func<StreamSubscription, ResolvedEvent, CancellationToken, Task> eventAppeared, bool resolveLinkTos = false,
        Action<StreamSubscription, SubscriptionDroppedReason, Exception?>? subscriptionDropped = null,
        SubscriptionFilterOptions? filterOptions = null, UserCredentials? userCredentials = null, CancellationToken cancellationToken = default)
    {
        // This stub replays once only the events already in $all, calls the checkpoint once and
        // then returns. The real client returns once subscribed, keeps delivering new events and
        // reports checkpoints at the checkpoint interval.
        var subscription = new StreamSubscription();
        var log = _database.ReadAll(Direction.Forwards, Position.Start, long.MaxValue);
        try
        {
            foreach (var record in log.Where(r => filterOptions?.Filter.IsMatch(r.EventStreamId) ?? true))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await eventAppeared(subscription, new ResolvedEvent(record), cancellationToken);
            }
            if (filterOptions?.CheckpointReached is { } checkpointReached)
                await checkpointReached(subscription, log.Length == 0 ? Position.End : log[^1].Position, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            subscriptionDropped?.Invoke(subscription, SubscriptionDroppedReason.SubscriberError, e);
        }
        return subscription;
    }

    private Task<IWriteResult> Append(string streamName, long? expectedRevision, IEnumerable<EventData> eventData,
        Action<EventStoreClientOperationOptions>? configureOperationOptions)
    {
        var options = new EventStoreClientOperationOptions();
        configureOperationOptions?.Invoke(options);
        return Task.FromResult(_database.Append(streamName, expectedRevision, eventData, options.ThrowOnAppendFailure));
    }

    private sealed class Database
    {
        private static readonly ConcurrentDictionary<string, Database> Servers = new();
        private readonly object _lock = new();
        private readonly List<EventRecord> _log = new();
        private readonly Dictionary<string, List<EventRecord>> _streams = new();
        private readonly HashSet<string> _tombstoned = new();
        private ulong _nextCommitPosition;

        // one server however its host is named: localhost and 127.0.0.1 reach the same one
        public static Database For(Uri address) => Servers.GetOrAdd($"{ResolveToIPv4(address.DnsSafeHost)}:{address.Port}", _ => new Database());

        private static string ResolveToIPv4(string host)
        {
            try { return Dns.GetHostAddresses(host, AddressFamily.InterNetwork).FirstOrDefault()?.ToString() ?? host; }
            catch (SocketException) { return host; }
        }

        public ResolvedEvent[]? ReadStream(string streamName, Direction direction, StreamPosition from, long maxCount)
        {
            lock (_lock)
            {
                ThrowIfTombstoned(streamName);
                if (!_streams.TryGetValue(streamName, out var events)) return null;
                var selected = direction == Direction.Forwards
                    ? events.Where(e => e.EventNumber.Value >= from.Value)
                    : Enumerable.Reverse(events).Where(e => e.EventNumber.Value <= from.Value);
                return selected.Take((int)Math.Min(maxCount, int.MaxValue)).Select(e => new ResolvedEvent(e)).ToArray();
            }
        }

        public EventRecord[] ReadAll(Direction direction, Position from, long maxCount)
        {
            lock (_lock)
            {
                var selected = direction == Direction.Forwards
                    ? _log.Where(e => e.Position.CommitPosition >= from.CommitPosition)
                    : Enumerable.Reverse(_log).Where(e => e.Position.CommitPosition <= from.CommitPosition);
                return selected.Take((int)Math.Min(maxCount, int.MaxValue)).ToArray();
            }
        }

        /// <param name="expectedRevision">null: any state; -1: the stream must not exist; else the revision of its last event</param>
        public IWriteResult Append(string streamName, long? expectedRevision, IEnumerable<EventData> eventData, bool throwOnFailure)
        {
            lock (_lock)
            {
                ThrowIfTombstoned(streamName);
                _streams.TryGetValue(streamName, out var events);
                long actual = events is null ? -1 : events.Count - 1;
                if (expectedRevision.HasValue && expectedRevision.Value != actual)
                {
                    if (throwOnFailure) throw new WrongExpectedVersionException(streamName, expectedRevision.Value, actual);
                    var actualRevision = actual < 0 ? StreamRevision.None : new StreamRevision((ulong)actual);
                    return new WrongExpectedVersionResult(streamName, actualRevision, actualRevision);
                }
                if (events is null) _streams[streamName] = events = new List<EventRecord>();
                // an event whose ID already stands in the stream is not written again, and the append still succeeds
                foreach (var data in eventData.Where(d => !events.Any(e => e.EventId == d.EventId)))
                {
                    var record = new EventRecord(streamName, data.EventId, new StreamPosition((ulong)events.Count), data.Type,
                        data.Data, data.Metadata, DateTime.UtcNow, new Position(_nextCommitPosition++));
                    events.Add(record);
                    _log.Add(record);
                }
                return new SuccessResult(new StreamRevision((ulong)(events.Count - 1)));
            }
        }

        public DeleteResult Delete(string streamName, bool tombstone)
        {
            lock (_lock)
            {
                ThrowIfTombstoned(streamName);
                // The expected state given to DeleteAsync is ignored in this stub, unlike the real
                // client, which fails on a mismatch. A soft delete here also drops the events from
                // $all, and a rewritten stream restarts at revision 0. In EventStoreDB the events
                // stay in $all until scavenged, and a rewritten stream continues after its last
                // revision.
                _streams.Remove(streamName);
                _log.RemoveAll(e => e.EventStreamId == streamName);
                if (tombstone) _tombstoned.Add(streamName);
                return new DeleteResult(new Position(_nextCommitPosition++));
            }
        }

        private void ThrowIfTombstoned(string streamName)
        {
            if (_tombstoned.Contains(streamName)) throw new StreamDeletedException(streamName);
        }
    }
}
