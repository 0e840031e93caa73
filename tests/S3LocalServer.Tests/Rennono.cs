using System.Net;
using System.Net.Http.Json;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using S3LocalServer.Infrastructure;
using S3LocalServer.Storage.Rennono;

namespace S3LocalServer.Tests;

/// <summary>
/// The Rennono stand-in, started once for the tests that need a cloud, and gateways joined to it
/// the way the program joins them: add-token spends a ticket into a tokens folder, and the host
/// serves that folder with the Rennono store.
/// </summary>
public sealed class Rennono : IAsyncLifetime
{
    private WebApplication _standIn = null!;
    private readonly List<WebApplication> _gateways = [];
    private readonly HttpClient _http = new();

    public string Url { get; private set; } = null!;

    static Rennono()
    {
        // The store keeps its index and spilled parts here; one folder for the whole run.
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Directory.CreateTempSubdirectory("s3gateway-cache").FullName);
    }

    public async ValueTask InitializeAsync()
    {
        _standIn = RennonoStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _standIn.StartAsync();
        Url = Address(_standIn) + "/";
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var gateway in _gateways)
            await gateway.DisposeAsync();
        await _standIn.DisposeAsync();
    }

    internal static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>A ticket the stand-in mints for one of its accounts.</summary>
    public async Task<string> TicketAsync(string account, string? hub = null, string? folderPath = null, bool allowUpload = true,
        bool allowDelete = true, string? name = null, int collectSeconds = 600)
    {
        var response = await _http.PostAsJsonAsync(Url + "dev/tickets", new { account, hub, folderPath, allowUpload, allowDelete, name, collectSeconds });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Minted>())!.Ticket;
    }

    public Task DevAsync(string path) => _http.PostAsync(Url + "dev/" + path, null);

    public Task<T?> DevAsync<T>(string path) => _http.GetFromJsonAsync<T>(Url + "dev/" + path);

    /// <summary>Spends a ticket into a gateway's folder, as <c>S3LocalServer add-token</c> does.</summary>
    public async Task<AddedToken> AddTokenAsync(string folder, string ticket) =>
        await GatewayHost.AddTokenAsync(GatewayHost.CreateBuilder(Arguments(folder)), new RennonoProduct(), ticket);

    /// <summary>A gateway serving the folder's tokens on a port of its own.</summary>
    public async Task<Gateway> GatewayAsync(string folder, bool console = false, params string[] settings)
    {
        var app = GatewayHost.Build(GatewayHost.CreateBuilder([.. Arguments(folder), .. settings, "--urls", "http://127.0.0.1:0"]), new RennonoProduct())!;
        // As under --console: tokens added beside the running gateway are taken in.
        if (console)
            new RennonoProduct().Watch(app.Services);
        await app.StartAsync();
        _gateways.Add(app);
        return new Gateway(app, Address(app), folder);
    }

    /// <summary>A new gateway folder with a token of <paramref name="account"/>'s, and the gateway serving it.</summary>
    public async Task<(Gateway Gateway, AmazonS3Client Client)> ServeAsync(string account, string? hub = null, string? folderPath = null,
        bool allowUpload = true, bool allowDelete = true, string? name = null, params string[] settings)
    {
        var folder = Directory.CreateTempSubdirectory("s3gateway").FullName;
        var added = await AddTokenAsync(folder, await TicketAsync(account, hub, folderPath, allowUpload, allowDelete, name));
        Assert.True(added.Token is not null, added.Refusal);
        var gateway = await GatewayAsync(folder, false, settings);
        return (gateway, gateway.Client(added.Token!));
    }

    public static async Task<string> TextAsync(AmazonS3Client client, string bucket, string key, string? range = null)
    {
        var request = new GetObjectRequest { BucketName = bucket, Key = key };
        if (range is not null) request.ByteRange = new ByteRange(range);
        using var got = await client.GetObjectAsync(request);
        return await new StreamReader(got.ResponseStream).ReadToEndAsync();
    }

    public static Task<PutObjectResponse> PutAsync(AmazonS3Client client, string bucket, string key, string text) =>
        client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = text });

    public static async Task<string> RefusedAsync(Func<Task> call, HttpStatusCode status)
    {
        var refused = await Assert.ThrowsAnyAsync<AmazonS3Exception>(call);
        Assert.Equal(status, refused.StatusCode);
        return refused.ErrorCode;
    }

    private string[] Arguments(string folder) => ["--contentRoot", folder, "--S3Gateway:Rennono:Url=" + Url];

    private sealed record Minted(string Ticket);
}

public sealed record Gateway(WebApplication App, string Url, string Folder)
{
    public AmazonS3Client Client(GatewayToken token) =>
        new(new BasicAWSCredentials(token.AccessKeyId, token.SecretAccessKey),
            new AmazonS3Config { ServiceURL = Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1", MaxErrorRetry = 0 });
}

[CollectionDefinition(nameof(Rennono))]
public sealed class RennonoCollection : ICollectionFixture<Rennono>;
