using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The cryptography of the Rennono hub. The private key is a secp384r1 scalar. Shared secrets
/// come from ECDH with another party's public key, hashed with SHA-256. Keys are wrapped with
/// AES-CCM under 1000 rounds of PBKDF2-SHA1 over such a secret and the wrap's salt.
/// </summary>
public sealed class RennonoCrypto
{
    private const string Curve = "secp384r1";

    /// <summary>
    /// Thirty-two bytes make an AES-256 key, and every derivation here produces this length.
    /// </summary>
    private const int KeyBytes = 32;

    /// <summary>
    /// This is two hex digits per byte of a 48-byte secp384r1 coordinate.
    /// </summary>
    private const int CoordinateHex = 96;

    /// <summary>
    /// These are twelve zero bytes, the same IV WrapContentKey stores.
    /// </summary>
    public static readonly byte[] NoVector = new byte[12];

    private readonly ConcurrentDictionary<string, Secrets> _secrets = new();

    private BigInteger? _privateKey;

    public bool Unlocked => _privateKey != null;

    public string? PublicKeyX { get; private set; }

    public string? PublicKeyY { get; private set; }

    /// <summary>
    /// This is plain hex, with no prefix and no leading zeros.
    /// </summary>
    public string PrivateKeyHex => _privateKey?.ToString(16)
        ?? throw new InvalidOperationException("The private key has not been unlocked.");

    /// <summary>
    /// Decrypt the account's own private key with its password: AES-CCM keyed by 4096 rounds
    /// of PBKDF2-SHA1 over the password and the security model's salt, with the model's IV.
    /// The plaintext is the key as hex with a two-character prefix.
    /// </summary>
    public void Unlock(string privateKeyData, string privateKeySecurity, string password,
        string publicKeyX, string publicKeyY)
    {
        var model = ParseSecurity(privateKeySecurity);
        var plain = DecryptString(
            Derive(Encoding.UTF8.GetBytes(password), FromBase64(model.Salt!), 4096),
            FromBase64(privateKeyData), FromBase64(model.Iv!))
            ?? throw new InvalidOperationException(
                "The private key did not decrypt; the password is wrong or the account's key material has changed.");
        // This drops the two-character prefix. A plaintext shorter than two characters throws
        // here.
        _privateKey = new BigInteger(plain[2..], radix: 16);
        PublicKeyX = publicKeyX;
        PublicKeyY = publicKeyY;
        // The cached secrets were computed with the earlier private key.
        _secrets.Clear();
    }

    /// <summary>Forget the key and the shared secrets derived with it.</summary>
    public void Forget()
    {
        _privateKey = null;
        // The cached secrets were computed with the old private key, so they must go with it.
        _secrets.Clear();
    }

    public void UnlockWith(string privateKeyHex)
    {
        if (privateKeyHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            privateKeyHex = privateKeyHex[2..];
        }

        var key = new BigInteger(privateKeyHex, radix: 16);
        var point = SecNamedCurves.GetByName(Curve).G.Multiply(key).Normalize();
        // A 384-bit coordinate is 48 bytes, or 96 hex digits. A coordinate with a leading zero
        // byte prints 94 digits and is padded back to 96.
        PublicKeyX = "0x" + point.XCoord.ToBigInteger().ToString(16).PadLeft(CoordinateHex, '0');
        PublicKeyY = "0x" + point.YCoord.ToBigInteger().ToString(16).PadLeft(CoordinateHex, '0');
        // This is set last: if parsing the hex throws, the earlier key and public key stay as they
        // were.
        _privateKey = key;
        // The cached secrets were computed with the earlier private key.
        _secrets.Clear();
    }

    /// <summary>
    /// Decrypt a payload: the key wrapped in the security model is unwrapped with the secret
    /// shared with the sender, and the payload is decrypted under it with the model's IV.
    /// </summary>
    public string? DecryptPayload(string publicKeyX, string publicKeyY, string payload, string security)
    {
        if (_privateKey == null)
        {
            return null;
        }

        try
        {
            var model = ParseSecurity(security);
            var shared = Unwrap(publicKeyX, publicKeyY, model);
            // A model with no content IV cannot decrypt a payload and yields null.
            return shared == null || model.Iv == null ? null : DecryptString(shared, FromBase64(payload), FromBase64(model.Iv));
        }
        catch (Exception)
        {
            // Bad base64, bad JSON or a missing field all end here as null.
            return null;
        }
    }

