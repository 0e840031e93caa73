using System.Collections.Concurrent;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The cached Rennono tree: decrypted entries indexed by id and by parent folder, plus the delta state — the per-domain change cursor and the recorded removal state.
/// </summary>
public sealed class RennonoIndex
{
    /// <summary>The number of rows cached.</summary>
    public int Count => _byId.Count;

    /// <summary>The domain's change cursor, or null before the first delta.</summary>
    public string? Cursor(Guid domain) => _cursors.TryGetValue(domain, out var cursor) ? cursor : null;

    /// <summary>Folds delta changes into the tree, names decrypted in parallel either by the folder key chain or, for rows without name security, the hub key; rows that don't decrypt are skipped, and nothing is evicted here.</summary>
    public void Apply(Guid domain, IEnumerable<S3Change> changes, string? nextCursor, RennonoCrypto crypto, byte[]? hubKey = null)
    {
        // Decryption runs in parallel, but AsOrdered keeps the input order, so when the same id
        // appears twice the later change is applied last and wins. ToArray finishes all decryption
        // before the index is touched.
        var decrypted = changes.AsParallel().AsOrdered().Select(change => (change, meta: Decrypt(change, crypto, hubKey))).ToArray();
        foreach (var (change, meta) in decrypted)
        {
            if (meta is null)
            {
                continue;
            }
            var entry = new Entry(
                change.Id,
                change.DomainId,
                change.ParentId,
                change.IsFolder,
                meta.Value.name,
                change.Size,
                change.PhysicalDocumentId,
                change.ContentSecurity,
                meta.Value.mimeType ?? change.MimeType,
                change.LastTouch,
                change.KeyX,
                change.KeyY,
                change.Metadata,
                change.ChunkSize,
                change.FileChunkSize,
                change.ChunkCount,
                change.NoteSecurity,
                change.Created,
                string.IsNullOrEmpty(change.NameSecurity) ? change.Name : null);
            // Attach the new entry before detaching the old one, and detach only when the parent
            // or domain changed. With the same (domain, parent) key, Detach would remove the id
            // that Attach just added to that same sibling set.
            _byId.TryGetValue(entry.Id, out var previous);
            Attach(entry);
            _byId[entry.Id] = entry;
            if (previous is not null && (previous.ParentId != entry.ParentId || previous.DomainId != entry.DomainId))
            {
                Detach(previous);
            }
        }

        // A null cursor keeps the stored one rather than clearing it.
        if (nextCursor is not null)
        {
            _cursors[domain] = nextCursor;
        }
    }

    /// <summary>The cached entry with an exact id, or null.</summary>
    public Entry? Find(Guid id) => _byId.TryGetValue(id, out var entry) ? entry : null;

    /// <summary>When a folder's level was last reconciled against the server, or null if never.</summary>
    public DateTime? Read(Guid domain, Guid? parent) => _levels.TryGetValue((domain, parent), out var at) ? at : null;

    /// <summary>Drops a domain's delta cursor, so the next refresh does a full pull.</summary>
    public void Rewind(Guid domain) => _cursors.TryRemove(domain, out _);

    /// <summary>The recorded removal state of a domain — the high-water time, the row id to resume after and the status marker — all null when none was recorded.</summary>
    public (DateTime? since, Guid? after, string? status) Removed(Guid domain) => _removed.TryGetValue(domain, out var removed) ? removed : (null, null, null);

    /// <summary>Evicts the domain's cached entries whose id digests appear among the removals, records the removal state when a time or status is given, and returns the evicted ids, subtrees included.</summary>
    public IReadOnlyList<Guid> Removals(Guid domain, IEnumerable<S3Removal> removals, DateTime? since, Guid? after, string? status = null)
    {
        var evicted = new List<Guid>();
        // Null digests are dropped, and matching ignores case. With no digests nothing is evicted,
        // but the state below may still be recorded.
        var digests = removals.Select(removal => removal.Digest).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (digests.Count > 0)
        {
            foreach (var entry in _byId.Values.Where(e => e.DomainId == domain).ToArray())
            {
                // An earlier match in this loop may already have dropped this entry as part of a
                // subtree and listed it in evicted. The ContainsKey check keeps it from being
                // added twice.
                if (digests.Contains(S3Removal.DigestOf(entry.Id)) && _byId.ContainsKey(entry.Id))
                {
                    evicted.Add(entry.Id);
                    Drop(entry.Id, evicted);
                }
            }
        }

        // With only after given and no time or status, the earlier removal state is left
        // unchanged.
        if (since is not null || status is not null)
        {
            _removed[domain] = (since, after, status);
        }

        return evicted;
    }

