using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using S3LocalServer.ApiModels.Requests;
using S3LocalServer.Infrastructure;
using S3LocalServer.Responses;
using S3LocalServer.Responses.Errors;
using S3LocalServer.Storage;

namespace S3LocalServer.Controllers
{
    /// <summary>
    /// The per-object face of the service: reading, writing, copying, removing
    /// and inspecting a key's bytes, and the multipart upload that assembles
    /// them in pieces.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One controller for one resource family, because every action here names
    /// an object and none names a bucket alone. The HTTP method and the query
    /// string pick the operation rather than extra route segments, as the S3
    /// API defines it: <c>POST ?uploads</c> opens an upload and
    /// <c>POST ?uploadId</c> finishes one.
    /// </para>
    /// <para>
    /// Conditional requests, range reads and the <c>x-amz-copy-source-if-*</c>
    /// mirror for copies are evaluated here, not in the store, which takes the
    /// resulting decisions as explicit parameters.
    /// </para>
    /// </remarks>
    [ApiController]
    [Produces("application/xml")]
    public class ObjectsController : S3BaseController
    {
        /// <summary>
        /// The conditional headers of a write or a copy: the first two name the
        /// destination, the rest the copy source.
        /// </summary>
        private static readonly string[] Conditions =
        [
            "If-Match", "If-None-Match",
            "x-amz-copy-source-if-match", "x-amz-copy-source-if-none-match",
            "x-amz-copy-source-if-modified-since", "x-amz-copy-source-if-unmodified-since"
        ];

        /// <summary>
        /// The conditional headers a delete does not serve.
        /// </summary>
        private static readonly string[] DeleteConditions =
        [
            "If-None-Match", "x-amz-if-match-last-modified-time",
            "x-amz-if-match-size", "x-amz-if-match-initiated-time"
        ];

        /// <summary>
        /// What the persistence contract does.
        /// </summary>
        private readonly IObjectStore _store;

