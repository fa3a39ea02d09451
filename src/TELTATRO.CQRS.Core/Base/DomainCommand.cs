/*
 * Base command with its own fresh ID, a required target aggregate ID and an optional creator.
 */
namespace TELTATRO.CQRS.Core.Base;

public class DomainCommand
{
	public Guid ID { get; set; }
	public virtual required Guid AggregateID { get; set; }
	public virtual string? CreatedBy { get; set; }

	public DomainCommand()
	{
		ID = Guid.NewGuid();
	}
}
