using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Reads a Rennono file's body, decrypting it as it is read.
/// <para>
/// A file's body is its chunks back to back; chunk n is fetched from
/// <c>api/s3/v1/chunks?id={physicalDocumentId}&amp;num={n}</c> and decrypted in pieces of the entry's chunk size,
/// each piece's iv being the last 12 bytes of the piece before it, and a chunk's first iv coming from its envelope.
/// </para>
/// </summary>
public sealed class RennonoContentReader
{
    /// <summary>
    /// This is both the nonce length and how many trailing bytes of a sealed piece carry over as
    /// the next piece's iv.
    /// </summary>
    private const int IvLength = 12;

    /// <summary>
    /// The envelope versions a file may be written in. They differ in the cipher, the key and a chunk's first iv,
    /// which is why a version this does not know is refused at open rather than guessed at.
    /// </summary>
    private enum Envelope
    {
        /// <summary>No version in the metadata: AES-CCM under the key as sealed, starting from the iv as sealed.</summary>
        V1,
        /// <summary>AES-GCM under the regrouped key, starting from an iv folded out of the sealed one.</summary>
        V2,
        /// <summary>AES-GCM under the regrouped key; each chunk starts from the little-endian form of its number.</summary>
        V3,
    }

    private readonly HttpClient _http;
    private readonly RennonoIndex.Entry _entry;
    private readonly Envelope _envelope;
    private readonly byte[] _key;
    private readonly byte[] _firstIv;

    private RennonoContentReader(
        HttpClient http,
        RennonoIndex.Entry entry,
        Envelope envelope,
        byte[] key,
        byte[] firstIv)
    {
        _http = http;
        _entry = entry;
        _envelope = envelope;
        _key = key;
        _firstIv = firstIv;
    }

    /// <summary>
    /// Opens a file for reading: under the hub key when one is given and the entry carries no content security of
    /// its own, otherwise under the content key the keychain unseals.
    /// <para>
    /// A file with no stored content, one sealed for another keychain, or one of an unknown version is refused here.
    /// </para>
    /// </summary>
    public static RennonoContentReader Open(HttpClient http, RennonoIndex.Entry entry, RennonoCrypto crypto,
        byte[]? hubKey = null)
    {
        // An entry with content security of its own goes through the keychain even when a hub key
        // is given.
        var withHubKey = hubKey is not null && string.IsNullOrEmpty(entry.ContentSecurity);
        (byte[] Key, byte[] Iv)? sealed_ = null;
        Envelope envelope;

        // Both sizes must be positive: ChunkSize cuts the ciphertext into pieces, and
        // FileChunkSize divides the read offset.
        if (entry.PhysicalDocumentId is null ||
            (!withHubKey && (string.IsNullOrEmpty(entry.ContentSecurity) || string.IsNullOrEmpty(entry.KeyX) ||
                             string.IsNullOrEmpty(entry.KeyY))) ||
            entry.ChunkSize <= 0 || entry.FileChunkSize <= 0)
        {
            throw new StoreNotSupportedException("This object has no stored content to read: physical=" +
                $"{entry.PhysicalDocumentId is not null}, security={!string.IsNullOrEmpty(entry.ContentSecurity)}, " +
                $"keys={!string.IsNullOrEmpty(entry.KeyX)}, chunkSize={entry.ChunkSize}, " +
                $"fileChunkSize={entry.FileChunkSize}.");
        }

        if (withHubKey)
        {
            // A hub file is read as v3: under the hub key, or under the file key derived from it when its metadata
            // names key scheme 4.
            var hubFileKey = Scheme(entry.Metadata) == 4
                ? RennonoCrypto.FileKey(hubKey!, entry.PhysicalDocumentId.Value)
                : hubKey!;
            // As v3, every chunk's iv comes from its number, so no sealed iv is needed.
            return new RennonoContentReader(http, entry, Envelope.V3, Regroup(hubFileKey), StartOfChunk(0));
        }

        // A null from the keychain is refused as access denied.
        sealed_ = crypto.ContentKey(entry.KeyX, entry.KeyY, entry.ContentSecurity) ??
                  throw new StoreAccessDeniedException("This document's content is sealed for a different keychain.");

        // The version is uppercased, so "v2" matches. A V2 file whose sealed iv is empty is read
        // as V3.
        envelope = Version(entry) switch
        {
            "" => Envelope.V1,
            "V2" when sealed_.Value.Iv.Length > 0 => Envelope.V2,
            "V2" or "V3" => Envelope.V3,
            var unknown => throw new StoreNotSupportedException($"Envelope version '{unknown}' is not known to " +
                "this gateway."),
        };

        // The ccm takes its key as it is; the gcm versions regroup it.
        var key = envelope is Envelope.V1 ? sealed_.Value.Key : Regroup(sealed_.Value.Key);
        return new RennonoContentReader(http, entry, envelope, key, envelope switch
        {
            Envelope.V1 => sealed_.Value.Iv,
            Envelope.V2 => FoldV2Iv(sealed_.Value.Iv),
            _ => StartOfChunk(0),
        });
    }

