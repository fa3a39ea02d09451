/*
 * Holds whether to send a notification and which channel to use.
 */
namespace TELTATRO.CQRS.Core.EnrichedEvents.Parts;

public class NotificationMetadata
{
	public bool ShouldNotify { get; set; }
	public CommunicationChannelType CommunicationChannelType { get; set; }
}
