/*
 * Implements the delete, copy and multipart-upload operations of an S3-style store whose objects
 * live in the Rennono hub and are reached over HTTP. Writes to one key are serialized by a per-key
 * lock. Index changes are then made under the domain's hub lock, and the index is rewound when the
 * on-disk copy cannot drop what the hub removed. A copy of a key onto itself only keeps new
 * metadata. Other copies go through the hub when neither domain has a hub key, and otherwise read
 * the bytes and write them again. Multipart uploads sit in an in-memory map keyed by a generated
 * id and are seen only by the access key that began them; each finish runs once through _sealing
 * and its answer is kept in _completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Storage.Rennono;

public sealed partial class RennonoObjectStore : IObjectStore
{
    /// <summary>
    /// What Rennono answers for an account it renews: the credential and when it expires.
    /// </summary>
    private sealed class RenewedCredential
    {
        public string? Credential { get; set; }
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// How long the answer of a finished multipart upload is kept, so that a retry of the
    /// finish gets that answer instead of doing the whole thing again.
    /// </summary>
    private static readonly TimeSpan CompletedKept = TimeSpan.FromMinutes(10);

    private static readonly Guid FullPermissions = Guid.Parse("00000000-0000-0000-0011-000000000006");

    private static readonly TimeSpan CentralAccountsLife = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One client shared by every instance of the store; its 60-second timeout bounds each request
    /// sent through it.
    /// </summary>
    private static readonly HttpClient Scanners = new() { Timeout = TimeSpan.FromSeconds(60) };

    private sealed class TenantKey
    {
        public string? KeyDataSecurity { get; set; }
        public string? KeyX { get; set; }
        public string? KeyY { get; set; }
    }

    private sealed record FollowUp(Guid Document, Guid Physical, GatewayToken As);

    private sealed class ScanTicket
    {
        public string? Token { get; set; }
        public Guid? Tenant { get; set; }
    }

    private sealed class KeychainInfo
    {
        public string? Id { get; set; }
        public string? KeyX { get; set; }
        public string? KeyY { get; set; }
    }

    private sealed class RennonoId
    {
        public Guid Id { get; set; }
    }

    private sealed class GuestLinkKeys
    {
        public string? KeyX { get; set; }
        public string? KeyY { get; set; }
    }

    private sealed class Recipient
    {
        public string? Id { get; set; }
        public string? KeyX { get; set; }
        public string? KeyY { get; set; }
        public Guid Role { get; set; }
        public bool IsOwner { get; set; }
        public bool IsMe { get; set; }

        /// <summary>
        /// This recipient's entry of <c>shareForUsers</c>: the name, content and note keys wrapped
        /// for its public key, as <c>UploadAsync</c> builds them.
        /// </summary>
        public Dictionary<string, object?> Envelope(RennonoObjectStore store, byte[] nameKey, byte[] nameIv,
            byte[] contentKey, byte[] contentIv, (byte[] Key, byte[]? Iv)? noteKey) => new()
        {
            ["id"] = Id,
            ["role"] = Role,
            ["nameSecurity"] = store._crypto.WrapKey(KeyX!, KeyY!, nameKey, nameIv),
            ["contentSecurity"] = store._crypto.WrapKey(KeyX!, KeyY!, contentKey, contentIv),
            ["noteSecurity"] = noteKey is { } note ? store._crypto.WrapKey(KeyX!, KeyY!, note.Key, note.Iv!) : null,
        };
    }

    /// <summary>
    /// Answers false when the bucket is unknown or the key has no entry. Only a key longer than one
    /// character that ends in '/' is taken as a folder, so a bare "/" follows the document path.
    /// </summary>
    public async Task<bool> DeleteAsync(string bucket, string key, WriteCondition condition)
    {
        var http = await ConnectedAsync();
        var domain = Bucket(bucket);
        if (domain is null) return false;
        if (key.Length > 1 && key.EndsWith('/')) return await DeleteFolderAsync(http, domain, key, condition);

        // The key lock is held from the lookup to the index update, so the condition is checked
        // against the same entry that is deleted.
        var keyLock = KeyLock(domain.Id, key);
        await keyLock.WaitAsync();
        try
        {
            // A fresh entry is asked for only when a condition must be checked; an unconditional
            // delete may use what is already known.
            var entry = await EntryAsync(http, domain, key, fresh: !condition.IsNone);
            if (entry is null)
            {
                // Lets the condition throw for an object that is not there; if it does not, the
                // delete answers false.
                condition.CheckDelete(null);
                return false;
            }
            condition.CheckDelete(Tags(entry));

            var uri = $"api/s3/v1/documents/{entry.Id}?domainAlias={Uri.EscapeDataString(domain.Alias)}";
            using var response = await http.DeleteAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // Only the first 400 characters of the hub's answer go into the message: a
                // 1000-character body keeps 400, and a 50-character body is kept whole.
                var text = body[..Math.Min(400, body.Length)];
                // A refusal (400, 403 or 404) becomes an access error; any other failure is an
                // unexpected answer.
                if (response.StatusCode is HttpStatusCode.BadRequest or
                             HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                    throw new StoreAccessDeniedException("Rennono will not delete this: " + text);
                throw new InvalidOperationException($"Rennono answered {(int)response.StatusCode} to deleting a document: {text}");
            }
            
            // The hub lock is taken inside the key lock, so the order is always key lock first,
            // then hub lock.
            await HubLock(domain.Id).WaitAsync();
            try
            {
                Vanished(domain, entry);
            }
            finally
            {
                HubLock(domain.Id).Release();
            }

            return true;
        }
        finally
        {
            keyLock.Release();
        }
    }

    /// <summary>
    /// Deletes the folder that a key ending in '/' names. A folder that is not there, or
    /// that the hub will not remove because of a conflict, answers false.
    /// </summary>
    private async Task<bool> DeleteFolderAsync(HttpClient http, S3BucketInfo domain, string key, WriteCondition condition)
    {
        // One lock serializes folder deletes in all domains, so two folder deletes never overlap.
        await _folders.WaitAsync();
        try
        {
            // The folder is looked up without its trailing slash: "photos/2023/" asks for
            // "photos/2023".
            var (found, folder) = await FolderAsync(http, domain, key[..^1]);
            // The condition is checked against the ETag of the folder's marker object, or against
            // nothing when there is no marker.
            if (!condition.IsNone) condition.CheckDelete(
                    await MarkerAsync(http, domain, key) is { } marker ? [marker.ETag] : null);
            // Keys that start with '/' or hold an empty segment answer false, after the condition
            // has been checked and before any request is sent.
            if (!found || folder is not { } id || key.StartsWith('/') ||
                key.Contains("//", StringComparison.Ordinal)) return false;

            var uri = $"api/s3/v1/documents/{id}/folder?domainAlias={Uri.EscapeDataString(domain.Alias)}";
            using var response = await http.DeleteAsync(uri);
            // Unlike a document delete, a 404 here is not an access error: a missing folder, or
            // one the hub keeps because of a conflict, simply answers false.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict) return false;
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                var text = body[..Math.Min(400, body.Length)];
                if (response.StatusCode is HttpStatusCode.BadRequest or
                             HttpStatusCode.Forbidden)
                    throw new StoreAccessDeniedException("Rennono will not delete this: " + text);
                throw new InvalidOperationException($"Rennono answered {(int)response.StatusCode} to deleting a folder: {text}");
            }

            await HubLock(domain.Id).WaitAsync();
            try
            {
                // The index is rewound only when it held the folder, the domain has a whole copy
                // on disk, and that copy failed to drop it.
                if (_index.FolderGone(domain.Id, id) && (_whole.ContainsKey(domain.Id) &&
                                                         !_disk.Dropped(domain.Id, [id])))
                    _index.Rewind(domain.Id);
            }
            finally
            {
                HubLock(domain.Id).Release();
            }

            return true;
        }
        finally
        {
            _folders.Release();
        }
    }

    /// <summary>
    /// Forgets a document that has left the hub, and rewinds the domain's index when the
    /// copy on disk could not drop it.
    /// </summary>
    private void Vanished(S3BucketInfo domain, RennonoIndex.Entry entry)
    {
        // The caller must hold the domain's hub lock. An entry the index did not hold needs
        // nothing further.
        if (!_index.Gone(domain.Id, entry.Id)) return;
        if (_whole.ContainsKey(domain.Id) && !_disk.Dropped(domain.Id, [entry.Id])) _index.Rewind(domain.Id);
    }

    public async Task<ObjectInfo?> CopyAsync(string sourceBucket, string sourceKey, string targetBucket,
        string targetKey, ObjectMetadata? replacement, WriteCondition condition)
    {
        // Same object, new metadata: the file stays as it is and only its metadata is kept.
        if (sourceBucket.Equals(targetBucket, StringComparison.Ordinal) &&
            sourceKey.Equals(targetKey, StringComparison.Ordinal))
        {
            // Only replacing metadata needs write permission; a self-copy that just checks a
            // condition does not.
            if (replacement is not null)
                if (Serving() is { AllowUpload: false })
                    throw new StoreAccessDeniedException("This token may not write.");
            if (!condition.IsNone)
            {
                var asked = Bucket(targetBucket);
                if (asked is not null)
                {
                    var selfLock = KeyLock(asked.Id, targetKey);
                    await selfLock.WaitAsync();
                    try
                    {
                        var connected = await ConnectedAsync();
                        // A key ending in '/' has no document entry, so its tags come from
                        // TagsAsync instead.
                        var itself = targetKey.EndsWith('/')
                            ? null
                            : await EntryAsync(connected, asked, targetKey);
                        var tags = itself is null
                            ? await TagsAsync(connected, asked, targetKey)
                            : Tags(itself);
                        // Null tags mean there is nothing to check the condition against, and the
                        // copy goes on.
                        if (tags is not null) condition.Check(tags);
                        if (replacement is not null && itself is not null)
                            KeepMetadata(itself.DomainId, itself.Id, itself.PhysicalDocumentId, itself.Size, replacement.UserMetadata);
                    }
                    finally
                    {
                        selfLock.Release();
                    }

                    // The answer is read after the key lock has been released.
                    return await HeadAsync(targetBucket, targetKey);
                }
            }

            // Without a condition, metadata is kept only when the bucket and the entry both exist;
            // otherwise HeadAsync alone decides the answer.
            if (replacement is not null && Bucket(targetBucket) is { } hub &&
                await EntryAsync(await ConnectedAsync(), hub, targetKey) is { } entry)
                KeepMetadata(entry.DomainId, entry.Id, entry.PhysicalDocumentId, entry.Size, replacement.UserMetadata);

            return await HeadAsync(targetBucket, targetKey);
        }

        var http = await ConnectedAsync();
        var from = Bucket(sourceBucket);
        var to = Bucket(targetBucket);
        if (from is null || to is null) return null;

        // When neither domain has a hub key the hub copies the document itself; otherwise,
        // or when that copy gives nothing, the bytes are read and written again.
        var source = await EntryAsync(http, from, sourceKey);
        if (source is null) return null;
        // The condition is checked against the target key's current tags, not against the source.
        if (!condition.IsNone) condition.Check(await TagsAsync(http, to, targetKey));
        // Without a replacement, the copy takes the source's own metadata as Describe derives it.
        var metadata = replacement ?? Describe(sourceKey, source).Metadata;
        // A null from the hub copy falls through to the byte copy below.
        if (await HubKeyAsync(http, from.Id) is null && await HubKeyAsync(http, to.Id) is null)
        {
            var created = await CopyInRennonoAsync(http, from, source, to, targetKey, metadata, condition);
            if (created is not null) return created;
        }

        // The whole source is read, from offset 0 for source.Size bytes, and written through the
        // ordinary write path with the same condition.
        using var content = await OpenReadAsync(sourceBucket, sourceKey, 0, source.Size);
        return content is null ? null : await WriteAsync(targetBucket, targetKey, content, metadata, condition);
    }

    /// <summary>
    /// The key and vector of an entry's note, or null when the entry has none.
    /// </summary>
    private (byte[] Key, byte[]? Iv)? NoteKey(RennonoIndex.Entry entry) => entry is null ||
        string.IsNullOrEmpty(entry.NoteSecurity) || string.IsNullOrEmpty(entry.KeyX) || string.IsNullOrEmpty(entry.KeyY)
        ? null
        : _crypto.ContentKey(entry.KeyX, entry.KeyY, entry.NoteSecurity);

    /// <summary>
    /// Copies a range of an object that is already in the hub as one part of an upload.
    /// </summary>
    public async Task<string?> CopyPartAsync(string uploadId, int partNumber, string sourceBucket, string sourceKey,
        long offset, long? length)
    {
        var http = await ConnectedAsync();
        // A null answer covers an unknown bucket, a missing source, or an upload that is unknown
        // or belongs to another access key.
        if (Bucket(sourceBucket) is not { } from || Upload(uploadId) is null) return null;
        var source = await EntryAsync(http, from, sourceKey);
        if (source is null) return null;
        // With no length, the part runs to the end of the object: a 100-byte object copied from
        // offset 30 gives 70 bytes.
        using var content = await OpenReadAsync(sourceBucket, sourceKey, offset,
            length ?? source.Size - offset);
        return content is null ? null : await WritePartAsync(uploadId, partNumber, content);
    }

    /// <summary>
    /// An upload begun by another access key is treated as not found. With no serving token, the
    /// initiator is compared against null.
    /// </summary>
    private RennonoUpload? Upload(string uploadId) => _uploads.TryGetValue(uploadId, out var upload) &&
        upload.Initiator == Serving()?.AccessKeyId ? upload : null;

    public async Task<string?> CreateUploadAsync(string bucket, string key, ObjectMetadata metadata)
    {
        var http = await ConnectedAsync();
        if (Bucket(bucket) is not { } domain) return null;
        // The "N" format gives 32 hex digits with no dashes.
        var id = Guid.NewGuid().ToString("N");
        _uploads[id] = await BeginAsync(http, domain, bucket, key, metadata);
        return id;
    }

    public async Task<string?> WritePartAsync(string uploadId, int partNumber, Stream content)
    {
        var http = await ConnectedAsync();
        if (Upload(uploadId) is not { } upload) return null;
        try
        {
            // The request's abort token stops reading the part when the client goes away; with no
            // HTTP context, the read cannot be cancelled.
            return await upload.AcceptAsync(partNumber, content, _accessor.HttpContext?.RequestAborted ?? default);
        }
        catch
        {
            // An upload that the failure left closed is dropped from the map and its hub resources
            // are released. An upload still open stays, so the part can be sent again.
            if (upload.IsClosed)
            {
                _uploads.TryRemove(uploadId, out _);
                await ReleaseAsync(http, upload);
            }

            throw;
        }
    }

    public async Task<IReadOnlyList<UploadPartInfo>?> ListPartsAsync(string uploadId)
    {
        await ConnectedAsync();
        // Null for an unknown upload or one belonging to another access key.
        return Upload(uploadId)?.Parts;
    }

    public Task<IReadOnlyList<UploadInfo>> ListUploadsAsync(string bucket) =>
        Task.FromResult<IReadOnlyList<UploadInfo>>([
            .._uploads.Where(u => u.Value.Bucket.Equals(bucket, StringComparison.Ordinal) &&
                                  u.Value.Initiator == Serving()?.AccessKeyId)
                .Select(u => new UploadInfo
                {
                    UploadId = u.Key,
                    Bucket = u.Value.Bucket,
                    Key = u.Value.Key,
                    Initiated = u.Value.Initiated
                })
        ]);

    public async Task<ObjectInfo?> CompleteUploadAsync(string uploadId, IReadOnlyList<int> partNumbers,
        WriteCondition condition)
    {
        var http = await ConnectedAsync();
        // A finish already running or done for this id by the same initiator shares that one task
        // instead of starting a second.
        if (_sealing.TryGetValue(uploadId, out var state) &&
            state.Initiator == Serving()?.AccessKeyId) return await state.Done.Value;
        // An upload no longer in the map may have been finished already, so a retry can get its
        // kept answer.
        if (Upload(uploadId) is not { } upload) return Finished();
        // GetOrAdd stores one lazy commit per id. A losing concurrent caller's lazy is discarded
        // without running, because only the stored one's Value is read.
        state = _sealing.GetOrAdd(uploadId,
            (upload.Initiator, new(() => CommitAsync(http, upload, partNumbers, condition))));
        return await state.Done.Value;

        // The answer of a finish already made, kept for CompletedKept, for the same initiator and
        // parts; null for anything else, which the caller answers as no such upload.
        ObjectInfo? Finished() =>
            _completed.TryGetValue(uploadId, out var done) && done.Initiator == Serving()?.AccessKeyId &&
            done.PartNumbers.SequenceEqual(partNumbers) && DateTime.UtcNow - done.At < CompletedKept
                ? done.Object
                : null;
    }

    public async Task<bool> AbortUploadAsync(string uploadId)
    {
        var http = await ConnectedAsync();
        // Both the lookup and the removal must succeed, so of two concurrent aborts only one
        // closes and releases the upload.
        if (Upload(uploadId) is not { } upload || !_uploads.TryRemove(uploadId, out _)) return false;
        // The upload is closed before its hub resources are released, so no part is still being
        // accepted while they are freed.
        await upload.CloseAsync();
        await ReleaseAsync(http, upload);
        return true;
    }
}
