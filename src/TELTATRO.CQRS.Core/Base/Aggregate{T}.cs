/*
 * Replays domain events onto an aggregate, routing each non-null event by reflection to a handler
 * chosen by the event's runtime type and counting the events applied.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TELTATRO.CQRS.Core.CQRS;

namespace TELTATRO.CQRS.Core.Base
{
    public class Aggregate<T> where T : class, new()
    {
        public int NumberOfEventsLoaded { get;  internal set; }
        public virtual Guid AggregateID { get;  protected internal set; }


        public void ApplyEvents(IEnumerable<DomainEvent> events)
        {
            if (events == null)
                return;
            foreach (var ev in events)
            {
                if (ev != null)
                {
                    // Closing the generic method over ev.GetType() rather than DomainEvent lets
                    // the IApplyEvent check match the concrete event type.
                    this.GetType()
                        .GetMethod("ApplyOneEvent",
                            BindingFlags.NonPublic | BindingFlags.Instance)
                        .MakeGenericMethod(ev.GetType())
                        .Invoke(this, new object[] { ev });
                }
            }
        }

        internal virtual void ApplyOneEvent<TEvent>(TEvent ev)
        {

            // Events with no matching IApplyEvent handler are ignored and not counted.
            if (this is IApplyEvent<TEvent> ae)
            {
                // Apply the event
                ae.Apply(ev);
                NumberOfEventsLoaded += 1;
            }
        }
    }
}
