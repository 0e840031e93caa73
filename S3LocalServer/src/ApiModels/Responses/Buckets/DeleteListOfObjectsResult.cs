using System.Xml.Serialization;

namespace S3LocalServer.ApiModels.Responses.Buckets;

/// <summary>S3's <c>DeleteResult</c> of DeleteObjects: flat <c>Deleted</c> and <c>Error</c> elements.</summary>
[XmlRoot("DeleteResult")]
public sealed class DeleteListOfObjectsResult
{
    /// <summary>Null when there are none (or in Quiet mode), so no element is written.</summary>
    [XmlElement("Deleted")]
    public List<DeletedResult>? Deleted { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("Error")]
    public List<DeleteErrorResult>? Errors { get; set; }
}

/// <summary>One key deleted.</summary>
public sealed class DeletedResult
{
    public string Key { get; set; } = string.Empty;
}

/// <summary>One key that could not be deleted, with its S3 code.</summary>
public sealed class DeleteErrorResult
{
    public string Key { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string? Message { get; set; }
}
