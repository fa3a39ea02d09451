/*
 * Rebuilds read-model state by replaying stored events through an assembler passed in as a plain
 * object, for one aggregate or for every aggregate ID of the tenant in turn. An event is delivered
 * only when the assembler implements ISubscribeToAsync for that event's runtime type, by closing
 * the generic ExecuteApply over that type through reflection and awaiting it. Events are applied
 * one at a time in the order FindEvents returns them.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.Extensions;

namespace TELTATRO.CQRS.Core.ReadModel
{
    /// <summary>
    /// Replays stored domain events through the assembler's ISubscribeToAsync handlers to rebuild
    /// a read-model from scratch, either for a single aggregate or the entire collection.
    /// </summary>
    public class ReadModelReassembler<TAggregate> where TAggregate : Aggregate, new()
    {
        private readonly IEventStore _eventStore;
        private readonly object _assembler;

        public ReadModelReassembler(IEventStore eventStore, object assembler)
        {
            _eventStore = eventStore;
            _assembler = assembler;
        }

        public async Task ReassembleForAggregate(Guid aggregateID, string tenantCode,
            CancellationToken cancellationToken)
        {
            var events = await _eventStore.FindEvents<TAggregate>(aggregateID, tenantCode, cancellationToken);
            foreach (var domainEvent in events)
            {
                // Cancellation ends the loop quietly between events rather than throwing, leaving
                // the read model partly reassembled.
                if (cancellationToken.IsCancellationRequested) break;
                if (!typeof(ISubscribeToAsync<>).MakeGenericType(domainEvent.GetType()).IsInstanceOfType(_assembler)) continue;
                await (Task)GetType().GetMethod("ExecuteApply")!
                    .MakeGenericMethod(domainEvent.GetType())
                    .Invoke(this, new object[] { _assembler, domainEvent, tenantCode })!;
            }
        }

        public async Task ReassembleEntireCollection(string tenantCode,
            CancellationToken cancellationToken)
        {
            var ids = await _eventStore.GetIDListOf<TAggregate>(tenantCode, cancellationToken);
            foreach (var id in ids)
            {
                await ReassembleForAggregate(id, tenantCode, cancellationToken);
            }
        }

        /// <summary>
        /// Must stay public because the reflective GetMethod lookup searches public members; its
        /// typed parameter lets Apply bind to the closed event type.
        /// </summary>
        public async Task ExecuteApply<TEvent>(ISubscribeToAsync<TEvent> subscriber, TEvent domainEvent, string tenantCode)
        {
            await subscriber.Apply(domainEvent, tenantCode);
        }
    }
}
