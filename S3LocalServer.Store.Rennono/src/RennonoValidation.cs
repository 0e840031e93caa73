using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Validation hash for the office formats: SHA-512 of each 4 MiB piece, each piece hash folded into
/// the running hash by SHA-512 over both, then Argon2d with RennonoValidation's parameters.
/// </summary>
public sealed class RennonoValidation
{
    private const int Piece = 4 * 1024 * 1024;
    private const string Salt = "XcnOdHYjV9og";
    private static readonly string[] Validatable = { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx" };

    private readonly IncrementalHash _piece = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
    private byte[]? _folded;
    private int _inPiece;
    private long _size;

    public static bool Validates(string name) =>
        name.LastIndexOf('.') is int dot && dot >= 0 && Validatable.Contains(name[(dot + 1)..].ToLowerInvariant());

    public void Append(ReadOnlySpan<byte> data)
    {
        // Always feed a full piece, so the piece boundaries fall where a whole upload puts them.
        while (data.Length > 0)
        {
            // Take only what fits in the current piece: with 3 MiB buffered and 2 MiB arriving, 1
            // MiB completes and folds the piece, and 1 MiB starts the next.
            int fed = Math.Min(Piece - _inPiece, data.Length);
            _piece.AppendData(data[..fed]);
            _inPiece += fed;
            _size += fed;
            data = data[fed..];
            if (_inPiece == Piece)
            {
                Fold();
            }
        }
    }

    public string Hash()
    {
        // Only a trailing partial piece needs folding here. Empty input leaves the pass as just
        // "0".
        if (_inPiece > 0)
        {
            Fold();
        }
        return Argon2((_folded is null ? "" : Convert.ToHexString(_folded).ToLowerInvariant())
            + _size.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void Fold()
    {
        byte[] piece = _piece.GetHashAndReset();
        // The first piece hash is kept unchanged; each later one is hashed after the running hash.
        _folded = _folded is null ? piece : SHA512.HashData([.. _folded, .. piece]);
        _inPiece = 0;
    }

    private static string Argon2(string pass)
    {
        Argon2BytesGenerator generator = new();
        generator.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2d)
            .WithVersion(Argon2Parameters.Version13)
            .WithIterations(1)
            .WithMemoryAsKB(1024)
            .WithParallelism(1)
            .WithSalt(System.Text.Encoding.UTF8.GetBytes(Salt))
            .Build());
        // 256 bytes give 512 hex characters.
        byte[] output = new byte[256];
        generator.GenerateBytes(System.Text.Encoding.UTF8.GetBytes(pass), output);
        return Convert.ToHexString(output).ToLowerInvariant();
    }
}
