/*
 * Entity for an aggregate row: its ID, a required type name of up to 512 characters, its creation
 * time and its event rows.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.CQRS.MsSQL.DataAccess;

internal sealed class Aggregate : ICreatable
{
    public Aggregate()
    {
        // Starts with an empty list so events can be added without a null check.
        Events = [];
    }

    public Guid ID { get; set; }

    [Required]
    [MaxLength(512)]
    public string Type { get; set; }

    public DateTime DateCreated { get; set; }

    public List<Event> Events { get; set; }
}
