using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Storage.Rennono;

public sealed partial class RennonoObjectStore : IObjectStore
{
    /// <summary>
    /// Whether a document write is made under a condition: an unconditioned one (the default)
    /// never checks what it replaces.
    /// </summary>
    private readonly record struct UploadCondition(bool Conditioned)
    {
        public bool IsNone => !Conditioned;
    }

    /// <summary>
    /// The client every request goes out through, connected once: the account's key unlocked
    /// from the tokens file, the hubs read, and the refresh started. Refused when no token is live.
    /// </summary>
    private async Task<HttpClient> ConnectedAsync()
    {
        if (_revoked || _tokens.All(t => t.Dropped))
            throw new StoreAccessDeniedException("This gateway's token was revoked. Add a new one.");
        // A renewal that could not be written down before is written down at a later request.
        if (!_unwritten.IsEmpty)
            foreach (var renewed in _unwritten.Values)
                WriteDown(renewed);
        if (_http is { } connected)
            return connected;

        await _sync.WaitAsync();
        try
        {
            if (_http is not null)
                return _http;
            var http = Connect();
            _crypto.UnlockWith(_kept!.PrivateKey);
            await SyncAsync(http);
            // What an earlier run worked out of each hub's objects: their digests and metadata.
            foreach (var bucket in _buckets)
                foreach (var (physical, size, md5, metadata, document) in _disk.Digests(bucket.Id))
                {
                    if (md5 is not null && RennonoCrypto.DecryptPacked(_crypto.KeptKey(), md5) is { } digest)
                        _digests[(physical, size)] = digest;
                    if (metadata is not null && document is { } of && RennonoCrypto.DecryptPacked(_crypto.KeptKey(), metadata) is { } kept)
                        _metadata[(of, physical, size)] = JsonSerializer.Deserialize<Dictionary<string, string>>(kept) ?? [];
                }
            _http = http;
            _ = Task.Run(() => RefreshLoopAsync(http));
            return http;
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// What to do with a request refused for its credential: take another gateway's renewal,
    /// renew an expired credential, or let go of a token Rennono no longer knows. True when the
    /// request may be sent again.
    /// </summary>
    private async Task<bool> RecoverAsync(HttpClient client, string? refusal, GatewayToken token, string? carried, CancellationToken ct)
    {
        if (Superseded(token))
            return true;
        if (refusal == RennonoSession.CredentialExpired)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/s3/v1/credentials/renew");
            request.Options.Set(RennonoSession.Recovering, true);
            request.Headers.TryAddWithoutValidation(RennonoSession.CredentialHeader, carried ?? token.Credential);
            using var response = await client.SendAsync(request, ct);
            if (response.IsSuccessStatusCode &&
                await response.Content.ReadFromJsonAsync<RenewedCredential>(Json.Options, ct) is { Credential: { } credential } renewed)
            {
                token.Credential = credential;
                token.ExpiresUtc = renewed.ExpiresUtc;
                _logger.LogInformation("Rennono: the token {Name} was renewed, until {Expires:u}.", token.Name, token.ExpiresUtc);
                WriteDown(token);
                return true;
            }
            // Anything but a refusal of the credential itself is passing: the next request tries again.
            if (response.StatusCode != HttpStatusCode.Unauthorized || Superseded(token))
                return response.StatusCode == HttpStatusCode.Unauthorized;
        }
        else if (refusal != RennonoSession.WrongCredential)
        {
            return false;
        }
        return Forget(token);
    }

    /// <summary>The exception a refusal from Rennono is answered with.</summary>
    private static async Task<Exception> RefusedAsync(HttpResponseMessage response, string what)
    {
        var body = await response.Content.ReadAsStringAsync();
        var said = $"{what}: {(int)response.StatusCode} {body[..Math.Min(400, body.Length)]}";
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound => new StoreAccessDeniedException(said),
            HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => new StorePreconditionFailedException(said),
            >= HttpStatusCode.InternalServerError => new StoreUnavailableException(said),
            _ => new InvalidOperationException(said),
        };
    }

