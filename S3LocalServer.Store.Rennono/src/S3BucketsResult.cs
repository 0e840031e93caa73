/*
 * Wraps a bucket list; Buckets starts as an empty array, never null.
 */
namespace S3LocalServer.Storage.Rennono;

public sealed class S3BucketsResult
{
    public S3BucketInfo[] Buckets { get; set; } = [];
}
