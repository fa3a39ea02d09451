/*
 * Stores event streams per aggregate type, aggregate ID and tenant code. It covers listing
 * aggregate IDs, loading raw or typed events, appending events, archiving single events, and
 * deleting, probing or copying streams.
 */
using System.ComponentModel;
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.CQRS.Core.EventStore;

public interface IEventStore
{
    string AboutMe { get; }

    Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, CancellationToken cancellationToken);

    Task<IEnumerable<Guid>> GetRecentIDListOf<TAggregate>(string tenantCode, int daysBack, CancellationToken cancellationToken);

    Task<IEnumerable<Guid>> GetIDListOf<TAggregate>(string tenantCode, DateTime? fromDateUTC, DateTime? toDateUTC, CancellationToken cancellationToken);

    Task<IEnumerable<RawEvent>> LoadRawEventsFor<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken);

    /// <summary>
    /// Every filter after the token is optional; sorting defaults to ascending, and
    /// domainEventPropertyFilter pairs one property name with a string value.
    /// </summary>
    Task<IEnumerable<DomainEvent>> FindEvents<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken, DateTime? fromDateUTC = null, DateTime? upToDateUTC = null, (string propertyName, string value)? domainEventPropertyFilter = null, int? maxEventsCount = null, ListSortDirection listSortDirection = ListSortDirection.Ascending);

    Task SaveEventsFor<TAggregate>(Guid aggregateID, string tenantCode, DomainEvent[] newEvents, CancellationToken cancellationToken, bool shouldThrowOnFailure = false);

    /// <summary>
    /// Unlike the overload above, this one takes an expected stream version and accepts a null
    /// tenant code.
    /// </summary>
    Task SaveEventsFor<TAggregate>(Guid aggregateID, string? tenantCode, DomainEvent[] newEvents, ulong expectedVersion, CancellationToken cancellationToken, bool shouldThrowOnFailure = false);

    Task ArchiveEvent(Guid eventID, CancellationToken cancellationToken);

    Task DeleteAggregate<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken);

    /// <summary>
    /// Works on every stream name starting with the given prefix for the tenant.
    /// </summary>
    Task DeleteAllStreams<TAggregate>(string startingWith, string tenantCode, CancellationToken cancellationToken);

    Task<bool> AggregateStreamExists<TAggregate>(Guid aggregateID, string tenantCode, CancellationToken cancellationToken);

    Task CopyStreams<TAggregate>(string targetEventStoreConnectionString, Guid aggregateID, string tenantCode, string matchPattern, CancellationToken cancellationToken);
}
