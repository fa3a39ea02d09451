/*
 * Base for a policy bound to exactly one command type and one aggregate type. Subclasses write the
 * typed CheckAsync, while callers holding only object and Aggregate use the non-generic interface,
 * which casts and forwards to it.
 */
using TELTATRO.CQRS.Core.Base;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.CQRS.Core.CQRS
{
    public abstract class CommandPolicyBase<TCommand, TAggregate>
        : ICommandPolicy<TCommand, TAggregate>
        where TAggregate : Aggregate, new()
    {

        public abstract Task CheckAsync(TCommand command, TAggregate aggregateAfterApplyingNewEvents, DomainEvent newlyProducedEvent, string tenantCode, CancellationToken ct);


        // Non-generic
        public bool CanApply(Type commandType, Type aggregateType)
        {
            // Exact type equality, so a subclass of TCommand or TAggregate gives false.
            return commandType == typeof(TCommand) && aggregateType == typeof(TAggregate);
        }

        // Explicit interface implementation for non-generic CheckAsync
        Task ICommandPolicy.CheckAsync(object command, Aggregate aggregateAfterApplyingNewEvents, DomainEvent newlyProducedEvent, string tenantCode, CancellationToken ct)
        {
            // When the command or aggregate has another type, the check is skipped and a completed
            // task is returned rather than an exception thrown.
            if (command is TCommand cmd && aggregateAfterApplyingNewEvents is TAggregate agg)
                return CheckAsync(cmd, agg, newlyProducedEvent, tenantCode, ct);

            return Task.CompletedTask;
        }
    }

}
