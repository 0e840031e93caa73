using System.Xml.Serialization;

namespace S3LocalServer.Responses;

/// <summary>S3's <c>CopyObjectResult</c>: the copy's tag and time.</summary>
[XmlRoot("CopyObjectResult")]
public sealed class CopyObjectResult
{
    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? LastModified { get; set; }

    public string? ETag { get; set; }
}

/// <summary>S3's <c>CopyPartResult</c>: the copied part's tag and time.</summary>
[XmlRoot("CopyPartResult")]
public sealed class CopyPartResult
{
    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? LastModified { get; set; }

    public string? ETag { get; set; }
}
