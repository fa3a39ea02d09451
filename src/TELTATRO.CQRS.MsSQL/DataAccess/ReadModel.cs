/*
 * Entity for a stored read model: a required entity name of up to 256 characters, required data
 * text, and creation and update times filled in by the context on save.
 */
using System.ComponentModel.DataAnnotations;

namespace TELTATRO.CQRS.MsSQL.DataAccess
{
    public sealed class ReadModel : IModifiable, ICreatable
    {
        public Guid ID { get; set; }

        [Required]
        [MaxLength(256)]
        public string EntityName { get; set; }

        [Required]
        public string Data { get; set; }

        public DateTime DateCreated { get; set; }
        public DateTime DateUpdated { get; set; }
    }
}
