/*
 * Replays stored events onto an aggregate. Null events are skipped, and each other event goes to
 * the IApplyEvent implementation for its runtime type. Only applied events raise
 * NumberOfEventsLoaded; the base implementation ignores event types the aggregate does not handle.
 */
using System.Collections.Generic;
using System.Reflection;
using TELTATRO.CQRS.Core.CQRS;

namespace TELTATRO.CQRS.Core.Base;

public class Aggregate
{
    public long NumberOfEventsLoaded { get; internal set; }

    public virtual Guid AggregateID { get; protected internal set; }

    public void ApplyEvents(IEnumerable<DomainEvent> events)
    {
        if (events == null) return;

        foreach (var ev in events)
        {
            if (ev == null) continue;

            // Closing the generic method over the event's runtime type lets ApplyOneEvent test
            // IApplyEvent for the concrete event rather than for DomainEvent.
            var method = GetType()
                .GetMethod("ApplyOneEvent", BindingFlags.NonPublic | BindingFlags.Instance)!
                .MakeGenericMethod(ev.GetType());

            method.Invoke(this, new object[] { ev });
        }
    }

    internal virtual void ApplyOneEvent<TEvent>(TEvent ev)
    {
        if (this is IApplyEvent<TEvent> applier)
        {
            applier.Apply(ev);
            NumberOfEventsLoaded++;
        }
    }
}
