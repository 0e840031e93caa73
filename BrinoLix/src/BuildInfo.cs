using System.Reflection;
using WindowGateway = S3LocalServer.Store.Rennono.WindowGateway;

namespace BrinoLix;

/// The version of this build, and whether it is a test build, read from the assembly's metadata.
public static class BuildInfo
{
    /// The product's display name
    public static string Product { get; }

    /// "1.0.3", or "1.0.3 (3f9a2c1)" once the commit was recorded at build time
    public static string Version { get; }

    /// Whether this is a test build
    public static bool IsTestBuild { get; }

    /// The colour of the test-build banner, with a dull yellow fallback when the build did not set one
    public static string ReleaseColor { get; }

    private static readonly Assembly Self = typeof(BuildInfo).Assembly;

    private static string? Metadata(string key)
        => Self.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// The mark shown big in the header, when this build has one
    public static string? Mark => WindowGateway.Mark;

    /// The window title: the product name, the version, and the test-build tag when this is one.
    public static string Title { get; }

    /// The commit rides after a '+' in the version and is shortened to 7 characters
    public static string ReadVersion(string? informational)
    {
        // A null version becomes empty. Without a '+', the whole text is the number.
        // "1.0.3+3f9a2c1d8e" gives "1.0.3 (3f9a2c1)", and "1.0.3+" gives just "1.0.3".
        var text = informational ?? "";
        var at = text.IndexOf('+');
        var number = at < 0 ? text : text[..at];
        var build = (at < 0 ? "" : text[(at + 1)..]);

        if (build.Length > 7)
            build = build[..7];

        return build.Length == 0 ? number : number + " (" + build + ")";
    }

    static BuildInfo()
    {
        // Title is built last because it uses Product, Version and IsTestBuild, so these
        // assignments must stay in this order.
        Product = WindowGateway.Product.Descriptor.ServiceDisplayName;

        var informational = Self.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        Version = ReadVersion(informational);
        IsTestBuild = Metadata("RennonoTestBuild") == "true";
        var releaseColor = Metadata("RennonoReleaseColor");
        // An empty value also falls back, not only a missing one.
        ReleaseColor = releaseColor is { Length: > 0 } ? releaseColor : "#854D0E";
        Title = Product + " " + Version + (IsTestBuild ? " - TEST BUILD" : "");
    }
}
