/*
 * Implements an event store on SQL Server through EF Core. The constructor applies migrations, and
 * after that each database operation opens its own short-lived context. Saving inserts an
 * aggregate row on first use plus one row per domain event, all inside one transaction. Each event
 * is serialized to JSON, and its full CLR type name is stored with it. Reading selects the
 * non-archived rows for an aggregate ID and type through parameterized raw SQL. It then returns
 * either dictionary-based RawEvents or typed DomainEvents, rebuilt by resolving the stored type
 * name in the configured assemblies.
 */
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.MsSQL.DataAccess;
using TELTATRO.Data.Core.Dictionaries;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Text;

namespace TELTATRO.CQRS.MsSQL;

/// <summary>
/// A simple event store based on MS SQL
/// </summary>
public sealed class MsSQLEventStore : IEventStore
{
    /// <summary>
    /// These are searched in array order to resolve stored event type names when rebuilding
    /// DomainEvents.
    /// </summary>
    private readonly Assembly[] _typeLookupAssemblies;
    /// <summary>
    /// Used only by DeleteAllStreams, to log how many rows were removed.
    /// </summary>
    private readonly IEventLogger _eventLogger;
    private readonly EventStoreDbAccess _dbAccess;

    public MsSQLEventStore(string connectionString, Assembly[] typeLookupAssemblies, IEventLogger eventLogger)
    {
        _typeLookupAssemblies = typeLookupAssemblies;
        _eventLogger = eventLogger;
        _dbAccess = new EventStoreDbAccess(connectionString);
        // Runs synchronously, so constructing the store needs a reachable database and can change
        // its schema.
        _dbAccess.ApplyActualDatabaseSchema();
    }

