using System.Security.Cryptography;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Writes a file's chunks encrypted: a chunk is up to 4194304 bytes of plaintext, sealed in pieces of 262144
/// with AES-GCM under the key <b>regrouped</b>. A chunk's first iv is the little-endian form of its number, and
/// each later piece's iv is the last 12 bytes of the sealed piece before it.
/// </summary>
public sealed class RennonoContentWriter
{
    public const int PieceSize = 262144;
    /// <summary>
    /// This is a sealed piece: 262144 plaintext bytes plus the 16-byte tag, 262160 in all.
    /// </summary>
    public const int EncryptedPieceSize = PieceSize + 16;
    /// <summary>
    /// This is 16 pieces, so a full chunk seals to 16 × 262160 = 4194560 bytes.
    /// </summary>
    public const int ChunkSize = 4194304;

    private const int IvLength = 12;

    private readonly byte[] _key;
    private readonly byte[] _regrouped;

    /// <summary>
    /// A file's key; with none given, the writer makes a random 32-byte one.
    /// </summary>
    public RennonoContentWriter(byte[]? key = null)
    {
        // A given key is kept as the same array, and Key hands that array back.
        _key = key ?? RennonoCrypto.Random(32);
        _regrouped = Regroup(_key);
    }

    public byte[] Key => _key;

    /// <summary>How many chunks a file of this size is sent as: one per 4194304 bytes, and none at all for nothing.</summary>
    public static int ChunkCountFor(long size) =>
        size == 0 ? 0 : (int)Math.Ceiling(size / (double)ChunkSize);

    /// <summary>
    /// One chunk's bytes, 4194304 of plaintext or the file's last of them, as the GCM pieces it goes up in: each
    /// piece of 262144 plaintext bytes becomes 262160 with its tag.
    /// </summary>
    public byte[] EncryptChunk(ReadOnlySpan<byte> plain, int chunkNumber)
    {
        // This iv must match the reader's v3 start of chunk: the number little-endian in the first
        // 4 bytes, then zeros.
        var iv = new byte[IvLength];
        BitConverter.TryWriteBytes(iv, chunkNumber);
        if (!BitConverter.IsLittleEndian)
            Array.Reverse(iv, 0, sizeof(int));

        // The chunk is its sealed pieces back to back, each with its own tag.
        using var sealedChunk = new MemoryStream();
        // Empty plaintext makes an empty chunk with no pieces.
        for (var offset = 0; offset < plain.Length; offset += PieceSize)
        {
            var piece = plain.Slice(offset, Math.Min(PieceSize, plain.Length - offset));
            var sealedPiece = Encrypt(piece, iv);
            sealedChunk.Write(sealedPiece);

            // A sealed piece always ends in its 16-byte tag, so the next iv is the last 12 bytes
            // of that tag, which is what the reader expects.
            if (sealedPiece.Length >= IvLength)
                Array.Copy(sealedPiece, sealedPiece.Length - IvLength, iv, 0, IvLength);
        }
        return sealedChunk.ToArray();
    }

    private byte[] Encrypt(ReadOnlySpan<byte> plain, byte[] iv)
    {
        // AES-GCM under the regrouped key, the 16-byte tag after the ciphertext.
        using var gcm = new AesGcm(_regrouped, tagSizeInBytes: 16);
        var sealed_ = new byte[plain.Length + 16];
        gcm.Encrypt(iv, plain, sealed_.AsSpan(0, plain.Length), sealed_.AsSpan(plain.Length));

        return sealed_;
    }

    /// <summary>
    /// The key with the bytes of each whole 4-byte group in reverse order; bytes past the last whole group are
    /// left zero.
    /// </summary>
    private static byte[] Regroup(byte[] key)
    {
        var regrouped = new byte[key.Length];
        for (var i = 0; i + 3 < key.Length; i += 4)
        {
            regrouped[i] = key[i + 3];
            regrouped[i + 1] = key[i + 2];
            regrouped[i + 2] = key[i + 1];
            regrouped[i + 3] = key[i];
        }

        return regrouped;
    }
}
