using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The changes each domain has told us, kept where a restart can read them again.
/// The list does not say them again, so without this every start began with
/// the whole stream. Nothing here changes what the listing sends.
/// <para>
/// One document per run: its first line says what it is. Every later line is a
/// change, or a change left out (<c>gone</c>), or where the folder was last asked
/// down to (<c>cursor</c>), or what a catch-up last asked about
/// (<c>since</c>/<c>after</c>/<c>status</c>) so the next one asks offset rather
/// than the whole gone list. The folder is appended to rather than rewritten,
/// because it is the process that is killed most often and a rewrite loses the
/// whole of it with the writing. On a load the lines are read in order, a change
/// is left in the place the last mention of it put it, a leave-out is taken back
/// out, and a line that was cut off is cut back rather than believed.
/// </para>
/// <para>
/// It belongs to the credential, the service and what the account is narrowed to
/// as well as the mailbox: a gateway run as someone else, with another key or as
/// another account in the same organisation, would otherwise be told about a
/// mailbox it is not allowed to see, or not sent the rest of one it is.
/// </para>
/// </summary>
internal sealed class RennonoDiskIndex
{
    /// <summary>
    /// Load checks Row, then Gone, then Cursor, then the catch-up fields. A line that sets none of
    /// them is counted but changes nothing.
    /// </summary>
    private sealed class Record
    {
        /// <summary>
        /// Every line written carries the current version. On reading, a line that omits it gets
        /// the same value.
        /// </summary>
        public int? V { get; init; } = Version;
        public S3Change? Row { get; set; }
        public Guid? Gone { get; set; }
        public string? Cursor { get; set; }
        public DateTime? Since { get; set; }
        public Guid? After { get; set; }
        public string? Status { get; set; }
    }

    /// <summary>
    /// A digest out of a keep the server answered didn't know: the MD5 of a copy's
    /// bytes, keyed by the copy's own id, so an object that shows up under another id
    /// (a move does that) still has it, and its object's metadata, keyed by that
    /// object's document as well. Kept apart from the change log; losing these only
    /// costs working them out again.
    /// </summary>
    private sealed class KeptDigest
    {
        public Guid? Document { get; set; }
        public Guid Physical { get; set; }
        public long Size { get; set; }
        public string? Md5 { get; set; }
        public string? Metadata { get; set; }
    }

    private const int Version = 3;
    private const int Churn = 4;     // this many kept lines, against what is kept, means the cache is mostly history
    private const int Floor = 10_000; // below this it is not worth reading back a couple of megabytes to find out

    private readonly ILogger _logger;
    private string? _root;                                  // null once it has turned out to be unusable
    private readonly Dictionary<Guid, (int Lines, int Rows)> _held = new();
    private readonly object _digestsWriting = new();
    private readonly object _writing = new();

    public RennonoDiskIndex(string url, string user, string scope, ILogger logger)
    {
        _logger = logger;
        try
        {
            _root = Where(url, user, scope);
            // On Unix the folder is made readable and writable by the owner only.
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_root);
            else Directory.CreateDirectory(_root, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Rennono: no place to keep the index between runs; it will be read afresh each time.");
            // With no root, File, WalkedFile and DigestFile all return null, so every later read
            // finds nothing and every write fails quietly.
            _root = null;
        }
    }

