using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The S3 key pair one token is served under: the access key id and secret
/// minted on this computer when the token was added, and the token itself.
/// </summary>
public sealed class GatewayCredentials(string accessKeyId, string secretAccessKey, GatewayToken token)
{
    public string AccessKeyId { get; } = accessKeyId;

    public string SecretAccessKey { get; } = secretAccessKey;

    public GatewayToken Token { get; } = token;

    /// <summary>The pair <paramref name="token"/> is served under.</summary>
    public static GatewayCredentials For(GatewayToken token) =>
        new(token.AccessKeyId, token.SecretAccessKey, token);

    /// <summary>
    /// A new pair in the shape S3 clients expect: a 20-character access key id
    /// and a 40-character secret.
    /// </summary>
    public static (string AccessKeyId, string SecretAccessKey) Mint()
    {
        const string upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var id = "AKRN" + RandomNumberGenerator.GetString(upper, 16);
        return (id, Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)));
    }

    /// <summary>
    /// Leaves <paramref name="path"/> readable and writable by its owner alone.
    /// A failure is logged, and the file is used as it is.
    /// </summary>
    public static void RestrictToOwner(string path, ILogger logger)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                OwnerOnly(new FileInfo(path));
            else
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            logger.LogWarning(exception, "Rennono: {Path} could not be limited to its owner.", path);
        }
    }

    /// <summary>
    /// Writes <paramref name="text"/> to <paramref name="path"/>, owner-only: a
    /// file beside it is written first and then moved over the old one, so a
    /// reader never sees half a file.
    /// </summary>
    public static void Write(string path, string text)
    {
        var fresh = path + ".new";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var writer = new StreamWriter(fresh, new System.Text.UTF8Encoding(false), options))
            writer.Write(text);
        if (OperatingSystem.IsWindows())
            OwnerOnly(new FileInfo(fresh));
        File.Move(fresh, path, overwrite: true);
    }

    /// <summary>Replaces the file's inherited access with full control for the current user alone.</summary>
    [SupportedOSPlatform("windows")]
    private static void OwnerOnly(FileInfo file)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
            FileSystemRights.FullControl, AccessControlType.Allow));
        file.SetAccessControl(security);
    }
}
