/*
 * Gives value objects structural equality by reflection. Two instances are equal when their
 * runtime types match and every non-public instance field, gathered up the class hierarchy, holds
 * equal values. GetHashCode folds the same fields, so equal objects hash alike.
 */
using System.Reflection;

namespace TELTATRO.CQRS.Core.Base;

public abstract class ValueObject<T> : IEquatable<T> where T : ValueObject<T>
{
    public bool Equals(T? other)
    {
        // Uses the static == operator below, which yields true here only when other is null.
        if (other == (ValueObject<T>)null) return false;

        var type = GetType();
        var otherType = other.GetType();

        if (type != otherType) return false;

        var fields = GetFields();

        foreach (var field in fields)
        {
            // Field values are compared with their own Equals, so a field of a type that does not
            // override Equals, such as a list, compares by reference.
            var value1 = field.GetValue(other);
            var value2 = field.GetValue(this);

            if (value1 == null)
            {
                if (value2 != null) return false;
            }
            else if (!value1.Equals(value2))
            {
                return false;
            }
        }

        return true;
    }

    public static bool operator !=(ValueObject<T>? x, ValueObject<T>? y) => !(x == y);

    public static bool operator ==(ValueObject<T>? x, ValueObject<T>? y)
    {
        if (ReferenceEquals(x, null) && ReferenceEquals(y, null)) return true;
        if (ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;

        return x.Equals(y);
    }

    public sealed override bool Equals(object? obj)
    {
        if (obj == null) return false;

        var item = obj as T;

        return Equals(item);
    }

    public sealed override int GetHashCode()
    {
        var fields = GetFields();

        const int startValue = 17;
        const int multiplier = 59;

        var hashCode = startValue;

        foreach (var field in fields)
        {
            var value = field.GetValue(this);

            // Null fields are skipped; for example, one field with hash 5 gives 17 * 59 + 5 =
            // 1008.
            if (value != null)
                hashCode = (hashCode * multiplier) + value.GetHashCode();
        }

        return hashCode;
    }

    private IEnumerable<FieldInfo> GetFields()
    {
        var t = GetType();
        var fields = new List<FieldInfo>();

        while (t != typeof(object))
        {
            // Only non-public fields count, which includes auto-property backing fields; public
            // fields are ignored.
            fields.AddRange(t.GetTypeInfo().GetRuntimeFields().Where(x => !x.IsPublic && !x.IsStatic));
            t = t.GetTypeInfo().BaseType;
        }
        return fields;
    }
}
