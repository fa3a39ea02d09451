/*
 * Channels for sending communications, with one value meaning any or all.
 */
namespace TELTATRO.CQRS.Core.EnrichedEvents.Parts;

public enum CommunicationChannelType
{
    AnyOrAll,
    Email,
    SMS
}