        public ObjectsController(IObjectStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Parses a <c>Range</c> header into the bytes it names.
        /// </summary>
        /// <param name="header">The value as declared.</param>
        /// <param name="size">The object's length in bytes.</param>
        /// <param name="offset">The first byte to serve.</param>
        /// <param name="length">The count of bytes to serve.</param>
        /// <returns>What the header asked of the object.</returns>
        /// <remarks>Only the <c>bytes</c> unit is understood: two ranges in one
        /// request are answered whole rather than as a multipart body, and a
        /// unit that is not bytes, like a value that is not a range at all, falls
        /// back to the entire object exactly as RFC 9110 section 14.2 directs.</remarks>
        private static RangeOutcome ParseRange(string? header, long size, out long offset, out long length)
        {
            offset = 0;
            length = size;
            if (string.IsNullOrEmpty(header) || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                return RangeOutcome.None;
            string spec = header["bytes=".Length..].Trim();
            if (spec.Contains(','))
                return RangeOutcome.None;
            int dash = spec.IndexOf('-');
            if (dash < 0)
                return RangeOutcome.None;
            string start = spec[..dash].Trim();
            string end = spec[(dash + 1)..].Trim();
            if (start.Length == 0)
            {
                // A suffix range names the last N bytes (RFC 9110 14.1.2).
                if (!long.TryParse(end, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long suffix))
                    return RangeOutcome.None;
                // Zero bytes from the end, or any suffix of an empty object, names no byte and is
                // answered 416.
                if (suffix == 0 || size == 0)
                    return RangeOutcome.Unsatisfiable;
                // A suffix longer than the object serves all of it. For a 100-byte object,
                // bytes=-500 gives offset 0 and length 100, and bytes=-30 gives offset 70 and
                // length 30.
                offset = Math.Max(0, size - suffix);
                length = size - offset;
                return RangeOutcome.Satisfiable;
            }
            // NumberStyles.None accepts digits only, so a sign or group separator makes the header
            // count as no range at all.
            if (!long.TryParse(start, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long from))
                return RangeOutcome.None;
            // A start at or past the end is unsatisfiable, so every first-byte range on an empty
            // object gets 416.
            if (from >= size)
                return RangeOutcome.Unsatisfiable;
            long to = size - 1;
            if (end.Length > 0)
            {
                if (!long.TryParse(end, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long last))
                    return RangeOutcome.None;
                // An end before the start is reported as unsatisfiable rather than ignored.
                if (last < from)
                    return RangeOutcome.Unsatisfiable;
                // An end past the object is clamped. For a 100-byte object, bytes=90-200 serves
                // bytes 90 to 99, a length of 10.
                to = Math.Min(last, to);
            }
            offset = from;
            length = to - from + 1;
            return RangeOutcome.Satisfiable;
        }

        /// <summary>
        /// Whether an <c>If-Match</c> or <c>If-None-Match</c> header names an
        /// object's tag (RFC 9110 section 13.1.1).
        /// </summary>
        /// <param name="header">The value as declared.</param>
        /// <param name="etag">The tag to test for.</param>
        /// <returns><see langword="true" /> when the header names the tag.</returns>
        private static bool ETagMatches(string header, string etag)
        {
            foreach (string raw in header.Split(','))
            {
                string candidate = raw.Trim();
                // An asterisk matches any object that exists.
                if (candidate == "*")
                    return true;
                if (candidate.StartsWith("W/", StringComparison.Ordinal))
                    candidate = candidate[2..];
                // The comparison is exact, quotes included, unlike SameETag and AnyETag, which
                // drop quotes. W/ was stripped above, so the weak and strong forms of one tag
                // match.
                if (candidate.Equals(etag, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether two tag values name the same part, ignoring the quoting the
        /// ETag header carries.
        /// </summary>
        /// <param name="declared">The value the request declared.</param>
        /// <param name="stored">The value the part was returned with.</param>
        /// <returns>Whether they name the same tag.</returns>
        private static bool SameETag(string declared, string stored) =>
            declared.Trim().Trim('"').Equals(stored.Trim().Trim('"'), StringComparison.Ordinal);

        /// <summary>
        /// <c>GET /{bucket}/{key}</c> answers the object's bytes.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        [HttpGet("/{bucketName}/{*key}")]
        public async Task<IActionResult> GetObject(string bucketName, string key)
        {
            // Tagging and ACL are answered before any lookup, so they answer even for a missing
            // bucket or key.
            if (Request.Query.ContainsKey("tagging"))
                return Ok(new TaggingResult());
            if (Request.Query.ContainsKey("acl"))
                return Ok(new AccessControlPolicyResult(CurrentAccount));
            // A missing parameter converts to an empty string, so ?uploadId= with no value also
            // falls through here, and Unserved below then refuses it.
            string? uploadId = Request.Query["uploadId"].ToString();
            if (!string.IsNullOrEmpty(uploadId))
                return await ListPartsAsync(bucketName, key, uploadId);

            IActionResult? declined = Unserved("partNumber");
            if (declined != null)
                return declined;

            // A first read the store refuses is tried once more against the
            // object as it stands then; a second refusal is passed on.
            bool retried = false;
            while (true)
            {
                ObjectInfo? info = await _store.HeadAsync(bucketName, key);
                if (info == null)
                    return await MissingAsync(bucketName);
                IActionResult? refused = EvaluatePreconditions(info);
                if (refused != null)
                    return refused;

                string? range = Request.Headers.Range.ToString();
                RangeOutcome outcome = ParseRange(range, info.Size, out long offset, out long length);
                if (outcome == RangeOutcome.Unsatisfiable)
                {
                    Response.AddHeader("Content-Range", $"bytes */{info.Size}");
                    return new ErrorInvalidRangeResult(Request.Path);
                }

                Stream? content = await _store.OpenReadAsync(bucketName, key,
                    offset, length);

                // A null stream is allowed here because await using skips disposing null, and the
                // check below turns it into the missing-key or missing-bucket answer.
                await using (content)
                {
                    if (content == null)
                        return await MissingAsync(bucketName);
                    // The first read happens before any header is written, so a
                    // refusal from the store can still be retried.
                    byte[] bytes = new byte[65536];
                    int filled;
                    try
                    {
                        filled = await content.ReadAsync(bytes, HttpContext.RequestAborted);
                    }
                    catch (StoreAccessDeniedException) when (!retried)
                    {
                        retried = true;
                        // Continuing leaves the await using block, so the refused stream is
                        // disposed before the object is looked up and opened again. The exception
                        // filter lets a second refusal propagate out of the action.
                        continue;
                    }
                    // Status and headers are set only once the first read has succeeded. After the
                    // body write below begins, no error result can take the place of this
                    // response.
                    Response.WriteObjectHeaders(info);
                    if (outcome == RangeOutcome.Satisfiable)
                    {
                        // For a 100-byte object, offset 10 and length 20 give bytes 10-29/100.
                        Response.AddHeader("Content-Range",
                            $"bytes {offset}-{offset + length - 1}/{info.Size}");
                        Response.StatusCode = StatusCodes.Status206PartialContent;
                    }
                    Response.ContentType = info.Metadata.ContentType;
                    // For RangeOutcome.None, length still equals the object size, because
                    // ParseRange sets it before any check.
                    Response.ContentLength = length;
                    await Response.Body.WriteAsync(bytes.AsMemory(0, filled),
                        HttpContext.RequestAborted);
                    await content.CopyToAsync(Response.Body, HttpContext.RequestAborted);
                    return new EmptyResult();
                }
            }
        }

        /// <summary>
        /// <c>HEAD /{bucket}/{key}</c> reports the object's metadata with no body.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        [HttpHead("/{bucketName}/{*key}")]
        public async Task<IActionResult> GetObjectInfo(string bucketName, string key)
        {
            IActionResult? declined = Unserved("partNumber");
            if (declined != null)
                return declined;
            ObjectInfo? info = await _store.HeadAsync(bucketName, key);
            if (info == null)
                return await MissingAsync(bucketName);
            IActionResult? refused = EvaluatePreconditions(info);
            if (refused != null)
                return refused;
            Response.WriteObjectHeaders(info);
            Response.ContentType = info.Metadata.ContentType;
            // HEAD never reads Range and always reports the full length with 200.
            Response.ContentLength = info.Size;
            Response.StatusCode = StatusCodes.Status200OK;
            return new EmptyResult();
        }

        /// <summary>
        /// <c>PUT /{bucket}/{key}</c> copies one object onto another.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        /// <param name="copySource">
        /// The source, as <c>{bucket}/{key}</c>, possibly with a leading slash.
        /// </param>
        /// <param name="condition">The conditional write carried in the headers.</param>
        /// <remarks>
        /// The metadata headers are read only under <c>REPLACE</c> - the default
        /// copies the source's metadata.
        /// </remarks>
        private async Task<IActionResult> CopyObjectAsync(string bucketName, string key, string copySource, WriteCondition condition)
        {
            if (!TryParseCopySource(copySource, out string sourceBucket, out string sourceKey))
                return new ErrorInvalidArgumentResult("x-amz-copy-source must name a bucket and a key.", Request.Path);
            // An absent directive means COPY, and the value is matched without regard to case.
            string directive = Request.Headers["x-amz-metadata-directive"].FirstOrDefault() ?? "COPY";
            bool replace = directive.Equals("REPLACE", StringComparison.OrdinalIgnoreCase);
            if (!replace && !directive.Equals("COPY", StringComparison.OrdinalIgnoreCase))
                return new ErrorInvalidArgumentResult(
                    "x-amz-metadata-directive must be COPY or REPLACE.",
                    Request.Path);
            // The comparison is ordinal, so keys differing only in case are separate objects.
            // Copying an object onto itself is allowed only under REPLACE.
            if (sourceBucket.Equals(bucketName, StringComparison.Ordinal)
                && sourceKey.Equals(key, StringComparison.Ordinal)
                && !replace)
                return new ErrorInvalidRequestResult(
                    "This copy request is illegal because it is trying to copy an object to itself " +
                    "without changing the object's metadata, storage class, website redirect " +
                    "location or encryption attributes.",
                    Request.Path);
            // Both buckets are checked before any source condition, so a missing bucket is
            // reported ahead of a missing key or a failed condition.
            if (await _store.GetBucketAsync(sourceBucket) == null || await _store.GetBucketAsync(bucketName) == null)
                return new ErrorNoSuchBucketResult(Request.Path);
            // The copy is its own read of the source, so any condition on the
            // source needs its current identity - read here.
            if (Conditions.Skip(2).Any(Request.Headers.ContainsKey))
            {
                ObjectInfo? current = await _store.HeadAsync(sourceBucket, sourceKey);
                if (current == null)
                    return new ErrorNoSuchKeyResult(Request.Path);
                IActionResult? refusedSource = CopySourceRefused(current);
                if (refusedSource != null)
                    return refusedSource;
            }
            ObjectInfo? copied = await _store.CopyAsync(sourceBucket, sourceKey, bucketName, key,
                replace ? Request.ReadObjectMetadata() : null, condition);
            if (copied == null)
                return new ErrorNoSuchKeyResult(Request.Path);
            return Ok(new CopyObjectResult
            {
                ETag = copied.ETag,
                LastModified = copied.LastModified.ToAmazonFormat()
            });
        }

        /// <summary>
        /// <c>PUT /{bucket}/{key}</c> writes an object, or stores one part of an
        /// upload in progress.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        /// <param name="partNumber">
        /// Which part this is; absent for an ordinary PUT.
        /// </param>
        /// <param name="uploadId">What identifies the upload; absent for an ordinary PUT.</param>
        [HttpPut("/{bucketName}/{*key}")]
        [DisableRequestSizeLimit]
        public async Task<IActionResult> PutObject(string bucketName, string key,
            [FromQuery] int? partNumber = null,
            [FromQuery] string? uploadId = null)
        {
            if (Request.Query.ContainsKey("acl"))
            {
                string? acl = Request.Headers["x-amz-acl"].ToString();
                // Only the canned private ACL, with no body and no grant header, is accepted, and
                // it is answered 200 without touching the store. Any other ACL request is
                // NotImplemented.
                if (acl != "private"
                    || Request.ContentLength > 0
                    || Request.Headers.Keys.Any(h => h.StartsWith("x-amz-grant-", StringComparison.OrdinalIgnoreCase)))
                    return new ErrorNotImplementedResult("acl", Request.Path);
                Response.StatusCode = StatusCodes.Status200OK;
                return new EmptyResult();
            }
            IActionResult? declined = Unserved("partNumber", "uploadId");
            if (declined != null)
                return declined;

            bool copying = Request.Headers.ContainsKey("x-amz-copy-source");
            // A part has its own identity, so none of the object's conditions
            // names anything here.
            bool parting = !string.IsNullOrEmpty(uploadId) && partNumber.HasValue;
            // Indexes 0 and 1 are the destination tags and the rest are the copy-source headers. A
            // part refuses If-Match and If-None-Match, and a request that is not a copy refuses
            // every copy-source header. For example, an ordinary PUT carrying
            // x-amz-copy-source-if-match is answered NotImplemented naming that header, while a
            // copied part may carry it.
            string? header = Conditions.Where((_, index) => index < 2 ? parting : !copying)
                .FirstOrDefault(Request.Headers.ContainsKey);
            if (header != null)
                return new ErrorNotImplementedResult(header, Request.Path);
            (WriteCondition condition, IActionResult? refused) = WriteConditionOf();
            if (refused != null)
                return refused;

            // Both values are needed. An uploadId without a partNumber falls through to an
            // ordinary write or copy.
            if (!string.IsNullOrEmpty(uploadId) && partNumber.HasValue)
            {
                string? partSource = Request.Headers["x-amz-copy-source"].FirstOrDefault();
                if (!string.IsNullOrEmpty(partSource))
                    return await CopyPartAsync(uploadId, partNumber.Value, partSource);
                string? part = await _store.WritePartAsync(uploadId, partNumber.Value, ContentStream);
                if (part == null)
                    return new ErrorNoSuchUploadResult(Request.Path);
                // The part's tag is returned as the store gave it, and the completing request must
                // repeat it, quoting aside.
                Response.AddHeader("ETag", part);
                Response.StatusCode = StatusCodes.Status200OK;
                return new EmptyResult();
            }

            string? copySource = Request.Headers["x-amz-copy-source"].FirstOrDefault();
            if (!string.IsNullOrEmpty(copySource))
                return await CopyObjectAsync(bucketName, key, copySource, condition);

            Stream content = ContentStream;
            string? declaredMd5 = Request.Headers.ContentMD5.ToString();
            if (!string.IsNullOrEmpty(declaredMd5))
            {
                // The value is 16 bytes of MD5 in Base64; anything else was not
                // this encoding at all and S3 rejects it with a distinct code.
                byte[] digest;
                try { digest = Convert.FromBase64String(declaredMd5); }
                catch (FormatException) { return new ErrorInvalidDigestResult(Request.Path); }
                // Valid Base64 that does not decode to 16 bytes (24 characters when encoded) is
                // answered BadDigest instead.
                if (digest.Length != 16)
                    return new ErrorBadDigestResult(Request.Path);
                // Wrapping rather than buffering: the body is checked as it
                // is published, which keeps a PUT the size it was.
                content = new ContentMd5Stream(content, digest);
            }
            ObjectInfo? written = await _store.WriteAsync(bucketName, key, content,
                Request.ReadObjectMetadata(), condition);
            // A null from the store is reported as a missing bucket.
            if (written == null)
                return new ErrorNoSuchBucketResult(Request.Path);
            Response.AddHeader("ETag", written.ETag);
            Response.StatusCode = StatusCodes.Status200OK;
            return new EmptyResult();
        }

        /// <summary>
        /// <c>POST /{bucket}/{key}</c> opens an upload or finishes one.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        /// <param name="uploadId">
        /// What identifies the upload; present to finish one, absent to open one.
        /// </param>
        /// <remarks>
        /// Absent means <c>?uploads</c>, which opens one. A POST carrying
        /// neither is refused with access denied.
        /// </remarks>
        [HttpPost("/{bucketName}/{*key}")]
        public async Task<IActionResult> PostObject(string bucketName, string key,
            [FromQuery] string? uploadId = null)
        {
            if (Request.Query.ContainsKey("uploads"))
            {
                string? open = await _store.CreateUploadAsync(bucketName, key,
                    Request.ReadObjectMetadata());
                if (open == null)
                    return new ErrorNoSuchBucketResult(Request.Path);
                return Ok(new InitiateMultipartUploadResult
                {
                    Bucket = bucketName, Key = key, UploadId = open
                });
            }
            if (string.IsNullOrEmpty(uploadId))
                return new ErrorAccessDeniedResult(Request.Path);
            (WriteCondition condition, IActionResult? refused) = WriteConditionOf();
            if (refused != null)
                return refused;

            // Every claim is checked against the server's own list before
            // anything is published: declared order first, then the tags.
            IReadOnlyList<UploadPartInfo>? held = await _store.ListPartsAsync(uploadId);
            CompleteMultipartUploadRequest? claims;
            try
            {
                // Only InvalidOperationException is mapped to MalformedXML; any other failure
                // while reading or parsing the body propagates.
                claims = (await ContentStream.ReadAllBytesAsync()).FromXmlBuffer<CompleteMultipartUploadRequest>();
            }
            catch (InvalidOperationException)
            {
                return new ErrorMalformedXmlResult(Request.Path);
            }
            // An empty part list counts as malformed, so an upload never completes with zero
            // parts.
            if (claims == null || claims.Parts.Count == 0)
                return new ErrorMalformedXmlResult(Request.Path);
            // A null list, meaning the store knows no such upload, skips the tag checks, but the
            // ordering check still runs and CompleteUploadAsync's null result becomes
            // NoSuchUpload. The store must list each part number once, or ToDictionary throws.
            Dictionary<int, UploadPartInfo>? byNumber = held?.ToDictionary(part => part.PartNumber);
            int previous = 0;
            foreach (CompletedPartRequest claim in claims.Parts)
            {
                // Part numbers must be positive and strictly rising. For example, 1,3,3 fails at
                // the second 3 and 1,3,2 fails at the 2, while gaps such as 1,3 pass.
                if (claim.PartNumber <= previous)
                    return new ErrorInvalidPartOrderResult(Request.Path);
                previous = claim.PartNumber;
                // A claimed part the server never stored, or one whose tag differs other than in
                // quoting, is InvalidPart.
                if (byNumber != null
                    && (!byNumber.TryGetValue(claim.PartNumber, out UploadPartInfo? part)
                        || !SameETag(claim.ETag, part.ETag)))
                    return new ErrorInvalidPartResult(Request.Path);
            }

            ObjectInfo? finished = await _store.CompleteUploadAsync(uploadId,
                claims.Parts.Select(part => part.PartNumber).ToArray(), condition);
            if (finished == null)
                return new ErrorNoSuchUploadResult(Request.Path);
            return Ok(new CompleteMultipartUploadResult
            {
                Location = $"{Request.Scheme}://{Request.Host}/{bucketName}/{key}",
                Bucket = bucketName,
                Key = key,
                ETag = finished.ETag
            });
        }

        /// <summary>
        /// <c>DELETE /{bucket}/{key}</c> removes an object, or releases an
        /// upload in progress.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        /// <param name="uploadId">
        /// What identifies the upload; present to abort one, absent for an object.
        /// </param>
        /// <remarks>
        /// Deleting a key that was never there still answers 204: S3's delete is
        /// idempotent by design - only the bucket above the key is checked,
        /// because a missing one is the case S3 reports.
        /// </remarks>
        [HttpDelete("/{bucketName}/{*key}")]
        public async Task<IActionResult> DeleteObject(string bucketName, string key,
            [FromQuery] string? uploadId = null)
        {
            IActionResult? declined = Unserved("uploadId");
            if (declined != null)
                return declined;
            // The null appended for an object delete is skipped by the filter. When aborting an
            // upload, If-Match is refused as well, while an object delete passes it on as a
            // condition.
            string? header = DeleteConditions
                .Append(string.IsNullOrEmpty(uploadId) ? null : "If-Match")
                .FirstOrDefault(name => name != null && Request.Headers.ContainsKey(name));
            if (header != null)
                return new ErrorNotImplementedResult(header, Request.Path);
            (WriteCondition condition, IActionResult? refused) = WriteConditionOf();
            if (refused != null)
                return refused;
            if (!string.IsNullOrEmpty(uploadId))
            {
                bool aborted = await _store.AbortUploadAsync(uploadId);
                if (!aborted)
                    return new ErrorNoSuchUploadResult(Request.Path);
                return NoContent();
            }
            // Only an object delete checks the bucket; an abort is decided by the upload id alone.
            BucketInfo? bucket = await _store.GetBucketAsync(bucketName);
            if (bucket == null)
                return new ErrorNoSuchBucketResult(Request.Path);
            await _store.DeleteAsync(bucketName, key, condition);
            return NoContent();
        }

        /// <summary>
        /// Reports what a request does not serve.
        /// </summary>
        /// <param name="served">
        /// The query parameters the operation reads; every other one is unknown.
        /// </param>
        /// <returns>
        /// The refusal, or <see langword="null" /> when every parameter is one
        /// the operation serves.
        /// </returns>
        /// <remarks>
        /// Answering a subresource request with the object's bytes would have a
        /// caller read a tag or a version that was never reported.
        /// </remarks>
        private IActionResult? Unserved(params string[] served)
        {
            foreach ((string name, StringValues value) in Request.Query)
            {
                // Parameter names are matched without regard to case.
                bool answers = served.Contains(name, StringComparer.OrdinalIgnoreCase);
                // These parameters pass through every action whatever it serves. versionId passes
                // only with the value null, and any other version is refused.
                bool addressing = name.Equals("x-id", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("response-", StringComparison.OrdinalIgnoreCase)
                    || (name.Equals("versionId", StringComparison.OrdinalIgnoreCase)
                        && value == "null");
                if (!answers && !addressing)
                    return new ErrorNotImplementedResult(name, Request.Path);
            }
            return null;
        }

        /// <summary>
        /// Builds the write condition carried in the request headers.
        /// </summary>
        /// <returns>The condition, or the refusal for a form this service does not serve.</returns>
        /// <remarks>
        /// Two forms are served, both defined by RFC 9110 section 13.1.1:
        /// <c>If-None-Match: *</c>, refusing when any object is there, and
        /// <c>If-Match: {tag}</c>, refusing when the object's tag is not that one.
        /// Any other <c>If-None-Match</c> value, or an empty <c>If-Match</c>, is
        /// refused as unimplemented rather than guessed at.
        /// </remarks>
        private (WriteCondition, IActionResult?) WriteConditionOf()
        {
            bool ifNoneMatch = Request.Headers.TryGetValue("If-None-Match", out StringValues noneValues);
            // Only the literal * is served; an If-None-Match naming a tag is refused as
            // unimplemented.
            if (ifNoneMatch && noneValues.ToString().Trim() != "*")
                return (WriteCondition.None, new ErrorNotImplementedResult("If-None-Match", Request.Path));
            bool ifMatch = Request.Headers.TryGetValue("If-Match", out StringValues matchValues);
            if (ifMatch && string.IsNullOrWhiteSpace(matchValues.ToString()))
                return (WriteCondition.None, new ErrorNotImplementedResult("If-Match", Request.Path));
            if (!(ifNoneMatch || ifMatch))
                return (WriteCondition.None, null);
            // Both headers may arrive together, giving Absent set and Match holding the raw header
            // value, quotes and commas included.
            return (new WriteCondition { Absent = ifNoneMatch, Match = ifMatch ? matchValues.ToString() : null }, null);
        }

        /// <summary>
        /// Reads the conditional headers that apply to the whole object.
        /// </summary>
        /// <param name="info">The object's identity.</param>
        /// <returns>
        /// The response the conditions produce, or <see langword="null" /> when
        /// the request may proceed.
        /// </returns>
        /// <remarks>
        /// Precedence follows RFC 9110 section 13.2.2: when a tag condition is
        /// present the matching date condition is not evaluated at all.
        /// </remarks>
        private IActionResult? EvaluatePreconditions(ObjectInfo info)
        {
            DateTime modified = info.LastModified;
            // HTTP dates carry whole seconds, so the stored instant is cut to the second before
            // comparing. For example, 12:00:00.750 becomes 12:00:00, so an If-Modified-Since that
            // repeats a served Last-Modified compares equal and yields 304.
            modified = new DateTime(modified.Ticks - (modified.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            string ifMatch = Request.Headers.IfMatch.ToString();
            // Failing If-Match or If-Unmodified-Since gives 412 before If-None-Match is looked at,
            // so a request failing both checks is answered 412, not 304.
            if (ifMatch.Length > 0 && !ETagMatches(ifMatch, info.ETag))
                return new ErrorPreconditionFailedResult(Request.Path);
            // If-Unmodified-Since is read only when If-Match is absent, and an unparseable date is
            // ignored rather than refused.
            if (ifMatch.Length == 0 && TryHttpDate(Request.Headers.IfUnmodifiedSince.ToString(), out DateTime since)
                && modified > since)
                return new ErrorPreconditionFailedResult(Request.Path);
            string ifNoneMatch = Request.Headers.IfNoneMatch.ToString();
            if (ifNoneMatch.Length > 0 && ETagMatches(ifNoneMatch, info.ETag))
                return NotModified(info);
            if (ifNoneMatch.Length == 0 && TryHttpDate(Request.Headers.IfModifiedSince.ToString(), out DateTime modifiedSince)
                && modified <= modifiedSince)
                return NotModified(info);
            return null;
        }

        /// <summary>
        /// Reads the source conditions carried by a copy request.
        /// </summary>
        /// <param name="source">The source object's current identity.</param>
        /// <returns>
        /// <see cref="ErrorPreconditionFailedResult" /> when a source condition
        /// is not met, otherwise <see langword="null" />.
        /// </returns>
        private IActionResult? CopySourceRefused(ObjectInfo source)
        {
            DateTime modified = source.LastModified;
            modified = new DateTime(modified.Ticks - (modified.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
            string matchHeader = Request.Headers["x-amz-copy-source-if-match"].ToString();
            string noneMatchHeader = Request.Headers["x-amz-copy-source-if-none-match"].ToString();
            // As with the object conditions, a tag header takes the place of its date twin. Unlike
            // a GET, a satisfied none-match or modified-since condition refuses with 412, never
            // 304.
            bool refused = matchHeader.Length > 0
                ? !AnyETag(matchHeader, source.ETag)
                : TryHttpDate(Request.Headers["x-amz-copy-source-if-unmodified-since"].ToString(), out DateTime since)
                    && modified > since;
            refused |= noneMatchHeader.Length > 0
                ? AnyETag(noneMatchHeader, source.ETag)
                : TryHttpDate(Request.Headers["x-amz-copy-source-if-modified-since"].ToString(), out DateTime modifiedSince)
                    && modified <= modifiedSince;
            return refused
                ? new ErrorPreconditionFailedResult(Request.Path)
                : null;
        }

        /// <summary>
        /// Whether any tag in a comma-separated header names the object.
        /// </summary>
        /// <param name="header">The value as declared.</param>
        /// <param name="etag">The tag to test for.</param>
        /// <returns><see langword="true" /> when any entry names the tag.</returns>
        private static bool AnyETag(string header, string etag) =>
            header.Split(',').Select(candidate => candidate.Trim()).Any(candidate
                => candidate == "*"
                    || SameETag(candidate.StartsWith("W/", StringComparison.Ordinal) ? candidate[2..] : candidate, etag));

        /// <summary>
        /// Builds the 304 that answers a satisfied <c>If-None-Match</c> or
        /// <c>If-Modified-Since</c>.
        /// </summary>
        /// <param name="info">The object's identity.</param>
        /// <returns>The bodiless 304 carrying the current validators.</returns>
        private IActionResult NotModified(ObjectInfo info)
        {
            Response.AddHeader("ETag", info.ETag);
            Response.AddHeader("Last-Modified", info.LastModified.ToHttpDate());
            Response.StatusCode = StatusCodes.Status304NotModified;
            return new EmptyResult();
        }

        /// <summary>
        /// Reads a date header, in UTC.
        /// </summary>
        /// <param name="value">The header value.</param>
        /// <param name="utc">The parsed instant, in UTC.</param>
        /// <returns>Whether the value parses as a date.</returns>
        private static bool TryHttpDate(string? value, out DateTime utc)
        {
            utc = default;
            if (string.IsNullOrEmpty(value))
                return false;
            // AssumeUniversal reads a date without a zone as UTC, and any format DateTimeOffset
            // parses is accepted, not only the HTTP date form.
            if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
                return false;
            utc = parsed.UtcDateTime;
            return true;
        }

        /// <summary>
        /// Splits a copy source into its bucket and key.
        /// </summary>
        /// <param name="value">The value as declared.</param>
        /// <param name="bucket">The bucket the source names.</param>
        /// <param name="key">The key the source names.</param>
        /// <returns>Whether the value names a bucket and a key.</returns>
        private static bool TryParseCopySource(string value, out string bucket, out string key)
        {
            bucket = key = string.Empty;
            string trimmed = value;
            // The query is cut off before unescaping, so an escaped question mark stays in the
            // key. For example, /b/a%3Fx?versionId=1 gives bucket b and key a?x.
            int query = trimmed.IndexOf('?');
            if (query >= 0)
                trimmed = trimmed[..query];
            // Every leading slash is removed, so /b/k and b/k name the same source.
            trimmed = Uri.UnescapeDataString(trimmed).TrimStart('/');
            int separator = trimmed.IndexOf('/');
            // A value with no slash, or one ending at its first slash such as b/, names no key.
            if (separator <= 0 || separator == trimmed.Length - 1)
                return false;
            bucket = trimmed[..separator];
            key = trimmed[(separator + 1)..];
            return key.Length > 0;
        }

        /// <summary>
        /// Builds the refusal for an object that could not be served, telling
        /// apart an absent key from an absent bucket.
        /// </summary>
        /// <param name="bucketName">The bucket that was asked for.</param>
        /// <returns>The refusal S3 would have returned.</returns>
        private async Task<IActionResult> MissingAsync(string bucketName)
        {
            // The bucket is looked up only after the key was not found, to choose between the two
            // error codes.
            BucketInfo? bucket = await _store.GetBucketAsync(bucketName);
            return bucket == null
                ? new ErrorNoSuchBucketResult(Request.Path)
                : new ErrorNoSuchKeyResult(Request.Path);
        }

        /// <summary>
        /// <c>GET /{bucket}/{key}?uploadId</c> lists the parts an upload holds.
        /// </summary>
        /// <param name="bucketName">The bucket the object lives in.</param>
        /// <param name="key">The object's key.</param>
        /// <param name="uploadId">The upload being asked about.</param>
        private async Task<IActionResult> ListPartsAsync(string bucketName, string key, string uploadId)
        {
            IReadOnlyList<UploadPartInfo>? found = await _store.ListPartsAsync(uploadId);
            if (found == null)
                return new ErrorNoSuchUploadResult(Request.Path);
            return Ok(new ListPartsResult
            {
                Bucket = bucketName,
                Key = key,
                UploadId = uploadId,
                Owner = CurrentAccount,
                MaxParts = 1000,
                PartNumberMarker = 0,
                NextPartNumberMarker = found.Count == 0 ? 0 : found[^1].PartNumber,
                IsTruncated = false,
                Parts = found.Count == 0 ? null : found.Select(part => new PartResult
                {
                    PartNumber = part.PartNumber,
                    LastModified = part.LastModified.ToAmazonFormat(),
                    ETag = part.ETag,
                    Size = part.Size
                }).ToList()
            });
        }

        /// <summary>
        /// Takes a part from a byte range of an object that already exists.
        /// </summary>
        /// <param name="uploadId">The upload the part belongs to.</param>
        /// <param name="partNumber">The position the part takes in the object.</param>
        /// <param name="copySource">The source, as <c>{bucket}/{key}</c>.</param>
        private async Task<IActionResult> CopyPartAsync(string uploadId, int partNumber, string copySource)
        {
            if (!TryParseCopySource(copySource, out string sourceBucket, out string sourceKey))
                return new ErrorInvalidArgumentResult("x-amz-copy-source must name a bucket and a key.", Request.Path);
            // The upload is confirmed before the source is read, so an unknown upload gets
            // NoSuchUpload even when the source is missing too.
            IReadOnlyList<UploadPartInfo>? held = await _store.ListPartsAsync(uploadId);
            if (held == null)
                return new ErrorNoSuchUploadResult(Request.Path);
            ObjectInfo? source = await _store.HeadAsync(sourceBucket, sourceKey);
            if (source == null)
                return await MissingAsync(sourceBucket);
            IActionResult? refused = CopySourceRefused(source);
            if (refused != null)
                return refused;
            long from = 0;
            long? max = null;
            string? range = Request.Headers["x-amz-copy-source-range"].FirstOrDefault();
            if (!string.IsNullOrEmpty(range))
            {
                // Unlike a GET, anything other than a satisfiable range is refused here, including
                // a multi-range or malformed value that a read would serve whole. An end past the
                // source is still clamped, so bytes=0-99 on a 50-byte source copies 50 bytes.
                if (ParseRange(range, source.Size, out long offset, out long length) != RangeOutcome.Satisfiable)
                    return new ErrorInvalidArgumentResult(
                        "x-amz-copy-source-range is not satisfiable.", Request.Path);
                from = offset;
                max = length;
            }
            string? copied = await _store.CopyPartAsync(uploadId, partNumber,
                sourceBucket, sourceKey, from, max);
            if (copied == null)
                return new ErrorNoSuchUploadResult(Request.Path);
            return Ok(new CopyPartResult
            {
                ETag = copied,
                LastModified = DateTime.UtcNow.ToAmazonFormat()
            });
        }

        /// <summary>
        /// What a <c>Range</c> header asked of an object.
        /// </summary>
        private enum RangeOutcome
        {
            /// <summary>
            /// The header was not a byte range at all; the whole object is served.
            /// </summary>
            None,

            /// <summary>
            /// A satisfiable range; part of the object is served with 206.
            /// </summary>
            Satisfiable,

            /// <summary>
            /// A range that names no byte of the object; answered 416.
            /// </summary>
            Unsatisfiable
        }
    }
}
