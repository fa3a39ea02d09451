/*
 * Implements the event store contract on an EventStoreDB gRPC client, with a test mode that
 * records most calls into TestRecordedCalls and returns empty or successful results instead of
 * contacting a server. Each aggregate instance lives in one stream named
 * tenant-aggregateType-guid. Reads go through ReadStreamAsync, drop $metadata entries and become
 * DomainEvent or RawEvent objects through JSON deserialization. Saves serialize events into
 * EventData whose type name is either a UDE_-prefixed user event name or the CLR full type name,
 * which Deserialize later resolves back. ID listing scans the $all log up to a snapshot end
 * position through a filtered subscription, and deletion uses tombstones except on the rebuild
 * path, which soft-deletes and re-appends.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Exceptions;
using TELTATRO.CQRS.Core.Extensions;
using TELTATRO.Common;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using EventStore.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TELTATRO.EventStore;

/// <summary>
/// Holds one EventStoreClient for the configured store for its lifetime; CopyStreams builds and
/// disposes a second client per call for the target store.
/// </summary>
public class ESEventStore : IEventStore
{
    /// <summary>
    /// Kept in both modes so that AboutMe can show it with the password removed.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Read by GetEventStoreClient, so it also applies to the client that CopyStreams builds for
    /// the target store.
    /// </summary>
    private readonly bool _tryResolveHostNameToIPv4;
    /// <summary>
    /// Left null in test mode; in live mode GetEventStoreClient changes its address, connection
    /// name, TLS flag and logger factory before the client is built from it.
    /// </summary>
    internal readonly EventStoreClientSettings _eventStoreClientSettings;
    /// <summary>
    /// When true, most operations record a TestCall and return early, and _client is never created,
    /// so live code paths must not be reached in this mode.
    /// </summary>
    private readonly bool _isTestMode;
    /// <summary>
    /// Searched first, in order, by GetTypeFromFullName when a stored type name is turned back into
    /// an event type.
    /// </summary>
    private readonly Assembly[] _typeLookupAssemblies;
    private readonly IErrorLogger _errorLogger;
    private readonly EventStoreClient _client;
    /// <summary>
    /// Used only for appends that carry an expected version; falls back to an empty user and
    /// password when the connection string has no credentials.
    /// </summary>
    private readonly UserCredentials _versionedAppendCredentials;
    /// <summary>
    /// Separates tenant, aggregate type name and aggregate ID in stream names.
    /// </summary>
    private const string CATEGORY_DELIMITER = "-";
    /// <summary>
    /// Prepended to UserDefinedEvent names when they are stored as event types; Deserialize uses it
    /// to tell these events apart from CLR-typed ones.
    /// </summary>
    private const string USER_DEFINED_EVENT_PREFIX = "UDE_";
    /// <summary>
    /// gRPC deadline for the full stream reads in FindEvents and FindEventsToCopy only.
    /// </summary>
    private const int DEADLINE_TIMEOUT_MINS = 5;

    
    /// <summary>
    /// Non-null only in test mode; the test support methods at the end of the class read it and
    /// treat null as no calls.
    /// </summary>
    internal List<TestCall>? TestRecordedCalls { get; }
    
    

    /// <summary>
    /// In test mode no settings or client are built, so no server is contacted. In live mode the
    /// settings are parsed from the connection string, the client is created through
    /// GetEventStoreClient and the versioned-append credentials come from the parsed settings. The
    /// string, lookup assemblies and logger are stored in both modes.
    /// </summary>
    public ESEventStore(string connectionString, Assembly[] typeLookupAssemblies, IErrorLogger errorLogger,
        bool tryResolveHostNameToIPv4 = true, bool isTestMode = false)
    {
        _tryResolveHostNameToIPv4 = tryResolveHostNameToIPv4;
        _isTestMode = isTestMode;
        if (_isTestMode)
        {   // Test mode
            TestRecordedCalls = new List<TestCall>();
        }
        else
        {   // LIVE
            _eventStoreClientSettings = EventStoreClientSettings.Create(connectionString);
            _client = GetEventStoreClient(connectionString, _eventStoreClientSettings, errorLogger);
            // DefaultCredentials is filled from user info in the connection string when it is
            // present.
            _versionedAppendCredentials = _eventStoreClientSettings.DefaultCredentials ?? new UserCredentials(string.Empty, string.Empty);
        }
           
        _connectionString = connectionString;
        _typeLookupAssemblies = typeLookupAssemblies;
        _errorLogger = errorLogger;
    }
    
    private EventStoreClient GetEventStoreClient(string connectionString, EventStoreClientSettings eventStoreClientSettings, IErrorLogger errorLogger)
    {
        if (_tryResolveHostNameToIPv4)
        {
            try
            {
                var host = eventStoreClientSettings.ConnectivitySettings.Address.Host;
                // A leading digit is taken to mean an IPv4 literal, so no lookup is made for such
                // hosts.
                bool hostIsNumeric = !host.IsNullOrEmpty() && char.IsDigit(host[0]);

                if (!host.IsNullOrEmpty() && !hostIsNumeric)
                {
                    // Resolve DNS to IPv4 only
                    var hostEntry = Dns.GetHostEntry(
                        eventStoreClientSettings.ConnectivitySettings.Address.DnsSafeHost,
                        AddressFamily.InterNetwork);

                    var addresses = hostEntry.AddressList;

                    // The address list is already limited to InterNetwork, so the first entry is
                    // an IPv4 address whenever one exists.
                    var firstIpv4 = addresses.FirstOrDefault()?.ToString();

                    // string.Replace swaps every occurrence of the host text in the absolute URI,
                    // not only the authority part.
                    if (!string.IsNullOrEmpty(firstIpv4))
                    {
                        // Replace with resolved IPv4
                        eventStoreClientSettings.ConnectivitySettings.Address = new Uri(
                            eventStoreClientSettings.ConnectivitySettings.Address.AbsoluteUri.Replace(
                                eventStoreClientSettings.ConnectivitySettings.Address.Host, firstIpv4));
                    }
                }
            }
            catch (Exception e)
            {
                // Resolution failures never stop client creation; the unresolved address is used
                // instead.
                errorLogger?.AddToErrorLog(e, LogMetaData.None);
            }
        }

        // Every client built here, including the copy target client, gets this same fixed
        // connection name.
        eventStoreClientSettings.ConnectionName = "b3Connection";
        
        // Insecure is set only by a literal, case-sensitive match of tls=false in the connection
        // string; any other text leaves TLS on.
        eventStoreClientSettings.ConnectivitySettings.Insecure = connectionString.Contains("tls=false");
        // A new console logger factory is created for each client; messages at Information and
        // above go to standard error.
        eventStoreClientSettings.LoggerFactory = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Information));

        return new EventStoreClient(eventStoreClientSettings);
    }

    /// <summary>
    /// Reads the whole aggregate stream forward and returns each event as a RawEvent that holds its
    /// JSON as a dictionary. It does not resolve a CLR type and does not drop archived events. A
    /// missing stream gives an empty result.
    /// </summary>
    public async Task<IEnumerable<RawEvent>> LoadRawEventsFor<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        // Test mode for raw events
        if (_isTestMode)
        {   
            // The recorded return value is the same empty list that is handed back to the caller.
            var testCall = new TestCall("LoadRawEventsFor", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["AggregateID"] = aggregateID,
                ["TenantCode"] = tenantCode
            });
            var testEvents = new List<RawEvent>();
            testCall.ReturnValue = testEvents;
            TestRecordedCalls.Add(testCall);
            return testEvents;
        }

        var streamID = ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode);

        // Assigned inside the retried lambda, so the returned value comes from the last attempt
        // that reached the read.
        var eventList = Array.Empty<RawEvent>();

        await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async () =>
        {
            var readResult = _client.ReadStreamAsync(
                Direction.Forwards, // get in same order as they're created
                streamID,
                StreamPosition.Start,
                Int64.MaxValue,
                resolveLinkTos: false,
                cancellationToken: cancellationToken);

            // Any state other than Ok, such as a missing stream, leaves eventList empty.
            var wasFound = await readResult.ReadState == ReadState.Ok;
            if (wasFound)
                eventList = await readResult
                    .Where(e => e.Event.EventType != "$metadata")
                    .Select(e => DeserializeRaw(e.Event, aggregateID)).ToArrayAsync(cancellationToken);
        });
            
        return eventList;
    }

    /// <summary>
    /// Lists the IDs of all streams for a tenant and aggregate type by scanning $all. The prefix
    /// ends with the delimiter, so aggregate type Order does not also match OrderLine streams:
    /// T1-OrderLine- does not start with T1-Order-.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, DateTime? fromDateUTC,
        DateTime? toDateUTC, CancellationToken cancellationToken)
    {
        if (_isTestMode)
        {    // Test mode implementation
            var testCall = new TestCall("GetIDListOf", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["TenantCode"] = tenantCode,
                ["FromDateUTC"] = fromDateUTC,
                ["ToDateUTC"] = toDateUTC
            });
            var testGuids = new List<Guid>();
            testCall.ReturnValue = testGuids;
            TestRecordedCalls.Add(testCall);
            return testGuids;
        }
        
        // A null tenant gives a prefix that starts with the delimiter, the same way
        // ComposeStreamID handles a null tenant.
        var tenant = tenantCode ?? string.Empty;
        var aggName = typeof(TAggregate).Name;
        var prefix = tenant + "-" + aggName + "-";

        // Either bound on its own switches to the date-filtered scan; with no bounds every
        // matching stream is returned.
        if (fromDateUTC.HasValue || toDateUTC.HasValue)
            return await GetIDListOfWithDateFilter<TAggregate>(prefix, fromDateUTC, toDateUTC, cancellationToken);

        return await GetAllIDListOf<TAggregate>(prefix, cancellationToken);
    }

    public async Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, CancellationToken cancellationToken)
    {
        return await GetIDListOf<TAggregate>(tenantCode, null, null, cancellationToken);
    }

    /// <summary>
    /// Example: daysBack 7 sets the lower bound to seven days before the current UTC time with no
    /// upper bound, so only streams with an event created in that window are returned. A negative
    /// daysBack moves the bound into the future.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetRecentIDListOf<TAggregate>(string tenantCode, int daysBack,
        CancellationToken cancellationToken)
    {
        var fromDate = DateTime.UtcNow.AddDays(-daysBack);
        return await GetIDListOf<TAggregate>(tenantCode, fromDate, null, cancellationToken);
    }

    /// <summary>
    /// Collects the ID of every stream whose name starts with the prefix. It reads $all from the
    /// start only up to the end position captured before subscribing, so events written during the
    /// scan past that point do not keep it running. The done task is completed by a checkpoint, by
    /// an event at or past the end, by cancellation, by a dropped subscription or by a faulted
    /// subscribe task.
    /// </summary>
    private async Task<IEnumerable<Guid>> GetAllIDListOf<TAggregate>(string prefix, CancellationToken cancellationToken)
    {
        // 1) Capture a fixed snapshot "end" position once
        var end = await GetCurrentEndPositionAsync(cancellationToken).ConfigureAwait(false);
        if (end == Position.End) return Array.Empty<Guid>(); // empty store: no event or checkpoint would reach the end

        // Filled from the subscription callbacks and returned once the scan has stopped.
        var guids = new HashSet<Guid>();
        // Ordinal set of streams already handled, so each stream name is parsed, and warned about,
        // at most once however many events the stream has.
        var seenStreams = new HashSet<string>(StringComparer.Ordinal);
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // subscription callback that completes the task.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Cancelled after completion to stop the subscription; its registration also passes caller
        // cancellation into done.
        using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Register cancellation hook
        linkedCTS.Token.Register(() => done.TrySetCanceled(linkedCTS.Token));

        // The server-side prefix filter skips events that do not match. The checkpoint callback,
        // raised periodically while events are scanned, lets the scan finish even when no matching
        // events remain before the end position.
        var filter = new SubscriptionFilterOptions(
            filter: StreamFilter.Prefix(prefix),
            checkpointInterval: 1000,
            checkpointReached: async (sub, pos, ct) =>
            {
                // A checkpoint at or past the snapshot end means every event up to that point has
                // been scanned.
                if (pos.CommitPosition >= end.CommitPosition)
                    done.TrySetResult(true);
            });

        // 2) Subscribe from $all start; stop automatically when we reach the fixed end
        var subscribeTask = _client.SubscribeToAllAsync(
            FromAll.Start,
            eventAppeared: async (sub, re, ct) =>
            {
                var evt = re.Event;
                // Events that arrive after completion are ignored, so they add nothing to the
                // result being returned.
                if (evt is null || done.Task.IsCompleted) return;

                var sid = evt.EventStreamId;
                // Ordinal check that repeats the server filter on the client side.
                if (!sid.StartsWith(prefix, StringComparison.Ordinal)) return;

                if (seenStreams.Add(sid))
                {
                    // The GUID is taken from the last 36 characters, so tenant or type names that
                    // contain the delimiter do not affect it.
                    if (TryParseTailGuid(sid, out var id))
                    {
                        guids.Add(id);
                    }
                    else
                    {
                        // A stream that does not conform is logged as a warning and left out, and
                        // the scan continues.
                        _errorLogger.AddWarningToErrorLog("Stream '" + sid + "' does not conform to standard naming scheme. Could not get GUID ID", LogMetaData.None);
                    }
                }

                // Belt-and-suspenders: also stop if we cross the snapshot end on a non-stream-containing event
                if (evt.Position.CommitPosition >= end.CommitPosition)
                    done.TrySetResult(true);
            },
            subscriptionDropped: (sub, reason, ex) =>
            {
                // A drop caused by the cancellation after completion is expected and not reported;
                // any other drop fails the scan with the given exception or with one naming the
                // reason.
                if (!linkedCTS.IsCancellationRequested)
                    done.TrySetException(ex ?? new Exception($"Subscription dropped: {reason}"));
            },
            filterOptions: filter,
            cancellationToken: linkedCTS.Token);
        // The returned continuation task is discarded; a faulted subscribe call reaches the caller
        // through done, so the await below does not wait forever.
        _ = subscribeTask.ContinueWith(t => done.TrySetException(t.Exception!.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);

        // 3) Wait for completion (reaching end) or external cancellation
        await done.Task.ConfigureAwait(false);

        // 4) Stop subscription and await task cleanly
        linkedCTS.Cancel();
        try
        {
            // Awaiting the subscribe task after cancelling makes sure it has ended before the set
            // is returned; cancellation exceptions from it are expected at this point.
            await subscribeTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // swallow on normal/timeout cancel
        }

        // The returned set has no order.
        return guids;
    }

    /// <summary>
    /// Runs the same scan as GetAllIDListOf but keeps only events created within the given range.
    /// Events before fromDateUTC are skipped, and the first matching event created after toDateUTC
    /// ends the whole scan, relying on $all being in commit order. A stream is listed if at least
    /// one of its events before that point falls inside the range.
    /// </summary>
    private async Task<IEnumerable<Guid>> GetIDListOfWithDateFilter<TAggregate>(string prefix, DateTime? fromDateUTC, DateTime? toDateUTC, CancellationToken cancellationToken)
    {
        var guids = new HashSet<Guid>();
        // Holds the latest in-range Created time seen for each stream; only a stream's first
        // in-range event or a newer one leads to parsing its ID.
        var streamLastEventTime = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    
        // 1) Capture a fixed snapshot "end" position once
        var end = await GetCurrentEndPositionAsync(cancellationToken).ConfigureAwait(false);
        if (end == Position.End) return Array.Empty<Guid>(); // empty store: no event or checkpoint would reach the end
        
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        using var linkedCTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Register cancellation hook
        linkedCTS.Token.Register(() => done.TrySetCanceled(linkedCTS.Token));

        // Set at the same moment done is completed, when an event past the upper date bound
        // appears.
        var passedEndDate = false;
            
        var filter = new SubscriptionFilterOptions(
            filter: StreamFilter.Prefix(prefix),
            checkpointInterval: 1000,
            checkpointReached: async (sub, pos, ct) =>
            {
                // Only flip when we reached the snapshot end or exceeded upper bound
                if (pos.CommitPosition >= end.CommitPosition || passedEndDate)
                    done.TrySetResult(true);
            });
        
        var subscribeTask = _client.SubscribeToAllAsync(
            FromAll.Start,
            eventAppeared: async (sub, re, ct) =>
            {
                var evt = re.Event;
                if (evt is null || done.Task.IsCompleted) return;

                var sid = evt.EventStreamId;
                if (!sid.StartsWith(prefix, StringComparison.Ordinal)) return;
                
                // Created is the time the store recorded for the event, compared directly with the
                // UTC bounds.
                var createdTimestamp = evt.Created;
                
                // Check date filters
                if (fromDateUTC.HasValue && createdTimestamp < fromDateUTC.Value)
                    return;
                // Crossing the upper bound stops the scan instead of skipping the event, because
                // later events in $all were committed later.
                if (toDateUTC.HasValue && createdTimestamp > toDateUTC.Value)
                {
                    passedEndDate = true;
                    done.TrySetResult(true);
                    return;
                }
                
                // Update stream's last event time (DateTimeKind assumed to be Utc)
                if (!streamLastEventTime.ContainsKey(sid) || streamLastEventTime[sid] < createdTimestamp)
                {
                    // The ID is added each time the stored time moves forward; the HashSet ignores
                    // every addition after the first.
                    streamLastEventTime[sid] = createdTimestamp;
                    
                    // Extract ID from stream name
                    if(TryParseTailGuid(sid, out var id))
                    {
                        guids.Add(id);
                    }
                    
                }
                
                // Belt-and-suspenders: also stop if we cross the snapshot end on a non-stream-containing event
                if (evt.Position.CommitPosition >= end.CommitPosition)
                    done.TrySetResult(true);
            },
            subscriptionDropped: (sub, reason, ex) =>
            {
                if (!linkedCTS.IsCancellationRequested)
                    done.TrySetException(ex ?? new Exception($"Subscription dropped: {reason}"));
            },
            filterOptions: filter,
            cancellationToken: linkedCTS.Token);
        // As in GetAllIDListOf, a faulted subscribe task is passed on to done.
        _ = subscribeTask.ContinueWith(t => done.TrySetException(t.Exception!.InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);

        // 3) Wait for completion (reaching end) or external cancellation
        await done.Task.ConfigureAwait(false);

        // 4) Stop subscription and await task cleanly
        linkedCTS.Cancel();
        try
        {
            await subscribeTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // swallow on normal/timeout cancel
        }

        return guids;
    }

    
    /// <summary>
    /// Returns the commit position of the newest event in $all by reading backward from the end
    /// with a limit of one. Position.End is returned as a marker for an empty store, which both ID
    /// scans test for before subscribing.
    /// </summary>
    private Task<Position> GetCurrentEndPositionAsync(CancellationToken ct)
    {
        // IMPORTANT: ReadAllAsync returns result only upon enumeration, so do this asynchronously
        // Read only the LAST record to get the latest writer checkpoint position.
        // Backward + position End + maxCount 1 yields the last event or none.
        async Task<Position> getEndTask()
        {
            await foreach (var last in _client.ReadAllAsync(
                               Direction.Backwards,
                               Position.End,
                               maxCount: 1,
                               resolveLinkTos: false,
                               userCredentials: null,
                               cancellationToken: ct))
            {
                return last.Event.Position; // inclusive position of the last event
            }
            return Position.End; // empty store edge case
        }

        return getEndTask();
    }
    
    /// <summary>
    /// Accepts only a canonical hyphenated GUID at the very end of the name. Example:
    /// T1-Order-3f2504e0-4f89-11d3-9a0c-0305e82c3301 parses, while a name ending in 32 hex digits
    /// without hyphens, or with a suffix after the GUID, fails.
    /// </summary>
    private static bool TryParseTailGuid(string streamId, out Guid id)
    {
        // 36 = length of "dddddddd-dddd-dddd-dddd-dddddddddddd"
        if (streamId == null || streamId.Length < 36)
        {
            id = default;
            return false;
        }

        var tail = streamId.AsSpan(^36..); // C# 8+ range operator
        return Guid.TryParseExact(tail, "D", out id);
    }

    /// <summary>
    /// Loads an aggregate's stream and returns its non-archived domain events. They can be filtered
    /// by inclusive creation dates and by user-defined event name, and are sorted by Created and
    /// capped at maxEventsCount. A missing stream returns empty; a tombstoned stream is logged and
    /// returns empty; other errors are logged and rethrown.
    /// </summary>
    public async Task<IEnumerable<DomainEvent>> FindEvents<TAggregate>(Guid aggregateID, string tenantCode,
        CancellationToken cancellationToken,
        DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, 
        (string, string)? domainEventPropertyFilter = null,
        int? maxEventsCount = null, ListSortDirection listSortDirection = ListSortDirection.Ascending)
    {
        // Computed before the test-mode check, although test mode records the inputs rather than
        // the stream ID.
        string streamID = ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode);
        
        if (_isTestMode)
        {   // Test mode for FindEvents
            var testCall = new TestCall("FindEvents", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["AggregateID"] = aggregateID,
                ["TenantCode"] = tenantCode,
                ["FromDateUTC"] = fromDateUTC,
                ["UpToDateUTC"] = upToDateUTC,
                ["PropertyFilter"] = domainEventPropertyFilter,
                ["MaxEventsCount"] = maxEventsCount,
                ["SortDirection"] = listSortDirection
            });
            var testEvents = new List<DomainEvent>();
            testCall.ReturnValue = testEvents;
            TestRecordedCalls.Add(testCall);
            return testEvents;
        }
        
        try
        {
            // The read runs under the shared retry policy, with the logger passed in through its
            // context dictionary.
            var rawResults = await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async _ =>
            {
                var readResult = _client.ReadStreamAsync(
                    Direction.Forwards, // get in same order as they're created
                    streamID,
                    StreamPosition.Start,
                    Int64.MaxValue,
                    resolveLinkTos: false,
                    deadline: TimeSpan.FromMinutes(DEADLINE_TIMEOUT_MINS),
                    cancellationToken: cancellationToken);

                // Only StreamNotFound is treated as empty; any other read state goes on to
                // enumeration.
                var notFound = await readResult.ReadState == ReadState.StreamNotFound;
                if (notFound)
                {   // return empty resolvedEvents
                    return Array.Empty<ResolvedEvent>();
                }

                // bring back ordered versions for later deserialisation
                var rawEvents = await readResult!
                    .Where(e => e.Event.EventType != "$metadata")
                    .ToArrayAsync(cancellationToken);

                return rawEvents;
            },
                new Dictionary<string, object> { ["Logger"] = _errorLogger });

            // The returned sequence is deferred unless a property filter is given.
            // Deserialization, sorting and Take then run when the caller enumerates, after this
            // try block has exited, so errors from them are not logged here.
            var resultDomainEventsEnumerable = MapResolvedEventsToDomainEvents(rawResults, fromDateUTC, upToDateUTC,
                domainEventPropertyFilter, maxEventsCount, listSortDirection);
            return resultDomainEventsEnumerable;
        }
        catch (Exception e)
        {
            _errorLogger.AddToErrorLog(
                new SimpleMessageServiceException("ESEventStore: Could not FindEvents()",
                    $"FindEvents<{typeof(TAggregate).Name}>({aggregateID},{tenantCode},..."),LogMetaData.Create(tenantCode, aggregateID));
            _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
            // StreamDeletedException, raised for a tombstoned stream, is the only error that
            // becomes an empty result.
            if (e is not StreamDeletedException) throw;
            
            return Array.Empty<DomainEvent>();
        }
    }

    /// <summary>
    /// Builds a deferred LINQ pipeline in a fixed order: deserialize, drop archived events, apply
    /// the inclusive Created bounds, apply the optional name filter, sort by Created, then take the
    /// first maxEventsCount. Because Take comes after sorting, Descending with a count of 3 gives
    /// the three newest events. OrderBy is stable, so events with equal Created keep their stream
    /// order.
    /// </summary>
    private IEnumerable<DomainEvent> MapResolvedEventsToDomainEvents(ResolvedEvent[] rawResults, DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, 
        (string, string)? domainEventPropertyFilter = null,
        int? maxEventsCount = null, ListSortDirection listSortDirection = ListSortDirection.Ascending)
    {
        var resultDomainEventsEnumerable = rawResults
            .Select(e => Deserialize(e.Event.EventType, e.Event.Data.ToArray(), e.Event.Created))
            .Where(e=>e.IsArchived==false);
        
        if(fromDateUTC.HasValue)
        {
            resultDomainEventsEnumerable = resultDomainEventsEnumerable.Where(e => e.Created >= fromDateUTC.Value);
        }
        if(upToDateUTC.HasValue)
        {
            resultDomainEventsEnumerable = resultDomainEventsEnumerable.Where(e => e.Created <= upToDateUTC.Value);
        }
        
        if (domainEventPropertyFilter.HasValue)
        {
            // Materialized here so the type check and the filter share one deserialization pass.
            var resultDomainEvents = resultDomainEventsEnumerable.ToArray();
            
            // Only the ("EventName", value) filter is supported, and only when every event is a
            // UserDefinedEvent; any other property name, or a mix with CLR-typed events, throws
            // NotSupportedException. All is true for an empty set, so an empty result passes.
            // Example: ("EventName", "Paid") keeps events named exactly Paid.
            if (domainEventPropertyFilter.Value.Item1 == "EventName" &&
                resultDomainEvents.All(e => e is UserDefinedEvent))
            {
                resultDomainEventsEnumerable = from e in resultDomainEvents
                    let userDefinedEvent = e as UserDefinedEvent
                    where userDefinedEvent?.EventName == domainEventPropertyFilter.Value.Item2
                    select e;
            }
            else
            {
                throw new NotSupportedException($"domainEventPropertyFilter.HasValue was true, but propertyName='{domainEventPropertyFilter.Value.Item1}' and resultDomainEvents (count '{resultDomainEvents.Length}') does not contain UserDefinedEvent.");
            }
        }

        resultDomainEventsEnumerable = listSortDirection == ListSortDirection.Descending ? resultDomainEventsEnumerable.OrderByDescending(q=>q.Created) : resultDomainEventsEnumerable.OrderBy(q=>q.Created);

        if (maxEventsCount.HasValue)
        {
            resultDomainEventsEnumerable = resultDomainEventsEnumerable.Take(maxEventsCount.Value);
        }
        
        return resultDomainEventsEnumerable;
    }
    
    

    /// <summary>
    /// Always throws NotSupportedException, in test mode as well.
    /// </summary>
    public Task ArchiveEvent(Guid eventID, CancellationToken cancellationToken)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Tombstones the aggregate's stream whatever its current revision, then writes the commit
    /// position of the tombstone to the system log. Tombstoning a stream that is already tombstoned
    /// raises StreamDeletedException, which is logged and swallowed so the call acts as a no-op;
    /// other errors are logged and rethrown.
    /// </summary>
    public async Task DeleteAggregate<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        // Test mode implementation
        if (_isTestMode)
        {
            var testCall = new TestCall("DeleteAggregate", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["AggregateID"] = aggregateID,
                ["TenantCode"] = tenantCode
            });
            TestRecordedCalls.Add(testCall);
            return;
        }
        
        try
        {
            //A tombstone deletion marks the stream as deleted for all time, rendering the stream unusable.
            // Connecting to a stream tombstoned in this way will result in an exception
            
            var streamID = ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode);
            var deleteResult = await _client.TombstoneAsync(streamID, StreamState.Any,
                cancellationToken: cancellationToken);
            _errorLogger.AddToSystemLog($"Tombstoned stream '{streamID}', at position '{deleteResult.LogPosition.CommitPosition}'", LogMetaData.Create(tenantCode, aggregateID));
        }
        catch(Exception e )
        {
            _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode, aggregateID));
            if (e is not StreamDeletedException) throw;
        }
        
    }

    /// <summary>
    /// Tombstones every stream in the store whose name starts with startingWith, after reading all
    /// of $all into memory. Each stream name must reduce to a GUID once the tenant and aggregate
    /// type prefix is removed; the first one that does not throws, leaving streams handled before
    /// it already tombstoned and later ones untouched. In test mode startingWith is not among the
    /// recorded parameters.
    /// </summary>
    public async Task DeleteAllStreams<TAggregate>(string startingWith, string tenantCode, CancellationToken cancellationToken)
    {
        // Test mode implementation
        if (_isTestMode)
        {
            var testCall = new TestCall("DeleteAllStreams", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["TenantCode"] = tenantCode
            });
            TestRecordedCalls.Add(testCall);
            return;
        }
        
        List<ResolvedEvent> resolvedEvents = await _client.ReadAllAsync(Direction.Forwards, Position.Start, long.MaxValue, resolveLinkTos: false, cancellationToken: cancellationToken).ToListAsync();
        
        if(resolvedEvents!=null && resolvedEvents.Any())
        {
          // StartsWith without a comparison argument uses the current culture.
          var toBeDeletedStream = resolvedEvents.Where(x => x.OriginalStreamId.StartsWith(startingWith)).ToList();
          // Grouping gives one entry per stream, so each stream is deleted once however many
          // events it holds.
          var streamGroupData = toBeDeletedStream.GroupBy(x => x.OriginalStreamId).ToList();

          foreach (var item in streamGroupData)
          {
              var aggregateTypeName = $"{tenantCode}-{typeof(TAggregate).Name}";
              // Example: stream T1-Order-<guid> with type name T1-Order gives <guid>; a stream of
              // another aggregate type that matches startingWith keeps its type text and fails the
              // GUID parse.
              var aggregateIDString = GetAggregateIDFromStreamName(item.Key, aggregateTypeName);
              if(Guid.TryParse(aggregateIDString, out Guid aggregateID))
              {
                  // Goes through DeleteAggregate, so a stream that is already tombstoned does not
                  // stop the loop.
                  await DeleteAggregate<TAggregate>(aggregateID, tenantCode, cancellationToken);
              }
              else
              {
                  throw new SimpleFriendlyException(
                      $"Aggregate ID '{aggregateIDString}' was not a GUID", $"Aggregate type '{aggregateTypeName}' probably does not match the item being deleted.  Item's key is '{item.Key}'. Are we trying to delete the wrong thing?");
              }
          }
        }
    }

    /// <summary>
    /// Returns true when FindEvents yields at least one non-archived event, so a stream holding
    /// only archived events, a missing stream and a tombstoned stream all count as absent. Any()
    /// stops deserializing at the first match, since FindEvents returns a deferred sequence when no
    /// property filter is given.
    /// </summary>
    public async Task<bool> AggregateStreamExists<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        // Test mode implementation
        if (_isTestMode)
        {
            var testCall = new TestCall("AggregateStreamExists", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["AggregateID"] = aggregateID,
                ["TenantCode"] = tenantCode
            });
            bool exists = false;
            testCall.ReturnValue = exists;
            TestRecordedCalls.Add(testCall);
            return exists;
        }
        
        var eventsForStream = await this.FindEvents<TAggregate>(aggregateID, tenantCode, cancellationToken);
        return eventsForStream.Any();
    }

    /// <summary>
    /// Copies one aggregate's events from this store into the stream of the same name in another
    /// store, keeping their event IDs. Events are read from the source, deserialized with archived
    /// ones removed, narrowed by an optional regex over user-defined event names, checked for
    /// aggregate ID and appended. Having no events to copy is treated as an error; every error is
    /// logged and rethrown. In test mode it returns without recording anything.
    /// </summary>
    public async Task CopyStreams<TAggregate>(string targetEventStoreConnectionString, Guid aggregateID, string tenantCode, string matchPattern, CancellationToken cancellationToken)
    {
        if(_isTestMode) return;
        
        try
        {
            var eventStoreClientSettings = EventStoreClientSettings.Create(targetEventStoreConnectionString);
            // A separate client for the target, built with the same host resolution and TLS rules
            // and disposed when the method ends.
            using var client = GetEventStoreClient(targetEventStoreConnectionString, eventStoreClientSettings, _errorLogger);
            
            var streamIDGenerated = ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode);
            
            // The source read uses this store's own client, not the target one.
            var rawResults = await FindEventsToCopy(_client, streamIDGenerated, cancellationToken);
   
            // Called without date, name, count or sort options, so only archived events are
            // removed and the order is ascending by Created.
            var resultDomainEventsEnumerable = MapResolvedEventsToDomainEvents(rawResults);
            
            // Filter by pattern if provided  
            var domainEventToCopy = FilterEvents(resultDomainEventsEnumerable, matchPattern);
            
            if(domainEventToCopy.Length == 0)
            {
                // Thrown inside the try, so it is logged before it reaches the caller.
                throw new Exception($"Could not find events for stream '{streamIDGenerated}' and match pattern '{matchPattern}' ");
            }
           
            await SaveEventsToTargetEventStore(client, streamIDGenerated, aggregateID, domainEventToCopy, cancellationToken);
        }
        catch (Exception e)
        {
             _errorLogger.AddToErrorLog(e, LogMetaData.Create(tenantCode));
             throw;
        }
    }
    
    /// <summary>
    /// With a pattern, only UserDefinedEvents whose EventName matches are kept, so CLR-typed events
    /// are always dropped. Regex.IsMatch is unanchored: pattern Paid matches OrderPaid, while
    /// ^Paid$ matches only that exact name. An invalid pattern throws ArgumentException.
    /// </summary>
    private DomainEvent[] FilterEvents(IEnumerable<DomainEvent> events, string matchPattern)
    {
        // If no pattern provided, return all events
        if(string.IsNullOrEmpty(matchPattern))
                return events.ToArray();
        
        var filteredEvents = new List<DomainEvent>();
        foreach(var domainEvent in events)
        {
            if(domainEvent is UserDefinedEvent udEvent)
            {
                var eventName = udEvent.EventName;
                if(Regex.IsMatch(eventName, matchPattern))
                {
                    filteredEvents.Add(domainEvent);
                }
            }
        }
        return filteredEvents.ToArray();
    }
    
    /// <summary>
    /// Reads a full stream forward through the given client under the retry policy and the read
    /// deadline, dropping $metadata entries; a missing stream gives an empty array.
    /// </summary>
    private async Task<ResolvedEvent[]> FindEventsToCopy(EventStoreClient client, string streamID, CancellationToken cancellationToken)
    {
        // Test mode implementation for copying streams
        if (_isTestMode)
        {
            var testCall = new TestCall("FindEventsToCopy", new Dictionary<string, object>
            {
                ["StreamID"] = streamID
            });
            var testEvents = new List<ResolvedEvent>();
            testCall.ReturnValue = testEvents;
            TestRecordedCalls.Add(testCall);
            return testEvents.ToArray();
        }
        
        var rawResults = await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async _ =>
        {
            var readResult = client.ReadStreamAsync(
                Direction.Forwards, // get in same order as they're created
                streamID,
                StreamPosition.Start,
                Int64.MaxValue,
                resolveLinkTos: false,
                deadline: TimeSpan.FromMinutes(DEADLINE_TIMEOUT_MINS),
                cancellationToken: cancellationToken);

            var notFound = await readResult.ReadState == ReadState.StreamNotFound;
            if (notFound)
            {   // return empty resolvedEvents
                return Array.Empty<ResolvedEvent>();
            }

            // bring back ordered versions for later deserialisation
            var rawEvents = await readResult!
                .Where(e => e.Event.EventType != "$metadata")
                .ToArrayAsync(cancellationToken);

            return rawEvents;
        },
            new Dictionary<string, object> {["Logger"] = _errorLogger});
        
        return rawResults;
    }

    /// <summary>
    /// Appends events to a stream on the given client with no expected-version check, after two
    /// guards: every event's AggregateID must equal aggregateID, and no new event ID may equal the
    /// ID of the stream's current last event, which stops a repeated copy. Unlike
    /// SaveEventsWithWriteResultFor, the duplicate guard always throws, and the append result is
    /// not inspected.
    /// </summary>
    private async Task SaveEventsToTargetEventStore(EventStoreClient client, string streamID, Guid aggregateID, DomainEvent[] newEvents,
        CancellationToken cancellationToken)
    {
       // get latest event in stream on destination
        ResolvedEvent mostRecentEvent = default;
        // Stays -1, and mostRecentEvent stays default with a null Event, when the target stream
        // does not exist, which turns the duplicate guard off.
        long mostRecentEventNumber = -1;
        var lastPositionsStream = client.ReadStreamAsync(
            Direction.Backwards, //pick latest event
            streamID,
            StreamPosition.End, // get last event
            1, // only want last event
            resolveLinkTos: false);

        // if source stream exists, save events
        var streamExists = await lastPositionsStream.ReadState == ReadState.Ok;
        if (streamExists)
        {
            var mostRecentEvents = await lastPositionsStream.ToArrayAsync(cancellationToken);
            mostRecentEvent = mostRecentEvents.FirstOrDefault();
            // Used only in the exception text of the duplicate guard.
            mostRecentEventNumber = mostRecentEvent.OriginalEventNumber.ToInt64();   
        }
        
        // Validate AggregateID matches exactly the desired ID for all events
        foreach (var e in newEvents)
        {
            // DomainEvent arguments bind to the DomainEvent overload of GetAggregateIDFromEvent,
            // which itself throws when AggregateID is empty.
            var aggregateIDFromEvent = GetAggregateIDFromEvent(e);
            if (aggregateIDFromEvent == default)
                throw new InvalidOperationException($"Aggregate ID for Event '{e.GetType().Name}' was not set.  Did you forget to assign it?");
            if (aggregateIDFromEvent != aggregateID)
                throw new InvalidOperationException($"SaveEventsToTargetEventStore(): Cannot save events reporting inconsistent aggregate IDs for Event '{e.GetType().Name}'. {nameof(aggregateIDFromEvent)} = '{aggregateIDFromEvent}'.  {nameof(aggregateID)} = '{aggregateID}'");
        }
        
        // Prepare event data
        var newEventDatas = newEvents.Select(e => e is UserDefinedEvent
            ? new EventData(
                Uuid.FromGuid(e.ID),
                USER_DEFINED_EVENT_PREFIX + ((UserDefinedEvent)e).EventName,
                Serialize(e), // event itself
                null,
                contentType: "application/json")
            : new EventData(
                Uuid.FromGuid(e.ID),
                e.GetType().FullName ?? e.GetType().Name,
                Serialize(e), // event itself
                null, // metadata
                contentType: "application/json" // "application/octet-stream"?
            )
        ).ToArray();

        // Only the stream's single last event is compared, so this guard does not detect repeats
        // of earlier events.
        try
        {
            // Only proceed if the event is new (because the writer will silently fail to save events that already exist)
            if (mostRecentEvent.Event is not null && newEventDatas.Count(x=>x.EventId == mostRecentEvent.Event.EventId) >0)
            {
                string mostRecentEventDetail = $"#{mostRecentEventNumber}:{mostRecentEvent.Event.EventType}";
                var csvNewEventDataDetails = string.Join(',', newEventDatas.Select(x=>$"{x.EventId}:{x.Type}"));
                        
                throw new SimpleFriendlyException(
                    $"Events will not be saved to stream '{streamID}' because some EventIDs in the new eventData match to the last known event: ID = '{mostRecentEvent.Event.EventId}', last event detail = '{mostRecentEventDetail}'.  Number matching: {newEventDatas.Length}.  Matching events: {csvNewEventDataDetails}",
                    "Make sure DomainEvent.ID is unique for all events emitted from the command handler",
                    callingSignature: $"SaveEventsWithWriteResultFor({{client}},{streamID},{aggregateID},[{csvNewEventDataDetails}],{{CancellationToken}})");
            }
            
            await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async _ =>
            {
                // ThrowOnAppendFailure is off, so a failed append returns a result rather than
                // throwing, and that result is discarded here.
                await client.AppendToStreamAsync(
                    streamID,
                    StreamState.Any,
                    newEventDatas,
                    options => options.ThrowOnAppendFailure = false,
                    cancellationToken: cancellationToken
                );
            }, new Dictionary<string, object> { ["Logger"] = _errorLogger });
        }
        catch (Exception e)
        {
            _errorLogger.AddToErrorLog(e, LogMetaData.None);
            throw;
        }
            
    }

    /// <summary>
    /// Saves with no expected-version check.
    /// </summary>
    public async Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents, CancellationToken cancellationToken, bool shouldThrowOnFailure = false)
    {
        await SaveEventsWithWriteResultFor<TAggregate>(aggregateID, tenantCode, newEvents, null, cancellationToken, shouldThrowOnFailure);
    }
        
    /// <summary>
    /// Saves with a version check: ulong.MaxValue requires that the stream does not exist yet, and
    /// any other value must equal the revision of the stream's last event.
    /// </summary>
    public async Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents,
            ulong expectedVersion,
            CancellationToken cancellationToken,
            bool shouldThrowOnFailure = false)
    {
        await SaveEventsWithWriteResultFor<TAggregate>(aggregateID, tenantCode, newEvents, expectedVersion, cancellationToken, shouldThrowOnFailure);
    }
    
    // this is not in the IEventStore contract for consumers, but this method is needed to help with Repository methods
    internal async Task<IWriteResult>? SaveEventsWithWriteResultFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents,
        ulong ? expectedVersion,
        CancellationToken cancellationToken,
        bool shouldThrowOnFailure)
    {
        // Checked before test mode, so an empty save is neither recorded nor sent.
        if (newEvents.Length == 0)
            return null;
        
        // Test mode implementation
        if (_isTestMode)
        {
            // Records a copy of the event array and returns a success result without checking
            // aggregate IDs.
            var testCall = new TestCall("SaveEventsFor", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["AggregateID"] = aggregateID,
                ["TenantCode"] = tenantCode,
                ["Events"] = newEvents.ToArray(),
                ["EventCount"] = newEvents.Length,
                ["EventTypes"] = newEvents.Select(e => e.GetType().Name).ToArray(),
                ["ShouldThrowOnFailure"] = shouldThrowOnFailure
            });
            TestRecordedCalls.Add(testCall);
            
            // Return a mock successful write result for test mode
            return new SuccessResult();
        }

        var streamID = ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode);
        // Notes: validate in calling repository class before calling this function
        // - there could be a gap in the sequence, because all new events created are flushed at the end of the command.
        // - this means a new stream could be created each time some events are flushed, which would need user-selected behaviour given no stream would exist yet with the desired expectedVersion.
        // This would be where to validate whether:
        // - the user wants a new stream regardless, or
        // - they want to block the save (could get an existing stream created by 3rd party app), or
        // - atomically update the repository cache with latest loaded copy (async call into TELTATRO EventStore implementation to get latest back from saves)
        // - we can create a mock implementation for this to see which operations are allowed
        
        // get latest event in stream on destination
        ResolvedEvent mostRecentEvent = default;
        long mostRecentEventNumber = -1;
        // Reads only the newest event; its number is compared with the revision reported after the
        // append.
        var lastPositionsStream = _client.ReadStreamAsync(
            Direction.Backwards, //pick latest event
            streamID,
            StreamPosition.End, // get last event
            1, // only want last event
            resolveLinkTos: false);
            
        // if source stream exists, save events
        var streamExists = await lastPositionsStream.ReadState == ReadState.Ok;
        if (streamExists)
        {
            var mostRecentEvents = await lastPositionsStream.ToArrayAsync(cancellationToken);
            mostRecentEvent = mostRecentEvents.FirstOrDefault();
            // Example: a stream with five events gives 4 here; a new stream keeps -1.
            mostRecentEventNumber = mostRecentEvent.OriginalEventNumber.ToInt64();   
        }

        // Validate AggregateID matches exactly the desired ID for all events
        foreach (var e in newEvents)
        {
            // Same ID checks as SaveEventsToTargetEventStore; events must already carry the
            // aggregate's ID.
            var aggregateIDFromEvent = GetAggregateIDFromEvent(e);
            if (aggregateIDFromEvent == default)
                throw new InvalidOperationException($"Aggregate ID for Event '{e.GetType().Name}' was not set.  Did you forget to assign it?");
            if (aggregateIDFromEvent != aggregateID)
                throw new InvalidOperationException($"SaveEventsWithWriteResultFor<{typeof(TAggregate).Name}>(): Cannot save events reporting inconsistent aggregate IDs for Event '{e.GetType().Name}'. {nameof(aggregateIDFromEvent)} = '{aggregateIDFromEvent}'.  {nameof(aggregateID)} = '{aggregateID}'");
        }
            
        // Prepare event data
        var newEventDatas = newEvents.Select(e => e is UserDefinedEvent 
            ? new EventData(
                Uuid.FromGuid(e.ID),
                USER_DEFINED_EVENT_PREFIX + ((UserDefinedEvent)e).EventName,
                Serialize(e), // event itself
                null,
                contentType: "application/json")
            : new EventData(
                Uuid.FromGuid(e.ID),
                e.GetType().FullName ?? e.GetType().Name,
                Serialize(e), // event itself
                null, // metadata
                contentType: "application/json"  // "application/octet-stream"?
            )
        ).ToArray();

        // Assigned inside the retried lambda, so it holds the result of the last attempt that
        // completed.
        IWriteResult writeResult = null;
            
        try
        {
            // Only proceed if the event is new (because the writer will silently fail to save events that already exist)
            if (mostRecentEvent.Event is not null && newEventDatas.Count(x=>x.EventId == mostRecentEvent.Event.EventId) >0)
            {
                // With shouldThrowOnFailure off, a repeated ID turns the whole batch into a silent
                // no-op that returns null, so callers must read null as nothing written.
                if (shouldThrowOnFailure)
                {
                    string mostRecentEventDetail = $"#{mostRecentEventNumber}:{mostRecentEvent.Event.EventType}";
                    var csvNewEventDataDetails = string.Join(',', newEventDatas.Select(x=>$"{x.EventId}:{x.Type}"));
                        
                    throw new SimpleFriendlyException(
                        $"Events will not be saved to stream '{streamID}' because some EventIDs in the new eventData match to the last known event: ID = '{mostRecentEvent.Event.EventId}', last event detail = '{mostRecentEventDetail}'.  Number matching: {newEventDatas.Length}.  Matching events: {csvNewEventDataDetails}",
                        "Make sure DomainEvent.ID is unique for all events emitted from the command handler",
                        callingSignature: $"SaveEventsWithWriteResultFor({aggregateID},'{tenantCode}',[{csvNewEventDataDetails}],{expectedVersion},{{CancellationToken}})");
                }
                else
                {
                    return null;
                }
            }
                
            await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async _ =>
            {
                if(expectedVersion is not null)
                {
                    // ulong.MaxValue maps to StreamState.NoStream, so appending to a stream that
                    // already exists gives a wrong-version result.
                    if(expectedVersion.Value == ulong.MaxValue)
                    {
                        writeResult =  await _client.AppendToStreamAsync(
                            streamID,
                            StreamState.NoStream, //very specific behaviour
                            newEventDatas,
                            options => options.ThrowOnAppendFailure = false,
                            userCredentials: _versionedAppendCredentials,
                            cancellationToken: cancellationToken
                        );
                    }
                    else
                    {
                        // Example: expectedVersion 4 succeeds only when the stream's last event is
                        // number 4, which means it holds five events.
                        writeResult =  await _client.AppendToStreamAsync(
                            streamID,
                            StreamRevision.FromStreamPosition(expectedVersion.Value), //very specific behaviour
                            newEventDatas,
                            options => options.ThrowOnAppendFailure = false,
                            userCredentials: _versionedAppendCredentials,
                            cancellationToken: cancellationToken
                        );
                    }
                }
                else
                {
                    // Without an expected version the append uses the client's default credentials
                    // rather than _versionedAppendCredentials.
                    writeResult =  await _client.AppendToStreamAsync(
                        streamID,
                        StreamState.Any, //typical behaviour
                        newEventDatas,
                        options => options.ThrowOnAppendFailure = false,
                        cancellationToken: cancellationToken
                    );
                }
            }, new Dictionary<string, object> { ["Logger"] = _errorLogger });

            // ThrowOnAppendFailure is off in every branch, so a version mismatch arrives here as a
            // result and is converted, with -1 standing for no stream on either side. Example:
            // expected 4 while the stream ends at 6 throws with 4 and 6.
            if (writeResult is WrongExpectedVersionResult wrongVersionResult)
            {
                var actualStreamRevision = wrongVersionResult.ActualStreamRevision == StreamRevision.None
                    ? -1
                    : wrongVersionResult.ActualStreamRevision.ToInt64();

                var expectedStreamRevision = expectedVersion.HasValue && expectedVersion.Value != ulong.MaxValue
                    ? (long)expectedVersion.Value
                    : -1;
                
                // throw back unchecked exception to caller because they knew to set expectedVersion correctly
                throw new ExpectedVersionConflictException(streamID, expectedStreamRevision, actualStreamRevision);
                

            }
            // If the next expected revision equals the last event number read before the append,
            // nothing was added. Example: a stream ending at 9 that receives two events reports
            // 11, so a result still at 9 means no write. Without shouldThrowOnFailure this case
            // returns the result as it is.
            if (writeResult.NextExpectedStreamRevision.ToInt64() == mostRecentEventNumber)
            {
                if (shouldThrowOnFailure)
                    throw new Exception( $"Events not saved for Stream '{streamID}'.  CommitPosition (at {mostRecentEventNumber}) was not incremented.  Check the event store logs for details.  newEvents are: {string.Join(',', newEvents.Select(x => x.GetType().Name))}");
            }
        }
        catch (Exception e)
        {
            _errorLogger.AddToErrorLog(e, LogMetaData.None);
            throw;
        }

        return writeResult;
    }

    /// <summary>
    /// Tombstones the aggregate's stream under the retry policy with no cancellation token; unlike
    /// DeleteAggregate, this method does not catch the exception for an already tombstoned stream
    /// and logs nothing.
    /// </summary>
    public async Task DeleteAllEventsFor<TAggregate>(Guid id, string tenantCode)
    {
        // Test mode implementation
        if (_isTestMode)
        {
            var testCall = new TestCall("DeleteAllEventsFor", new Dictionary<string, object>
            {
                ["AggregateType"] = typeof(TAggregate).Name,
                ["id"] = id,
                ["TenantCode"] = tenantCode
            });
            TestRecordedCalls.Add(testCall);
            return;
        }
        
        await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(async () =>
        {
            var streamID = ComposeStreamIDFor<TAggregate>(id, tenantCode);
            await _client.TombstoneAsync(streamID, StreamState.Any);
        });
    }

    /// <summary>
    /// Reads the entire stream forward in one call, without the retry policy or a deadline, and
    /// keeps $metadata entries. Test mode throws NotSupportedException.
    /// </summary>
    internal async Task<IEnumerable<ResolvedEvent>?> LoadEventsFor(string streamID)
    {
        // Not supported in test mode
        if (_isTestMode)
        {
            throw new NotSupportedException();
        }
        
        var readResult = _client.ReadStreamAsync(
            Direction.Forwards,
            streamID,
            StreamPosition.Start,
            Int64.MaxValue,
            resolveLinkTos: false);

        var events = await readResult.ToArrayAsync();
        return events;
    }

    /// <summary>
    /// Resolves the stream name for the aggregate and delegates.
    /// </summary>
    internal async Task<long> RebuildEventsExcludingLastFor<TAggregate>(Guid aggregateID, string tenantCode, int numOfEventsToExclude= 1)
    {
        return await RebuildEventsExcludingLast(ComposeStreamIDFor<TAggregate>(aggregateID, tenantCode),
            numOfEventsToExclude);
    }
    
    /// <summary>
    /// Rewrites a stream without its last numOfEventsToExclude events: the kept events are copied
    /// with fresh event IDs, the stream is soft-deleted and the copies are appended. Example: 10
    /// events with the default of 1 rebuilds the first 9. At least one event must remain. Returns
    /// the revision reported for the last appended event.
    /// </summary>
    internal async Task<long> RebuildEventsExcludingLast(string streamID, int numOfEventsToExclude= 1)
    {
        // Not supported in test mode
        if (_isTestMode)
        {
            throw new NotSupportedException();
        }
        
        if(numOfEventsToExclude <=0 ) throw new ArgumentException($"Value is {numOfEventsToExclude} but must be >= 1", nameof(numOfEventsToExclude));
            
        var events = (await LoadEventsFor(streamID))?.ToList();
            
        if(events == null) throw new ArgumentException("Could not get list of events for stream '"+streamID+"'");
        if(events.Count <= 0) throw new ArgumentException("No events for stream '"+streamID+"'");
            
        // rebuild with new line numbers
        var rebuildCount = events.Count - numOfEventsToExclude;
        // Example: 3 events with numOfEventsToExclude 3 gives 0 and throws.
        if (rebuildCount <= 0)
        {
            throw new Exception($"Only {events.Count} events; cannot exclude {numOfEventsToExclude} events");
        }

        var rebuildEvents = new List<EventData>();
        for(int i = 0; i < rebuildCount; i++)
        {
            // generate new event ID because links to old event ID no longer exist
            Uuid newEventID = Uuid.NewUuid(); 
                
            // Type, data and metadata are copied unchanged, so Deserialize can still resolve the
            // stored type names.
            rebuildEvents.Add(new EventData(
                newEventID,
                events[i].Event.EventType,
                events[i].Event.Data,
                events[i].Event.Metadata,
                contentType: "application/json" // "application/octet-stream"?
            ));
        }
            
        //Perform as deletion rather than tombstone so that the stream can be rebuilt again
        await _client.DeleteAsync(streamID, StreamState.Any);

        // The soft delete runs once, outside the retry policy, before this append; if every append
        // attempt fails, the stream stays deleted.
        var result = await RetryPolicies.RetryPolicyHandlingExceptions.ExecuteAsync(() => _client.AppendToStreamAsync(
            streamID,
            StreamState.Any,
            rebuildEvents
        ));
        
        return result.NextExpectedStreamRevision.ToInt64();
    }
    
    /// <summary>
    /// Example: tenant T1, aggregate Order and an ID give T1-Order-&lt;id&gt;, and a null tenant
    /// gives -Order-&lt;id&gt;. TryParseTailGuid and GetAggregateIDFromStreamName depend on the ID
    /// being the last part.
    /// </summary>
    internal string ComposeStreamID(string aggregateName, Guid aggregateID, string tenantCode) => $"{tenantCode ?? string.Empty}{CATEGORY_DELIMITER}{aggregateName}{CATEGORY_DELIMITER}{aggregateID}";
        
    /// <summary>
    /// Uses the short type name, so aggregate types with the same name in different namespaces
    /// share streams.
    /// </summary>
    internal string ComposeStreamIDFor<TAggregate>(Guid aggregateID, string tenantCode) => ComposeStreamID(typeof(TAggregate).Name, aggregateID, tenantCode);
        
    /// <summary>
    /// Uses Newtonsoft defaults with UTF-8 encoding. Saves pair this body with an event type of
    /// UDE_ plus EventName for a UserDefinedEvent, or the CLR full type name otherwise, and
    /// Deserialize reverses that choice.
    /// </summary>
    private byte[] Serialize(object obj)
    {
        var serializedObject = JsonConvert.SerializeObject(obj);
        var data = Encoding.UTF8.GetBytes(serializedObject);
        return data;
    }
        
    /// <summary>
    /// User-defined events are read directly as UserDefinedEvent. Other type names are resolved
    /// through GetTypeFromFullName and must deserialize to a DomainEvent, or an exception is
    /// thrown. In both cases Created is overwritten with the store's record time, which the date
    /// filters and sorting in MapResolvedEventsToDomainEvents rely on.
    /// </summary>
    private DomainEvent Deserialize(string typeName, byte[] data, DateTime created)
    {
        var message = Encoding.UTF8.GetString(data);
        
        //handle user-defined result events first, because UserDefinedEvent doesn't have it's own code to serialise/deserialise
        if (typeName.StartsWith(USER_DEFINED_EVENT_PREFIX))
        {
            var deserializedObject =  JsonConvert.DeserializeObject<UserDefinedEvent>(message);
            deserializedObject.Created = created;
            return deserializedObject;
        }
        else
        {
            var type = GetTypeFromFullName(typeName);
            var deserializedObject = JsonConvert.DeserializeObject(message, type);

            if (deserializedObject is not DomainEvent concreteEvent)
            {
                throw new Exception("Event Invalid");
            }
            concreteEvent.Created = created;
            return concreteEvent;   
        }
    }

    /// <summary>
    /// Parses the body as a string-keyed dictionary and copies store metadata into the RawEvent; ID
    /// and Created come from the record, not the body. The stored event type is written into the
    /// dictionary under EventName, replacing any body property of that name. When
    /// GetSafeBooleanValue returns null, IsArchived is false.
    /// </summary>
    private static RawEvent DeserializeRaw(EventRecord eventRecord, Guid aggregateID)
    {
        var message = Encoding.UTF8.GetString(eventRecord.Data.ToArray());
 
        var deserializedObject = JsonConvert.DeserializeObject<Dictionary<string,object>>(message);

        deserializedObject["EventName"] = eventRecord.EventType;
        
        return new RawEvent
        {
            ID = eventRecord.EventId.ToGuid(),
            AggregateID = aggregateID,
            EventName = eventRecord.EventType,
            Created = eventRecord.Created,
            CreatedBy = deserializedObject.GetSafeStringValue("CreatedBy"),
            IsArchived = deserializedObject.GetSafeBooleanValue("IsArchived").GetValueOrDefault(),
            Data = deserializedObject
        };
    }

    /// <summary>
    /// Resolves a stored type name case-sensitively, searching the configured assemblies in order
    /// and then every assembly loaded in the current AppDomain, and returns the first match. The
    /// error message lists only the configured assemblies.
    /// </summary>
    internal Type GetTypeFromFullName(string fullClassName)
    {
        // first, lookup original type name in provided assemblies
        foreach (var assembly in _typeLookupAssemblies)
        {
            var type = assembly.GetType(fullClassName, throwOnError: false, ignoreCase: false);
            if (type != null) 
                return type;
        }
        
        // fallback to searching all currently loaded domain assemblies
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in loadedAssemblies)
        {
            var type = assembly.GetType(fullClassName, throwOnError: false, ignoreCase: false);
            if (type != null)
                return type;
        }
        
        // if we get here, then the event was not found
        var searchedAssemblyNames = string.Join(", ", _typeLookupAssemblies.Select(a => a.GetName().Name));
        throw new Exception($"Type {fullClassName} was not found in any specified assemblies (searched: {searchedAssemblyNames}) or in any currently loaded assembly");
    }

    /// <summary>
    /// Reads a public AggregateID property by reflection. A missing property throws, and the
    /// unboxing cast throws if the value is null or not a Guid.
    /// </summary>
    private static Guid GetAggregateIDFromEvent(object e)
    {
        var idProperty = e.GetType().GetProperty("AggregateID");
        if(idProperty == null)
            throw new Exception($"Event type {e.GetType().Name} is missing an AggregateID field");
        return (Guid) idProperty.GetValue(e)!;
    }
    /// <summary>
    /// Throws for an empty GUID, so callers only ever receive an ID that has been set.
    /// </summary>
    private static Guid GetAggregateIDFromEvent(DomainEvent e)
    {
        if(e.AggregateID == default(Guid))
            throw new Exception($"Event type {e.GetType().Name} has no value for AggregateID");
        return e.AggregateID;
    }

    /// <summary>
    /// Takes the text after the first @, or the whole name when there is none, because IndexOf
    /// gives -1 and adding 1 gives 0. It then removes every occurrence of aggregateTypeName
    /// followed by the delimiter.
    /// </summary>
    private static string GetAggregateIDFromStreamName(string streamName, string aggregateTypeName)
    {
        // Complex removal of prefix$ and 'Aggregate-' and -
        var aggregateIDString =streamName.Substring(streamName.IndexOf("@", StringComparison.Ordinal)+1).Replace(aggregateTypeName+"-", "");
        return aggregateIDString;
    }

    // Test support methods
    internal bool WasMethodCalled(string methodName)
    {
        // False outside test mode, because TestRecordedCalls is null there.
        return TestRecordedCalls?.Any(c => c.MethodName == methodName) ?? false;
    }
    
    /// <summary>
    /// Zero outside test mode.
    /// </summary>
    internal int GetCallCount(string methodName)
    {
        return TestRecordedCalls?.Count(c => c.MethodName == methodName) ?? 0;
    }
    
    /// <summary>
    /// Null when no call matches or outside test mode; with no name given, returns the most recent
    /// call of any kind.
    /// </summary>
    internal TestCall? GetLastCall(string? methodName = null)
    {
        return methodName == null 
            ? TestRecordedCalls?.LastOrDefault() 
            : TestRecordedCalls?.LastOrDefault(c => c.MethodName == methodName);
    }
    
    /// <summary>
    /// Has no effect outside test mode.
    /// </summary>
    internal void ClearTestCalls()
    {
        TestRecordedCalls?.Clear();
    }
    
    /// <summary>
    /// One recorded invocation: the method name, the UTC time of recording, the named arguments
    /// and, for reading methods, the empty value returned.
    /// </summary>
    internal class TestCall
    {
        public string MethodName { get; set; }
        public DateTime Timestamp { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
        public object ReturnValue { get; set; }
        
        public TestCall(string methodName, Dictionary<string, object> parameters = null)
        {
            MethodName = methodName;
            Timestamp = DateTime.UtcNow;
            // Parameters is never null after construction.
            Parameters = parameters ?? new Dictionary<string, object>();
        }
    }
    
    public string AboutMe=> "ESEventStore ConnectionString: "+Regex.Replace(_connectionString, "(://[^:/@]+):[^@]*@", "$1@"); 
}
