/*
 * Contract an aggregate implements once for each event type it can replay.
 */
namespace TELTATRO.CQRS.Core.CQRS;

public interface IApplyEvent<in TEvent>
{
    void Apply(TEvent e);
}