    /// <summary>
    /// What this domain last told us. Nothing on a first run, on a mailbox that has
    /// not been seen from this machine before, or when it cannot be read, in which
    /// case it tells nothing at all rather than half of it. A tail that was cut off
    /// mid-line is cut back to what is whole. The cursor is where that holding
    /// stopped, or <c>null</c> when none was kept.
    /// </summary>
    public (IReadOnlyList<S3Change> Rows, string? Cursor, DateTime? Since, Guid? After, string? Status) Load(Guid domain)
    {
        var file = File(domain);
        if (file is null || !System.IO.File.Exists(file)) return ([], null, null, null, null);

        var rows = new Dictionary<Guid, S3Change>();
        var buried = new HashSet<Guid>(); // ones a parent's leave-out has pushed out, and a child will not return
        string? cursor = null;
        DateTime? since = null;
        Guid? after = null;
        string? status = null;
        var lines = 0;
        long whole = 0;
        var cutBack = false;
        try
        {
            var text = System.IO.File.ReadAllBytes(file);
            var at = 0;
            while (at < text.Length)
            {
                var stop = Array.IndexOf(text, (byte)'\n', at);
                if (stop < 0) { cutBack = true; break; } // no line feed at the end: writing stopped before it did
                // Lines are split on the line feed and any trailing carriage return is trimmed,
                // because WriteLine ends lines with the platform's newline.
                var line = Encoding.UTF8.GetString(text, at, stop - at).TrimEnd('\r');
                at = stop + 1;

                Record? record;
                try { record = JsonSerializer.Deserialize<Record>(line, Json.Options); }
                catch (JsonException) { cutBack = true; break; } // these bytes are not cut off but they are not a line of ours either

                // A line with no version is taken as current. Any other version drops the whole
                // file rather than mixing two formats.
                if (record is null || record.V is { } v && v != Version) return ThrowAway(domain, "it was written by another version");

                // A later row for a buried id lifts it out of buried, so a leave-out can be undone
                // by a change that comes after it.
                if (record.Row is { } row) { rows[row.Id] = row; buried.Remove(row.Id); }
                else if (record.Gone is { } gone) { rows.Remove(gone); buried.Add(gone); }
                else if (record.Cursor is { } held) cursor = held;
                else if (record.Since is not null || record.Status is not null) { since = record.Since; after = record.After; status = record.Status; }

                lines++;
                whole = at;
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Rennono: could not read the kept index for {Domain}.", domain);
            return ThrowAway(domain, "it could not be read");
        }
        if (cutBack)
        {
            _logger.LogInformation("Rennono: the kept index for {Domain} ends mid-line; cutting it back to what is whole.", domain);
            // No other handle may share the file while it is shortened.
            try { using var cut = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None); cut.SetLength(whole); }
            catch (Exception e) { _logger.LogWarning(e, "Rennono: could not cut back the kept index for {Domain}.", domain); return ThrowAway(domain, "its tail could not be cut back"); }
        }

        // a cache from before parents acted hides the children whose parent has gone;
        // keeping them would show the user rows they cannot open at all
        for (var found = true; found;)
        {
            found = false;
            foreach (var r in rows.Values.Where(r => r.ParentId is { } p && buried.Contains(p)).ToArray())
            {
                rows.Remove(r.Id);
                buried.Add(r.Id);
                found = true;
            }
        }

        // These counts feed the history check in Cursor.
        lock (_held) _held[domain] = (lines, rows.Count);
        return (rows.Values.ToArray(), cursor, since, after, status);
    }

    /// <summary>Reports the changes seen, stretching the last indexing the latest one reached.</summary>
    /// <remarks>
    /// <paramref name="afresh"/> makes those the whole of what there is: the holding
    /// goes first, and what had been in it does not come back later.
    /// </remarks>
    public bool Append(Guid domain, IReadOnlyList<S3Change> rows, bool afresh = false)
    {
        // Zero rows without afresh counts as success with no write. Zero rows with afresh empties
        // the holding.
        return rows.Count == 0 && !afresh || Write(domain, rows.Select(r => new Record { Row = r }), rows.Count, afresh);
    }

    /// <summary>Reports what the list has taken out from under the changes already kept.</summary>
    public bool Dropped(Guid domain, IReadOnlyList<Guid> gone)
    {
        return gone.Count == 0 || Write(domain, gone.Select(id => new Record { Gone = id }), -gone.Count);
    }

