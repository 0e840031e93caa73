using System.Xml.Serialization;
using S3LocalServer.Storage;

namespace S3LocalServer.Responses;

/// <summary>S3's <c>InitiateMultipartUploadResult</c>: the upload just opened.</summary>
[XmlRoot("InitiateMultipartUploadResult")]
public sealed class InitiateMultipartUploadResult
{
    public string? Bucket { get; set; }

    public string? Key { get; set; }

    public string? UploadId { get; set; }
}

/// <summary>S3's <c>CompleteMultipartUploadResult</c>: the object the parts made.</summary>
[XmlRoot("CompleteMultipartUploadResult")]
public sealed class CompleteMultipartUploadResult
{
    public string? Location { get; set; }

    public string? Bucket { get; set; }

    public string? Key { get; set; }

    public string? ETag { get; set; }
}

/// <summary>S3's <c>ListPartsResult</c>: the parts an upload holds, flat <c>Part</c> elements.</summary>
[XmlRoot("ListPartsResult")]
public sealed class ListPartsResult
{
    public string? Bucket { get; set; }

    public string? Key { get; set; }

    public string? UploadId { get; set; }

    public Owner? Owner { get; set; }

    public string? StorageClass { get; set; } = "STANDARD";

    public int PartNumberMarker { get; set; }

    public int NextPartNumberMarker { get; set; }

    public int MaxParts { get; set; }

    public bool IsTruncated { get; set; }

    /// <summary>Null when there are no parts, so no element is written.</summary>
    [XmlElement("Part")]
    public List<PartResult>? Parts { get; set; }
}

/// <summary>One <c>Part</c> of a listing.</summary>
[XmlType("Part")]
public sealed class PartResult
{
    public int PartNumber { get; set; }

    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? LastModified { get; set; }

    public string? ETag { get; set; }

    public long Size { get; set; }
}
