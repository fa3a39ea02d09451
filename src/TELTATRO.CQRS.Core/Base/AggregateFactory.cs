/*
 * Builds aggregates through the dependency-injection container and rebuilds their state from an
 * event store. The CreateInstance overloads let ActivatorUtilities construct the aggregate, then
 * set its ID. The GetHydrated methods create an instance that way, load its events for a tenant
 * from IEventStore and replay them through Aggregate.ApplyEvents. Some variants also return the
 * final event of the loaded stream, which is null when the stream is empty. The debugging variant
 * logs the event type names before replay and the applied count after.
 */
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.CQRS.Core.Base;

public static class AggregateFactory
{
    public static T CreateInstance<T>(IServiceProvider serviceProvider, Guid aggregateID)
        where T : Aggregate
    {
        // Constructor parameters are resolved from serviceProvider, and the ID is set only after
        // construction, so a constructor cannot see it yet.
        var aggregate = ActivatorUtilities.CreateInstance<T>(serviceProvider);
        aggregate.AggregateID = aggregateID;

        return aggregate;
    }

    public static Aggregate CreateInstance(IServiceProvider serviceProvider, Type aggregateType, Guid aggregateID)
    {
        var aggregate = (Aggregate)ActivatorUtilities.CreateInstance(serviceProvider, aggregateType);
        aggregate.AggregateID = aggregateID;

        return aggregate;
    }

    public static async Task<T> GetHydratedAggregate<T>(Guid aggregateID, string? tenantCode, IEventStore eventStore, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        where T : Aggregate
    {
        var agg = CreateInstance<T>(serviceProvider, aggregateID);
        var events = await eventStore.FindEvents<T>(aggregateID, tenantCode, cancellationToken);

        agg.ApplyEvents(events);

        return agg;
    }

    public static async Task<(T aggregate, DomainEvent lastEvent)> GetHydratedAggregateWithLastEvent<T>(Guid aggregateID, string tenantCode, IEventStore eventStore, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        where T : Aggregate
    {
        var agg = CreateInstance<T>(serviceProvider, aggregateID);
        var events = await eventStore.FindEvents<T>(aggregateID, tenantCode, cancellationToken);
        // Materialising once lets the events be read twice, for the last event and for replay,
        // without enumerating the store result again.
        var eventList = events.ToList();
        var lastEvent = eventList.LastOrDefault();

        agg.ApplyEvents(eventList);

        return (agg, lastEvent);
    }

    public static async Task<(T aggregate, DomainEvent lastEvent)> GetHydratedAggregateWithLastEventWithDebugging<T>(Guid aggregateID, string tenantCode, IEventStore eventStore, IServiceProvider serviceProvider, IErrorLogger errorLogger, CancellationToken cancellationToken)
        where T : Aggregate
    {
        var agg = CreateInstance<T>(serviceProvider, aggregateID);
        var events = await eventStore.FindEvents<T>(aggregateID, tenantCode, cancellationToken);
        var eventList = events.ToList();
        var lastEvent = eventList.LastOrDefault();
        string eventListCSV = string.Join(", ", eventList.Select(e => e.GetType().Name));

        errorLogger.AddToSystemLog($"{nameof(GetHydratedAggregateWithLastEventWithDebugging)}: Applying events found on Aggregate '{typeof(T).Name}' with ID '{aggregateID}' -- {eventListCSV}",
            LogMetaData.Create(tenantCode, aggregateID));

        agg.ApplyEvents(eventList);

        // NumberOfEventsLoaded counts only events the aggregate applied, so a value below the
        // logged list length shows event types it ignored.
        errorLogger.AddToSystemLog($"{nameof(GetHydratedAggregateWithLastEventWithDebugging)}: NumberOfEventsLoaded = {agg.NumberOfEventsLoaded} on aggregate '{typeof(T).Name}' with ID '{aggregateID}'",
                LogMetaData.Create(tenantCode, aggregateID));


        return (agg, lastEvent);
    }
}
