/*
 * Serves S3-style bucket requests on path-style routes: listing all buckets, probing one, listing
 * its objects (v1 and v2), creating, deleting, and deleting many objects in one request. Each
 * action asks the injected IObjectStore and turns its result, or in the batch delete its
 * StoreException, into an XML body or an S3 error result. GetBucket checks the bucket first, then
 * tests subresource query keys in a fixed order before falling through to the object listing.
 * Empty collections are set to null so their XML elements are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using S3LocalServer.ApiModels.Requests;
using S3LocalServer.ApiModels.Responses.Buckets;
using S3LocalServer.Responses;
using S3LocalServer.Responses.Buckets;
using S3LocalServer.Responses.Errors;
using S3LocalServer.Storage;

namespace S3LocalServer.Controllers;

// Bucket-level operations, on the store's path-style host.
[ApiController]
[Produces("application/xml")]
public class BucketsController : S3BaseController
{
    private readonly IObjectStore _store;

    public BucketsController(IObjectStore store) { _store = store; }

    [HttpGet("/")]
    public async Task<IActionResult> ListBuckets()
    {
        var buckets = await _store.ListBucketsAsync();
        // Every bucket is reported under CurrentAccount, and creation dates go through
        // ToAmazonFormat.
        return Ok(new ListAllMyBucketsResult
        {
            Owner = CurrentAccount,
            Buckets = buckets
                .Select(b => new BucketResult { Name = b.Name, CreationDate = b.CreationDate.ToAmazonFormat() })
                .ToList()
        });
    }

    [HttpHead("/{bucketName}")]
    public async Task<IActionResult> HeadBucket(string bucketName)
    {
        // A missing bucket gets the NoSuchBucket error result; a present one gets no body.
        var bucket = await _store.GetBucketAsync(bucketName);
        if (bucket is null)
        {
            return new ErrorNoSuchBucketResult(Request.Path);
        }

        // HEAD carries no body, so an explicit 200 with EmptyResult is the whole answer.
        Response.StatusCode = StatusCodes.Status200OK;
        return new EmptyResult();
    }

    [HttpGet("/{bucketName}")]
    public async Task<IActionResult> GetBucket(string bucketName)
    {
        // Existence is checked before any subresource, so a missing bucket answers NoSuchBucket
        // even for ?acl or ?uploads.
        var bucket = await _store.GetBucketAsync(bucketName);
        if (bucket is null)
        {
            return new ErrorNoSuchBucketResult(Request.Path);
        }

        // Bucket subresources answered with empty stubs, clients ask for them often.
        if (Request.Query.ContainsKey("acl")) { return Ok(new AccessControlPolicyResult(CurrentAccount)); }
        // The first matching key wins, so a query with both acl and location is answered as acl.
        if (Request.Query.ContainsKey("location")) { return Ok(new LocationConstraintResult()); }
        if (Request.Query.ContainsKey("versioning")) { return Ok(new VersioningConfigurationResult()); }
        if (Request.Query.ContainsKey("versions")) { return Ok(new ListVersionsResult()); }

        // The multipart uploads in progress.
        if (Request.Query.ContainsKey("uploads"))
        {
            // All uploads come back in one page: MaxUploads is fixed at 1000 and IsTruncated at
            // false whatever the count, and Uploads is null when there are none.
            var uploads = await _store.ListUploadsAsync(bucketName);
            var initiator = CurrentAccount;
            return Ok(new ListMultipartUploadsResult
            {
                Bucket = bucketName,
                MaxUploads = 1000,
                IsTruncated = false,
                Uploads = uploads.Count == 0 ? null : uploads.Select(u => new UploadResult
                {
                    Key = u.Key,
                    UploadId = u.UploadId,
                    Initiated = u.Initiated.ToAmazonFormat(),
                    Owner = initiator
                }).ToList()
            });
        }

        // The bucket holds no tagging, CORS, lifecycle or policy configuration, so each of these
        // answers with its S3 "no such" error.
        if (Request.Query.ContainsKey("tagging")) { return new ErrorNoSuchTagSetResult(Request.Path); }
        if (Request.Query.ContainsKey("cors")) { return new ErrorNoSuchCorsConfigurationResult(Request.Path); }
        if (Request.Query.ContainsKey("lifecycle")) { return new ErrorNoSuchLifecycleConfigurationResult(Request.Path); }
        if (Request.Query.ContainsKey("policy")) { return new ErrorNoSuchBucketPolicyResult(Request.Path); }
        // Any remaining key in UnsupportedSubresources, matched case-insensitively, yields
        // NotImplemented naming that key; other unknown keys are ignored and the plain listing is
        // served.
        foreach (var unsupported in Request.Query.Keys)
        {
            if (UnsupportedSubresources.Contains(unsupported))
            {
                return new ErrorNotImplementedResult(unsupported, Request.Path);
            }
        }

        var query = Request.Query;
        var prefix = query["prefix"].ToString();
        var delimiter = query["delimiter"].ToString();
        var marker = query["marker"].ToString();
        // Only encoding-type=url, in any letter case, turns on escaping of keys, prefixes,
        // delimiter and markers.
        var encoded = query["encoding-type"].ToString().Equals("url", StringComparison.OrdinalIgnoreCase);
        // A missing or unparsable max-keys means 1000, and the clamp keeps the value in 0..1000:
        // 5000 becomes 1000 and -3 becomes 0.
        var maxKeys = int.TryParse(query["max-keys"], out var requested) ? requested : 1000;
        maxKeys = Math.Clamp(maxKeys, 0, 1000);

        // list-type=2 selects ListObjectsV2, which reads start-after and continuation-token; v1
        // passes marker as the start point and no token.
        var listV2 = query["list-type"].ToString() == "2";
        var startAfter = listV2 ? query["start-after"].ToString() : marker;
        var token = listV2 ? query["continuation-token"].ToString() : null;

        // The store returns null for a bucket it cannot find, which is answered the same as the
        // earlier check.
        var page = await _store.ListAsync(bucketName, prefix, delimiter, startAfter, token, maxKeys);
        if (page is null)
        {
            return new ErrorNoSuchBucketResult(Request.Path);
        }

        // An empty Contents or CommonPrefixes element fails the SDK's list binding, so omit the element instead.
        // ListObjectsV2 carries the owner only on asking (fetch-owner); v1 always does.
        var owner = listV2 && !query["fetch-owner"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)
            ? null
            : CurrentAccount;

        // A null list leaves Contents out of the XML; keys are escaped only when url encoding was
        // asked for.
        var contents = page.Objects.Count == 0
            ? null
            : page.Objects.Select(o => new Contents
            {
                Key = Encode(o.Key, encoded),
                LastModified = o.LastModified.ToAmazonFormat(),
                ETag = o.ETag,
                Size = o.Size,
                Owner = owner
            }).ToList();

        var commonPrefixes = page.CommonPrefixes.Count == 0
            ? null
            : page.CommonPrefixes.Select(p => new CommonPrefixes(Encode(p, encoded))).ToList();

        // v1 echoes the marker and returns the store's NextMarker, both escaped like the keys.
        if (!listV2)
        {
            return Ok(new ListBucketResult
            {
                Name = bucketName,
                Prefix = Encode(prefix, encoded),
                Marker = Encode(startAfter, encoded),
                NextMarker = Encode(page.NextMarker, encoded),
                // Delimiter only when given; Contents only when non-empty, the SDK's binding.
                Delimiter = delimiter.Length == 0 ? null : Encode(delimiter, encoded),
                MaxKeys = maxKeys,
                EncodingType = encoded ? "url" : null,
                IsTruncated = page.IsTruncated,
                Contents = contents,
                CommonPrefixes = commonPrefixes
            });
        }

        // KeyCount adds objects and common prefixes, so 3 keys and 2 prefixes give 5; the
        // continuation token is echoed unescaped and only when given, and StartAfter only when
        // non-empty.
        return Ok(new ListBucketV2Result
        {
            Name = bucketName,
            Prefix = Encode(prefix, encoded),
            Delimiter = delimiter.Length == 0 ? null : Encode(delimiter, encoded),
            MaxKeys = maxKeys,
            EncodingType = encoded ? "url" : null,
            KeyCount = (contents?.Count ?? 0) + (commonPrefixes?.Count ?? 0),
            IsTruncated = page.IsTruncated,
            ContinuationToken = string.IsNullOrEmpty(token) ? null : token,
            NextContinuationToken = page.NextContinuationToken,
            StartAfter = string.IsNullOrEmpty(startAfter) ? null : Encode(startAfter, encoded),
            Contents = contents,
            CommonPrefixes = commonPrefixes
        });
    }

    [HttpPut("/{bucketName}")]
    public async Task<IActionResult> PutBucket(string bucketName)
    {
        // A false result means the bucket already exists; a new one gets a Location header of
        // /bucketName and a 200 with no body.
        var created = await _store.CreateBucketAsync(bucketName);
        if (!created)
        {
            return new ErrorBucketAlreadyOwnedByYouResult(Request.Path);
        }

        Response.AddHeader("Location", $"/{bucketName}");
        Response.StatusCode = StatusCodes.Status200OK;
        return new EmptyResult();
    }

    [HttpDelete("/{bucketName}")]
    public async Task<IActionResult> DeleteBucket(string bucketName)
    {
        // NotFound and NotEmpty map to their S3 errors; any other outcome is answered with 204 No
        // Content.
        return await _store.DeleteBucketAsync(bucketName) switch
        {
            BucketDeletion.NotFound => new ErrorNoSuchBucketResult(Request.Path),
            BucketDeletion.NotEmpty => new ErrorBucketNotEmptyResult(Request.Path),
            _ => NoContent()
        };
    }

    [HttpPost("/{bucketName}")]
    public async Task<IActionResult> Post(string bucketName)
    {
        // DeleteObjects is the only bucket POST an SDK makes.
        if (!Request.Query.ContainsKey("delete"))
        {
            // A bucket POST without the delete query key is refused with AccessDenied.
            return new ErrorAccessDeniedResult(Request.Path);
        }

        var bucket = await _store.GetBucketAsync(bucketName);
        if (bucket is null)
        {
            return new ErrorNoSuchBucketResult(Request.Path);
        }

        DeleteListOfObjectsRequest? body;
        try
        {
            // A parse failure that surfaces as InvalidOperationException is answered with
            // MalformedXML.
            body = (await ContentStream.ReadAllBytesAsync()).FromXmlBuffer<DeleteListOfObjectsRequest>();
        }
        catch (InvalidOperationException)
        {
            return new ErrorMalformedXmlResult(Request.Path);
        }

        // The whole request is rejected before any deletion, so an empty key in one entry deletes
        // nothing.
        if (body is null || body.Objects.Any(o => string.IsNullOrEmpty(o.Key)))
        {
            // Every Object element must name a key.
            return new ErrorMalformedXmlResult(Request.Path);
        }

        var deleted = new List<DeletedResult>();
        var errors = new List<DeleteErrorResult>();
        // Entries are handled one by one: a StoreException on one entry is recorded and the loop
        // goes on, while any other exception ends the request.
        foreach (var candidate in body.Objects)
        {
            try
            {
                // A directory bucket's conditions are declined.
                if (candidate.LastModifiedTime != null || candidate.Size != null)
                {
                    throw new StoreNotSupportedException("LastModifiedTime and Size are a directory bucket's conditions.");
                }
                if (candidate.ETag != null && string.IsNullOrWhiteSpace(candidate.ETag))
                {
                    // An empty ETag names no object, so DeleteObject fails it; it must not fall through to no condition.
                    throw new StoreNotSupportedException("An empty ETag names no object.");
                }

                // With an ETag the delete is conditional on a match; without one
                // WriteCondition.None makes it unconditional.
                await _store.DeleteAsync(bucketName, candidate.Key,
                    candidate.ETag != null ? new WriteCondition { Match = candidate.ETag } : WriteCondition.None);
                // In quiet mode successes are not listed, so only failures appear in the response.
                if (!body.Quiet)
                {
                    deleted.Add(new DeletedResult { Key = candidate.Key });
                }
            }
            catch (StoreException error)
            {
                // Order matters in the switch: a failed precondition with Missing set must be
                // caught as NoSuchKey before the general PreconditionFailed arm, and any
                // StoreException not listed maps to NotImplemented.
                errors.Add(new DeleteErrorResult
                {
                    Key = candidate.Key,
                    // Each failure carries its own S3 code.
                    Code = error switch
                    {
                        StoreAccessDeniedException => "AccessDenied",
                        StorePreconditionFailedException { Missing: true } => "NoSuchKey",
                        StorePreconditionFailedException => "PreconditionFailed",
                        StoreUnavailableException => "InternalError",
                        _ => "NotImplemented"
                    },
                    Message = error.Message
                });
            }
        }

        // The status is 200 even when every entry failed, since failures are reported per key in
        // Errors.
        return Ok(new DeleteListOfObjectsResult
        {
            // An empty Deleted or Errors element fails the SDK's binding; omit it.
            Deleted = deleted.Count == 0 ? null : deleted,
            Errors = errors.Count == 0 ? null : errors
        });
    }

    // A material subresource in the query must be declined, not ignored: serving the plain list under a conflicting meaning.
    private static readonly HashSet<string> UnsupportedSubresources = new(StringComparer.OrdinalIgnoreCase)
    {
        "website", "replication", "encryption", "object-lock", "publicAccessBlock",
        "accelerate", "requestPayment", "notification", "logging", "analytics",
        "inventory", "metrics", "ownershipControls", "intelligent-tiering"
    };

    /// <summary>
    /// Null, empty or non-encoded values pass through unchanged; otherwise Uri.EscapeDataString
    /// escapes the value, so "a b/c" becomes "a%20b%2Fc".
    /// </summary>
    private static string Encode(string value, bool encoded)
    {
        return string.IsNullOrEmpty(value) || !encoded ? value : Uri.EscapeDataString(value);
    }
}
