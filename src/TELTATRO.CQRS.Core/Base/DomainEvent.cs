/*
 * Base event type: each new instance gets a fresh ID and a UTC creation time, and its properties
 * carry PropertyTag labels.
 */
using TELTATRO.CQRS.Core.Attributes;

namespace TELTATRO.CQRS.Core.Base;

public class DomainEvent
{
    [PropertyTag("id")]
    public Guid ID { get; set; }

    [PropertyTag("aggregate-id")]
    public virtual required Guid AggregateID { get; set; }

    [PropertyTag("header")]
    public virtual DateTime Created { get; set; }

    [PropertyTag("header-nolabel")]
    public string? CreatedBy { get; set; }

    public bool IsArchived { get; set; }

    public DomainEvent()
    {
        ID = Guid.NewGuid();
        Created = DateTime.UtcNow;
    }
}