    /// <summary>Reports how far the list went back, so a pass that is stopped partway resumes rather than starting over.</summary>
    public bool Cursor(Guid domain, string? cursor)
    {
        // A null cursor writes nothing and reports false.
        if (cursor is null || !Write(domain, [new Record { Cursor = cursor }], 0)) return false;
        (int Lines, int Rows) held;
        lock (_held) held = _held.GetValueOrDefault(domain);
        // Gives up the holding once it is mostly history: over 10,000 lines and over four lines
        // per live row. With 12,000 lines and 2,500 rows it is dropped and false is returned; with
        // 3,000 rows it is kept, since 12,000 is not over 12,000.
        return !(held.Lines > Floor && held.Lines > Churn * Math.Max(held.Rows, 1)) || ThrowAway(domain, "it had grown to mostly history") is var _ && false;
    }

    /// <summary>Reports what the last catch-up on removals asked about, so the next one asks on from there.</summary>
    public bool Removed(Guid domain, DateTime? since, Guid? after, string? status = null)
    {
        // With neither since nor status there is nothing to ask on from, so this succeeds without
        // writing.
        return since is null && status is null || Write(domain, [new Record { Since = since, After = after, Status = status }], 0);
    }

    /// <summary>Removes a mailbox's index when asked.</summary>
    public void Discard(Guid domain) => ThrowAway(domain, "asked to");

    /// <summary>Removes the whole folder, when the client goes away for good rather than being downed.</summary>
    public void Forget()
    {
        if (_root is null) return;
        try { Directory.Delete(_root, recursive: true); }
        catch (Exception e) { _logger.LogWarning(e, "Rennono: the kept index could not be removed from {Root}.", _root); }
        finally { _root = null; }
    }

    private bool Write(Guid domain, IEnumerable<Record> records, int rows, bool afresh = false)
    {
        var file = File(domain);
        if (file is null) return false;
        string[] lines;
        try
        {
            // Everything is serialised before the file is opened. A failure here leaves the file
            // as it was, even when afresh would have truncated it.
            lines = records.Select(r => JsonSerializer.Serialize(r, Json.Options)).ToArray();
            var options = new FileStreamOptions
            {
                Mode = afresh ? FileMode.Create : FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read
            };
            // The mode applies only when the file is created by this call.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
            // A single lock covers every domain's writes. ThrowAway deletes under the same lock, so a
            // delete never interleaves with an append.
            lock (_writing)
            {
                using var stream = new FileStream(file, options);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                foreach (var line in lines) writer.WriteLine(line);
            }
            lock (_held)
            {
                // FileMode.Create has just truncated the file, so the counts start again from
                // nothing.
                var (l, r) = afresh ? (0, 0) : _held.GetValueOrDefault(domain);
                // A leave-out for an id that was never held still lowers the row count. It is
                // clamped at zero.
                _held[domain] = (l + lines.Length, Math.Max(0, r + rows));
            }
            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Rennono: could not keep the index for {Domain}; it will be read afresh.", domain);
            // A failed write may have left part of a batch behind, so the file is dropped rather
            // than half believed on the next load.
            ThrowAway(domain, "it could not be written");
            return false;
        }
    }

    /// <summary>
    /// When the last walk of the hubs reached the end of them, so a restart knows
    /// what the deletions kept were gathered for. Nothing when it was never written
    /// down or cannot be read.
    /// </summary>
    public DateTime? Walked()
    {
        try
        {
            var file = WalkedFile();
            // A file holding JSON null also yields null.
            return file is null || !System.IO.File.Exists(file) ? null : JsonSerializer.Deserialize<DateTime?>(System.IO.File.ReadAllText(file), Json.Options);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Rennono: could not read when the hubs were last walked; counting from now.");
            return null;
        }
    }

    public void Walked(DateTime at)
    {
        try
        {
            var file = WalkedFile();
            if (file is not null) System.IO.File.WriteAllText(file, JsonSerializer.Serialize(at, Json.Options));
        }
        catch (Exception e) { _logger.LogWarning(e, "Rennono: could not keep when the hubs were last walked."); }
    }

