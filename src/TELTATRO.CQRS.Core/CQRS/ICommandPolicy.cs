/*
 * Command policies are chosen by command and aggregate type through CanApply. They are then
 * checked with CheckAsync, which gets the aggregate and a possibly null new event. The generic
 * interface adds a typed CheckAsync alongside the untyped one.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.CQRS.Core.CQRS;

public interface ICommandPolicy
{
    bool CanApply(Type commandType, Type aggregateType);

    Task CheckAsync(
        object command,
        Aggregate aggregateAfterApplyingNewEvents,
        DomainEvent? newlyProducedEvent,
        string? tenantCode,
        CancellationToken ct
    );
}

public interface ICommandPolicy<TCommand, TAggregate> : ICommandPolicy
    where TAggregate : Aggregate, new()
{
    Task CheckAsync(
        TCommand command,
        TAggregate aggregateAfterApplyingNewEvents,
        DomainEvent? newlyProducedEvent,
        string? tenantCode,
        CancellationToken ct
    );
}
