using System.IO;
using System.Net.Sockets;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The address this gateway's scanners are given, kept in a small text
/// file in the gateway's folder.
/// </summary>
public static class ScannerSetting
{
    /// <summary>The file, in the gateway's folder.</summary>
    public const string FileName = "s3gateway-scanner.txt";

    /// <summary>
    /// The address in the file, when there is one and it is valid
    /// (<see cref="Valid"/>), or <c>null</c>.
    /// </summary>
    public static string? Load(string folder)
    {
        // Only IOException is caught; a refused read (UnauthorizedAccessException) reaches the
        // caller.
        try
        {
            var path = Path.Combine(folder, FileName);
            // A file whose address is not valid gives null, the same as no file.
            return File.Exists(path)
                ? Valid(File.ReadAllText(path))
                : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The address for <paramref name="tenant"/>: its own entry in
    /// <paramref name="scanners"/> when there is one, otherwise
    /// <paramref name="chosen"/>, otherwise the <c>*</c> entry.
    /// </summary>
    public static string? For(
        Guid? tenant, string? chosen,
        IReadOnlyDictionary<string, string> scanners
    ) =>
        tenant is { } id && scanners.TryGetValue(id.ToString(), out var own)
            ? own
            : chosen ?? scanners.GetValueOrDefault("*")
    ;

    public static bool Save(string folder, string? address)
    {
        var path = Path.Combine(folder, FileName);
        // Null or blank clears the setting by deleting the file. A missing file is no error, but a
        // missing folder throws.
        if (string.IsNullOrWhiteSpace(address))
        {
            File.Delete(path);
            return true;
        }

        var value = Valid(address);
        if (value is null)
        {
            // Invalid addresses are refused, and nothing is written.
            return false;
        }

        Directory.CreateDirectory(folder);
        // The normalised form is stored, so Load's Valid gives it back unchanged.
        File.WriteAllText(path, value);
        return true;
    }

    /// <summary>
    /// An absolute <c>https</c> address with a host, no user-info and
    /// nothing after the host, rendered the way it is compared - or null.
    /// </summary>
    public static string? Valid(string? address)
    {
        var source = address?.Trim();
        return Uri.TryCreate(source, UriKind.Absolute, out var url)
            && url.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(url.UserInfo)
            && url.AbsolutePath == "/"
            && string.IsNullOrEmpty(url.Query)
            && string.IsNullOrEmpty(url.Fragment)
            ? url.GetLeftPart(UriPartial.Authority)
            : null;
    }
}
