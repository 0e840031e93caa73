using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The user the gateway's tokens were issued to, their private key, and
/// every token they have been given, kept in one file beside the gateway.
///
/// On Windows the file's contents are sealed with the user's own Windows
/// account (<see cref="Load"/> and <see cref="Save"/>); elsewhere they are
/// plain JSON. Reads and writes from different processes are serialised
/// by <see cref="Lock"/>.
/// </summary>
public sealed class GatewayTokens
{
    /// <summary>The file's name, inside its folder.</summary>
    public const string FileName = "s3gateway-tokens.json";

    /// <summary>
    /// What to say when Windows will not seal or open the file in this
    /// session.
    /// </summary>
    public const string SealRefused =
        "The tokens file is sealed with your Windows account, and Windows "
        + "will not seal or open it in this session: one started without "
        + "your password (ssh with a key, a service, a task without one) "
        + "cannot. Run the gateway in your desktop session."
    ;

    /// <summary>
    /// The extra entropy the sealed copy is protected with, supplied at
    /// start-up. May be <c>null</c> until then; <see cref="Seal"/> refuses
    /// to seal or unseal without it.
    /// </summary>
    public static string? Entropy { get; set; }

    /// <summary>
    /// <see cref="Entropy"/>'s bytes, or an <see cref="InvalidOperationException"/>
    /// when it has not been set.
    /// </summary>
    private static byte[] Seal =>
        Entropy is { } protection
            ? System.Text.Encoding.UTF8.GetBytes(protection)
            : throw new InvalidOperationException(
                "The tokens file's seal is not set: no product was named for "
                + "this process."
            )
        ;

    /// <summary>
    /// Who is signed in, or <see cref="string.Empty"/> once every one of
    /// their tokens has been let go of.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>The user's private key, as it was given at sign-in.</summary>
    public string PrivateKey { get; set; }

    /// <summary>Every token the user has been given.</summary>
    public List<GatewayToken> Tokens { get; set; } = [];

    /// <summary>The address every token here came with.</summary>
    public string RennonoUrl { get; set; }

    /// <summary>The port the gateway is set up to listen on, if any.</summary>
    public int? Port { get; set; }

    /// <summary>
    /// The folder the file is in: <paramref name="gatewayCache"/> on
    /// Windows, <paramref name="contentRoot"/> elsewhere.
    /// </summary>
    public static string Folder(string contentRoot, string gatewayCache) =>
        OperatingSystem.IsWindows() ? gatewayCache : contentRoot
    ;

    /// <summary>
    /// Whether Windows can seal data for this session's account:
    /// <c>false</c> when it refuses. Always <c>true</c> away from Windows.
    /// </summary>
    public static bool CanSeal()
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            // A one-byte trial seal. A session Windows will not seal for throws
            // CryptographicException, which is answered with false. An unset Entropy throws
            // InvalidOperationException from Seal, which is not caught here and reaches the
            // caller.
            ProtectedData.Protect(
                new byte[1], Seal, DataProtectionScope.CurrentUser
            );
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Read at the gateway's start-up: <c>null</c> when the file is not
    /// there, cannot be opened or read, or holds no tokens.
    /// </summary>
    public static GatewayTokens? Load(string folder, ILogger logger) =>
        Load(folder, logger, out _)
    ;