    /// <summary>
    /// The key a hub's names and content are sealed under: none for a standard hub; for a fusion
    /// hub its tenant key, unwrapped for this account, or null when this account cannot open it.
    /// </summary>
    private async Task<byte[]?> HubKeyAsync(HttpClient http, S3BucketInfo bucket)
    {
        if (bucket.Kind is null || !bucket.Kind.Equals("fusion", StringComparison.OrdinalIgnoreCase))
            return null;
        if (_hubKeys.TryGetValue(bucket.Id, out var held))
            return held;
        using var response = await http.GetAsync($"api/s3/v1/hubs/{bucket.Id}/tenant-key");
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
            return null;
        response.EnsureSuccessStatusCode();
        var tenant = await response.Content.ReadFromJsonAsync<TenantKey>(Json.Options);
        var key = tenant is { KeyX: { } x, KeyY: { } y, KeyDataSecurity: { } wrapped } ? _crypto.UnwrapKey(x, y, wrapped) : null;
        if (key is not null)
            _hubKeys[bucket.Id] = key;
        return key;
    }

    private Task<byte[]?> HubKeyAsync(HttpClient http, Guid domain) =>
        _buckets.FirstOrDefault(b => b.Id == domain) is { } bucket ? HubKeyAsync(http, bucket) : Task.FromResult<byte[]?>(null);

    /// <summary>The hub's central accounts, which every new document is shared with, kept a little while.</summary>
    private async Task<KeychainInfo[]> CentralAccountsAsync(HttpClient http, string alias, bool again)
    {
        if (!again && _centralAccounts.TryGetValue(alias, out var kept) && DateTime.UtcNow - kept.Fetched < CentralAccountsLife)
            return kept.Keys;
        var keys = await http.GetFromJsonAsync<KeychainInfo[]>($"api/s3/v1/hubs/{Uri.EscapeDataString(alias)}/central-accounts", Json.Options) ?? [];
        _centralAccounts[alias] = (DateTime.UtcNow, keys);
        return keys;
    }

    /// <summary>Whoever a folder is shared with, other than this account: what goes into it is shared with them too.</summary>
    private async Task<Recipient[]> FolderPeopleAsync(HttpClient http, Guid folder)
    {
        using var response = await http.GetAsync($"api/s3/v1/documents/{folder}/recipients");
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            return [];
        response.EnsureSuccessStatusCode();
        return ((await response.Content.ReadFromJsonAsync<Recipient[]>(Json.Options)) ?? [])
            .Where(r => !r.IsMe)
            .Select(r => new Recipient { Id = r.Id, KeyX = r.KeyX, KeyY = r.KeyY, Role = r.Role })
            .ToArray();
    }

    /// <summary>The keys of the guest link a document or its folder is published under, or null.</summary>
    private async Task<GuestLinkKeys?> GuestLinkAsync(HttpClient http, Guid? document, Guid? folder)
    {
        using var response = await http.GetAsync("api/s3/v1/guest-link?" + string.Join('&',
            new[] { (Name: "document", Id: document), (Name: "folder", Id: folder) }.Where(p => p.Id is not null).Select(p => $"{p.Name}={p.Id}")));
        if (response.StatusCode != HttpStatusCode.OK)
            return null;
        return await response.Content.ReadFromJsonAsync<GuestLinkKeys>(Json.Options) is { KeyX: not null, KeyY: not null } keys ? keys : null;
    }

    /// <summary>
    /// Starts a physical document for an object's bytes: its chunks go up sealed under the content
    /// key (the file key under a hub key, else the writer's own) as the bytes are poured in.
    /// </summary>
    private async Task<RennonoUpload> BeginAsync(HttpClient http, S3BucketInfo domain, string bucket, string key, ObjectMetadata metadata)
    {
        using var begun = await http.PostAsJsonAsync("api/s3/v1/physical", new { domainAlias = domain.Alias }, Json.Options);
        if (!begun.IsSuccessStatusCode)
            throw await RefusedAsync(begun, "Rennono refused to take an upload");
        var physical = (await begun.Content.ReadFromJsonAsync<RennonoId>(Json.Options))!.Id;
        var hubKey = await HubKeyAsync(http, domain);
        // Keywords are sealed with this account's own key, so only what this account keeps in its keychain is indexed.
        var indexed = hubKey is null;
        return new RennonoUpload(domain, bucket, key, metadata, physical,
            (number, bytes) => SendChunkAsync(physical, number, bytes), _heldCap, _heldBytes,
            hubKey is null ? null : RennonoCrypto.FileKey(hubKey, physical), _chunksAtOnce)
        {
            Initiator = Serving()?.AccessKeyId,
            Indexed = indexed,
            CollectText = indexed && RennonoKeywords.IndexesContent(metadata.ContentType),
            Validation = RennonoValidation.Validates(key) ? new RennonoValidation() : null,
        };
    }

