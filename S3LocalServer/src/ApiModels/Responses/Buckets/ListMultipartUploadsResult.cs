using System.Xml.Serialization;
using S3LocalServer.Storage;

namespace S3LocalServer.ApiModels.Responses.Buckets;

/// <summary>S3's <c>ListMultipartUploadsResult</c>: the uploads in progress, flat <c>Upload</c> elements.</summary>
[XmlRoot("ListMultipartUploadsResult")]
public sealed class ListMultipartUploadsResult
{
    public string? Bucket { get; set; }

    public int MaxUploads { get; set; }

    public bool IsTruncated { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("Upload")]
    public List<UploadResult>? Uploads { get; set; }
}

/// <summary>One <c>Upload</c> in progress.</summary>
[XmlType("Upload")]
public sealed class UploadResult
{
    public string Key { get; set; } = string.Empty;

    public string UploadId { get; set; } = string.Empty;

    public Owner? Owner { get; set; }

    public string? StorageClass { get; set; } = "STANDARD";

    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? Initiated { get; set; }
}
