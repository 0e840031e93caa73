using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// The store a gateway serves, as the program finds it beside itself: how it
/// is set up, how its tokens are added, and what it is called.
/// </summary>
public interface IGatewayProduct
{
    /// <summary>Whether there is anything to serve: a tokens file, or an address to add tokens at.</summary>
    bool IsConfigured(IConfiguration configuration, string contentRoot);

    /// <summary>Adds the store, and the credentials it serves, to the host's services.</summary>
    void AddStore(IServiceCollection services);

    /// <summary>Clears what a gateway that stopped mid-upload left on disk; the count cleared.</summary>
    int Sweep();

    /// <summary>Takes in tokens added to the tokens file since the gateway started.</summary>
    void TakeIn(IServiceProvider services);

    /// <summary>Closes whichever store serves the access key id; false when none does.</summary>
    bool Remove(IServiceProvider services, string accessKeyId);

    /// <summary>Takes in tokens added beside the gateway for as long as it runs.</summary>
    void Watch(IServiceProvider services);

    /// <summary>What a copied ticket string names: the cloud, its address, the ticket, or why it is refused.</summary>
    (string? Cloud, string Url, string Ticket, string? Refusal) Resolve(string copied, string devAddress);

    /// <summary>The hub and folder a ticket reaches, as a <see cref="GatewayToken.ScopeKey"/>, without spending it.</summary>
    Task<string> ReachAsync(string url, string copied);

    /// <summary>Spends a ticket: the account, its shown name, its private key and the token.</summary>
    Task<(string UserId, string? Email, string? PrivateKey, GatewayToken Token)> SpendAsync(string url, string copied);

    /// <summary>The folder the gateway keeps its tokens and index in on Windows.</summary>
    string? GatewayCache();

    ProductDescriptor Descriptor { get; }
}

/// <summary>
/// What a product is called, where it keeps its settings and the first port it
/// tries; the Windows names are taken from these.
/// </summary>
public sealed record ProductDescriptor(
    string Id, string Name, string Summary, string ListenerName, string RegistrySubKey, int FirstPort)
{
    /// <summary>The Windows service's name, and the program the window runs as.</summary>
    public string ServiceName => Id;

    /// <summary>The name Windows shows for the service, its folder and the sign-in entry.</summary>
    public string ServiceDisplayName => Name;

    /// <summary>The extra entropy the tokens file is sealed with.</summary>
    public string TokensEntropy => ListenerName;

    /// <summary>The registry key, under the current user, that remembers the person's choices.</summary>
    public string ChoiceKey => RegistrySubKey;
}

/// <summary>
/// What adding a token came to: the exit code, and either the refusal or the
/// token with the account and address it came from, and a note about its name.
/// </summary>
public sealed record AddedToken(
    int ExitCode, string? Refusal, GatewayToken? Token, string? Account, string? RennonoUrl, string? Note);

/// <summary>What was found of the gateway's Windows service, seen from one account (<see cref="WindowsService.Status"/>).</summary>
public enum ServiceState
{
    /// <summary>No service is set up, or this is not Windows.</summary>
    None,
    /// <summary>This account's service is running, and runs this copy's S3LocalServer.exe.</summary>
    Serving,
    /// <summary>This account's service is between states: starting, stopping or paused.</summary>
    Expedite,
    /// <summary>This account's service is running, and runs another copy's S3LocalServer.exe than this one.</summary>
    ReadingOther,
    /// <summary>This account's service is set up and stopped; not one of <see cref="ServiceStatus.Ours"/>.</summary>
    Stopped,
    /// <summary>Windows has marked the service for deletion and not finished removing it (something, such as
    /// Windows' Services window, holds it open), so none can be set up until it has
    /// (<see cref="ServiceOutcome.MarkedForDeletion"/>).</summary>
    CannotInstall,
    /// <summary>The service signs in as another account, whatever it is doing.</summary>
    Other
}
