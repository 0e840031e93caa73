using System.Xml.Serialization;

namespace S3LocalServer.ApiModels.Responses.Buckets;

/// <summary>S3's <c>LocationConstraint</c>, empty: the default region.</summary>
[XmlRoot("LocationConstraint")]
public sealed class LocationConstraintResult
{
}

/// <summary>S3's <c>VersioningConfiguration</c>, empty: versioning was never enabled.</summary>
[XmlRoot("VersioningConfiguration")]
public sealed class VersioningConfigurationResult
{
}

/// <summary>S3's <c>ListVersionsResult</c>: an empty, complete listing.</summary>
[XmlRoot("ListVersionsResult")]
public sealed class ListVersionsResult
{
    public int MaxKeys { get; set; } = 1000;

    public bool IsTruncated { get; set; }
}
