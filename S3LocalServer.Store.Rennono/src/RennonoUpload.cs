using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Pours a multipart upload into a running encrypted transfer as its parts arrive. Parts that arrive before
/// their turn are held aside (in memory, or on disk past the working ceiling) and poured the moment their
/// turn comes.
/// </summary>
internal sealed class RennonoUpload
{
    /// <summary>
    /// One holder at a time pours into the accumulator, drains held parts, or finishes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Sorted by part number. An entry stays here until the whole part has been poured.
    /// </summary>
    private readonly SortedDictionary<int, HeldPart> _held = new();
    private readonly List<UploadPartInfo> _seen = []; // guarded by its own lock, readable outside _gate

    private readonly long _heldCap;
    /// <summary>
    /// Shared with other uploads and changed only through Interlocked. It counts in-memory held
    /// bytes against _heldCap.
    /// </summary>
    private readonly StrongBox<long> _heldBytes;
    private readonly IncrementalHash _digest = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    /// <summary>
    /// One chunk's worth. Chunk boundaries run across part boundaries, and only the last chunk can
    /// be short.
    /// </summary>
    private readonly byte[] _accumulator = new byte[RennonoContentWriter.ChunkSize];
    private readonly Func<int, byte[], Task> _sendChunk;
    private readonly RennonoChunkSender _sender;

    private int _filled;
    /// <summary>
    /// The part number whose turn it is. Parts below it have been poured in full.
    /// </summary>
    private int _next = 1;
    private int _chunk;
    private long _size;
    private bool _closed;
    /// <summary>
    /// Bytes of part _next poured so far. It is reset to 0 only once that part is complete.
    /// </summary>
    private long _poured;
    private bool _unsent; // the one full accumulator not yet handed over, when the pipeline must drain first

    public DateTime Initiated { get; } = DateTime.UtcNow;
    public DateTime LastActive { get; private set; } = DateTime.UtcNow;

    public RennonoUpload(S3BucketInfo domain, string bucket, string key, ObjectMetadata metadata, Guid physical,
        Func<int, byte[], Task> sendChunk, long heldCap, StrongBox<long> heldBytes, byte[]? contentKey = null,
        int chunksAtOnce = 1)
    {
        Domain = domain;
        Bucket = bucket;
        Key = key;
        Metadata = metadata;
        Physical = physical;
        Writer = new RennonoContentWriter(contentKey);
        _sendChunk = sendChunk;
        _sender = new RennonoChunkSender(sendChunk, chunksAtOnce);
        _heldCap = heldCap;
        _heldBytes = heldBytes;
    }

    public S3BucketInfo Domain { get; }
    public string Bucket { get; }
    public string Key { get; }
    public ObjectMetadata Metadata { get; }
    public Guid Physical { get; }
    public RennonoContentWriter Writer { get; }

    public bool Indexed { get; init; }

    /// <summary>Collect a copy of the bytes as they go down, for indexing text. Holds at most the indexable
    /// ceiling, and gives up (drops the copy, not the upload) past it.</summary>
    public bool CollectText { init => _text = value ? new MemoryStream() : null; }

    /// <summary>Checks the bytes as they go down, against what the caller claimed: S3 verifies what it is
    /// given before it stores it, so Rennono has to too.</summary>
    public RennonoValidation? Validation { get; init; }

    private MemoryStream? _text;
    public byte[]? Text => _text?.ToArray();

    /// <summary>Which folder this upload started from.</summary>
    public string? Initiator { get; init; }

    public bool IsClosed => _closed;

    /// <summary>What has been written so far, for ListParts: every part, in part-number order.</summary>
    public IReadOnlyList<UploadPartInfo> Parts
    {
        // A sorted copy taken under the lock, so callers never see the list while Record changes
        // it.
        get { lock (_seen) return _seen.OrderBy(p => p.PartNumber).ToArray(); }
    }

