using System.Xml.Serialization;
using S3LocalServer.Storage;

namespace S3LocalServer.ApiModels.Responses.Buckets;

/// <summary>S3's <c>ListBucketResult</c> of ListObjects (v1): flat <c>Contents</c> and <c>CommonPrefixes</c>.</summary>
[XmlRoot("ListBucketResult")]
public sealed class ListBucketResult
{
    public string? Name { get; set; }

    public string? Prefix { get; set; }

    public string? Marker { get; set; }

    /// <summary>Null (left out) unless the store gave one.</summary>
    public string? NextMarker { get; set; }

    public int MaxKeys { get; set; }

    /// <summary>Null (left out) when the request named no delimiter.</summary>
    public string? Delimiter { get; set; }

    public bool IsTruncated { get; set; }

    /// <summary><c>url</c> when keys are URL-encoded, else null (left out).</summary>
    public string? EncodingType { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("Contents")]
    public List<Contents>? Contents { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("CommonPrefixes")]
    public List<CommonPrefixes>? CommonPrefixes { get; set; }
}

/// <summary>
/// S3's <c>ListBucketResult</c> of ListObjectsV2: S3 names the root as v1 does.
/// </summary>
[XmlRoot("ListBucketResult")]
public sealed class ListBucketV2Result
{
    public string? Name { get; set; }

    public string? Prefix { get; set; }

    /// <summary>Null (left out) on a first page.</summary>
    public string? ContinuationToken { get; set; }

    /// <summary>Null (left out) on the last page.</summary>
    public string? NextContinuationToken { get; set; }

    public int KeyCount { get; set; }

    public int MaxKeys { get; set; }

    /// <summary>Null (left out) when the request named no delimiter.</summary>
    public string? Delimiter { get; set; }

    /// <summary><c>url</c> when keys are URL-encoded, else null (left out).</summary>
    public string? EncodingType { get; set; }

    public bool IsTruncated { get; set; }

    /// <summary>Null (left out) unless the request named one.</summary>
    public string? StartAfter { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("Contents")]
    public List<Contents>? Contents { get; set; }

    /// <summary>Null when there are none, so no element is written.</summary>
    [XmlElement("CommonPrefixes")]
    public List<CommonPrefixes>? CommonPrefixes { get; set; }
}

/// <summary>One object of a listing, S3's <c>Contents</c> element.</summary>
public sealed class Contents
{
    public string Key { get; set; } = string.Empty;

    /// <summary>As formatted by the controller (ToAmazonFormat).</summary>
    public string? LastModified { get; set; }

    public string? ETag { get; set; }

    public long Size { get; set; }

    /// <summary>Null (left out) when the listing does not carry owners.</summary>
    public Owner? Owner { get; set; }

    public string? StorageClass { get; set; } = "STANDARD";
}

/// <summary>One rolled-up prefix of a listing: <c>CommonPrefixes</c> with a <c>Prefix</c> child.</summary>
public sealed class CommonPrefixes
{
    public CommonPrefixes()
    {
    }

    public CommonPrefixes(string prefix)
    {
        Prefix = prefix;
    }

    public string? Prefix { get; set; }
}
