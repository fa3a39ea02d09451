/*
 * A domain event that also carries settings for whether and how to notify.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EnrichedEvents.Parts;

namespace TELTATRO.CQRS.Core.EnrichedEvents;

public class DomainEventWithNotification : DomainEvent
{
	public NotificationMetadata NotificationMetadata { get; set; }
}