    /// <summary>Forgets the whole cached tree and its delta state.</summary>
    public void Clear()
    {
        _byId.Clear();
        _cursors.Clear();
        _removed.Clear();
        _levels.Clear();
        _children.Clear();
        _made.Clear();
    }

    /// <summary>Evicts one entry by its exact id if it's cached in that domain, true only if it was.</summary>
    public bool Gone(Guid domain, Guid id)
    {
        if (!_byId.TryGetValue(id, out var entry) || entry.DomainId != domain)
        {
            return false;
        }

        // No list is passed, so the ids of evicted descendants aren't reported.
        Drop(id);
        return true;
    }

    /// <summary>Forgets the folders remembered as made here under that id, then evicts the folder with its subtree, true only if the folder was cached.</summary>
    public bool FolderGone(Guid domain, Guid id)
    {
        // Remembered made ids are cleared even when the folder isn't cached and Gone returns
        // false. Otherwise Folder would keep handing back a remembered id that isn't cached.
        foreach (var mapped in _made.Where(m => m.Key.domain == domain && m.Value == id).Select(m => m.Key).ToArray())
        {
            _made.TryRemove(mapped, out _);
        }

        return Gone(domain, id);
    }

    /// <summary>Forgets a folder level's reconcile time.</summary>
    public void Forget(Guid domain, Guid? parent) => _levels.TryRemove((domain, parent), out _);

    /// <summary>Remembers the id of a folder this instance made in Rennono under a parent by name.</summary>
    public void Made(Guid domain, Guid? parent, string name, Guid id) => _made[(domain, parent, name)] = id;

    /// <summary>Whether an id belongs to a folder this instance made, anywhere in the tree.</summary>
    public bool MadeHere(Guid id) => _made.Values.Contains(id);

    /// <summary>The id of a named folder under a parent — the cached one when there is one, the latest created winning and ties going to the lowest id, otherwise a remembered made one that isn't cached — or null when neither.</summary>
    public Guid? Folder(Guid domain, Guid? parent, string name)
    {
        var cached = Children(domain, parent).Where(e => e.IsFolder && e.Name.Equals(name, StringComparison.Ordinal)).OrderByDescending(Made).ThenBy(e => e.Id).Select(e => (Guid?)e.Id).FirstOrDefault();
        // A remembered id counts only while it isn't cached. Once cached it has to match by name
        // and parent above.
        return cached ?? (_made.TryGetValue((domain, parent, name), out var made) && !_byId.ContainsKey(made) ? made : null);
    }

    // The creation time, falling back to the last touch when it's unknown.
    private static DateTime Made(Entry folder) => folder.Created ?? folder.LastTouch;

    /// <summary>A folder level's cached entries whose names are addressable as key segments.</summary>
    public IEnumerable<Entry> Children(Guid domain, Guid? parent)
    {
        if (!_children.TryGetValue((domain, parent), out var ids))
        {
            yield break;
        }

        foreach (var id in ids.Keys)
        {
            // The sibling set can still hold ids whose entry has been evicted or moved elsewhere,
            // so each one is checked against _byId before use.
            if (_byId.TryGetValue(id, out var entry) && entry.DomainId == domain && entry.ParentId == parent && KeySegment.Addressable(entry.Name))
            {
                yield return entry;
            }
        }
    }

    /// <summary>Adds an entry to its parent's folder list.</summary>
    private void Attach(Entry entry) => _children.GetOrAdd((entry.DomainId, entry.ParentId), _ => new ConcurrentDictionary<Guid, byte>()).TryAdd(entry.Id, 0);

    /// <summary>Takes an entry off its current parent's folder list.</summary>
    private void Detach(Entry entry)
    {
        if (_children.TryGetValue((entry.DomainId, entry.ParentId), out var siblings))
        {
            siblings.TryRemove(entry.Id, out _);
        }
    }

