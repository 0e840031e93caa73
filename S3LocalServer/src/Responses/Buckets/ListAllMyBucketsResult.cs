using System.Xml.Serialization;
using S3LocalServer.Storage;

namespace S3LocalServer.Responses.Buckets;

/// <summary>S3's <c>ListAllMyBucketsResult</c>: the owner and its buckets.</summary>
[XmlRoot("ListAllMyBucketsResult")]
public sealed class ListAllMyBucketsResult
{
    public Owner? Owner { get; set; }

    /// <summary>The <c>Buckets</c> wrapper of <c>Bucket</c> elements.</summary>
    [XmlArray("Buckets")]
    [XmlArrayItem("Bucket")]
    public List<BucketResult>? Buckets { get; set; }
}

/// <summary>One <c>Bucket</c> of the list.</summary>
[XmlType("Bucket")]
public sealed class BucketResult
{
    public string Name { get; set; } = string.Empty;

    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? CreationDate { get; set; }
}
