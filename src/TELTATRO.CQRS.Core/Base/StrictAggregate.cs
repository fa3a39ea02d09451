using TELTATRO.CQRS.Core.CQRS;

namespace TELTATRO.CQRS.Core.Base;

// Aggregate which throws if no ApplyEvent is implemented for an event
public class StrictAggregate<T> : Aggregate where T : class, new()
{
    /// <summary>
    /// Unlike the base class, a missing applier throws and stops replay. Events applied before it
    /// stay applied and counted.
    /// </summary>
    internal override void ApplyOneEvent<TEvent>(TEvent ev)
    {
        if (this is not IApplyEvent<TEvent> applier)
        {
            throw new InvalidOperationException(
                $"Aggregate {GetType().Name} does not know how to apply event {ev.GetType().Name}");
        }
        applier.Apply(ev);
        NumberOfEventsLoaded++;
    }
}
