namespace S3LocalServer.Storage;

/// <summary>
/// What the controllers ask of the store behind the gateway: buckets, objects, listings and
/// multipart uploads. Conditions and ranges are decided by the caller and passed in.
/// </summary>
public interface IObjectStore
{
    Task<IReadOnlyList<BucketInfo>> ListBucketsAsync();

    /// <summary>The bucket, or null when there is none of that name.</summary>
    Task<BucketInfo?> GetBucketAsync(string bucket);

    /// <summary>False when the bucket is already there.</summary>
    Task<bool> CreateBucketAsync(string bucket);

    Task<BucketDeletion> DeleteBucketAsync(string bucket);

    /// <summary>The object, or null when the bucket or the key is missing.</summary>
    Task<ObjectInfo?> HeadAsync(string bucket, string key);

    /// <summary>The bytes from offset, length of them, or null when the object is missing.</summary>
    Task<Stream?> OpenReadAsync(string bucket, string key, long offset, long length);

    /// <summary>The object written, or null when there is no such bucket.</summary>
    Task<ObjectInfo?> WriteAsync(string bucket, string key, Stream content, ObjectMetadata metadata, WriteCondition condition);

    Task<bool> DeleteAsync(string bucket, string key, WriteCondition condition);

    /// <summary>The copy, or null when the source is missing. A null replacement copies the source's metadata.</summary>
    Task<ObjectInfo?> CopyAsync(string sourceBucket, string sourceKey, string targetBucket, string targetKey, ObjectMetadata? replacement, WriteCondition condition);

    /// <summary>One page of the bucket's keys, or null when there is no such bucket.</summary>
    Task<ListPage?> ListAsync(string bucket, string? prefix, string? delimiter, string? startAfter, string? continuationToken, int maxKeys);

    /// <summary>The new upload's id, or null when there is no such bucket.</summary>
    Task<string?> CreateUploadAsync(string bucket, string key, ObjectMetadata metadata);

    /// <summary>The part's ETag, or null when there is no such upload.</summary>
    Task<string?> WritePartAsync(string uploadId, int partNumber, Stream content);

    /// <summary>The part's ETag, or null when there is no such upload.</summary>
    Task<string?> CopyPartAsync(string uploadId, int partNumber, string sourceBucket, string sourceKey, long offset, long? length);

    /// <summary>The parts held so far, or null when there is no such upload.</summary>
    Task<IReadOnlyList<UploadPartInfo>?> ListPartsAsync(string uploadId);

    Task<IReadOnlyList<UploadInfo>> ListUploadsAsync(string bucket);

    /// <summary>The object the parts make, or null when there is no such upload.</summary>
    Task<ObjectInfo?> CompleteUploadAsync(string uploadId, IReadOnlyList<int> partNumbers, WriteCondition condition);

    /// <summary>False when there is no such upload.</summary>
    Task<bool> AbortUploadAsync(string uploadId);
}

public sealed class BucketInfo
{
    public string Name { get; set; } = string.Empty;
    public DateTime CreationDate { get; set; }
}

public sealed class ObjectInfo
{
    public string Key { get; set; } = string.Empty;
    public long Size { get; set; }
    public string ETag { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
    public ObjectMetadata Metadata { get; set; } = new();
}

public sealed class ObjectMetadata
{
    public string ContentType { get; set; } = "binary/octet-stream";

    /// <summary>The x-amz-meta-* values, by their lowercased names without the prefix.</summary>
    public IReadOnlyDictionary<string, string> UserMetadata { get; set; } = new Dictionary<string, string>();
}

/// <summary>One page of a listing. <c>new ListPage()</c> is an empty one.</summary>
public sealed class ListPage
{
    public IReadOnlyList<ObjectInfo> Objects { get; set; } = [];
    public IReadOnlyList<string> CommonPrefixes { get; set; } = [];
    public bool IsTruncated { get; set; }
    public string? NextMarker { get; set; }
    public string? NextContinuationToken { get; set; }
}

public sealed class UploadInfo
{
    public string UploadId { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public DateTime Initiated { get; set; }
}

public sealed class UploadPartInfo
{
    public int PartNumber { get; set; }
    public long Size { get; set; }
    public string ETag { get; set; } = string.Empty;
    public DateTime LastModified { get; set; }
}

public enum BucketDeletion
{
    Deleted,
    NotFound,
    NotEmpty
}

/// <summary>The S3 owner element: who a listing or an ACL names.</summary>
public sealed class Owner
{
    public string ID { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
