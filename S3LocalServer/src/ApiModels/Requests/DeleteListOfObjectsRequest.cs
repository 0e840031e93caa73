using System.Xml.Serialization;

namespace S3LocalServer.ApiModels.Requests;

/// <summary>
/// S3's <c>Delete</c> body of DeleteObjects: repeated <c>Object</c> elements and <c>Quiet</c>.
/// Unknown elements are skipped.
/// </summary>
[XmlRoot("Delete")]
public sealed class DeleteListOfObjectsRequest
{
    [XmlElement("Object")]
    public List<ObjectIdentifierRequest> Objects { get; set; } = [];

    /// <summary>When true only errors are reported.</summary>
    public bool Quiet { get; set; }
}

/// <summary>One <c>Object</c> to delete, with the conditions it may carry.</summary>
public sealed class ObjectIdentifierRequest
{
    public string Key { get; set; } = string.Empty;

    public string? VersionId { get; set; }

    /// <summary>Null when absent; present means a conditional delete.</summary>
    public string? ETag { get; set; }

    /// <summary>Null when absent (a directory bucket's condition).</summary>
    public string? LastModifiedTime { get; set; }

    /// <summary>Null when absent (a directory bucket's condition).</summary>
    [XmlIgnore]
    public long? Size { get; set; }

    /// <summary>The <c>Size</c> element as read; see <see cref="Size"/>.</summary>
    [XmlElement("Size")]
    public long SizeValue
    {
        get => Size ?? 0;
        set => Size = value;
    }

    /// <summary>XmlSerializer's Specified pattern: the element is there only when Size is.</summary>
    [XmlIgnore]
    public bool SizeValueSpecified
    {
        get => Size.HasValue;
        set
        {
            if (!value)
                Size = null;
        }
    }
}
