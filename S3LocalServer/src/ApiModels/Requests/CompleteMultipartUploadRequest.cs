using System.Xml.Serialization;

namespace S3LocalServer.ApiModels.Requests;

/// <summary>
/// S3's <c>CompleteMultipartUpload</c> body: repeated <c>Part</c> elements, in the declared order.
/// Unknown elements are skipped.
/// </summary>
[XmlRoot("CompleteMultipartUpload")]
public sealed class CompleteMultipartUploadRequest
{
    [XmlElement("Part")]
    public List<CompletedPartRequest> Parts { get; set; } = [];
}

/// <summary>One claimed <c>Part</c>: its number and the tag it was stored with.</summary>
public sealed class CompletedPartRequest
{
    public int PartNumber { get; set; }

    public string ETag { get; set; } = string.Empty;

    /// <summary>Accepted and ignored, as are the other checksums clients may send.</summary>
    public string? ChecksumCRC32 { get; set; }

    public string? ChecksumCRC32C { get; set; }

    public string? ChecksumCRC64NVME { get; set; }

    public string? ChecksumSHA1 { get; set; }

    public string? ChecksumSHA256 { get; set; }
}