    /// <summary>
    /// Accepts a part. Every part is read aside first (in memory, or on disk past the working ceiling) and
    /// poured when its turn comes; what is still held is discarded when the upload completes or aborts.
    /// Returns null when the upload has already been closed.
    /// </summary>
    public async Task<string?> AcceptAsync(int partNumber, Stream content, CancellationToken cancellationToken = default)
    {
        LastActive = DateTime.UtcNow;
        // Only a quick check. It is checked again under the gate, because closing can happen while
        // the part is read.
        if (_closed) return null;

        // The network is read before the gate is taken, so one client dribbling data cannot hold up
        // another part of this upload.
        var (held, etag) = await ReadAsideAsync(partNumber, content);
        try
        {
            await _gate.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException) // the caller went away while waiting for its turn
        {
            // Anything read aside and not kept must give back its charge, or the shared ceiling
            // shrinks for every upload.
            Interlocked.Add(ref _heldBytes.Value, -held.Charge);
            held.Discard();
            throw;
        }
        try
        {
            if (_closed)
            {
                Interlocked.Add(ref _heldBytes.Value, -held.Charge);
                held.Discard();
                return null;
            }

            // The etag is the MD5 of the part, so an identical resend matches and gets the same
            // answer.
            if (partNumber < _next)
            {
                // Already written: the same part resent is idempotent. Anything else would mean changing
                // content that already left this machine.
                Interlocked.Add(ref _heldBytes.Value, -held.Charge);
                held.Discard();
                if (Recorded(partNumber) == etag) return etag;
                throw new StoreNotSupportedException($"Part {partNumber} has already been written and cannot be replaced.");
            }

            // A part that was cut short after some of it was poured can only be resent unchanged.
            if (partNumber == _next && _poured > 0 && Recorded(partNumber) != etag)
            {
                // A different part here would follow bytes that have already been sent.
                Interlocked.Add(ref _heldBytes.Value, -held.Charge);
                held.Discard();
                throw new StoreNotSupportedException($"Part {partNumber} has already been partly written and cannot be replaced.");
            }

            // A part still waiting for its turn can be replaced. The old copy is released first.
            if (_held.Remove(partNumber, out var superseded))
            {
                Interlocked.Add(ref _heldBytes.Value, -superseded.Charge);
                superseded.Discard();
            }
            _held[partNumber] = held;
            // Recorded before draining, so a resend compares against this etag even if the drain
            // fails.
            Record(partNumber, (etag, held.Size)); // now recorded, even while still waiting for its turn
            // May pour this part and every held part after it that is now in turn.
            await DrainAsync();
        }
        finally
        {
            _gate.Release();
        }
        return etag;
    }

    /// <summary>Pours a part straight through, without reading it aside first.</summary>
    public async Task PourAsync(Stream content)
    {
        // This does not record the part or check whether the upload is closed. It only advances
        // _next by one, and starts the count of the next part's poured bytes again.
        await _gate.WaitAsync();
        try
        {
            await ConsumeAsync(content);
            _poured = 0;
            _next++;
        }
        finally { _gate.Release(); }
    }

    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Whatever is still held, in memory or on disk, is discarded.
            try { await _sender.SettleAsync(); } // a send that failed underneath is a failure like any other
            finally { CloseHeld(); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Safe to call twice. _closed also tells FinishAsync that the digest is already gone.
    /// </summary>
    private void CloseHeld()
    {
        if (_closed) return;
        _closed = true;
        _digest.Dispose();
        Discard();
    }

    /// <summary>Reads a part aside along with its etag: in memory while the shared ceiling allows, and
    /// spilled to disk from the moment it would exceed it.</summary>
    private async Task<(HeldPart Held, string ETag)> ReadAsideAsync(int partNumber, Stream content)
    {
        using var running = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = new byte[64 * 1024];
        MemoryStream? memory = new();
        FileStream? file = null;
        string? path = null;
        long size = 0, charged = 0;
        try
        {
            while (true)
            {
                int read = await content.ReadAsync(buffer.AsMemory());
                if (read == 0) break;
                running.AppendData(buffer, 0, read);
                size += read;
                // charged covers only bytes still in memory, so the spill below can give back
                // exactly this part's share.
                if (memory is not null) charged += read; // what's in it now, while `memory` owns those bytes
                // The spill decision uses the total across all uploads. For example, with a 64 MiB
                // cap and 63.99 MiB already held, the next 64 KiB read spills this part.
                if (memory is not null && Interlocked.Add(ref _heldBytes.Value, read) > _heldCap)
                {
                    // charged already includes this read, so the whole in-memory share of the part
                    // is returned.
                    Interlocked.Add(ref _heldBytes.Value, -charged); // nothing of this part is charged once on disk
                    charged = 0;
                    path = SpillPath(partNumber);
                    // CreateNew fails instead of overwriting. The GUID in the name keeps resends
                    // of a part apart.
                    file = new FileStream(path, new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                        UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
                    });
                    // What was read so far goes first. The current buffer follows below, so the
                    // file is in order.
                    memory.Position = 0;
                    await memory.CopyToAsync(file);
                    memory = null; // from here on, never held in memory
                }
                if (file is not null) await file.WriteAsync(buffer.AsMemory(0, read));
                else await memory!.WriteAsync(buffer.AsMemory(0, read));
            }
            // Charged for what the buffer really holds, its spare capacity included.
            if (memory is not null) Interlocked.Add(ref _heldBytes.Value, memory.Capacity - charged);
        }
        catch
        {
            // The charge includes the slack added after the loop only when no error happened, so
            // charged is exactly what to return here.
            Interlocked.Add(ref _heldBytes.Value, -charged); // errors can leave charges for bytes never kept at all
            if (file is not null) await file.DisposeAsync();
            if (path is not null && File.Exists(path)) File.Delete(path);
            throw;
        }
        finally { if (file is not null) await file.DisposeAsync(); }
        // GetBuffer hands over the whole buffer, slack included. That matches the charge, and Open
        // reads only Size bytes of it.
        return (memory is not null ? new HeldPart(size, memory.GetBuffer(), null) : new HeldPart(size, null, path),
            "\"" + Convert.ToHexString(running.GetHashAndReset()).ToLowerInvariant() + "\"");
    }