    /// <summary>
    /// The <c>keyScheme</c> out of a file's metadata; <c>3</c> when there is no metadata, it names no scheme, or it
    /// will not parse.
    /// </summary>
    private static int Scheme(string? metadata)
    {
        if (string.IsNullOrEmpty(metadata))
            return 3;
        try
        {
            using var m = JsonDocument.Parse(metadata);
            // Only an integer keyScheme counts; "keyScheme":"4" as a string gives 3.
            return m.RootElement.TryGetProperty("keyScheme", out var s) && s.TryGetInt32(out var n) ? n : 3;
        }
        catch (Exception)
        {
            return 3;
        }
    }

    /// <summary>
    /// The file's body from <paramref name="offset"/>, <paramref name="length"/> bytes of it, served chunk by chunk
    /// as it is decrypted.
    /// <para>
    /// When <paramref name="whenWhollyRead"/> is given, the md5 of the bytes handed out is computed along the way
    /// and given to it once all of them were read; <paramref name="whenRefused"/> is called when Rennono refuses a
    /// chunk.
    /// </para>
    /// </summary>
    public Stream Read(long offset, long length, Action<byte[]>? whenWhollyRead = null, Action? whenRefused = null) =>
        new ChunkStream(this, offset, length, whenWhollyRead, whenRefused);

    private async Task<(byte[] Plain, byte[] Opening)> ChunkAsync(
        int chunkNumber, byte[]? opening, CancellationToken cancellationToken)
    {
        // For v1 and v2, a read that starts at chunk n > 0 with no carried iv fetches chunk n-1
        // whole, only for its last 12 bytes. The first iv is cloned because the iv array is
        // overwritten piece by piece below.
        var cipherText = await FetchAsync(chunkNumber, cancellationToken);

        // v3's iv is the chunk's number; the others carry on from the chunk before.
        var iv = _envelope == Envelope.V3 ? StartOfChunk(chunkNumber)
            : opening ?? (chunkNumber == 0 ? (byte[])_firstIv.Clone()
                : (await FetchAsync(chunkNumber - 1, cancellationToken))[^IvLength..]);
        // This is sized to the ciphertext; each piece loses its tag when decrypted, so it is cut
        // down to what was written.
        var plain = new byte[cipherText.Length];
        int consumed = 0, written = 0;

        while (consumed < cipherText.Length)
        {
            // A piece is one whole unit of the entry's chunk size, or the chunk's last, cut short.
            var pieceLength = (int)Math.Min(_entry.ChunkSize, cipherText.Length - consumed);
            // The entry's ChunkSize is a sealed piece's length, tag included. For the writer's
            // pieces that is 262160, so a full chunk of 4194560 bytes is 16 pieces.
            var piece = new byte[pieceLength];
            Array.Copy(cipherText, consumed, piece, 0, pieceLength);
            consumed += pieceLength;

            var decrypted = Decrypt(piece, iv);
            Array.Copy(decrypted, 0, plain, written, decrypted.Length);
            written += decrypted.Length;

            // The next iv is the last 12 bytes of the sealed piece, tag included. A piece shorter
            // than that leaves the iv as it was.
            if (piece.Length >= IvLength)
                Array.Copy(piece, piece.Length - IvLength, iv, 0, IvLength);
        }

        // The iv left after the last piece is the opening for the next chunk.
        return (plain[..written], iv);
    }

