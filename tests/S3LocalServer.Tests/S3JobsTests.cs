/*
 * Runs S3 operations through the AWS SDK against a gateway joined to the Rennono fixture. Each
 * test serves a new token folder for an account and works under a per-test key prefix in the
 * shared hubs. The operations are buckets, objects, listings, folder markers, copies, batch
 * deletes, multipart uploads, conditional writes and subresources. Refusals go through
 * Rennono.RefusedAsync, which checks the HTTP status and returns the S3 error code.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;

namespace S3LocalServer.Tests;

/// <summary>
/// The S3 jobs through the AWS SDK, a gateway and the Rennono stand-in, as the program joins them.
/// </summary>
[Collection(nameof(Rennono))]
public sealed class S3JobsTests(Rennono rennono)
{
    /// <summary>
    /// A fresh eight-character prefix per test instance keeps keys and made buckets apart from
    /// other tests.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Buckets_are_listed_made_and_deleted_and_a_full_one_is_kept()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var names = (await s3.ListBucketsAsync()).Buckets.Select(b => b.BucketName).ToArray();
        // The account's hubs appear as buckets.
        Assert.Contains("alpha", names);
        Assert.Contains("beta", names);

        var made = "made-" + _run;
        await s3.PutBucketAsync(made);
        Assert.Equal(HttpStatusCode.OK, (await s3.GetBucketLocationAsync(made)).HttpStatusCode);
        // Making the same bucket again is a 409 conflict, because the account already owns it.
        Assert.Equal("BucketAlreadyOwnedByYou", await Rennono.RefusedAsync(() => s3.PutBucketAsync(made), HttpStatusCode.Conflict));

        await Rennono.PutAsync(s3, made, "dir/kept.txt", "kept");
        // A bucket holding an object cannot be deleted.
        Assert.Equal("BucketNotEmpty", await Rennono.RefusedAsync(() => s3.DeleteBucketAsync(made), HttpStatusCode.Conflict));
        await s3.DeleteObjectAsync(made, "dir/kept.txt");
        // The folder dir/, left after writing dir/kept.txt, is deleted as well. Only then does the
        // bucket delete succeed.
        await s3.DeleteObjectAsync(made, "dir/");
        await s3.DeleteBucketAsync(made);
        Assert.DoesNotContain(made, (await s3.ListBucketsAsync()).Buckets.Select(b => b.BucketName));
        // Once deleted, the bucket is unknown to listings.
        Assert.Equal("NoSuchBucket", await Rennono.RefusedAsync(() => s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = made }), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task An_object_is_written_read_whole_and_in_part_and_deleted()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var key = $"objects/{_run}/greeting.txt";
        // MD5Digest is the base64 MD5 of the body, which the gateway checks against what it
        // receives.
        var put = new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "hello world", ContentType = "text/plain", MD5Digest = Convert.ToBase64String(MD5.HashData("hello world"u8)) };
        put.Metadata.Add("color", "blue");
        var written = await s3.PutObjectAsync(put);
        Assert.Equal($"\"{Convert.ToHexStringLower(MD5.HashData("hello world"u8))}\"", written.ETag);

        Assert.Equal("hello world", await Rennono.TextAsync(s3, "alpha", key));
        // The range is inclusive. Bytes 6 to 10 of "hello world" are "world", five bytes after the
        // space at 5.
        Assert.Equal("world", await Rennono.TextAsync(s3, "alpha", key, "bytes=6-10"));
        var head = await s3.GetObjectMetadataAsync("alpha", key);
        // A HEAD request returns the 11-byte length, content type, user metadata and the same ETag
        // the put gave.
        Assert.Equal((11L, "text/plain", "blue", written.ETag), (head.ContentLength, head.Headers.ContentType, head.Metadata["color"], head.ETag));

        // The digest is taken over "other" while the body is "hello", so the put fails with
        // BadDigest.
        var bad = new PutObjectRequest { BucketName = "alpha", Key = key + ".bad", ContentBody = "hello", MD5Digest = Convert.ToBase64String(MD5.HashData("other"u8)) };
        Assert.Equal("BadDigest", await Rennono.RefusedAsync(() => s3.PutObjectAsync(bad), HttpStatusCode.BadRequest));
        // Nothing is stored under the key after the digest is refused.
        Assert.Equal("NoSuchKey", await Rennono.RefusedAsync(() => Rennono.TextAsync(s3, "alpha", key + ".bad"), HttpStatusCode.NotFound));

        await s3.DeleteObjectAsync("alpha", key);
        Assert.Equal("NoSuchKey", await Rennono.RefusedAsync(() => Rennono.TextAsync(s3, "alpha", key), HttpStatusCode.NotFound));
        // A bucket name that matches no hub gives NoSuchBucket, not NoSuchKey.
        Assert.Equal("NoSuchBucket", await Rennono.RefusedAsync(() => Rennono.TextAsync(s3, "no-such-hub", key), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Listings_follow_prefix_delimiter_and_pages_in_both_versions()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var root = $"listing/{_run}/";
        foreach (var key in new[] { "a.txt", "b/1.txt", "b/2.txt", "c.txt" })
            await Rennono.PutAsync(s3, "alpha", root + key, key);

        // With the delimiter, the two files at this level come back as objects, and b/1.txt and
        // b/2.txt roll up into b/.
        var level = await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha", Prefix = root, Delimiter = "/" });
        Assert.Equal([root + "a.txt", root + "c.txt"], level.S3Objects.Select(o => o.Key));
        Assert.Equal([root + "b/"], level.CommonPrefixes);

        var keys = new List<string>();
        // With max-keys 2 and four keys, the loop takes two pages. It ends when
        // NextContinuationToken comes back null.
        var page = new ListObjectsV2Request { BucketName = "alpha", Prefix = root, MaxKeys = 2 };
        do
        {
            var listed = await s3.ListObjectsV2Async(page);
            keys.AddRange(listed.S3Objects.Select(o => o.Key));
            page.ContinuationToken = listed.NextContinuationToken;
        } while (page.ContinuationToken is not null);
        Assert.Equal(["a.txt", "b/1.txt", "b/2.txt", "c.txt"], keys.Select(k => k[root.Length..]));

        // A version 1 marker is exclusive. Starting after b/1.txt leaves b/2.txt and c.txt.
        var v1 = await s3.ListObjectsAsync(new ListObjectsRequest { BucketName = "alpha", Prefix = root, Marker = root + "b/1.txt" });
        Assert.Equal([root + "b/2.txt", root + "c.txt"], v1.S3Objects.Select(o => o.Key));
    }

    [Fact]
    public async Task A_folder_marker_is_put_listed_headed_and_deleted()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var marker = $"markers/{_run}/dir/";
        // An empty body under a key ending in "/" is a folder marker.
        await Rennono.PutAsync(s3, "alpha", marker, "");
        Assert.Equal(0, (await s3.GetObjectMetadataAsync("alpha", marker)).ContentLength);
        var listed = await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha", Prefix = $"markers/{_run}/", Delimiter = "/" });
        // Under a delimiter, the marker shows only as a common prefix, not as an object.
        Assert.Equal([marker], listed.CommonPrefixes);

        await s3.DeleteObjectAsync("alpha", marker);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAnyAsync<AmazonS3Exception>(() => s3.GetObjectMetadataAsync("alpha", marker))).StatusCode);
    }

    [Fact]
    public async Task Copies_within_a_hub_and_across_hubs_keep_or_replace_the_metadata()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var source = $"copies/{_run}/source.txt";
        var put = new PutObjectRequest { BucketName = "alpha", Key = source, ContentBody = "copied bytes" };
        put.Metadata.Add("color", "blue");
        await s3.PutObjectAsync(put);

        // Without a metadata directive, the copy keeps the source's metadata.
        await s3.CopyObjectAsync(new CopyObjectRequest { SourceBucket = "alpha", SourceKey = source, DestinationBucket = "alpha", DestinationKey = source + ".same" });
        Assert.Equal("blue", (await s3.GetObjectMetadataAsync("alpha", source + ".same")).Metadata["color"]);

        // With REPLACE, the copy into the other hub takes the request's metadata instead of the
        // source's.
        var replace = new CopyObjectRequest { SourceBucket = "alpha", SourceKey = source, DestinationBucket = "beta", DestinationKey = source, MetadataDirective = S3MetadataDirective.REPLACE };
        replace.Metadata.Add("color", "red");
        await s3.CopyObjectAsync(replace);
        Assert.Equal("red", (await s3.GetObjectMetadataAsync("beta", source)).Metadata["color"]);
        // The source object's metadata is left unchanged by the replacing copy.
        Assert.Equal("blue", (await s3.GetObjectMetadataAsync("alpha", source)).Metadata["color"]);
        Assert.Equal("copied bytes", await Rennono.TextAsync(s3, "beta", source));
        Assert.Equal("copied bytes", await Rennono.TextAsync(s3, "alpha", source + ".same"));
    }

    [Fact]
    public async Task Several_objects_are_deleted_in_one_request()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        // The third key is never written. It is still sent for deletion.
        var keys = new[] { "one", "two", "never-written" }.Select(k => $"many/{_run}/{k}").ToArray();
        await Rennono.PutAsync(s3, "alpha", keys[0], "1");
        await Rennono.PutAsync(s3, "alpha", keys[1], "2");

        var deleted = await s3.DeleteObjectsAsync(new DeleteObjectsRequest { BucketName = "alpha", Objects = keys.Select(k => new KeyVersion { Key = k }).ToList() });
        // All three keys come back as deleted, including the one that never existed.
        Assert.Equal(keys.Order(), deleted.DeletedObjects.Select(d => d.Key).Order());
        // The null-coalescing guard covers an empty listing, where S3Objects can be null.
        Assert.Empty((await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha", Prefix = $"many/{_run}/" })).S3Objects ?? []);
    }

    [Fact]
    public async Task A_multipart_upload_is_completed_listed_copied_into_and_aborted()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var key = $"multipart/{_run}/big.bin";
        // The first part is 5 MiB plus 17 bytes, above the S3 minimum for a part that is not last.
        // The last part may be small, here 1000 bytes.
        var parts = new[] { RandomNumberGenerator.GetBytes(5 * 1024 * 1024 + 17), RandomNumberGenerator.GetBytes(1000) };
        var started = await s3.InitiateMultipartUploadAsync("alpha", key);
        var tags = new List<PartETag>();
        for (var n = 1; n <= parts.Length; n++)
            tags.Add(new PartETag(n, (await s3.UploadPartAsync(new UploadPartRequest { BucketName = "alpha", Key = key, UploadId = started.UploadId, PartNumber = n, InputStream = new MemoryStream(parts[n - 1]) })).ETag));

        // Parts are listed by number before completion, and the upload appears among the bucket's
        // open uploads.
        Assert.Equal([1, 2], (await s3.ListPartsAsync("alpha", key, started.UploadId)).Parts.Select(p => p.PartNumber ?? 0));
        Assert.Contains(started.UploadId, (await s3.ListMultipartUploadsAsync("alpha")).MultipartUploads.Select(u => u.UploadId));
        await s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest { BucketName = "alpha", Key = key, UploadId = started.UploadId, PartETags = tags });
        using (var whole = await s3.GetObjectAsync("alpha", key))
        using (var bytes = new MemoryStream())
        {
            await whole.ResponseStream.CopyToAsync(bytes);
            // The completed object is exactly the two parts joined in order.
            Assert.Equal(parts[0].Concat(parts[1]), bytes.ToArray());
        }

        var copy = await s3.InitiateMultipartUploadAsync("alpha", key + ".copy");
        // Part 1 is 5,242,897 bytes, indices 0 to 5,242,896. The inclusive range 5,242,880 to
        // 5,242,896 copies its last 17 bytes as the only part of the new upload.
        var copied = await s3.CopyPartAsync(new CopyPartRequest { SourceBucket = "alpha", SourceKey = key, DestinationBucket = "alpha", DestinationKey = key + ".copy", UploadId = copy.UploadId, PartNumber = 1, FirstByte = 5 * 1024 * 1024, LastByte = 5 * 1024 * 1024 + 16 });
        await s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest { BucketName = "alpha", Key = key + ".copy", UploadId = copy.UploadId, PartETags = [new PartETag(1, copied.ETag)] });
        // The single copied part gives a 17-byte object.
        Assert.Equal(17, (await s3.GetObjectMetadataAsync("alpha", key + ".copy")).ContentLength);

        var aborted = await s3.InitiateMultipartUploadAsync("alpha", key + ".aborted");
        await s3.AbortMultipartUploadAsync("alpha", key + ".aborted", aborted.UploadId);
        // After an abort, the upload id is unknown.
        Assert.Equal("NoSuchUpload", await Rennono.RefusedAsync(() => s3.ListPartsAsync("alpha", key + ".aborted", aborted.UploadId), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Writes_under_if_none_match_and_if_match_hold_their_conditions()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var key = $"conditions/{_run}/x.txt";
        // If-None-Match "*" lets the first write through, because the key does not exist yet. The
        // repeat is refused with 412.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "first", IfNoneMatch = "*" });
        Assert.Equal("PreconditionFailed", await Rennono.RefusedAsync(() => s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "again", IfNoneMatch = "*" }), HttpStatusCode.PreconditionFailed));

        var tag = (await s3.GetObjectMetadataAsync("alpha", key)).ETag;
        // If-Match with an ETag that the stored object does not have is refused. The write with
        // the current ETag succeeds.
        Assert.Equal("PreconditionFailed", await Rennono.RefusedAsync(() => s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "stale", IfMatch = "\"0123456789abcdef0123456789abcdef\"" }), HttpStatusCode.PreconditionFailed));
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "second", IfMatch = tag });
        Assert.Equal("second", await Rennono.TextAsync(s3, "alpha", key));
    }

    [Fact]
    public async Task The_subresources_clients_ask_for_are_answered()
    {
        var (_, s3) = await rennono.ServeAsync("alice");
        var key = $"subresources/{_run}/x.txt";
        await Rennono.PutAsync(s3, "alpha", key, "x");
        // The bucket ACL carries an owner, and the versioning and object tagging requests succeed.
        Assert.NotNull((await s3.GetACLAsync("alpha")).AccessControlList.Owner);
        Assert.Equal(HttpStatusCode.OK, (await s3.GetBucketVersioningAsync("alpha")).HttpStatusCode);
        Assert.Equal(HttpStatusCode.OK, (await s3.GetObjectTaggingAsync(new GetObjectTaggingRequest { BucketName = "alpha", Key = key })).HttpStatusCode);
        // Bucket tagging answers NoSuchTagSet with 404.
        Assert.Equal("NoSuchTagSet", await Rennono.RefusedAsync(() => s3.GetBucketTaggingAsync(new GetBucketTaggingRequest { BucketName = "alpha" }), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task An_object_one_account_writes_is_read_by_the_hubs_central_account()
    {
        var (_, alice) = await rennono.ServeAsync("alice");
        // The second account gets its own gateway and token. The object written through the first
        // account's gateway is read through it.
        var (_, carol) = await rennono.ServeAsync("carol");
        var key = $"shared/{_run}/note.txt";
        await Rennono.PutAsync(alice, "alpha", key, "for the hub");
        Assert.Equal("for the hub", await Rennono.TextAsync(carol, "alpha", key));
    }

    [Fact]
    public async Task Installing_the_service_off_windows_says_it_is_for_windows_only()
    {
        // Console.Error is swapped for a writer and restored in the finally block, so the message
        // can be read without leaving the console redirected for other tests.
        var said = new StringWriter();
        var error = Console.Error;
        Console.SetError(said);
        try
        {
            // Installing the service returns exit code 2 and writes the message to standard error.
            Assert.Equal(2, await Program.Main(["install-service", "--user", "someone", "--port", "9493"]));
        }
        finally
        {
            Console.SetError(error);
        }
        Assert.Contains("A Windows service is for Windows only.", said.ToString());
    }
}