    /// <summary>
    /// <see cref="Load(string, ILogger)"/>, plus whether the file was there
    /// but could not be opened or read (<paramref name="unreadable"/>), which
    /// is not the same as it being absent.
    /// </summary>
    public static GatewayTokens? Load(
        string folder, ILogger logger, out bool unreadable
    )
    {
        // Set first so every return reports it. Only the two error handlers below set it to true.
        unreadable = false;
        var path = Path.Combine(folder, FileName);
        try
        {
            // `File.GetAttributes`, not an existence check: it throws when
            // the file or its folder is missing, which the first handler
            // below catches.
            _ = File.GetAttributes(path);
            GatewayCredentials.RestrictToOwner(path, logger);
            var file = File.ReadAllText(path);
            if (OperatingSystem.IsWindows())
            {
                // Sealed with the user's own account.
                file = System.Text.Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(
                        Convert.FromBase64String(file.Trim()), Seal,
                        DataProtectionScope.CurrentUser
                    )
                )
                ;
            }

            // A file holding the JSON literal null deserialises to null. Throwing here sends it to
            // the last handler, so it counts as unreadable rather than absent.
            var tokens = JsonSerializer.Deserialize<GatewayTokens>(file) ??
                throw new JsonException("The token file contains no account record.");
            // A record with no tokens is treated like no file, and unreadable stays false.
            return tokens.Tokens.Count > 0 ? tokens : null;
        }
        // Not there yet: signing in writes it.
        catch (Exception exception) when (exception is FileNotFoundException
            or DirectoryNotFoundException)
        {
            // Absence is not an error, so unreadable stays false.
            return null;
        }
        // Sealed by another account, or this session cannot unseal it.
        catch (CryptographicException exception)
        {
            logger.LogError(
                exception,
                "Rennono: {Path} could not be opened; this gateway has no "
                + "tokens. " + SealRefused,
                path
            );
            unreadable = true;
            return null;
        }
        catch (Exception exception)
        {
            // Everything else ends here: bad base64, malformed JSON, a null record, a refused
            // read. The file counts as unreadable.
            logger.LogError(
                exception, "Rennono: {Path} could not be read; this gateway has no tokens.", path
            )
            ;
            unreadable = true;
            return null;
        }
    }

    /// <summary>
    /// Lets go of <paramref name="token"/>. The file is rewritten from what
    /// is on disk now, and only when it still belongs to this record's user;
    /// otherwise only this record forgets the token. With the last token the
    /// user and the key are forgotten too and the file is removed. Returns
    /// whether no tokens are left.
    /// </summary>
    public bool Forget(GatewayToken token, string folder, ILogger logger,
        bool removedHere = false
    )
    {
        // Held across the whole read, change and write, so no other process can write between this
        // Load and the Save below. It is released on return, after the delete too.
        using var _ = Lock(folder);
        // Reread from disk rather than trusting this record, so tokens written by other processes
        // since this record was loaded survive the rewrite.
        var onDisk = Load(folder, logger, out var unreadable);
        if (onDisk is null || !string.Equals(
            onDisk.UserId, UserId, StringComparison.OrdinalIgnoreCase
        ))
        {
            // The file is not this user's, or could not be read: it is left
            // as it is.
            if (unreadable)
            {
                logger.LogWarning(
                    "Rennono: the token {Name} was let go of, and the tokens "
                    + "file was left as it is.", token.Name
                )
                ;
            }
            // Only this record's list changes here. A token matches on access key id and, unless
            // removedHere, on the same credential too, so a copy renewed elsewhere with a new
            // credential stays.
            Tokens.RemoveAll(t => t.AccessKeyId == token.AccessKeyId
                && (removedHere || t.Credential == token.Credential)
            );
            if (Tokens.Count > 0)
            {
                return false;
            }

            // An empty user id marks the record as holding no one's tokens.
            UserId = PrivateKey = string.Empty;
            return true;
        }
        // `removedHere`: the token goes whatever credential it now carries.
        onDisk.Tokens.RemoveAll(t => t.AccessKeyId == token.AccessKeyId
            && (removedHere || t.Credential == token.Credential)
        );
        // This record takes the file's list, including tokens other processes added.
        Tokens = onDisk.Tokens;
        if (onDisk.Tokens.Count > 0)
        {
            onDisk.Save(folder);
            return false;
        }

        UserId = PrivateKey = string.Empty;
        // The emptied record is written before the delete, so a file left behind by a failed
        // delete holds no user, key or tokens.
        onDisk.UserId = onDisk.PrivateKey = string.Empty;
        onDisk.Save(folder);

        var path = Path.Combine(folder, FileName);
        try
        {
            // A failed delete is only logged; the method still reports that no tokens are left.
            File.Delete(path);
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                exception, "Rennono: {Path} was emptied but could not be removed.", path
            )
            ;
        }

        return true;
    }

    /// <summary>
    /// The token in the file with <paramref name="token"/>'s access key and
    /// a different credential, or <c>null</c> when there is no file or no
    /// such token.
    /// </summary>
    public static GatewayToken? Renewed(GatewayToken token, string folder, ILogger logger)
    {
        using (Lock(folder))
        {
            var tokens = Load(folder, logger);
            // A different credential under the same access key means the file's copy was renewed
            // after token was read. The first such entry is returned.
            return tokens?.Tokens.FirstOrDefault(
                t => t.AccessKeyId == token.AccessKeyId
                    && t.Credential != token.Credential
            );
        }
    }

    /// <summary>
    /// Whether this record came from the address <paramref name="url"/>,
    /// compared as addresses with a trailing slash on both rather than as
    /// strings.
    /// </summary>
    public bool AddedAt(string url)
    {
        if (Uri.TryCreate(url.EndsWith(
            '/') ? url : $"{url}/", UriKind.Absolute, out var asked) &&
            Uri.TryCreate(RennonoUrl.EndsWith(
            '/') ? RennonoUrl : $"{RennonoUrl}/", UriKind.Absolute, out var added))
        {
            return asked == added;
        }

        return false;
    }

    /// <summary>
    /// Serialises access to the tokens file across processes: a lock file
    /// beside it, opened with no sharing and held until disposed. Waits up
    /// to ten seconds for another holder before giving up.
    /// </summary>
    public static IDisposable Lock(string folder)
    {
        // Created first so the lock can be taken before the tokens file has ever been written.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName + ".lock");
        var options = new FileStreamOptions
        {
            Mode = FileMode.OpenOrCreate,
            Access = FileAccess.ReadWrite,
            Share = FileShare.None,
        };

        // A user-only lock file away from Windows. `UnixCreateMode` is
        // consulted only when the file is created.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode =
                UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        // Tries every 50 ms. Once waiting reaches 10,000, the filter stops matching and the
        // IOException reaches the caller: 201 attempts, about ten seconds.
        for (var waiting = 0; ; waiting += 50)
        {
            try
            {
                // With FileShare.None, a second open fails with IOException while this stream is
                // open. Disposing the returned stream frees it; the lock file itself stays.
                return new FileStream(path, options);
            }
            // Held by another process: wait a moment and try again.
            catch (IOException) when (waiting < 10_000)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Writes this record to the file in <paramref name="folder"/>, sealed
    /// with the user's account on Windows.
    /// </summary>
    public void Save(string folder)
    {
        // Load reverses these steps in the opposite order: base64 decode, unseal, then UTF-8
        // decode to JSON.
        var file = JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true }
        );
        if (OperatingSystem.IsWindows())
        {
            file = Convert.ToBase64String(ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(file), Seal,
                DataProtectionScope.CurrentUser
            ));
        }

        GatewayCredentials.Write(Path.Combine(folder, FileName), file);
    }
}

