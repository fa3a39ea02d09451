using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.Extensions;

namespace TELTATRO.CQRS.Core.EventStore;

/// <summary>
/// Keeps the event streams in memory, one stream per tenant, aggregate type name and aggregate ID, named as ESEventStore names them.
/// Events are kept as JSON, so what is read back is a copy of what was saved.
/// </summary>
public class InMemoryEventStore : IEventStore
{
    private const string USER_DEFINED_EVENT_PREFIX = "UDE_";
    private readonly Dictionary<string, List<StoredEvent>> _streams = new();
    private readonly object _lock = new();

    public string AboutMe => "InMemoryEventStore";

    public Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents, CancellationToken cancellationToken, bool shouldThrowOnFailure = false)
    {
        // This overload skips the version check, so it appends even when another writer has
        // changed the stream since it was read.
        lock (_lock) Append(StreamID<TAggregate>(aggregateID, tenantCode), newEvents);
        return Task.CompletedTask;
    }

    public Task SaveEventsFor<TAggregate>(Guid aggregateID, string? tenantCode, DomainEvent[] newEvents, ulong expectedVersion, CancellationToken cancellationToken, bool shouldThrowOnFailure = false)
    {
        var streamID = StreamID<TAggregate>(aggregateID, tenantCode);
        lock (_lock)
        {
            // ulong.MaxValue: the stream must not exist yet
            var expected = expectedVersion == ulong.MaxValue ? -1 : (long)expectedVersion;
            // The version is the index of the last event, and -1 when there is no stream. A stream
            // of 3 events is at version 2, so the caller must pass 2. A stream created by an empty
            // append also stays at -1.
            var actual = _streams.TryGetValue(streamID, out var stream) ? stream.Count - 1L : -1L;
            if (actual != expected) throw new ExpectedVersionConflictException(streamID, expected, actual);
            Append(streamID, newEvents);
        }
        return Task.CompletedTask;
    }

    public Task<IEnumerable<DomainEvent>> FindEvents<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken, DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, (string propertyName, string value)? domainEventPropertyFilter = null, int? maxEventsCount = null, ListSortDirection listSortDirection = ListSortDirection.Ascending)
    {
        // Archived events are dropped before any other filter. Read copies the stream under the
        // lock, so deserializing runs outside it.
        IEnumerable<DomainEvent> events = Read(StreamID<TAggregate>(aggregateID, tenantCode)).Select(Deserialize).Where(e => !e.IsArchived);
        if (fromDateUTC.HasValue) events = events.Where(e => e.Created >= fromDateUTC.Value);
        if (upToDateUTC.HasValue) events = events.Where(e => e.Created <= upToDateUTC.Value);
        if (domainEventPropertyFilter.HasValue)
        {
            var (propertyName, value) = domainEventPropertyFilter.Value;
            // The events are materialized so the type check sees them all. An empty result passes
            // the check; a mixed stream throws even when no event would match.
            var found = events.ToArray();
            if (propertyName != "EventName" || !found.All(e => e is UserDefinedEvent))
                throw new NotSupportedException($"Filtering on '{propertyName}' is supported only as EventName over user-defined events.");
            events = found.Where(e => ((UserDefinedEvent)e).EventName == value);
        }
        // Sorting runs before Take, so Descending with maxEventsCount returns the newest N.
        // OrderBy is stable, so events with equal Created times keep their append order.
        events = listSortDirection == ListSortDirection.Descending ? events.OrderByDescending(e => e.Created) : events.OrderBy(e => e.Created);
        if (maxEventsCount.HasValue) events = events.Take(maxEventsCount.Value);
        return Task.FromResult<IEnumerable<DomainEvent>>(events.ToArray());
    }

    public Task<IEnumerable<RawEvent>> LoadRawEventsFor<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        var rawEvents = Read(StreamID<TAggregate>(aggregateID, tenantCode)).Select(s =>
        {
            // Archived events are included here, with their flag read from the JSON. For
            // user-defined events, EventName carries the UDE_ prefix.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(s.Json)!;
            data["EventName"] = s.EventName;
            return new RawEvent
            {
                ID = s.ID,
                AggregateID = aggregateID,
                EventName = s.EventName,
                Created = s.Created,
                CreatedBy = data.GetSafeStringValue("CreatedBy"),
                IsArchived = data.GetSafeBooleanValue("IsArchived").GetValueOrDefault(),
                Data = data
            };
        });
        return Task.FromResult<IEnumerable<RawEvent>>(rawEvents.ToArray());
    }

    public Task ArchiveEvent(Guid eventID, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // This searches every stream of every tenant. An unknown ID does nothing, and
            // archiving twice is harmless.
            foreach (var stored in _streams.Values.SelectMany(s => s).Where(s => s.ID == eventID))
            {
                var json = JObject.Parse(stored.Json);
                json["IsArchived"] = true;
                stored.Json = json.ToString(Formatting.None);
            }
        }
        return Task.CompletedTask;
    }

    public Task DeleteAggregate<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        lock (_lock) _streams.Remove(StreamID<TAggregate>(aggregateID, tenantCode));
        return Task.CompletedTask;
    }

    public Task DeleteAllStreams<TAggregate>(string startingWith, string tenantCode, CancellationToken cancellationToken)
    {
        lock (_lock)
        {
            // Dropping the 36-character GUID leaves "tenant-TypeName-". startingWith is matched
            // against the whole stream ID, which begins with the tenant code.
            var prefix = StreamID<TAggregate>(Guid.Empty, tenantCode)[..^36];
            foreach (var streamID in _streams.Keys.Where(k => k.StartsWith(startingWith, StringComparison.Ordinal) && k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                _streams.Remove(streamID);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// This goes through FindEvents, so a stream whose events are all archived reports false.
    /// </summary>
    public async Task<bool> AggregateStreamExists<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
        => (await FindEvents<TAggregate>(aggregateID, tenantCode, cancellationToken)).Any();

    public Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, CancellationToken cancellationToken)
        => GetIDListOf<TAggregate>(tenantCode, null, null, cancellationToken);

    public Task<IEnumerable<Guid>> GetRecentIDListOf<TAggregate>(string tenantCode, int daysBack, CancellationToken cancellationToken)
        => GetIDListOf<TAggregate>(tenantCode, DateTime.UtcNow.AddDays(-daysBack), null, cancellationToken);

    public Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, DateTime? fromDateUTC, DateTime? toDateUTC, CancellationToken cancellationToken)
    {
        var prefix = StreamID<TAggregate>(Guid.Empty, tenantCode)[..^36];
        lock (_lock)
        {
            // A stream qualifies if any event, archived or not, falls in the window. The rest of
            // the key after the prefix is parsed back as the aggregate ID.
            var ids = _streams
                .Where(s => s.Key.StartsWith(prefix, StringComparison.Ordinal)
                            && s.Value.Any(e => (!fromDateUTC.HasValue || e.Created >= fromDateUTC) && (!toDateUTC.HasValue || e.Created <= toDateUTC)))
                .Select(s => Guid.Parse(s.Key[prefix.Length..]))
                .ToArray();
            return Task.FromResult<IEnumerable<Guid>>(ids);
        }
    }

    public Task CopyStreams<TAggregate>(string targetEventStoreConnectionString, Guid aggregateID, string tenantCode, string matchPattern, CancellationToken cancellationToken)
        => throw new NotSupportedException("InMemoryEventStore cannot reach another event store by connection string.");

    /// <summary>
    /// A null tenant maps to the empty string, so null and "" share the same streams.
    /// </summary>
    private static string StreamID<TAggregate>(Guid aggregateID, string? tenantCode) => $"{tenantCode ?? string.Empty}-{typeof(TAggregate).Name}-{aggregateID}";

    private void Append(string streamID, DomainEvent[] newEvents)
    {
        // The list is created on first append, even when newEvents is empty.
        if (!_streams.TryGetValue(streamID, out var stream)) _streams[streamID] = stream = new List<StoredEvent>();
        stream.AddRange(newEvents.Select(e => new StoredEvent
        {
            ID = e.ID,
            EventName = e is UserDefinedEvent ude ? USER_DEFINED_EVENT_PREFIX + ude.EventName : e.GetType().FullName!,
            Type = e.GetType(),
            Created = e.Created,
            Json = JsonConvert.SerializeObject(e)
        }));
    }

    private StoredEvent[] Read(string streamID)
    {
        // Callers get a snapshot, so later appends or archiving do not change what they enumerate.
        lock (_lock) return _streams.TryGetValue(streamID, out var stream) ? stream.ToArray() : Array.Empty<StoredEvent>();
    }

    private static DomainEvent Deserialize(StoredEvent stored) => stored.EventName.StartsWith(USER_DEFINED_EVENT_PREFIX)
        ? JsonConvert.DeserializeObject<UserDefinedEvent>(stored.Json)!
        : (DomainEvent)JsonConvert.DeserializeObject(stored.Json, stored.Type)!;

    private class StoredEvent
    {
        public Guid ID { get; init; }
        public string EventName { get; init; } = "";
        public Type Type { get; init; } = typeof(DomainEvent);
        public DateTime Created { get; init; }
        /// <summary>
        /// Json is the only settable member, so that ArchiveEvent can rewrite it in place.
        /// </summary>
        public string Json { get; set; } = "";
    }
}
