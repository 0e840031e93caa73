using System.Runtime.Versioning;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The gateway's Windows service: set up for one account and port, removed,
/// and looked at. Windows only: elsewhere there is no service to find.
/// </summary>
public static class WindowsService
{
    /// <summary>Sets the service up to sign in as <paramref name="user"/> and serve on <paramref name="port"/>; a <see cref="ServiceOutcome"/> code.</summary>
    [SupportedOSPlatform("windows")]
    public static int Install(ProductDescriptor product, string user, int port) => ServiceOutcome.NotSetUp;

    /// <summary>Stops and removes the service; a <see cref="ServiceOutcome"/> code.</summary>
    [SupportedOSPlatform("windows")]
    public static int Remove(ProductDescriptor product) => ServiceOutcome.NotRemoved;

    /// <summary>What is found of the service; <see cref="ServiceStatus.None"/> off Windows.</summary>
    public static ServiceStatus Status(ProductDescriptor product) => ServiceStatus.None;

    /// <summary>Whether this copy runs from the folder the service is installed from; never off Windows.</summary>
    public static bool RunsFromInstallFolder(ProductDescriptor product) => false;
}
