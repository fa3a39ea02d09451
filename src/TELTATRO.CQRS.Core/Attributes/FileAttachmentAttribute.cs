namespace TELTATRO.CQRS.Core.Attributes;

/// <summary>
/// Indicates that a property represents a file attachment.
/// The attribute specifies the names of the properties for:
/// 1) the file's original name,
/// 2) the URL where the file is stored (used/required to download/restore the file),
/// 3) the file's content type.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public class FileAttachmentAttribute : Attribute
{
    /// <summary>
    /// The property name holding the original file name.
    /// </summary>
    public string NamePropertyName { get; }

    /// <summary>
    /// The property name holding the URL where the file is stored.
    /// </summary>
    public string UrlPropertyName { get; }

    /// <summary>
    /// The property name holding the file's content type (e.g. "image/png" or "text/plain").
    /// </summary>
    public string ContentTypePropertyName { get; }

    /// <summary>
    /// The three names are stored as passed, with no check that they are non-empty or that
    /// properties with those names exist on the declaring type.
    /// </summary>
    public FileAttachmentAttribute(string namePropertyName, string urlPropertyName, string contentTypePropertyName)
    {
        NamePropertyName = namePropertyName;
        UrlPropertyName = urlPropertyName;
        ContentTypePropertyName = contentTypePropertyName;
    }
}
