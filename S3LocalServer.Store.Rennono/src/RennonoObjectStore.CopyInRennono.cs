/*
 * Answers bucket lookups, copies documents within Rennono and describes folder markers for the
 * object-store gateway. A copy reopens the source's sealed content key and seals the new name.
 * Then, under a per-key lock, it checks the write condition, gathers recipients and posts the copy
 * request. If Rennono answers 409 on the first attempt, the source's folder is settled again and
 * the copy is retried once. Afterwards the new entry is read back from the index, and the digest
 * and user metadata are recorded against it.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using S3LocalServer.Infrastructure;
using S3LocalServer.Protocol;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The gateway's object store, answered by Rennono.
/// </summary>
public sealed partial class RennonoObjectStore : IObjectStore
{
    /// <inheritdoc />
    public async Task<BucketInfo?> GetBucketAsync(string bucket)
    {
        // The bucket is looked up only after the connection is awaited; no creation time is known
        // here, so the Unix epoch is reported.
        await ConnectedAsync();

        var domain = Bucket(bucket);
        return domain is null
            ? null
            : new BucketInfo { Name = domain.Name, CreationDate = DateTime.UnixEpoch };
    }

    private async Task<ObjectInfo?> CopyInRennonoAsync(HttpClient http, S3BucketInfo from, RennonoIndex.Entry source, S3BucketInfo to, string key, ObjectMetadata metadata, WriteCondition condition, bool again = false)
    {
        // The content key can be reopened only when the source carries content security and both
        // key coordinates; otherwise sealedContent stays null and the copy is refused as access
        // denied.
        var sealedContent = !string.IsNullOrEmpty(source.ContentSecurity) && !string.IsNullOrEmpty(source.KeyX) && !string.IsNullOrEmpty(source.KeyY)
            ? _crypto.ContentKey(source.KeyX, source.KeyY, source.ContentSecurity)
            : null;
        if (sealedContent is not { } content)
            throw new StoreAccessDeniedException("This document's content is sealed for a different keychain.");
        var contentKey = content.Key;
        // An empty IV is replaced by RennonoCrypto.NoVector before any key is wrapped.
        var contentIv = content.Iv.Length == 0 ? RennonoCrypto.NoVector : content.Iv;
        var noteKey = NoteKey(source);

        // The key is split at its last slash: "a/b/c.txt" ensures folder "a/b" and names the
        // document "c.txt", while a key without a slash gives -1, no folder and the whole key as
        // the name.
        var slash = key.LastIndexOf('/');
        var folder = slash >= 0 ? await EnsureFolderAsync(http, to, key[..slash]) : null;
        var name = NameDocument(key[(slash + 1)..], metadata.ContentType);
        var (nameSecurity, nameKey, nameIv) = _crypto.SealText(name);

        Guid? copied = null;
        var keyLock = KeyLock(to.Id, key);
        // The lock keeps the existence check, the copy and the settle for this bucket and key from
        // interleaving with other writers of the same key; it is released in the finally block.
        await keyLock.WaitAsync();
        try
        {
            var there = await EntryAsync(http, to, key, false);
            // The write condition sees the existing entry's tags, or null when nothing is there;
            // if the check passes and an entry exists, the method returns null without copying.
            condition.Check(there == null ? null : Tags(there));
            if (there is not null)
                return null;

            var people = (await CentralAccountsAsync(http, to.Alias, false)).Select(a => new Recipient { Id = a.Id, KeyX = a.KeyX, KeyY = a.KeyY, Role = FullPermissions }).ToList();
            // The source's own recipients, except the caller, are carried over only within the
            // same bucket; a 403 or 404 skips them, and any other failure throws.
            if (from.Id == to.Id)
            {
                var recipients = await http.GetAsync($"api/s3/v1/documents/{source.Id}/recipients");
                if (recipients.IsSuccessStatusCode)
                {
                    people.AddRange(((await recipients.Content.ReadFromJsonAsync<Recipient[]>(Json.Options)) ?? Array.Empty<Recipient>()).Where(r => !r.IsMe));
                }
                else if (recipients.StatusCode is not (HttpStatusCode.Forbidden or HttpStatusCode.NotFound))
                {
                    recipients.EnsureSuccessStatusCode();
                }
            }
            if (folder is { } folderId && folderId != Guid.Empty)
            {
                people.AddRange(await FolderPeopleAsync(http, folderId));
            }
            // Recipients lacking either key coordinate are dropped, and a duplicate Id keeps its
            // first occurrence; each remaining one gets an envelope of the name, content and note
            // keys.
            var share = people.Where(r => !string.IsNullOrEmpty(r.KeyX) && !string.IsNullOrEmpty(r.KeyY)).DistinctBy(r => r.Id).Select(r => r.Envelope(this, nameKey, nameIv, contentKey, contentIv, noteKey)).ToArray();
            var guest = await GuestLinkAsync(http, null, folder);
            var response = await http.PostAsJsonAsync($"api/s3/v1/documents/{source.Id}/copy", new Dictionary<string, object?>
            {
                ["domainAlias"] = to.Alias,
                ["folder"] = folder,
                ["name"] = nameSecurity,
                ["nameSecurity"] = _crypto.WrapKey(_crypto.PublicKeyX, _crypto.PublicKeyY, nameKey, nameIv),
                ["contentSecurity"] = _crypto.WrapKey(_crypto.PublicKeyX, _crypto.PublicKeyY, contentKey, contentIv),
                ["noteSecurity"] = noteKey is { } nk ? _crypto.WrapKey(_crypto.PublicKeyX, _crypto.PublicKeyY, nk.Key, nk.Iv) : null,
                ["shareForUsers"] = share.Length == 0 ? null : share,
                ["publicUser"] = guest is null ? null : new Dictionary<string, object?>
                {
                    ["nameSecurity"] = _crypto.WrapKey(guest.KeyX, guest.KeyY, nameKey, nameIv),
                    ["contentSecurity"] = _crypto.WrapKey(guest.KeyX, guest.KeyY, contentKey, contentIv),
                    ["blocksContentSecurity"] = null,
                    ["uploaderKeyX"] = _crypto.PublicKeyX,
                    ["uploaderKeyY"] = _crypto.PublicKeyY
                },
                ["lastTouch"] = source.LastTouch
            }, Json.Options);

            // A 409 counts as a stale source only on the first attempt; on the retry it falls
            // through to the error handling below.
            var stale = response.StatusCode == HttpStatusCode.Conflict && !again;
            if (!stale)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var refusal = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                    {
                        // The refusal text is cut to at most 400 characters.
                        throw new StoreAccessDeniedException("Rennono will not make this copy: " + refusal[..Math.Min(400, refusal.Length)]);
                    }
                    throw await RefusedAsync(response, "Rennono refused to copy the document");
                }

                var id = await response.Content.ReadFromJsonAsync<RennonoId>(Json.Options);
                if (id is null)
                    throw new StoreNotSupportedException("Rennono made the copy but did not say what it made.");

                copied = id.Id;
                // The target folder is settled while the lock is still held, using the new
                // document's id.
                await SettleAsync(http, to, folder, copied);
            }
        }
        finally
        {
            keyLock.Release();
        }

        // copied is still null here only on the stale path, because success sets it and every
        // other failure throws.
        if (copied is null)
        {
            // The source was written after it was read: read it again and copy that version.
            _logger.LogInformation("Rennono refused to copy a document (409): its source was written after this gateway read it; reading it again.");
            await SettleAsync(http, from, source.ParentId, null);

            var read = _index.Find(source.Id);
            // The retry passes again as true, so a second 409 becomes an error; if the source has
            // left the index, null is returned.
            return read is null ? null : await CopyInRennonoAsync(http, from, read, to, key, metadata, condition, true);
        }

        // If the new document is not yet in the index, the target folder is settled once more
        // before giving up.
        var created = _index.Find(copied.Value);
        if (created is null)
        {
            await SettleAsync(http, to, folder, null);
            created = _index.Find(copied.Value);
        }
        if (created is null)
            throw new StoreNotSupportedException("The copy was made but did not come back in the listing.");

        // The digest travels with the content, and the metadata is written for the copy.
        if (source.PhysicalDocumentId is { } physical && _digests.TryGetValue((physical, source.Size), out var digest))
        {
            // The stored digest is keyed by physical document and size, and the copy's physical
            // document receives the same digest.
            Keep(created.DomainId, created.PhysicalDocumentId, created.Size, digest);
        }
        KeepMetadata(created.DomainId, created.Id, created.PhysicalDocumentId, created.Size, metadata.UserMetadata);
        return Describe(key, created);
    }

    private async Task<ObjectInfo?> MarkerAsync(HttpClient http, S3BucketInfo domain, string key)
    {
        // key[..^1] drops the trailing slash, so "photos/" looks up the folder "photos".
        var (found, id) = await FolderAsync(http, domain, key[..^1]);
        var entry = found && id is { } folderId ? _index.Find(folderId) : null;

        // The marker has size zero, a fixed ETag and the directory content type, and takes its
        // LastModified from the folder entry's LastTouch.
        return entry is null ? null : new ObjectInfo
        {
            Key = key,
            Size = 0,
            ETag = "\"d41d8cd98f00b204e9800998ecf8427e\"",
            LastModified = entry.LastTouch,
            Metadata = new ObjectMetadata { ContentType = "application/x-directory" }
        };
    }
}