    private string? File(Guid domain) => _root is null ? null : Path.Combine(_root, $"{domain:N}.jsonl");
    private string? WalkedFile() => _root is null ? null : Path.Combine(_root, "walked.json");

    /// <summary>
    /// Content MD5s the server gave us before, kept where a new process can use
    /// them. Each is with its physical id and size too, so a copy that it is not
    /// for is passed over rather than believed. A line a crash left half of is
    /// skipped.
    /// </summary>
    public IReadOnlyList<(Guid Physical, long Size, string? Md5, string? Metadata, Guid? Document)> Digests(Guid domain)
    {
        var file = DigestFile(domain);
        var read = new List<(Guid Physical, long Size, string? Md5, string? Metadata, Guid? Document)>();
        if (file is null || !System.IO.File.Exists(file)) return read;
        try
        {
            foreach (var line in System.IO.File.ReadLines(file))
            {
                try
                {
                    // A line that carries neither an MD5 nor a metadata digest gives nothing to
                    // reuse and is skipped.
                    if (JsonSerializer.Deserialize<KeptDigest>(line, Json.Options) is { } d && (d.Md5 ?? d.Metadata) is not null)
                        read.Add((d.Physical, d.Size, d.Md5, d.Metadata, d.Document));
                }
                catch (JsonException) { } // a line a crash left half of says nothing
            }
        }
        catch (Exception e) { _logger.LogWarning(e, "Rennono: could not read the kept digests for {Domain}.", domain); }
        return read;
    }

    /// <summary>
    /// Remembers a copy's sealed MD5s, so the next run need not work them out again.
    /// One appended line per copy, written at the point it is worked out.
    /// </summary>
    public void Digest(Guid domain, Guid physical, long size, string? sealedMd5, string? sealedMetadata = null, Guid? document = null)
    {
        var file = DigestFile(domain);
        if (file is null) return;
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read
            };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
            lock (_digestsWriting)
            {
                using var stream = new FileStream(file, options);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(JsonSerializer.Serialize(new KeptDigest { Document = document, Physical = physical, Size = size, Md5 = sealedMd5, Metadata = sealedMetadata }, Json.Options));
            }
        }
        catch (Exception e) { _logger.LogWarning(e, "Rennono: could not keep a digest for {Domain}; it will be worked out again.", domain); }
    }

    private string? DigestFile(Guid domain) => _root is null ? null : Path.Combine(_root, $"{domain:N}.digests.jsonl");

    private static string Where(string url, string user, string scope)
    {
        // Uses the first 16 hex characters, that is 8 bytes, of the SHA-256. The newlines keep
        // different splits of the same text apart. An empty scope adds nothing to what is hashed.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            url + "\n" + user + (scope.Length == 0 ? string.Empty : "\n" + scope)))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(GatewayCache(), id);
    }

    /// <summary>
    /// The folder this gateway keeps its own files in. The platform's convention
    /// for a cache: what is kept here can be made again.
    /// </summary>
    internal static string GatewayCache()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // XDG_CACHE_HOME wins on every platform, Windows and macOS included.
        var cache = !string.IsNullOrEmpty(xdg) ? xdg :
            OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) :
            OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Caches") : Path.Combine(home, ".cache");
        return Path.Combine(cache, "s3gateway");
    }

    private (IReadOnlyList<S3Change>, string?, DateTime?, Guid?, string?) ThrowAway(Guid domain, string why)
    {
        try
        {
            var file = File(domain);
            lock (_writing) if (file is not null && System.IO.File.Exists(file)) System.IO.File.Delete(file);
            _logger.LogInformation("Rennono: dropped the kept index for {Domain} because {Why}.", domain, why);
        }
        catch (Exception e) { _logger.LogWarning(e, "Rennono: could not drop the kept index for {Domain}.", domain); }
        // The counts are forgotten even if the delete failed.
        lock (_held) _held.Remove(domain);
        // this is read the same way whether it is missing, unusable or has just been dropped
        return ([], null, null, null, null);
    }
}
