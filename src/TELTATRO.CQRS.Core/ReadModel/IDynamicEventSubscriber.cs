/*
 * Subscriber given the event types to follow along with a dispatcher, then handed each event with
 * its tenant code.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;

namespace TELTATRO.CQRS.Core.ReadModel;

public interface IDynamicEventSubscriber
{
    void SubscribeTo(ICollection<Type> eventTypes, IMessageDispatcher dispatcher, string? tenantCode);
    Task Apply(DomainEvent domainEvent, string? tenantCode);
}