    /// <summary>Evicts an entry and, when it's a folder, the subtree under it along with its reconcile time and remembered made ids; evicted descendants' ids are added to under when given.</summary>
    private void Drop(Guid id, ICollection<Guid>? under = null)
    {
        if (!_byId.TryRemove(id, out var entry))
        {
            return;
        }

        Detach(entry);
        // The folder's own child list is removed before recursing, so each child's Detach finds no
        // list to edit.
        if (entry.IsFolder && _children.TryRemove((entry.DomainId, entry.Id), out var siblings))
        {
            foreach (var child in siblings.Keys)
            {
                // Each descendant is listed before its own subtree is dropped. The caller lists
                // the top id itself, as Removals and ApplyLevel do.
                under?.Add(child);
                Drop(child, under);
            }
        }

        if (entry.IsFolder)
        {
            _levels.TryRemove((entry.DomainId, entry.Id), out _);
            // This clears every remembered name that maps to this id, whatever its domain or
            // parent.
            foreach (var mapped in _made.Where(m => m.Value == id).Select(m => m.Key).ToArray())
            {
                _made.TryRemove(mapped, out _);
            }
        }
    }

    /// <summary>Folds a full listing of one level in, evicts the cached children missing from it along with their subtrees, stamps the level's reconcile time and returns the evicted ids.</summary>
    public IReadOnlyList<Guid> ApplyLevel(Guid domain, Guid? parent, IReadOnlyList<S3Change> children, RennonoCrypto crypto, byte[]? hubKey = null)
    {
        // The cursor is passed as null so a level listing leaves the domain's delta cursor as it
        // was.
        Apply(domain, children, null, crypto, hubKey);
        // Liveness uses every listed id, including rows that failed to decrypt. Those keep their
        // earlier cached version instead of being evicted.
        var live = children.Select(c => c.Id).ToHashSet();
        // Only addressable children are compared with the listing, so cached children with names
        // that aren't addressable are never evicted here.
        var gone = Children(domain, parent).Where(e => !live.Contains(e.Id)).Select(e => e.Id).ToList();
        // Iterate over a snapshot, because Drop appends descendants to gone.
        foreach (var id in gone.ToArray())
        {
            Drop(id, gone);
        }

        _levels[(domain, parent)] = DateTime.UtcNow;
        return gone;
    }

    /// <summary>Evicts the domain's cached entries that are known but not live, with their subtrees, and returns the distinct evicted ids.</summary>
    public IReadOnlyList<Guid> RetainOnly(Guid domain, ISet<Guid> live, ISet<Guid> known)
    {
        var gone = _byId.Where(pair => pair.Value.DomainId == domain && known.Contains(pair.Key) && !live.Contains(pair.Key)).Select(pair => pair.Key).ToList();
        foreach (var id in gone.ToArray())
        {
            Drop(id, gone);
        }

        // A known id can be listed twice, once from the initial query and again as a descendant of
        // another evicted folder, hence Distinct.
        return gone.Distinct().ToArray();
    }

    /// <summary>Every cached id of a domain.</summary>
    public HashSet<Guid> Ids(Guid domain) => _byId.Where(pair => pair.Value.DomainId == domain).Select(pair => pair.Key).ToHashSet();

