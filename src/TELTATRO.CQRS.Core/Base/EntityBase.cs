/*
 * Base entity whose identity is its ID: equality and hashing use only the ID plus the exact
 * runtime type. This class can archive an entity but offers no way to unarchive it.
 */
namespace TELTATRO.CQRS.Core.Base;

public abstract class EntityBase : IEntity
{
    protected EntityBase(Guid id, bool isArchived)
    {
        // An empty GUID is rejected, with ArgumentNullException, since ID-based equality would
        // make all such entities equal.
        if (id.Equals(Guid.Empty)) throw new ArgumentNullException(nameof(id));

        ID = id;
        IsArchived = isArchived;
    }

    public Guid ID { get; }
    public virtual bool IsArchived { get; private set; }

    public virtual void ArchiveMe()
    {
        IsArchived = true;
    }

    public static bool operator !=(EntityBase? a, EntityBase? b) => !(a == b);

    public static bool operator ==(EntityBase? a, EntityBase? b)
    {
        if (ReferenceEquals(a, null) && ReferenceEquals(b, null)) return true;
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;

        return a.Equals(b);
    }

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(obj as EntityBase, null)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Two objects of different runtime types are unequal even with the same ID, though their
        // hash codes still match.
        if (GetType() != obj.GetType()) return false;

        var item = (EntityBase)obj;

        return ID.Equals(item.ID);
    }

    public override int GetHashCode() => ID.GetHashCode();
}