    /// <summary>
    /// One spill directory per process, shared by all uploads and created on the first spill.
    /// </summary>
    private static readonly object OursGate = new();
    private static string? _ours;
    private static FileStream? _oursLock;
    private const string LockName = ".lock";

    private string SpillPath(int partNumber)
    {
        lock (OursGate)
        {
            if (_ours is null)
            {
                var uploads = Path.Combine(RennonoDiskIndex.GatewayCache(), "uploads");
                var ours = Path.Combine(uploads, Guid.NewGuid().ToString("N"));
                // Private to this user where the platform allows it; the lock file held open marks the
                // directory as this process's.
                if (OperatingSystem.IsWindows()) Directory.CreateDirectory(ours);
                else
                {
                    Directory.CreateDirectory(uploads, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                    Directory.CreateDirectory(ours, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
                // Held open with FileShare.None for the life of the process, so Sweep cannot claim
                // a directory that is still in use, including this process's own.
                _oursLock = new FileStream(Path.Combine(ours, LockName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                _ours = ours;
            }
        }
        // The name carries the upload, the part, and a fresh GUID.
        return Path.Combine(_ours, $"{Physical:N}-{partNumber}-{Guid.NewGuid():N}.part");
    }

    /// <summary>
    /// Removes directories whose upload is gone and whose lock this process can take: closed parts are
    /// already removed, so what's left is from a process that ended without the chance to clear up.
    /// </summary>
    public static int Sweep()
    {
        var uploads = Path.Combine(RennonoDiskIndex.GatewayCache(), "uploads");
        if (!Directory.Exists(uploads)) return 0;
        var swept = 0;
        foreach (var dir in Directory.EnumerateDirectories(uploads))
        {
            var guard = Path.Combine(dir, LockName);
            // Only ones that have been idle a while.
            if (!File.Exists(guard) || DateTime.UtcNow - File.GetLastWriteTimeUtc(guard) < TimeSpan.FromMinutes(1)) continue;
            try
            {
                // Fails with IOException while the owning process still holds the lock.
                using (new FileStream(guard, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                    foreach (var part in Directory.EnumerateFiles(dir, "*.part"))
                    {
                        File.Delete(part);
                        swept++;
                    }
                }
                // Not recursive: any file left over makes this throw, and the directory stays.
                Directory.Delete(dir); // DeleteOnClose removed the guard when the stream was disposed
            }
            catch (IOException) { } // another process still has it, or a part remains open: leave them
        }
        return swept;
    }

    /// <summary>The etag this part was recorded with, whether or not it has been poured yet.</summary>
    private string? Recorded(int partNumber)
    {
        lock (_seen) return _seen.FirstOrDefault(p => p.PartNumber == partNumber)?.ETag;
    }

    private void Record(int partNumber, (string ETag, long Size) part)
    {
        lock (_seen)
        {
            // A replaced part keeps one entry, holding the newer etag and size.
            _seen.RemoveAll(p => p.PartNumber == partNumber);
            _seen.Add(new UploadPartInfo { PartNumber = partNumber, Size = part.Size, ETag = part.ETag, LastModified = DateTime.UtcNow });
        }
    }

    private void Discard()
    {
        // Spilled parts carry no charge and lose only their file. In-memory parts give back their
        // buffer's length.
        foreach (var part in _held.Values)
        {
            Interlocked.Add(ref _heldBytes.Value, -part.Charge);
            part.Discard();
        }
        _held.Clear();
    }

    /// <summary>Checks that every part is there and in order, sends what remains, and returns the size and
    /// MD5 of the whole object. Null when the upload was closed without being finished.</summary>
    public async Task<(long Size, string Md5)?> FinishAsync(IReadOnlyList<int> partNumbers)
    {
        LastActive = DateTime.UtcNow;
        await _gate.WaitAsync();
        try
        {
            // Closed without being finished: there is nothing to complete.
            if (_closed && !_finished.HasValue) return null;
            // A finished upload is already closed. This branch only re-checks the part list before
            // answering again.
            if (!_closed) await DrainAsync();
            if (_held.Count > 0)
                throw new StoreNotSupportedException("Parts " + string.Join(", ", _held.Keys) + " arrived without the ones before them, so the object cannot be assembled.");
            // The list must be exactly 1 to _next - 1. After parts 1, 2 and 3 are poured, _next is
            // 4, and only [1, 2, 3] completes.
            if (partNumbers.Count != _next - 1 ||
                partNumbers.Where((number, at) => number != at + 1).Any())
                throw new StoreNotSupportedException($"This upload was written as parts 1 to {_next - 1} in order, and cannot be completed as {string.Join(", ", partNumbers)}.");
            // Completed, and the client lost the answer: say so again.
            if (_finished.HasValue) return _finished;

            // A send still on its way when completion arrived counts as sent, and a failed one throws
            // here, before anything is sealed over it.
            await _sender.FlushAsync();
            // The short final chunk is sent directly, after the flush, so it goes out last. An
            // empty object sends no chunk at all.
            if (_filled > 0)
            {
                await _sendChunk(_chunk, Writer.EncryptChunk(_accumulator.AsSpan(0, _filled), _chunk));
                _chunk++;
                _filled = 0;
            }
            // The hash is taken before CloseHeld disposes the digest. A repeated call returns this
            // cached result.
            _finished = (_size, Convert.ToHexString(_digest.GetHashAndReset()).ToLowerInvariant());
            CloseHeld(); // the work is done: nothing held here is needed any more
            return _finished;
        }
        finally { _gate.Release(); }
    }

    private (long Size, string Md5)? _finished;

    private async Task<(string ETag, long Size)> ConsumeAsync(Stream content)
    {
        using var part = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        long size = 0;
        while (true)
        {
            // The read is limited to the accumulator's free space, so a chunk never goes past its
            // length.
            var read = await content.ReadAsync(_accumulator.AsMemory(_filled));
            if (read == 0) break;
            Validation?.Append(_accumulator.AsSpan(_filled, read));
            if (_text is not null)
            {
                // Once the copy has been dropped it stays dropped for the rest of the upload.
                if (_text.Length + read > RennonoKeywords.TextCap) _text = null; // larger than anything worth reading as text
                else _text.Write(_accumulator, _filled, read);
            }
            part.AppendData(_accumulator, _filled, read);
            _digest.AppendData(_accumulator, _filled, read);
            _filled += read;
            size += read;
            _size += read;
            // Lets a drain that failed partway through skip these bytes when the same part is
            // poured again.
            _poured += read;
            if (_filled == _accumulator.Length)
            {
                // The accumulator is not cleared until the handover succeeds, so the same bytes go
                // out again under the same chunk number.
                _unsent = true; // should the handover fail, DrainAsync hands it over again
                await _sender.AddAsync(_chunk, Writer.EncryptChunk(_accumulator, _chunk));
                _unsent = false;
                _chunk++;
                _filled = 0;
            }
        }
        return ("\"" + Convert.ToHexString(part.GetHashAndReset()).ToLowerInvariant() + "\"", size);
    }

    /// <summary>Pours every held part whose turn has come, in part-number order. Only called while the gate
    /// is held.</summary>
    private async Task DrainAsync()
    {
        // A send that already failed surfaces here, before anything more is poured.
        if (_sender.HasFailed) await _sender.FlushAsync();
        // Runs before the loop so that chunk order holds: the earlier full chunk goes out before
        // any new bytes.
        if (_unsent)
        {
            await _sender.AddAsync(_chunk, Writer.EncryptChunk(_accumulator, _chunk));
            _unsent = false;
            _chunk++;
            _filled = 0;
        }

        while (_held.TryGetValue(_next, out var part))
        {
            await using (var stream = part.Open())
            {
                // Skips whatever of this part was already poured before a failure cut it short.
                stream.Seek(_poured, SeekOrigin.Begin);
                await ConsumeAsync(stream);
            }
            // Removed only after a full pour. If the pour failed, the part stays held for the next
            // drain.
            _held.Remove(_next);
            Interlocked.Add(ref _heldBytes.Value, -part.Charge);
            part.Discard(); // a spilled part is removed as soon as it has been poured
            _poured = 0;
            _next++;
        }
    }

    /// <summary>
    /// A spilled part has no charge, because its bytes are on disk.
    /// </summary>
    private sealed record HeldPart(long Size, byte[]? Bytes, string? Path) // exactly one is non-null
    {
        public long Charge => Bytes?.Length ?? 0;
        /// <summary>
        /// (int)Size fits, because an in-memory part came from a MemoryStream.
        /// </summary>
        public Stream Open() => Bytes is null ? File.OpenRead(Path!) : new MemoryStream(Bytes, 0, (int)Size);
        /// <summary>
        /// Only a spilled part has anything to remove here.
        /// </summary>
        public void Discard() { if (Path is not null && File.Exists(Path)) File.Delete(Path); }
    }
}
