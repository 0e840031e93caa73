using System.Xml.Serialization;

namespace S3LocalServer.Responses;

/// <summary>S3's <c>Tagging</c>: an object's tag set, always empty here.</summary>
[XmlRoot("Tagging")]
public sealed class TaggingResult
{
    /// <summary>The <c>TagSet</c> wrapper, written even when empty.</summary>
    [XmlArray("TagSet")]
    [XmlArrayItem("Tag")]
    public List<TagResult> TagSet { get; set; } = [];
}

/// <summary>One <c>Tag</c> of a tag set.</summary>
public sealed class TagResult
{
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
