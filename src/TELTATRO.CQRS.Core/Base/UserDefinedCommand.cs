/*
 * Command described at run time by a name, the name of the event it emits, and a keyed payload.
 */
namespace TELTATRO.CQRS.Core.Base;

public class UserDefinedCommand : DomainCommand
{
    public virtual string? CommandName { get; set; }
    public virtual string? EmitsUserDefinedEventName { get; set; }
    public virtual IDictionary<string, object?>? UserData { get; set; }
}
