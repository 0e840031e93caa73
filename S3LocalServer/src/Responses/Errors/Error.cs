using System.Xml.Serialization;

namespace S3LocalServer.Responses.Errors;

/// <summary>
/// S3's <c>Error</c> body. S3XmlOutputFormatter writes it without a namespace, as S3 does.
/// </summary>
[XmlRoot("Error")]
public sealed class Error
{
    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Resource { get; set; }

    /// <summary>Filled in while formatting, from the x-amz-request-id header.</summary>
    public string? RequestId { get; set; }
}
