/*
 * Minimal entity contract: a GUID identity and an archived flag.
 */
namespace TELTATRO.CQRS.Core.Base;

public interface IEntity
{
    Guid ID { get; }
    bool IsArchived { get; }
}
