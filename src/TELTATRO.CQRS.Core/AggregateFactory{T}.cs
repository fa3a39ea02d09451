using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.Exceptions;

namespace TELTATRO.CQRS.Core
{
    /// <summary>
    /// Thread-safe singleton that streams stored events through an aggregate to produce
    /// its current in-memory state (load from history).
    /// </summary>
    public sealed class AggregateFactory<T> where T : Aggregate
    {
        /// <summary>
        /// The default mode of Lazy runs the factory once even under concurrent first access, so
        /// all callers share one instance.
        /// </summary>
        private static readonly Lazy<AggregateFactory<T>> lazy = new Lazy<AggregateFactory<T>>(() => new AggregateFactory<T>());
        public static AggregateFactory<T> Instance { get { return lazy.Value; } }

        /// <summary>
        /// Loads an aggregate by replaying all events for the given ID and tenant.
        /// Returns a fresh empty aggregate if no history exists.
        /// </summary>
        public async Task<T> GetCurrentAggregate(TELTATRO.CQRS.Core.EventStore.IEventStore eventStore, Guid id, string tenantCode, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            // The aggregate is built before its history is read, so an ID with no stored events
            // still yields an instance.
            T aggregate = AggregateFactory.CreateInstance<T>(serviceProvider, id);
            var events = await eventStore.FindEvents<T>(id, tenantCode, cancellationToken);
            aggregate.ApplyEvents(events);
            return aggregate;
        }
    }
}