    private async Task SendChunkAsync(Guid physical, int number, byte[] bytes)
    {
        await _uplink.WaitAsync();
        try
        {
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var sent = await _chunkHttp!.PutAsync($"api/s3/v1/physical/{physical}/chunks/{number}", content);
            if (!sent.IsSuccessStatusCode)
                throw await RefusedAsync(sent, $"Rennono refused chunk {number}");
        }
        finally
        {
            _uplink.Release();
        }
    }

    /// <summary>
    /// Finishes an upload: seals its physical document, writes the document at the key (replacing
    /// what is there, under the condition), and keeps its digest and metadata. The upload is dropped
    /// whatever comes of it, and a finish that worked is remembered for a retry.
    /// </summary>
    private async Task<ObjectInfo> CommitAsync(HttpClient http, RennonoUpload upload, IReadOnlyList<int> partNumbers, WriteCondition condition)
    {
        var uploadId = _uploads.FirstOrDefault(u => u.Value == upload).Key;
        try
        {
            var (size, md5) = await upload.FinishAsync(partNumbers)
                ?? throw new StoreNotSupportedException("This upload was given up before it was finished.");
            var slash = upload.Key.LastIndexOf('/');
            var name = upload.Key[(slash + 1)..];
            using (var sealing = await http.PostAsJsonAsync($"api/s3/v1/physical/{upload.Physical}/seal", new
            {
                size,
                chunkCount = RennonoContentWriter.ChunkCountFor(size),
                chunkSize = RennonoContentWriter.EncryptedPieceSize,
                fileChunkSize = RennonoContentWriter.ChunkSize,
                validation = upload.Validation?.Hash(),
                keywords = upload.Indexed ? RennonoKeywords.For(name, upload.Metadata.ContentType, upload.Text!, _kept!.PrivateKey) : null,
            }, Json.Options))
                if (!sealing.IsSuccessStatusCode)
                    throw await RefusedAsync(sealing, "Rennono refused to seal the upload");

            var domain = upload.Domain;
            var folder = slash < 0 ? null : await EnsureFolderAsync(http, domain, upload.Key[..slash]);
            var keyLock = KeyLock(domain.Id, upload.Key);
            await keyLock.WaitAsync();
            Guid id;
            try
            {
                var there = await EntryAsync(http, domain, upload.Key, fresh: !condition.IsNone);
                condition.Check(there is null ? null : Tags(there));
                id = await UploadAsync(http, domain, folder, false, name, upload.Metadata.ContentType, upload.Writer.Key,
                    upload.Physical, size, there?.Id, there?.Id, new UploadCondition(!condition.IsNone));
                await SettleAsync(http, domain, folder, id);
            }
            finally
            {
                keyLock.Release();
            }

            Keep(domain.Id, upload.Physical, size, md5);
            KeepMetadata(domain.Id, id, upload.Physical, size, upload.Metadata.UserMetadata);
            var written = _index.Find(id) is { } entry
                ? Describe(upload.Key, entry)
                : new ObjectInfo { Key = upload.Key, Size = size, ETag = $"\"{md5}\"", LastModified = DateTime.UtcNow, Metadata = upload.Metadata };
            if (uploadId is not null)
                _completed[uploadId] = (upload.Initiator!, partNumbers.ToArray(), written, DateTime.UtcNow);
            // What was written is scanned for malware once the answer has gone.
            if (Serving() is { } writer)
                _ = Task.Run(() => ScanAsync(new FollowUp(id, upload.Physical, writer)));
            return written;
        }
        catch
        {
            await ReleaseAsync(http, upload);
            throw;
        }
        finally
        {
            if (uploadId is not null)
            {
                _uploads.TryRemove(uploadId, out _);
                _sealing.TryRemove(uploadId, out _);
            }
            foreach (var old in _completed.Where(c => DateTime.UtcNow - c.Value.At >= CompletedKept).Select(c => c.Key).ToArray())
                _completed.TryRemove(old, out _);
        }
    }

