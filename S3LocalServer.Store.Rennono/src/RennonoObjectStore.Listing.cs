using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace S3LocalServer.Storage.Rennono;

public sealed partial class RennonoObjectStore : IObjectStore
{
    // One refresh: every hub read whole is brought up to date — its new changes are
    // read and applied — and, on a slower beat, its live documents are checked for
    // any that left without a change being read for them.
    private async Task RefreshLoopAsync(HttpClient http)
    {
        // The last full walk is the one the disk remembers, unless it lies ahead of now.
        var stored = _disk.Walked();
        // A stamp ahead of the clock would leave the time since the walk negative, and no
        // reconcile would fall due until the clock caught up.
        var walked = stored is DateTime at && at <= DateTime.UtcNow ? at : DateTime.UtcNow;
        _disk.Walked(walked);

        using var timer = new PeriodicTimer(_refresh);
        while (await timer.WaitForNextTickAsync())
        {
            if (_revoked) return;
            try
            {
                // An upload nothing comes back for is let go, or its plaintext and key
                // stay held for the life of the process.
                foreach (var (key, upload) in _uploads)
                {
                    // The idle time counts from the upload's last activity, not its start.
                    if (DateTime.UtcNow - upload.LastActive < _uploadIdle) continue;
                    // Whoever removes the upload first closes it; one already taken elsewhere is
                    // left alone.
                    if (!_uploads.TryRemove(key, out _)) continue;
                    await upload.CloseAsync();
                    await ReleaseAsync(http, upload);
                    _logger.LogInformation(
                        "Rennono: an upload into {Bucket} that nothing came for in {Idle} was given up.",
                        upload.Bucket, _uploadIdle);
                }

                await BucketsAsync(http);

                // Decided once per tick, before any hub is read, so every hub in this tick either
                // walks or not. With no hub read whole, nothing is walked and the stamp stays.
                var reconcile = !_whole.IsEmpty && DateTime.UtcNow - walked >= _reconcile;
                foreach (var domain in _whole.Keys)
                {
                    try
                    {
                        // Pull and removals run under the hub's lock, so a folder open cannot
                        // apply a level between them.
                        await HubLock(domain).WaitAsync();
                        try
                        {
                            await PullAsync(http, domain);
                            await RemovalsAsync(http, domain);
                            // Objects that came into view without a change for them being
                            // read, and are still not held, mean the feed missed them.
                            if (_unheld.TryGetValue(domain, out var unheld)
                                && DateTime.UtcNow - unheld.At >= _refresh * 2)
                            {
                                // Removed before the count, so one noted set is judged once; ids
                                // still missing after this need a fresh sighting by a later walk.
                                _unheld.TryRemove(domain, out _);
                                var arrived = unheld.Arrivals.Count(id => _index.Find(id) is null);
                                if (arrived > 0)
                                {
                                    _index.Rewind(domain);
                                    _logger.LogInformation(
                                        "Rennono: {Arrived} objects came into view without being written; the hub is read again from the beginning.",
                                        arrived);
                                }
                            }
                        }
                        finally { HubLock(domain).Release(); }

                        DateTime? cameIntoView = _cameIntoView.TryGetValue(domain, out var came) ? came : null;
                        // A hub whose view grew walks at most as often as WalkForView allows; when
                        // a reconcile is due it walks anyway, and WalkForView is not asked.
                        if (!reconcile && (cameIntoView is null || !WalkForView(domain))) continue;

                        // Taken before the walk and outside the lock, so entries added while the
                        // ids are read are not in it.
                        var known = _index.Ids(domain);
                        var live = await LiveAsync(http, domain);
                        if (live is null) continue;

                        await HubLock(domain).WaitAsync();
                        // The lock covers only the apply, not the network walk, so opens of
                        // folders are not held up by it.
                        try { Reconcile(domain, live, known); }
                        finally { HubLock(domain).Release(); }

                        if (cameIntoView is DateTime stamp)
                        {
                            // Released only for what the walk covers, and only the stamp
                            // that was read: a report that lands now starts again.
                            _cameIntoView.TryRemove(new KeyValuePair<Guid, DateTime>(domain, stamp));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Caught per hub, so one failing hub does not stop the rest.
                        _logger.LogWarning(ex, "Rennono: refresh of {Domain} failed; its index stays as it was.", domain);
                    }
                }

                // Stamped even if some hubs failed above; their walk waits for the next due time.
                if (reconcile)
                    _disk.Walked(walked = DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rennono: refresh failed; the index stays as it was.");
            }
        }
    }

    private async Task SyncAsync(HttpClient http)
    {
        await BucketsAsync(http);
        _logger.LogInformation("Rennono: {Buckets} buckets.", _buckets.Length);
    }

    // One hub is served on its own; two of the same name say nothing about which was meant.
    private S3BucketInfo? Bucket(string bucket)
    {
        // Two to tell whether the name was meant once or twice.
        var named = _buckets.Where(b => b.Name.Equals(bucket, StringComparison.Ordinal)).Take(2).ToArray();
        return named.Length == 1 ? named[0] : null;
    }

    private SemaphoreSlim HubLock(Guid domain) => _hubLocks.GetOrAdd(domain, _ => new(1, 1));

    // What keeps two handlers from uploading one key at once.
    private SemaphoreSlim KeyLock(Guid domain, string key)
    {
        var name = key.Substring(key.LastIndexOf('/') + 1);
        // Only the part after the last '/' is hashed with the domain, so "a/x.txt" and "b/x.txt"
        // in one hub take the same lock, and a key with no '/' hashes whole. Clearing the sign bit
        // keeps the index non-negative: a hash of -7 becomes 2147483641 before the modulo.
        return _keys[(HashCode.Combine(domain, name) & int.MaxValue) % _keys.Length];
    }

    // One level is walked on its own, so a folder is read the first time it is opened.
    // A level that does not arrive whole is not applied: a listing that stops where the
    // next page should start looks exactly like everything there is.
    private async Task LevelAsync(HttpClient http, S3BucketInfo domain, Guid? parent, bool again = false)
    {
        // Read without the hub's lock: taking it for every open of a folder made the
        // opens queue behind one another even when each had nothing to write.
        var walked = _index.Read(domain.Id, parent);
        if (!again && walked is not null && DateTime.UtcNow - walked < _refresh) return;

        await HubLock(domain.Id).WaitAsync();
        try
        {
            // Another request may have walked this folder while this one waited.
            walked = _index.Read(domain.Id, parent);
            if (!again && walked is not null && DateTime.UtcNow - walked < _refresh) return;

            var children = new List<S3Change>();
            Guid? after = null;
            var whole = false;
            while (true)
            {
                var uri = $"api/s3/v1/children?domain={domain.Id}&limit=1000"
                        + (parent is null ? "" : $"&parent={parent}")
                        + (after is null ? "" : $"&after={after}");
                var page = await http.GetFromJsonAsync<S3ChildrenResult>(uri, Json.Options);
                if (page is null) break;
                children.AddRange(page.Children);
                if (!page.HasMore) { whole = true; break; }
                // The marker must move, or the same page would be asked for forever.
                if (page.Next is not null && page.Next != after) { after = page.Next; continue; }
                _logger.LogWarning("Rennono: the level under {Parent} says more follows but did not move the marker.", parent);
                break;
            }
            // What was held stays, and this level is read again on a later open.
            if (!whole)
            {
                _logger.LogWarning("Rennono: the level under {Parent} of {Bucket} did not arrive whole; keeping what was held.",
                    parent, domain.Name);
                return;
            }

            var key = await HubKeyAsync(http, domain);
            // Checked after the key is fetched, since the key may have gone during the await.
            if (_revoked) return;
            var gone = _index.ApplyLevel(domain.Id, parent, children, _crypto, key);
            // A hub read whole keeps its objects on disk; if they cannot be dropped there, the
            // feed is read again from the start.
            if (gone.Count > 0 && _whole.ContainsKey(domain.Id) && !_disk.Dropped(domain.Id, gone))
                _index.Rewind(domain.Id);
        }
        finally { HubLock(domain.Id).Release(); }
    }

    // A path is resolved one level at a time, each level read as it is reached.
    private async Task<(bool Found, Guid? Folder)> FolderAsync(HttpClient http, S3BucketInfo domain, string path)
    {
        Guid? current = null;
        // Empty segments are skipped, so "a//b/" walks "a" then "b", and an empty path is the top
        // level.
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            await LevelAsync(http, domain, current);

            var next = _index.Folder(domain.Id, current, segment);
            if (next is null) return (false, null);
            current = next;
        }
        return (true, current);
    }

    private async Task BucketsAsync(HttpClient http)
    {
        // A null body counts as no buckets, so every bucket leaves the list.
        var listed = (await http.GetFromJsonAsync<S3BucketsResult>("api/s3/v1/buckets", Json.Options))?.Buckets
                     ?? Array.Empty<S3BucketInfo>();
        var kept = new List<S3BucketInfo>();
        foreach (var bucket in listed)
        {
            // Absent on an older hub; those are standard throughout.
            if (bucket.Kind is null || bucket.Kind.Equals("standard", StringComparison.OrdinalIgnoreCase))
            {
                kept.Add(bucket);
            }
            else if (!bucket.Kind.Equals("fusion", StringComparison.OrdinalIgnoreCase))
            {
                // A kind this build predates; skipping one hub must not skip the rest.
                _logger.LogWarning("Rennono: the hub '{Name}' is of kind '{Kind}', which this gateway does not serve.",
                    bucket.Name, bucket.Kind);
            }
            else if (await HubKeyAsync(http, bucket) is not null)
            {
                kept.Add(bucket);
            }
            else
            {
                // Another person's hub, shared in: their tenancy key is theirs alone, so
                // the listing is readable and its objects are not.
                _logger.LogWarning("Rennono: the hub '{Name}' is a fusion hub whose tenancy key this account cannot open.",
                    bucket.Name);
            }
        }
        if (_revoked) return; // do not assign the list downloaded before the key went
        _buckets = kept.ToArray();
    }

    // A pull that had to rewind is read once more from the beginning.
    private async Task PullAsync(HttpClient http, Guid domain)
    {
        // Only one retry; a second failure is left to the next tick.
        if (!await PullOnceAsync(http, domain))
            await PullOnceAsync(http, domain);
    }

    private async Task<bool> PullOnceAsync(HttpClient http, Guid domain)
    {
        var kept = true;
        var fresh = _index.Cursor(domain) is null;
        // A read from the beginning writes its cursor even when no change came back.
        var wrote = fresh;
        while (true)
        {
            var asked = _index.Cursor(domain);
            var uri = $"api/s3/v1/changes?limit=1000&domain={domain}"
                    + (asked is null ? "" : "&since=" + Uri.EscapeDataString(asked));
            var page = await http.GetFromJsonAsync<S3ChangesResult>(uri, Json.Options);
            if (page is null) break;
            var key = await HubKeyAsync(http, domain);
            if (_revoked) return kept;

            // A folder another tool has made here has come into the hub's view; the
            // walk that takes it in is marked as due.
            if (!fresh && page.Changes.Any(c => c.IsFolder && !_index.MadeHere(c.Id)))
                _cameIntoView[domain] = DateTime.UtcNow;

            _index.Apply(domain, page.Changes, page.Next, _crypto, key);
            // One failed append marks the whole pass as failed.
            kept &= _disk.Append(domain, page.Changes, asked is null);
            wrote |= page.Changes.Length > 0;

            if (!page.HasMore) break;
            // A cursor that did not move would ask for the same page forever.
            if (_index.Cursor(domain) is not null && _index.Cursor(domain) != asked) continue;
            _logger.LogWarning("Rennono: the change feed says more follows but did not move the cursor; stopping here.");
            break;
        }
        var (removedSince, removedAfter, removedStatus) = _index.Removed(domain);
        if (!kept
            || (wrote
                && !_disk.Cursor(domain, _index.Cursor(domain)))
            || (fresh && !_disk.Removed(domain, removedSince, removedAfter, removedStatus)))
        {
            // Dropped from the head means dropped from the disk too, or the next read
            // comes back whole with what was dropped still in it.
            _index.Rewind(domain);
            return false;
        }
        return true;
    }

    // An object another tool deletes shows only in the removals log, which is read on
    // from where it was last left.
    private async Task RemovalsAsync(HttpClient http, Guid domain)
    {
        var (since, after, status) = _index.Removed(domain);
        while (true)
        {
            var uri = $"api/s3/v1/removals?domain={domain}&limit=1000"
                    + (since is null ? "" : "&since=" + Uri.EscapeDataString(since.Value.ToString("O")))
                    + (after is null ? "" : $"&afterId={after}")
                    + "&status=" + Uri.EscapeDataString(status ?? "0");
            var page = await http.GetFromJsonAsync<S3RemovalsResult>(uri, Json.Options);
            if (page is null) return;

            // A page with no status keeps the one held.
            var next = page.Status ?? status;
            var gone = _index.Removals(domain, page.Removals, page.Since, page.AfterId, next);
            if (gone.Count > 0)
            {
                _logger.LogInformation("Rennono: {Gone} objects have left this account.", gone.Count);
                if (_whole.ContainsKey(domain) && !_disk.Dropped(domain, gone))
                    _index.Rewind(domain);
            }
            // The disk is written only when the cursor moved.
            if (page.Since != since || page.AfterId != after || next != status)
            {
                if (!_disk.Removed(domain, page.Since, page.AfterId, next))
                    _index.Rewind(domain);
            }
            if (!page.HasMore) break;
            // Nothing moved, so asking again would return the same page.
            if (page.Since == since && page.AfterId == after && next == status)
            {
                _logger.LogWarning("Rennono: the removals log says more follows but did not move the cursor.");
                return;
            }
            (since, after, status) = (page.Since, page.AfterId, next);
        }
    }

    // Every line of the id walk, or nothing. A walk that fails part way still gives
    // the lines it read; handing those over as the whole would drop every object
    // they left out, and their folders with them.
    private async Task<HashSet<Guid>?> LiveAsync(HttpClient http, Guid domain)
    {
        var live = new HashSet<Guid>();
        Guid? after = null;
        while (true)
        {
            var uri = $"api/s3/v1/ids?limit=10000&domain={domain}"
                    + (after is null ? "" : $"&after={after}");
            var page = await http.GetFromJsonAsync<S3DocumentIdsResult>(uri, Json.Options);
            // A page that does not arrive ends the walk with nothing, not with what was read so
            // far.
            if (page is null) return null;
            foreach (var id in page.Ids) live.Add(id);
            if (!page.HasMore) return live;
            if (page.Next is not null && page.Next != after) { after = page.Next; continue; }
            _logger.LogWarning("Rennono: the id walk says more follows but did not move the marker.");
            return null;
        }
    }

    // Whatever the hub no longer holds is taken out of the index and its objects
    // dropped with it. A live object with no entry behind it is one another tool has
    // added; it is noted, and if it is still not held a little later the hub is read
    // again from the beginning.
    private void Reconcile(Guid domain, HashSet<Guid> live, HashSet<Guid> known)
    {
        var seen = _index.RetainOnly(domain, live, known);
        if (!_disk.Dropped(domain, seen))
            _index.Rewind(domain);
        if (seen.Count > 0)
            _logger.LogInformation("Rennono: {Dropped} objects are gone.", seen.Count);

        // Ids in the known set, and ids the index can now find, are not counted as unheld.
        var unheld = live.Where(id => !known.Contains(id) && _index.Find(id) is null).ToArray();
        if (unheld.Length > 0)
            _unheld.AddOrUpdate(domain, (unheld, DateTime.UtcNow),
                (_, was) => (was.Arrivals.Union(unheld).ToArray(), was.At));
    }

    // Whether a hub whose view has grown is due a walk for it; the walk is stamped
    // when it is.
    private bool WalkForView(Guid domain)
    {
        // At most one such walk per ten refresh intervals.
        if (_walkedForView.TryGetValue(domain, out var walked) && DateTime.UtcNow - walked < _refresh * 10)
            return false;
        _walkedForView[domain] = DateTime.UtcNow;
        return true;
    }

    public async Task<IReadOnlyList<BucketInfo>> ListBucketsAsync()
    {
        await ConnectedAsync();
        return _buckets
            .Select(b => new BucketInfo { Name = b.Name, CreationDate = DateTime.UnixEpoch })
            .OrderBy(b => b.Name, StringComparer.Ordinal)
            .ToArray();
    }

    public async Task<ListPage?> ListAsync(string bucket, string? prefix, string? delimiter, string? startAfter, string? continuationToken, int maxKeys)
    {
        var http = await ConnectedAsync();
        var domain = Bucket(bucket);
        if (domain is null) return null;

        // This client lists one level at a time, so read only the folder it asks for:
        // a flat listing of a whole hub reads every folder of it first.
        if (delimiter == "/") return await LevelPageAsync(http, domain, prefix, delimiter, startAfter, continuationToken, maxKeys);

        await EnsureWholeAsync(http, domain);
        return ObjectListing.Page(_index.Keys(domain.Id)
            .Select(k => Describe(k.Key, k.Entry)), prefix, delimiter, startAfter, continuationToken, maxKeys);
    }

    private async Task<ListPage> LevelPageAsync(HttpClient http, S3BucketInfo domain, string? prefix, string? delimiter, string? startAfter, string? continuationToken, int maxKeys)
    {
        var p = prefix ?? string.Empty;
        var slash = p.LastIndexOf('/');
        // Only whole folders are walked: "photos/2024/ja" reads "photos/2024/", and "abc" reads
        // the top level. The page itself still filters by the full prefix.
        var path = slash < 0 ? string.Empty : p[..(slash + 1)];
        var (found, folder) = await FolderAsync(http, domain, path);
        // The bucket exists, so a missing folder gives an empty page rather than null.
        if (!found) return new ListPage();

        // FolderAsync reads only the levels it passes through, so the folder reached is read here.
        await LevelAsync(http, domain, folder);
        return ObjectListing.Page(_index.Children(domain.Id, folder)
            .GroupBy(e => (e.Name, e.IsFolder))
            .Select(g => g.OrderByDescending(e => e.LastTouch).First())
            .Select(e => e.IsFolder
                ? new ObjectInfo { Key = path + e.Name + "/" }
                : Describe(path + e.Name, e)), prefix, delimiter, startAfter, continuationToken, maxKeys);
    }

    private async Task<RennonoIndex.Entry?> EntryAsync(HttpClient http, S3BucketInfo domain, string key, bool fresh = false)
    {
        var sep = key.LastIndexOf('/');
        // "a/b/c.txt" resolves folder "a/b" and name "c.txt"; a key with no '/' is looked for at
        // the top level.
        var path = sep < 0 ? string.Empty : key[..sep];
        var (found, folder) = await FolderAsync(http, domain, path);
        if (!found) return null;

        // A fresh lookup reads the containing level again whatever its age.
        await LevelAsync(http, domain, folder, fresh);
        return Named(domain.Id, folder, key[(sep + 1)..]);
    }

    private RennonoIndex.Entry? Named(Guid domainId, Guid? folder, string name)
    {
        // The same name can be held more than once, as when an upload and a delete race
        // for one key; the newest of the lines written is the one that would be used.
        return _index.Children(domainId, folder)
            .Where(e => !e.IsFolder && e.Name.Equals(name, StringComparison.Ordinal))
            .OrderByDescending(e => e.LastTouch)
            .FirstOrDefault();
    }

    public async Task<ObjectInfo?> HeadAsync(string bucket, string key)
    {
        var http = await ConnectedAsync();
        var domain = Bucket(bucket);
        if (domain is null) return null;

        // A key ending in '/' names a folder marker; "/" alone is looked up as an object.
        if (key.Length > 1 && key.EndsWith('/'))
            return await MarkerAsync(http, domain, key);

        var entry = await EntryAsync(http, domain, key);
        return entry is null ? null : Describe(key, entry);
    }

    private void Learn(RennonoIndex.Entry entry, byte[] md5)
    {
        // Lowercase hex, because the held digest is compared ordinally.
        Keep(entry.DomainId, entry.PhysicalDocumentId, entry.Size,
            Convert.ToHexString(md5).ToLowerInvariant());
    }

    // A digest is kept per document and byte count, and on disk as well, sealed under
    // the kept key; one already held as it is is not written again.
    private void Keep(Guid domain, Guid? physical, long size, string md5)
    {
        // A document with no physical id keeps no digest. The same document at another size is
        // held apart.
        if (physical is not Guid id || (_digests.TryGetValue((id, size), out var had) && had == md5)) return;
        _digests[(id, size)] = md5;
        _disk.Digest(domain, id, size, RennonoCrypto.EncryptPacked(_crypto.KeptKey(), md5));
    }
}
