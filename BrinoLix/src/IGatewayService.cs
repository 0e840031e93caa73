using S3LocalServer.Infrastructure;

namespace S3LocalServer.Store.Rennono;

/// <summary>The machine-level service the gateway can run as, as the window sets it up and follows it.</summary>
public interface IGatewayService
{
    bool Available { get; }

    bool RunsWhereTheServiceCan { get; }

    bool FolderIsWritable { get; }

    bool AccountIsAdministrator { get; }

    ServiceStatus Status();

    Task<string?> InstallAsync(int port);

    Task<string?> RemoveAsync();
}

/// <summary>What the window says of the service for this account, as <see cref="ServiceOutcome"/> codes.</summary>
public static class Account
{
    /// <summary>Windows has not finished removing the earlier service, so none can be set up yet.</summary>
    public const int ServiceCannotInstall = ServiceOutcome.MarkedForDeletion;
}