/// <summary>
/// One credential the gateway holds for its user, and what it is good
/// for: the hub or folder it reaches (or, both left out, everything),
/// when it expires, and whether it may upload or delete.
/// </summary>
public sealed class GatewayToken
{
    /// <summary>
    /// Why a token whose reach overlaps one already here is refused.
    /// </summary>
    public const string OverlapRefused =
        "This token's reach overlaps a token already on this gateway: a "
        + "token for every hub cannot sit beside a token for one hub or "
        + "one folder, nor a token for one hub beside a token for a "
        + "folder in it. Remove the other token from this computer "
        + "first, or use this one on another computer or Windows account."
    ;

    public const string RequestItem = "Token";

    /// <summary>The token's name.</summary>
    public string Name { get; set; }

    public string Credential { get; set; }

    /// <summary>Whether this token may upload.</summary>
    public bool AllowUpload { get; set; }

    /// <summary>
    /// The hub the token may reach, or none for every hub.
    /// </summary>
    public Guid? ScopeHub { get; set; }

    /// <summary>
    /// The folder in <see cref="ScopeHub"/> the token may reach, or none
    /// for all of the hub.
    /// </summary>
    public Guid? ScopeFolder { get; set; }

    /// <summary>Whether the token is scoped to a hub.</summary>
    [JsonIgnore]
    public bool OneHub => ScopeHub is not null;

    /// <summary>Whether the token is scoped to a folder.</summary>
    [JsonIgnore]
    public bool OneFolder => ScopeFolder is not null;

    /// <summary>
    /// The reach as text: empty for everything, otherwise the hub, a
    /// slash, then the folder or nothing for the whole hub.
    /// </summary>
    [JsonIgnore]
    public string ScopeKey =>
        ScopeHub is not { } hub
            ? string.Empty
            : $"{hub}/{ScopeFolder}"
    ;

    /// <summary>
    /// Whether one of two different <see cref="ScopeKey"/>s covers the
    /// other: everything overlaps with any narrower reach, and a whole hub
    /// with a folder in it. Identical keys are not an overlap.
    /// </summary>
    public static bool Overlap(string a, string b)
    {
        // Identical reaches are not an overlap, so two tokens for the same reach may sit together.
        if (a == b)
        {
            return false;
        }

        // An empty key is everything, and a different key is then always narrower.
        if (a.Length == 0 || b.Length == 0)
        {
            return true;
        }

        // Past the first slash is the folder: an empty one covers every
        // folder in its hub.
        var (hub, folder) = (a[..a.IndexOf('/')], a[(a.IndexOf('/') + 1)..]);
        // Keys that are not empty always hold a slash after the hub. Example: "h/" and "h/f"
        // overlap; "h/f" and "h/g" do not; different hubs never do.
        var (other, place) = (b[..b.IndexOf('/')], b[(b.IndexOf('/') + 1)..]);
        return hub == other && (folder.Length == 0 || place.Length == 0);
    }

    public DateTime ExpiresUtc { get; set; }

    public string AccessKeyId { get; set; }

    public string SecretAccessKey { get; set; }

    /// <summary>Whether this token may delete; true when the file does not say.</summary>
    public bool AllowDelete { get; set; } = true;

    /// <summary>Never serialised.</summary>
    [JsonIgnore]
    public bool Dropped { get; set; }

    /// <summary>Never serialised.</summary>
    [JsonIgnore]
    public DateTime Confirmed { get; set; }
}
