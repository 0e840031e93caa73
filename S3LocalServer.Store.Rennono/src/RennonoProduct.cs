using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// Rennono to this server: a service that carries Rennono to S3 apps on this computer (127.0.0.1 only).
/// </summary>
public sealed class RennonoProduct : IGatewayProduct
{
    /// <summary>
    /// Hands the check to the store, so whether this product is configured is decided in one place.
    /// </summary>
    public bool IsConfigured(IConfiguration configuration, string contentRoot) =>
        RennonoObjectStore.IsConfigured(configuration, contentRoot);

    public void AddStore(IServiceCollection services)
    {
        // The holder is looked up only when the delegate is first needed, and the delegate reads
        // Pairs on every call, so credentials from tokens taken in later are seen without
        // registering again.
        services.AddSingleton<Func<GatewayCredentials[]>>(sp =>
        {
            var holder = sp.GetRequiredService<RennonoStoreHolder>();
            return () => holder.Pairs;
        });
        services.AddSingleton<RennonoStoreHolder>();
        // The object store is the same singleton holder, so credentials and requests go through
        // one set of stores.
        services.AddSingleton<IObjectStore>(sp => sp.GetRequiredService<RennonoStoreHolder>());
    }

    public int Sweep() => RennonoUpload.Sweep();

    /// <summary>
    /// Takes in any token added to the tokens file since this gateway started.
    /// </summary>
    public void TakeIn(IServiceProvider services) => services.GetRequiredService<RennonoStoreHolder>().Apply();

    /// <summary>
    /// Closes whichever of this gateway's stores serves the access key id.
    /// </summary>
    public bool Remove(IServiceProvider services, string accessKeyId) =>
        services.GetRequiredService<RennonoStoreHolder>().Remove(accessKeyId);

    /// <summary>
    /// Watches the tokens file for tokens added beside this gateway, for however long this gateway runs.
    /// </summary>
    public void Watch(IServiceProvider services) => services.GetRequiredService<RennonoStoreHolder>().Watch();

    public (string? Cloud, string Url, string Ticket, string? Refusal) Resolve(string copied, string devAddress)
    {
        var resolved = RennonoClouds.Resolve(copied, devAddress);
        return (resolved.Cloud, resolved.Url, resolved.Ticket, resolved.Refusal);
    }

    public Task<string> ReachAsync(string url, string copied) => RennonoTicket.ReachAsync(url, copied);

    public Task<(string UserId, string? Email, string? PrivateKey, GatewayToken Token)> SpendAsync(string url, string copied) =>
        RennonoTicket.SpendAsync(url, copied);

    public string? GatewayCache() => RennonoDiskIndex.GatewayCache();

    public ProductDescriptor Descriptor { get; } = new(
        Id: "BrinoLix",
        Name: "Rennono S3 Gateway",
        Summary: "Serves Rennono to S3 apps on this computer (127.0.0.1 only) for one Windows user, " +
            "also after a restart and while nobody is signed in.",
        ListenerName: "Rennono S3 gateway tokens",
        RegistrySubKey: @"Software\Rennono\S3Gateway",
        FirstPort: 9493);
}
