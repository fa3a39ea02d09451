/*
 * Attribute that attaches one free-form string tag to a property.
 */
namespace TELTATRO.CQRS.Core.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class PropertyTagAttribute : Attribute
{
    public readonly string Tag;
    public PropertyTagAttribute(string tag) { Tag = tag; }
}