    private async Task<byte[]> FetchAsync(int chunkNumber, CancellationToken cancellationToken)
    {
        var path = $"api/s3/v1/chunks?id={_entry.PhysicalDocumentId}&num={chunkNumber}";

        using var response = await _http.GetAsync(path, cancellationToken);
        // Both statuses become access denied, which the stream reports through whenRefused. Any
        // other failing status throws from EnsureSuccessStatusCode.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
            throw new StoreAccessDeniedException($"Rennono will not serve chunk {chunkNumber} of this document.");
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private byte[] Decrypt(byte[] cipherText, byte[] iv)
    {
        if (_envelope is Envelope.V1)
        {
            // The ccm's 64-bit tag is at the end of the piece.
            var engine = new CcmBlockCipher(new AesEngine());
            // The tag is 64 bits, 8 bytes. DoFinal checks it and throws when it does not match.
            engine.Init(forEncryption: false, new AeadParameters(new KeyParameter(_key), 64, iv));

            var output = new byte[engine.GetOutputSize(cipherText.Length)];
            var written = engine.ProcessBytes(cipherText, 0, cipherText.Length, output, 0);
            engine.DoFinal(output, written);
            return output;
        }

        // The gcm versions: the 16-byte tag follows the ciphertext.
        using var gcm = new AesGcm(_key, tagSizeInBytes: 16);
        // A piece shorter than the 16-byte tag throws here.
        var plainText = new byte[cipherText.Length - 16];
        // A tag that does not match makes Decrypt throw.
        gcm.Decrypt(iv, cipherText.AsSpan(0, plainText.Length), cipherText.AsSpan(plainText.Length), plainText);

        return plainText;
    }

    private static byte[] StartOfChunk(int chunkNumber)
    {
        var iv = new byte[IvLength];
        // The number goes into the first 4 bytes and the other 8 stay zero: chunk 2 is 02 00 00 00
        // followed by eight zero bytes.
        BitConverter.TryWriteBytes(iv, chunkNumber);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(iv, 0, sizeof(int));

        return iv;
    }

    /// <summary>
    /// A v2 file's first iv: the last byte of each 4-byte group of the stored one, up to twelve of them.
    /// </summary>
    private static byte[] FoldV2Iv(byte[] stored)
    {
        var iv = new byte[IvLength];
        // This takes stored bytes 3, 7, 11 ... 47. A 16-byte stored iv fills only the first 4
        // bytes and leaves the rest zero.
        for (var from = 3; from < stored.Length && from % 4 == 3 && iv.Length > from / 4; from += 4)
            iv[from / 4] = stored[from];
        return iv;
    }

    private static byte[] Regroup(byte[] key)
    {
        var regrouped = new byte[key.Length];
        // Each whole 4-byte group is reversed: 00 01 02 03 becomes 03 02 01 00. This must match
        // the writer's Regroup.
        for (var i = 0; i + 3 < key.Length; i += 4)
        {
            regrouped[i] = key[i + 3];
            regrouped[i + 1] = key[i + 2];
            regrouped[i + 2] = key[i + 1];
            regrouped[i + 3] = key[i];
        }

        return regrouped;
    }

    /// <summary>
    /// Which envelope wrote this file, from <c>{"v":"v2"}</c> (or <c>{"v":"v3"}</c>) in its metadata, uppercased.
    /// No <c>v</c>, no metadata, or metadata that will not parse is the empty string: the ccm version.
    /// </summary>
    private static string Version(RennonoIndex.Entry entry)
    {
        if (string.IsNullOrEmpty(entry.Metadata))
            return string.Empty;

        try
        {
            using var metadata = JsonDocument.Parse(entry.Metadata);
            // Only a string "v" counts; "v":2 as a number reads as the ccm version.
            return metadata.RootElement.TryGetProperty("v", out var version) &&
                   version.ValueKind == JsonValueKind.String
                ? version.GetString()!.ToUpperInvariant()
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A file's body as the chunks decrypt, read out one chunk at a time.
    /// <para>
    /// When asked for, the md5 is computed over the bytes handed out and given to the caller once all the requested
    /// bytes were read.
    /// </para>
    /// </summary>
    private sealed class ChunkStream : Stream
    {
        private readonly RennonoContentReader _reader;
        private readonly IncrementalHash? _digest;
        private readonly Action<byte[]>? _whenWhollyRead;
        private readonly Action? _whenRefused;

        private int _chunk;
        private long _skip;
        private long _remaining;
        private byte[]? _plain;
        private int _at;
        private byte[]? _opening;

        public ChunkStream(RennonoContentReader reader, long offset, long length, Action<byte[]>? whenWhollyRead, Action? whenRefused)
        {
            _reader = reader;
            // The offset is in plaintext bytes. With FileChunkSize 4194304 and offset 10000000,
            // reading starts at chunk 2, skipping 1611392 bytes of it.
            _chunk = (int)(offset / reader._entry.FileChunkSize);
            _skip = offset - (long)_chunk * reader._entry.FileChunkSize;
            _remaining = length;
            _whenWhollyRead = whenWhollyRead;
            _whenRefused = whenRefused;
            // MD5 is computed only when someone is waiting for it. It covers the bytes handed out
            // from the offset, not the whole file.
            _digest = whenWhollyRead is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // This keeps fetching past chunks that hold nothing left to hand out.
            while (_remaining > 0 && (_plain is null || _at >= _plain.Length))
            {
                // Past the last chunk the stream ends even when bytes were still asked for. In
                // that case whenWhollyRead is not called.
                if (_chunk >= _reader._entry.ChunkCount)
                    break;

                // The chunk number moves on even when the fetch throws.
                try
                {
                    (_plain, _opening) = await _reader.ChunkAsync(_chunk++, _opening, cancellationToken);
                }
                catch (StoreAccessDeniedException)
                {
                    _whenRefused?.Invoke();
                    throw;
                }

                // The skip is cleared after the first chunk fetched. A skip longer than that
                // chunk's plaintext is not carried into the next one.
                _at = (int)Math.Min(_skip, _plain.Length);
                _skip = 0;
            }

            if (_remaining <= 0 || _plain is null || _at >= _plain.Length)
            {
                // This is called only when every requested byte has been handed out, and with the
                // same hash on a read past the end.
                if (_remaining <= 0 && _digest is not null)
                    _whenWhollyRead!(_digest.GetCurrentHash());

                return 0;
            }

            // The count is bounded by what was asked for, what is left of this chunk, and the
            // buffer.
            var count = (int)Math.Min(Math.Min(_remaining, _plain.Length - _at), buffer.Length);
            _plain.AsSpan(_at, count).CopyTo(buffer.Span);
            _digest?.AppendData(_plain, _at, count);

            _at += count;
            _remaining -= count;
            return count;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// The synchronous read blocks on the asynchronous one.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        protected override void Dispose(bool disposing) => _digest?.Dispose();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