    /// <summary>The key that a <see cref="WrapKey"/> of the same model wrapped.</summary>
    public byte[]? UnwrapKey(string publicKeyX, string publicKeyY, string security)
    {
        if (_privateKey == null)
        {
            return null;
        }

        try
        {
            return Unwrap(publicKeyX, publicKeyY, ParseSecurity(security));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Encrypt a text as a packed payload: the base64 of twelve random IV bytes followed by
    /// the ciphertext, so that it is split at twelve bytes again when decrypted.
    /// </summary>
    public static string EncryptPacked(byte[] key, string text)
    {
        var iv = Random(12);
        var sealedText = Encrypt(key, Encoding.UTF8.GetBytes(text), iv);
        // The layout is IV first, then ciphertext, which is the split DecryptPacked undoes.
        return Convert.ToBase64String([.. iv, .. sealedText]);
    }

    public static string? DecryptPacked(byte[] key, string packed)
    {
        try
        {
            var all = FromBase64(packed);
            // Twelve bytes are the IV, so a value of twelve bytes or fewer holds no ciphertext and
            // is refused.
            if (all.Length <= 12)
            {
                return null;
            }

            // For example, 40 decoded bytes split into a 12-byte IV and 28 bytes of ciphertext
            // with tag.
            return DecryptString(key, all[12..], all[..12]);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The key a physical document's content is encrypted with: HKDF-SHA256 of the hub key,
    /// salted with the physical document's id.
    /// </summary>
    public static byte[] FileKey(byte[] hubKey, Guid physicalDocumentId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, hubKey, KeyBytes,
            Encoding.UTF8.GetBytes(physicalDocumentId.ToString()),
            Encoding.UTF8.GetBytes("rennono/fusion/content-key/v4"));

    /// <summary>
    /// The key kept digests are encrypted with: HKDF-SHA256 of the account's private key.
    /// </summary>
    public byte[] KeptKey()
    {
        var key = _privateKey ?? throw new InvalidOperationException("No key is unlocked.");
        // ToByteArrayUnsigned gives the shortest big-endian form with no sign byte. Changing that
        // encoding changes every kept-digest key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, key.ToByteArrayUnsigned(), KeyBytes,
            info: Encoding.UTF8.GetBytes("rennono/s3/kept-digests/v1"));
    }

    /// <summary>
    /// Seal a text with AES-CCM under a fresh random key and a twelve-byte random IV, and
    /// return both with the sealed text.
    /// </summary>
    public (string Sealed, byte[] Key, byte[] Iv) SealText(string text)
    {
        var iv = Random(12);
        var key = Random(KeyBytes);
        return (Convert.ToBase64String(Encrypt(key, Encoding.UTF8.GetBytes(text), iv)), key, iv);
    }

    /// <summary>
    /// Wrap a key and its IV under a derivation of the secret shared with the given public key.
    /// </summary>
    public string WrapKey(string publicKeyX, string publicKeyY, byte[] key, byte[] iv) =>
        WrapKeyInto(publicKeyX, publicKeyY, key, iv);

    /// <summary>The same, for a document's content key, with twelve zero bytes as its IV.</summary>
    public string WrapContentKey(string publicKeyX, string publicKeyY, byte[] contentKey) =>
        WrapKeyInto(publicKeyX, publicKeyY, contentKey, NoVector);

    /// <summary>
    /// Encrypt the key with AES-CCM under PBKDF2-SHA1 of the current shared secret and a random
    /// salt, and return the security model, holding salt, IVs and wrapped key, as base64 JSON.
    /// </summary>
    private string WrapKeyInto(string publicKeyX, string publicKeyY, byte[] key, byte[] iv)
    {
        // A fresh salt on every wrap gives a different wrapping key each time, even for the same
        // peer and key.
        var salt = Random(KeyBytes);
        var keyIv = Random(12);
        // The round count must stay equal to the 1000 used in Unwrap, or no wrap made here unwraps
        // again.
        var wrappingKey = Derive(SecretsWith(publicKeyX, publicKeyY).Current, salt, rounds: 1000);
        var model = new SecurityModel
        {
            Iv = Convert.ToBase64String(iv),
            Salt = Convert.ToBase64String(salt),
            KeyIv = Convert.ToBase64String(keyIv),
            Key = Convert.ToBase64String(Encrypt(wrappingKey, key, keyIv)),
        };
        // Base64 over the JSON is the form ParseSecurity reverses.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(model, Json.Options)));
    }

    public static byte[] Random(int bytes) => RandomNumberGenerator.GetBytes(bytes);

    /// <summary>AES-CCM, unpadded.</summary>
    private static byte[] Encrypt(byte[] key, byte[] plain, byte[] iv)
    {
        // The CCM output carries the authentication tag, so it is longer than the plain text.
        var cipher = CipherUtilities.GetCipher("AES/CCM/NoPadding");
        cipher.Init(forEncryption: true,
            new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));
        return cipher.DoFinal(plain);
    }

    /// <summary>
    /// Resolve a content security model to its unwrapped key and content IV, an empty IV when
    /// the model has none, or <see langword="null"/> when no key is unlocked or the unwrap fails.
    /// </summary>
    public (byte[] Key, byte[] Iv)? ContentKey(string publicKeyX, string publicKeyY,
        string? contentSecurity)
    {
        if (_privateKey == null)
        {
            return null;
        }

        try
        {
            var model = ParseSecurity(contentSecurity);
            var wrapped = Unwrap(publicKeyX, publicKeyY, model);
            return wrapped == null
                ? null
                : (wrapped, string.IsNullOrEmpty(model.Iv) ? [] : FromBase64(model.Iv));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The shared secrets with a public key, computed once per key and cached.</summary>
    private Secrets SecretsWith(string publicKeyX, string publicKeyY) =>
        _secrets.GetOrAdd($"{publicKeyX}{publicKeyY}", _ => SharedSecrets(_privateKey!, publicKeyX, publicKeyY));

    /// <summary>
    /// The ECDH point of the private key and the given public key, hashed with SHA-256 as the
    /// hex of its coordinates: once as sjcl writes them (current), and once as plain hex
    /// (earlier) when that differs.
    /// </summary>
    internal static Secrets SharedSecrets(BigInteger privateKey, string publicKeyX, string publicKeyY)
    {
        // The coordinates are expected with a two-character prefix, as UnlockWith writes them; the
        // first two characters are skipped unread.
        var point = SecNamedCurves.GetByName(Curve).Curve
            .CreatePoint(new BigInteger(publicKeyX[2..], 16), new BigInteger(publicKeyY[2..], 16))
            .Multiply(privateKey).Normalize();
        var x = point.XCoord.ToBigInteger();
        var y = point.YCoord.ToBigInteger();

        var asSjcl = Sjcl.Hex(x) + Sjcl.Hex(y);
        // ToString(16) writes no leading zeros, so this string differs from the sjcl one only when
        // a coordinate's hex has leading zeros or an odd digit count. Both strings are hashed,
        // never the point's bytes.
        var asSec = x.ToString(16) + y.ToString(16);
        return new Secrets(SHA256.HashData(Encoding.UTF8.GetBytes(asSjcl)),
            asSec == asSjcl ? null : SHA256.HashData(Encoding.UTF8.GetBytes(asSec)));
    }

    internal sealed record Secrets(byte[] Current, byte[]? Earlier);

    private byte[]? Unwrap(string publicKeyX, string publicKeyY, SecurityModel model)
    {
        var secrets = SecretsWith(publicKeyX, publicKeyY);
        var salt = FromBase64(model.Salt!);
        var cipher = FromBase64(model.Key!);
        var keyIv = FromBase64(model.KeyIv!);
        var shared = Decrypt(Derive(secrets.Current, salt, 1000), cipher, keyIv);
        // A model wrapped under the earlier form of the secret fails the CCM check under the
        // current one, so it is tried once more with the earlier secret. When both hex forms
        // match, Earlier is null and only one attempt is made.
        return shared ?? (secrets.Earlier == null ? null : Decrypt(Derive(secrets.Earlier, salt, 1000), cipher, keyIv));
    }

    /// <summary>PBKDF2-SHA1 of the secret with the given salt and rounds, 32 bytes.</summary>
    private static byte[] Derive(byte[] secret, byte[] salt, int rounds) =>
        new Rfc2898DeriveBytes(secret, salt, rounds, HashAlgorithmName.SHA1).GetBytes(KeyBytes);

    /// <returns><see langword="null"/> when the decryption fails, as it does for a wrong key.</returns>
    private static byte[]? Decrypt(byte[] key, byte[] cipherText, byte[] iv)
    {
        // Any failure becomes null, including a tag that does not verify under a wrong key. Unwrap
        // relies on this to move on to the earlier secret.
        try
        {
            var cipher = CipherUtilities.GetCipher("AES/CCM/NoPadding");
            cipher.Init(forEncryption: false,
                new ParametersWithIV(ParameterUtilities.CreateKeyParameter("AES", key), iv));
            return cipher.DoFinal(cipherText);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? DecryptString(byte[] key, byte[] cipherText, byte[] iv)
    {
        var plain = Decrypt(key, cipherText, iv);
        return plain == null ? null : Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// A null value throws when decoding. Unlock lets that exception escape, while the other
    /// callers turn it into null.
    /// </summary>
    private static SecurityModel ParseSecurity(string? value) =>
        JsonSerializer.Deserialize<SecurityModel>(Encoding.UTF8.GetString(Convert.FromBase64String(value!)), Json.Options)
        ?? throw new InvalidOperationException("A security did not parse.");

    private static byte[] FromBase64(string value) => Convert.FromBase64String(value);

    private sealed class SecurityModel
    {
        [System.Text.Json.Serialization.JsonPropertyName("salt")]
        public string? Salt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("iv")]
        public string? Iv { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string? Key { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("keyIV")]
        public string? KeyIv { get; set; }
    }
}
