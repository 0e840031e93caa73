/*
 * Writes one document record through Rennono's documents API and returns the id Rennono reports: a
 * POST creates it, or a PUT overwrites the document whose id is in replacing. If HubKeyAsync
 * yields a key for the domain, the name is sealed with that key. Otherwise the name is sealed once
 * with fresh key material, and that key is wrapped for the owner (or this store's own key), for
 * each other recipient with keys, and for any guest link. On a conflict the code settles the
 * folder and looks the name up again through the index (Named, Lookup). It then writes over
 * whatever the name now resolves to, and an optional condition fails the write unless that is the
 * expected document. Each path makes at most two write attempts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;


namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// An <see cref="IObjectStore"/> over Rennono.
/// </summary>
public sealed partial class RennonoObjectStore : IObjectStore
{
    /// <summary>
    /// replacing is the id to overwrite, or null for a new document. conditionOf is the id a
    /// conditioned write expects the name to resolve to.
    /// </summary>
    private async Task<Guid> UploadAsync(HttpClient http, S3BucketInfo domain, Guid? folder, bool isFolder,
        string plainName, string mimeType, byte[] contentKey, Guid? physical, long size,
        Guid? replacing, Guid? conditionOf, UploadCondition condition = default)
    {
        // Null when there is no condition. With a condition it holds conditionOf, so Replacing
        // compares each re-resolved entry against it.
        var expected = condition.IsNone ? null : conditionOf;

        // The document a replacement overwrites, as the index holds it.
        RennonoIndex.Entry Existing() => Lookup(replacing.Value);

        // What a lookup by name leaves to replace. A conditioned write only
        // replaces the document its condition names.
        Guid? Replacing(RennonoIndex.Entry entry)
        {
            // For example, if the condition names document A but the name now resolves to B, or to
            // nothing while A is expected, the write stops here instead of overwriting.
            if (!condition.IsNone && entry?.Id != expected)
                throw new StorePreconditionFailedException("The object changed since its condition was checked.");
            return entry?.Id;
        }

        // A null key selects the per-recipient wrapping path further down.
        var key = await HubKeyAsync(http, domain.Id);

        if (key is not null)
        {
            // The hub holds the key: the name is sealed with it and the document
            // points at the body Rennono already keeps.
            var hubDocument = new Dictionary<string, object>
            {
                ["domainAlias"] = domain.Alias,
                ["folder"] = folder,
                ["isFolder"] = isFolder,
                ["name"] = (replacing is null ? null : Existing()?.SealedName) ?? RennonoCrypto.EncryptPacked(key, plainName),
                ["mimeType"] = mimeType,
                ["physicalDocument"] = physical,
                ["size"] = size,
                ["metadata"] = "{\"keyScheme\":4}",
                ["lastTouch"] = replacing is null ? null : Existing()?.LastTouch,
            };

            // Existing() is only reached when replacing is set, so Lookup always gets a real id.
            var response = replacing is null
                ? await http.PostAsJsonAsync("api/s3/v1/documents", hubDocument, Json.Options)
                : await http.PutAsJsonAsync($"api/s3/v1/documents/{replacing}", hubDocument, Json.Options);

            // Only one retry is made on this path. A second conflict falls through to the failure
            // check below.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // Another writer took the name first: settle, look it up again and
                // write over what it resolves to now.
                await SettleAsync(http, domain, folder, null);
                // May throw StorePreconditionFailedException. A null result turns the retry into a
                // POST.
                replacing = Replacing(Named(domain.Id, folder, plainName));
                // The name and lastTouch are recomputed because the target may differ from the
                // first attempt.
                hubDocument["name"] = (replacing is null ? null : Existing()?.SealedName) ?? RennonoCrypto.EncryptPacked(key, plainName);
                hubDocument["lastTouch"] = replacing is null ? null : Existing()?.LastTouch;

                response = replacing is null
                    ? await http.PostAsJsonAsync("api/s3/v1/documents", hubDocument, Json.Options)
                    : await http.PutAsJsonAsync($"api/s3/v1/documents/{replacing}", hubDocument, Json.Options);
            }

            // Any other failure, or a failed retry, becomes the exception RefusedAsync builds.
            if (!response.IsSuccessStatusCode)
                throw await RefusedAsync(response, "Rennono refused to write the document");

            // A success body without an id is treated as an error, not as an empty result.
            return (await response.Content.ReadFromJsonAsync<RennonoId>(Json.Options)
                ?? throw new StoreNotSupportedException("Rennono accepted the upload but did not say what it wrote.")).Id;
        }

        // Sealed once, outside the loop, so both attempts send the same sealed name and wrap the
        // same key.
        var nameDocument = NameDocument(plainName, mimeType);
        (string sealedName, byte[] nameKey, byte[] nameIv) = _crypto.SealText(nameDocument);

        var guestLink = await GuestLinkAsync(http, replacing, folder);

        // Runs at most twice: attempt 1 either returns or throws.
        for (int attempt = 0; ; attempt++)
        {
            string owner = null;
            Recipient[] recipients;

            if (replacing is null)
            {
                // A new document goes to every central account, and to whoever its
                // folder is already shared with.
                var central = await CentralAccountsAsync(http, domain.Alias, attempt > 0);
                // Central accounts always get FullPermissions.
                recipients = central
                    .Select(r => new Recipient { Id = r.Id, KeyX = r.KeyX, KeyY = r.KeyY, Role = FullPermissions })
                    .ToArray();

                // Guid.Empty is treated the same as no folder.
                if (folder is { } folderId && folderId != Guid.Empty)
                {
                    var people = await FolderPeopleAsync(http, folderId);
                    // Folder members already present as central accounts are skipped, so the
                    // central entry with FullPermissions wins.
                    recipients = recipients.Concat(people.Where(p => recipients.All(r => r.Id != p.Id))).ToArray();
                }
            }
            else
            {
                // A replacement keeps the recipients and owner the document already
                // has, and adds any central account it is still missing.
                var listed = await http.GetAsync($"api/s3/v1/documents/{replacing}/recipients");
                // Other failures throw from EnsureSuccessStatusCode.
                if (listed.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                    throw new StoreAccessDeniedException("Rennono does not let this account replace that object.");
                listed.EnsureSuccessStatusCode();

                recipients = await listed.Content.ReadFromJsonAsync<Recipient[]>(Json.Options) ?? [];
                // Stays null if no listed recipient is an owner.
                owner = recipients.FirstOrDefault(r => r.IsOwner)?.Id;

                var central = await CentralAccountsAsync(http, domain.Alias, attempt > 0);
                // Existing recipients keep their roles. Only missing central accounts are added,
                // with FullPermissions.
                recipients = recipients.Concat(central
                        .Where(c => recipients.All(r => r.Id != c.Id))
                        .Select(c => new Recipient { Id = c.Id, KeyX = c.KeyX, KeyY = c.KeyY, Role = FullPermissions }))
                    .ToArray();
            }

            // An owner without both key coordinates cannot hold the key, so the top-level security
            // falls back to this store's own key.
            var holder = recipients.FirstOrDefault(r => r.IsOwner && !string.IsNullOrEmpty(r.KeyX) && !string.IsNullOrEmpty(r.KeyY));

            string keyX, keyY;
            if (holder is null) (keyX, keyY) = (_crypto.PublicKeyX, _crypto.PublicKeyY);
            else (keyX, keyY) = (holder.KeyX, holder.KeyY);

            var existing = replacing is null ? null : Existing();
            // When this is null, every noteSecurity field is sent as null.
            var noteKey = NoteKey(existing);

            // The holder is excluded because it is already covered by the top-level fields.
            // Recipients lacking either coordinate are left out of the shares.
            var shares = recipients
                .Where(r => r != holder && !string.IsNullOrEmpty(r.KeyX) && !string.IsNullOrEmpty(r.KeyY))
                .Select(r => new Dictionary<string, object>
                {
                    ["id"] = r.Id,
                    ["role"] = r.Role,
                    ["nameSecurity"] = _crypto.WrapKey(r.KeyX, r.KeyY, nameKey, nameIv),
                    ["contentSecurity"] = contentKey is null ? null : _crypto.WrapContentKey(r.KeyX, r.KeyY, contentKey),
                    ["noteSecurity"] = !noteKey.HasValue ? null : _crypto.WrapKey(r.KeyX, r.KeyY, noteKey.Value.Key, noteKey.Value.Iv),
                })
                .ToArray();

            // A replacement carries the metadata it had forward and counts its uploads.
            var metadata = new JsonObject();
            if (replacing is not null)
            {
                try
                {
                    // Only a JSON object is carried forward. A non-object or empty value leaves
                    // the metadata empty.
                    var stored = existing?.Metadata;
                    if (!string.IsNullOrEmpty(stored) && JsonNode.Parse(stored) is JsonObject parsed)
                        metadata = parsed;
                }
                catch (JsonException)
                {
                    // Unreadable metadata starts over.
                }

                // A missing or non-integer uploadVersion counts as 1, so it becomes 2; a stored 5
                // becomes 6. New documents carry no uploadVersion.
                metadata["uploadVersion"] =
                    (metadata["uploadVersion"] is JsonValue uploadVersion && uploadVersion.TryGetValue<long>(out var version) ? version : 1L) + 1L;
            }
            // Set on every write, overwriting any carried-forward value.
            metadata["v"] = "v3";

            var document = new Dictionary<string, object>
            {
                ["domainAlias"] = domain.Alias,
                ["folder"] = folder,
                ["isFolder"] = isFolder,
                ["name"] = sealedName,
                ["nameSecurity"] = _crypto.WrapKey(keyX, keyY, nameKey, nameIv),
                ["contentSecurity"] = contentKey is null ? null : _crypto.WrapContentKey(keyX, keyY, contentKey),
                ["noteSecurity"] = !noteKey.HasValue ? null : _crypto.WrapKey(keyX, keyY, noteKey.Value.Key, noteKey.Value.Iv),
                ["lastTouch"] = existing?.LastTouch,
                ["physicalDocument"] = physical,
                ["size"] = size,
                ["shareForUsers"] = shares.Length == 0 ? null : shares,
                ["publicUser"] = guestLink is null ? null : new Dictionary<string, object>
                {
                    ["nameSecurity"] = _crypto.WrapKey(guestLink.KeyX, guestLink.KeyY, nameKey, nameIv),
                    ["contentSecurity"] = contentKey is null ? null : _crypto.WrapContentKey(guestLink.KeyX, guestLink.KeyY, contentKey),
                    ["blocksContentSecurity"] = null,
                    ["uploaderKeyX"] = _crypto.PublicKeyX,
                    ["uploaderKeyY"] = _crypto.PublicKeyY,
                },
                ["owner"] = owner,
                ["metadata"] = metadata.ToJsonString(),
            };

            // On the second attempt this may be a POST or a PUT, depending on what the conflict
            // handling resolved.
            var response = replacing is null
                ? await http.PostAsJsonAsync("api/s3/v1/documents", document, Json.Options)
                : await http.PutAsJsonAsync($"api/s3/v1/documents/{replacing}", document, Json.Options);

            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<RennonoId>(Json.Options)
                    ?? throw new StoreNotSupportedException("Rennono accepted the upload but did not say what it wrote.")).Id;

            // A new document Rennono failed on may still have landed: if the name now
            // holds this body, that is the document written.
            if (replacing is null && physical is not null && (int)response.StatusCode >= 500)
            {
                // A server error on a new document may still have written it, so the folder is
                // settled and the name checked before trying again.
                await SettleAsync(http, domain, folder, null);
                var landed = Named(domain.Id, folder, plainName);
                // The document counts as written only if the name now points at this same physical
                // body, which avoids a duplicate on retry.
                if (landed is not null && landed.PhysicalDocumentId == physical)
                    return landed.Id;
            }

            // A second refusal is final.
            if (attempt > 0)
                throw await RefusedAsync(response, "Rennono refused to write the document");

            _logger.LogInformation("Rennono refused to write a document ({Status}); asking again who it must be shared with.",
                (int)response.StatusCode);

            // Re-resolving the name turns the retry into a PUT over the current holder of the
            // name, or a POST if it is free. Other failures are retried with the same target, and
            // recipients are fetched again.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                await SettleAsync(http, domain, folder, null);
                replacing = Replacing(Named(domain.Id, folder, plainName));
            }
        }
    }
}