    /// <summary>Walks a domain's cached tree into object keys and their file entries. Among folders of the same name in a level only the latest created (ties to the lowest id) is walked; among files at the same key the latest touched wins. Levels whose parent isn't cached are walked from an empty prefix.</summary>
    public IEnumerable<(string Key, Entry Entry)> Keys(Guid domainId)
    {
        var found = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var walked = new HashSet<Guid>();
        var queue = new Stack<(Guid? id, string prefix)>();
        queue.Push((null, string.Empty));
        // Levels whose parent folder isn't cached get walked from an empty prefix. Their files
        // therefore come out as top-level keys.
        foreach (var spec in _children.Keys.Where(k => k.domain == domainId && k.parent is not null && !_byId.ContainsKey(k.parent!.Value)))
        {
            queue.Push((spec.parent, string.Empty));
        }

        while (queue.Count > 0)
        {
            var (parent, prefix) = queue.Pop();
            var children = Children(domainId, parent).ToArray();
            // The one folder per name in this level that gets walked.
            var named = children.Where(e => e.IsFolder).GroupBy(e => e.Name, StringComparer.Ordinal).Select(g => g.OrderByDescending(Made).ThenBy(e => e.Id).First().Id).ToHashSet();
            foreach (var child in children)
            {
                // For example, prefix "a/b" and child "c" give "a/b/c". At the root the name alone
                // is used.
                var path = prefix.Length == 0 ? child.Name : prefix + "/" + child.Name;
                if (child.IsFolder)
                {
                    // walked makes sure a folder is queued only once, even if it can be reached
                    // twice.
                    if (named.Contains(child.Id) && walked.Add(child.Id))
                    {
                        queue.Push((child.Id, path));
                    }
                }
                else if (!found.TryGetValue(path, out var previous) || previous.LastTouch < child.LastTouch)
                {
                    // A strictly later LastTouch replaces the entry already held. On equal times,
                    // the entry found first in the walk keeps the key.
                    found[path] = child;
                }
            }
        }

        foreach (var pair in found)
        {
            yield return (pair.Key, pair.Value);
        }
    }

    // The decrypted name and mime type, or null when the row has no name, no key to decrypt it with, or a payload that doesn't decrypt or carries no name.
    private static (string name, string? mimeType)? Decrypt(S3Change change, RennonoCrypto crypto, byte[]? hubKey)
    {
        if (string.IsNullOrEmpty(change.Name))
        {
            return null;
        }

        if (string.IsNullOrEmpty(change.NameSecurity))
        {
            // Rows without name security carry their name packed under the hub key.
            if (hubKey is null)
            {
                return null;
            }

            var blob = RennonoCrypto.DecryptPacked(hubKey, change.Name);
            // For hub-key rows the mime type comes straight from the row.
            return blob is null ? null : (blob, change.MimeType);
        }

        if (string.IsNullOrEmpty(change.KeyX) || string.IsNullOrEmpty(change.KeyY))
        {
            return null;
        }

        try
        {
            var json = crypto.DecryptPayload(change.KeyX, change.KeyY, change.Name, change.NameSecurity);
            if (json is null)
            {
                return null;
            }

            using var document = System.Text.Json.JsonDocument.Parse(json);
            // A JSON null name becomes an empty string. A missing name skips the row, and a
            // mimeType that isn't a string is ignored.
            return !document.RootElement.TryGetProperty("name", out var name)
                ? null
                : (name.GetString() ?? string.Empty,
                    document.RootElement.TryGetProperty("mimeType", out var mime) && mime.ValueKind == System.Text.Json.JsonValueKind.String ? mime.GetString() : null);
        }
        catch (Exception)
        {
            // Any failure to decrypt or parse skips the row rather than failing the whole batch.
            return null;
        }
    }

    private readonly ConcurrentDictionary<Guid, Entry> _byId = new();

    private readonly ConcurrentDictionary<Guid, string> _cursors = new();

    private readonly ConcurrentDictionary<Guid, (DateTime? since, Guid? after, string? status)> _removed = new();

    private readonly ConcurrentDictionary<(Guid domain, Guid? parent), DateTime> _levels = new();

    /// <summary>
    /// Used as a concurrent set. The byte values carry no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid domain, Guid? parent), ConcurrentDictionary<Guid, byte>> _children = new();

    private readonly ConcurrentDictionary<(Guid domain, Guid? parent, string name), Guid> _made = new();

    /// <summary>One decrypted remote metadata entry, keyed by its opaque Rennono file id.</summary>
    /// <param name="Created"><para>Its creation time, when known.</para></param>
    public sealed record Entry(
        Guid Id,
        Guid DomainId,
        Guid? ParentId,
        bool IsFolder,
        string Name,
        long Size,
        Guid? PhysicalDocumentId,
        string? ContentSecurity,
        string? MimeType,
        DateTime LastTouch,
        string? KeyX,
        string? KeyY,
        string? Metadata,
        long ChunkSize,
        long FileChunkSize,
        int ChunkCount,
        string? NoteSecurity,
        DateTime? Created,
        string? SealedName);
}