    /// <summary>
    /// Builds raw SQL with numbered placeholders, which FromSqlRaw turns into database parameters.
    /// Each optional filter takes the next index, equal to the parameter count before its value is
    /// added. For example, with upToDateUTC and a property filter but no fromDateUTC, the date gets
    /// {2} and the property value gets {3}.
    /// </summary>
    private async Task<IEnumerable<Event>> GetEventsForAggregate<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken, DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, int? maxEventsCount = null, (string DataPropertyName, string DataPropertyValue)? domainEventPropertyFilter = null)
    {
        await using var context = _dbAccess.CreateDbContext();

        var aggregateTypeName = typeof(TAggregate).Name;
        // In this interpolated string, doubled braces produce the literal {0} and {1}
        // placeholders. The aggregate type is matched by short class name, without the namespace.
        var sb = new StringBuilder($@"
                                                    SELECT e.*
                                                    FROM [eventstore].[Events] AS e
                                                    INNER JOIN [eventstore].[Aggregates] AS a ON e.[AggregateID] = a.[ID]
                                                    WHERE 
                                                    e.[AggregateID] = {{0}}
                                                    AND a.[Type] = {{1}}
                                                    AND e.[IsArchived] = 0
                                                 ");
        var parameters = new List<Object> { aggregateID, aggregateTypeName };
        if (upToDateUTC.HasValue)
        {
            // Triple braces produce a literal placeholder around the current count, such as {2}.
            sb.Append($@" AND e.[{nameof(Event.DateCreated)}] <= {{{parameters.Count}}} ");
            parameters.Add(upToDateUTC.Value);
        }
        if (fromDateUTC.HasValue)
        {
            sb.Append($@" AND e.[{nameof(Event.DateCreated)}] >= {{{parameters.Count}}} ");
            parameters.Add(fromDateUTC.Value);
        }
        if (domainEventPropertyFilter.HasValue)
        {
            // The property name goes into the JSON path text rather than into a parameter. Single
            // quotes are doubled for the SQL literal, and braces are doubled so FromSqlRaw does
            // not read them as placeholders.
            var safePropertyName = domainEventPropertyFilter.Value.DataPropertyName?.Replace("'", "''").Replace("{", "{{").Replace("}", "}}");
            // JSON_VALUE extracts the scalar at that path and compares it, as text, with the
            // parameter value.
            sb.Append($@" AND JSON_VALUE(e.[{nameof(Event.Data)}], '$.{safePropertyName}') = {{{parameters.Count}}} ");
            parameters.Add(domainEventPropertyFilter.Value.DataPropertyValue);
        }

        var query = context.Events.FromSqlRaw(sb.ToString(), parameters.ToArray());

        // With a maximum count, the newest N events by DateCreated are taken in SQL; without one,
        // the row order is not specified.
        var events = maxEventsCount.HasValue
            ? await query.OrderByDescending(q => q.DateCreated).Take(maxEventsCount.Value).ToArrayAsync(cancellationToken)
            : await query.ToArrayAsync(cancellationToken);

        return events;
    }

    private async Task<IEnumerable<RawEvent>> LoadRawEventsFromDateFor<TAggregate>(Guid aggregateID, string tenantCode, DateTime? fromDateUTC, CancellationToken cancellationToken)
    {
        var events = await GetEventsForAggregate<TAggregate>(aggregateID, tenantCode, cancellationToken, fromDateUTC);
        // The projection is lazy, so each JSON payload is parsed only when the caller enumerates
        // the result. The rows are already in memory, so the disposed context is not used at that
        // point.
        return events.Select(e =>
        {
            // EventName comes from the payload when the payload has that key; otherwise the stored
            // full type name is used.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(e.Data)!;

            return new RawEvent()
            {
                ID = e.ID,
                AggregateID = e.AggregateID,
                Created = e.DateCreated,
                CreatedBy = e.CreatedBy,
                EventName = data.ContainsKey("EventName") ? data.GetSafeStringValue("EventName") : e.Type,
                IsArchived = e.IsArchived,
                Data = data
            };
        });
    }

    public async Task<IEnumerable<string>> GetIDListOf<TAggregate>(string tenantCode, CancellationToken cancellationToken)
    {
        await using var context = _dbAccess.CreateDbContext();

        string aggregateTypeName = typeof(TAggregate).Name;
        // Aggregates are matched by the short class name only, and the IDs are returned as
        // strings.
        var idsList = await context.Aggregates.AsNoTracking().Where(q => q.Type == aggregateTypeName).Select(q => q.ID).ToArrayAsync(cancellationToken);

        return idsList.Select(id => id.ToString());
    }

    public async Task<IEnumerable<RawEvent>> LoadRawEventsFor<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        return await LoadRawEventsFromDateFor<TAggregate>(aggregateID, tenantCode, null, cancellationToken);
    }

    public async Task<IEnumerable<DomainEvent>> FindEvents<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken, DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, (string DataPropertyName, string DataPropertyValue)? domainEventPropertyFilter = null, int? maxEventsCount = null, ListSortDirection listSortDirection = ListSortDirection.Ascending)
    {
        var events = await GetEventsForAggregate<TAggregate>(aggregateID, tenantCode, cancellationToken, fromDateUTC, upToDateUTC, maxEventsCount, domainEventPropertyFilter);
        // Sorting happens in memory after the fetch. With maxEventsCount, the newest N are chosen
        // first and then ordered by the requested direction.
        return listSortDirection == ListSortDirection.Ascending
            ? events.OrderBy(x => x.DateCreated).Select(q => DbEventToDomainEvent(q))
            : events.OrderByDescending(x => x.DateCreated).Select(q => DbEventToDomainEvent(q));
    }

    public async Task ArchiveEvent(Guid eventID, CancellationToken cancellationToken)
    {
        await using var context = _dbAccess.CreateDbContext();
        var existingEvent = await context.Events.FirstOrDefaultAsync(q => q.ID == eventID, cancellationToken);
        // An unknown ID is ignored. Once archived, the event disappears from every read method
        // here, because they all filter IsArchived = 0.
        if (existingEvent != null)
        {
            existingEvent.IsArchived = true;
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task DeleteAggregate<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        await using var context = _dbAccess.CreateDbContext();

        // The aggregate is looked up by ID alone; the TAggregate type is not compared.
        var aggregate = await context.Aggregates.FirstOrDefaultAsync(a => a.ID == aggregateID, cancellationToken);
        if (aggregate != null)
        {
            context.Aggregates.Remove(aggregate);
            cancellationToken.ThrowIfCancellationRequested();
            if (!cancellationToken.IsCancellationRequested)
            {
                await context.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public async Task<bool> AggregateStreamExists<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken)
    {
        // An aggregate whose events are all archived counts as missing. Any stops after the first
        // element, so at most one event is deserialized.
        return (await FindEvents<TAggregate>(aggregateID, tenantCode, cancellationToken)).Any();
    }

    public async Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents, CancellationToken cancellationToken, bool shouldThrowOnFailure = false)
    {
        await using var context = _dbAccess.CreateDbContext();

        // The transaction covers the aggregate insert and the event inserts. If commit is not
        // reached, because of an exception or cancellation, disposing it rolls back both.
        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        await using var __ = transaction.ConfigureAwait(false);

        // AllAsync is true only when no row has this ID, so the aggregate row is inserted once, on
        // the first save. Its DateCreated is left at default for the context to fill.
        if (await context.Aggregates.AllAsync(q => q.ID != aggregateID, cancellationToken))
        {
            context.Aggregates.Add(new DataAccess.Aggregate() { ID = aggregateID, Type = typeof(TAggregate).Name });
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!cancellationToken.IsCancellationRequested)
        {
            // A DomainEvent whose Created is default gets the save time from the context.
            context.Events.AddRange(newEvents.Select(q =>
            new DataAccess.Event()
            {
                ID = q.ID,
                AggregateID = aggregateID,
                Type = q.GetType().FullName!,
                DateCreated = q.Created,
                CreatedBy = q.CreatedBy,
                IsArchived = q.IsArchived,
                Data = JsonConvert.SerializeObject(q)
            }));

            await context.SaveChangesAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!cancellationToken.IsCancellationRequested)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
    }

    public Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents, ulong expectedVersion, CancellationToken cancellationToken, bool shouldThrowOnFailure = false)
    {
        throw new NotImplementedException("expectedVersion tracking not supported...yet");
    }

    public string AboutMe
    {
        get
        {
            using var context = _dbAccess.CreateDbContext();
            // The result is built from the context's connection string with its Password entry
            // removed.
            var connectionString = new SqlConnectionStringBuilder(context.Database.GetConnectionString());
            connectionString.Remove("Password");
            return $"MsSQLEventStore ConnectionString: {connectionString}";
        }
    }

    private DomainEvent DbEventToDomainEvent(DataAccess.Event e)
    {
        var type = GetTypeFromFullName(e.Type);
        // The type is resolved from the stored name, and an exception is thrown if no configured
        // assembly has it.
        if (JsonConvert.DeserializeObject(e.Data, type!) is not DomainEvent domainEvent)
        {
            throw new Exception("Event Invalid");
        }
        else
        {
            // Column values override the matching JSON fields. For example, ArchiveEvent changes
            // only the column, so the JSON may still say IsArchived is false.
            domainEvent.AggregateID = e.AggregateID;
            domainEvent.ID = e.ID;
            domainEvent.Created = e.DateCreated;
            domainEvent.CreatedBy = e.CreatedBy;
            domainEvent.IsArchived = e.IsArchived;
            return domainEvent;
        }
    }

    private Type GetTypeFromFullName(string fullClassName)
    {
        foreach (var assembly in _typeLookupAssemblies)
        {
            // This does not throw and is case-sensitive; the first assembly that contains the type
            // wins.
            var t = assembly.GetType(fullClassName, false, false);
            if (t != null)
            {
                return t;
            }
        }
        throw new Exception("Type " + fullClassName + " was not found in any specified assemblies");
    }

    public async Task DeleteAllStreams<TAggregate>(string startingWith, string tenantCode, CancellationToken cancellationToken)
    {
        await using var context = _dbAccess.CreateDbContext();

        string aggregateTypeName = typeof(TAggregate).Name;
        // Runs one server-side DELETE, so SaveChanges hooks are not involved. A row matches when
        // tenantCode, type and ID joined by hyphens begins with startingWith. For example, tenant
        // "t1" and type "Order" produce "t1-Order-<id>", so the prefix "t1-Order-" matches every
        // Order aggregate of that tenant.
        var affectedRows = await context.Aggregates.AsNoTracking().Where(q => q.Type == aggregateTypeName && (tenantCode + "-" + q.Type + "-" + q.ID.ToString()).StartsWith(startingWith)).ExecuteDeleteAsync(cancellationToken);
        _eventLogger.AddToSystemLog($"Deleted {affectedRows} aggregate streams", LogMetaData.Create(tenantCode));
    }

    public Task CopyStreams<TAggregate>(string targetEventStoreConnectionString, Guid aggregateID, string tenantCode, string matchPattern, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}
