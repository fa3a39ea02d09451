/*
 * Event identified at run time by a name, with tags held as CSV text and a keyed payload.
 */
namespace TELTATRO.CQRS.Core.Base;

public class UserDefinedEvent : DomainEvent
{
    public virtual string? EventName { get; set; }
    public virtual string? TagsCSV { get; set; }
    public virtual IDictionary<string, object?>? UserData { get; set; }
}