    /// <summary>
    /// Has a document just written scanned for malware: Rennono gives a ticket for its content, and
    /// the scanner for its tenant (this machine's chosen one, else the configured one) is asked to
    /// scan it. Nothing is scanned where no scanner is set up; a failure is only logged.
    /// </summary>
    private async Task ScanAsync(FollowUp written)
    {
        try
        {
            _sendingAs.Value = written.As;
            using var ticketed = await _http!.PostAsync($"api/s3/v1/documents/{written.Document}/scan-ticket", null);
            if (!ticketed.IsSuccessStatusCode)
                throw await RefusedAsync(ticketed, "Rennono gave no ticket to scan with");
            var ticket = await ticketed.Content.ReadFromJsonAsync<ScanTicket>(Json.Options);
            if (ScannerSetting.For(ticket?.Tenant, ScannerSetting.Load(_tokensFolder), _scanners) is not { } scanner)
                return;
            using var asked = await Scanners.PostAsJsonAsync(scanner.TrimEnd('/') + "/api/scan",
                new { token = ticket!.Token, document = written.Document, physical = written.Physical }, Json.Options);
            asked.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rennono: {Document} was written and could not be handed to the malware scanner.", written.Document);
        }
    }

    /// <summary>Gives up an upload's physical document; a failure is only logged.</summary>
    private async Task ReleaseAsync(HttpClient http, RennonoUpload upload)
    {
        try
        {
            using var released = await http.DeleteAsync($"api/s3/v1/physical/{upload.Physical}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rennono: an upload into {Bucket} could not be given up; Rennono clears it in time.", upload.Bucket);
        }
    }

    public async Task<ObjectInfo?> WriteAsync(string bucket, string key, Stream content, ObjectMetadata metadata, WriteCondition condition)
    {
        var http = await ConnectedAsync();
        if (Bucket(bucket) is not { } domain)
            return null;

        // A key ending in '/' is a folder marker: the folder is made, and what the body holds is not kept.
        if (key.Length > 1 && key.EndsWith('/'))
        {
            condition.Check(await MarkerAsync(http, domain, key) is { } marker ? [marker.ETag] : null);
            await content.CopyToAsync(Stream.Null);
            await EnsureFolderAsync(http, domain, key[..^1]);
            return await MarkerAsync(http, domain, key);
        }

        var upload = await BeginAsync(http, domain, bucket, key, metadata);
        try
        {
            await upload.PourAsync(content);
        }
        catch
        {
            await upload.CloseAsync();
            await ReleaseAsync(http, upload);
            throw;
        }
        return await CommitAsync(http, upload, [1], condition);
    }

    public async Task<Stream?> OpenReadAsync(string bucket, string key, long offset, long length)
    {
        var http = await ConnectedAsync();
        if (Bucket(bucket) is not { } domain)
            return null;
        if (key.Length > 1 && key.EndsWith('/'))
            return await MarkerAsync(http, domain, key) is null ? null : new MemoryStream([], false);
        if (await EntryAsync(http, domain, key) is not { } entry)
            return null;

        var reader = RennonoContentReader.Open(http, entry, _crypto, await HubKeyAsync(http, domain));
        // A read of the whole object teaches its digest; a refused chunk has the level read again next time.
        return reader.Read(offset, length,
            offset == 0 && length == entry.Size ? md5 => Learn(entry, md5) : null,
            () => _index.Forget(domain.Id, entry.ParentId));
    }

    public async Task<bool> CreateBucketAsync(string bucket)
    {
        var http = await ConnectedAsync();
        if (Bucket(bucket) is not null)
            return false;
        using var response = await http.PostAsJsonAsync("api/s3/v1/buckets", new { name = bucket }, Json.Options);
        if (response.StatusCode == HttpStatusCode.Conflict)
            return false;
        if (!response.IsSuccessStatusCode)
            throw await RefusedAsync(response, "Rennono refused to make the hub");
        await BucketsAsync(http);
        return true;
    }

