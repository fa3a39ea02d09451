/*
 * Entity for one stored event: its JSON payload, a required type name, creation metadata, an
 * archive flag, and the ID and navigation of its owning aggregate.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.CQRS.MsSQL.DataAccess;

internal sealed class Event : ICreatable
{
    public Guid ID { get; set; }
    public string Data { get; set; }
    
    [Required]
    [MaxLength(512)]
    public string Type { get; set; }
    
    public DateTime DateCreated { get; set; }

    [MaxLength(256)]
    public string? CreatedBy { get; set; }

    /// <summary>
    /// The event store's read queries filter on this flag, so archived rows stay in the table but
    /// are not returned.
    /// </summary>
    public bool IsArchived { get; set; }
    public Guid AggregateID { get; set; }

    public Aggregate Aggregate { get; set; }
}