    public async Task<BucketDeletion> DeleteBucketAsync(string bucket)
    {
        var http = await ConnectedAsync();
        if (Bucket(bucket) is not { } domain)
            return BucketDeletion.NotFound;
        using var response = await http.DeleteAsync($"api/s3/v1/buckets/{domain.Id}");
        if (response.StatusCode == HttpStatusCode.Conflict)
            return BucketDeletion.NotEmpty;
        if (response.StatusCode == HttpStatusCode.NotFound)
            return BucketDeletion.NotFound;
        if (!response.IsSuccessStatusCode)
            throw await RefusedAsync(response, "Rennono refused to delete the hub");
        await BucketsAsync(http);
        return BucketDeletion.Deleted;
    }

    /// <summary>
    /// The folder at a path, each missing level made on the way; null for the hub's top level.
    /// </summary>
    private async Task<Guid?> EnsureFolderAsync(HttpClient http, S3BucketInfo domain, string path)
    {
        await _folders.WaitAsync();
        try
        {
            Guid? current = null;
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                await LevelAsync(http, domain, current);
                var next = _index.Folder(domain.Id, current, segment);
                if (next is null)
                {
                    next = await UploadAsync(http, domain, current, true, segment, "application/x-directory", null, null, 0, null, null);
                    _index.Made(domain.Id, current, segment, next.Value);
                    await SettleAsync(http, domain, current, next);
                }
                current = next;
            }
            return current;
        }
        finally
        {
            _folders.Release();
        }
    }

    /// <summary>Reads a folder's level again, so that the index holds what was just written there.</summary>
    private async Task SettleAsync(HttpClient http, S3BucketInfo domain, Guid? folder, Guid? id)
    {
        await LevelAsync(http, domain, folder, again: true);
        if (id is { } written && _index.Find(written) is null)
            _logger.LogInformation("Rennono: {Id} was written and is not in its folder's listing yet.", written);
    }

    /// <summary>The JSON a document's name is sealed as, which RennonoIndex opens again.</summary>
    private static string NameDocument(string name, string mimeType) =>
        JsonSerializer.Serialize(new { name, mimeType });

    private RennonoIndex.Entry? Lookup(Guid id) => _index.Find(id);

    /// <summary>
    /// An entry as an object: its ETag is the MD5 of its bytes once known, else a tag of its
    /// physical document that no client takes for an MD5.
    /// </summary>
    private ObjectInfo Describe(string key, RennonoIndex.Entry entry)
    {
        var physical = entry.PhysicalDocumentId ?? entry.Id;
        return new ObjectInfo
        {
            Key = key,
            Size = entry.Size,
            ETag = _digests.TryGetValue((physical, entry.Size), out var md5) ? $"\"{md5}\"" : $"\"{physical:N}-1\"",
            LastModified = entry.LastTouch,
            Metadata = new ObjectMetadata
            {
                ContentType = entry.MimeType ?? "binary/octet-stream",
                UserMetadata = _metadata.TryGetValue((entry.Id, physical, entry.Size), out var kept) ? kept : new Dictionary<string, string>(),
            },
        };
    }

    /// <summary>
    /// Keeps an object's user metadata, in memory and sealed on disk, under its own document and
    /// its physical document and size: a copy stands over its source's physical document.
    /// </summary>
    private void KeepMetadata(Guid domain, Guid document, Guid? physical, long size, IReadOnlyDictionary<string, string> userMetadata)
    {
        if (physical is not Guid id)
            return;
        _metadata[(document, id, size)] = userMetadata;
        _disk.Digest(domain, id, size, null, RennonoCrypto.EncryptPacked(_crypto.KeptKey(), JsonSerializer.Serialize(userMetadata)), document);
    }

    /// <summary>Every ETag an entry is known by: the one it is described with, and its physical tag.</summary>
    private IReadOnlyCollection<string> Tags(RennonoIndex.Entry entry) =>
        new[] { Describe(string.Empty, entry).ETag, $"\"{entry.PhysicalDocumentId ?? entry.Id:N}-1\"" }.Distinct().ToArray();

    /// <summary>The ETags of what a key holds now, or null when nothing is there.</summary>
    private async Task<IReadOnlyCollection<string>?> TagsAsync(HttpClient http, S3BucketInfo domain, string key)
    {
        if (key.Length > 1 && key.EndsWith('/'))
            return await MarkerAsync(http, domain, key) is { } marker ? [marker.ETag] : null;
        return await EntryAsync(http, domain, key, fresh: true) is { } entry ? Tags(entry) : null;
    }
}
