// Part of the stand-in for Rennono: a small working replacement used for development and tests, not Rennono itself.
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace RennonoStandIn;

/// <summary>
/// The stand-in for Rennono: the API the gateway's store calls, under api/s3/v1/, and the /dev/ calls that mint
/// tickets and change tokens and hubs. Everything is held in memory and is gone when it stops.
/// </summary>
public static class StandIn
{
    /// <summary>Where it listens when neither --urls nor ASPNETCORE_URLS says.</summary>
    public const string DefaultUrl = "http://127.0.0.1:5080";

    private const string CredentialHeader = "S3GatewayCredential";
    private const string RefusalHeader = "S3GatewayRefusal";

    /// <summary>Calls under api/s3/v1/ that carry no credential header, or check it themselves.</summary>
    private static readonly string[] Uncredentialed =
        ["/api/s3/v1/tokens/peek", "/api/s3/v1/tokens/claim", "/api/s3/v1/credentials/renew"];

    /// <summary>Runs the stand-in and prints its address and a ticket for alice.</summary>
    public static async Task Main(string[] args)
    {
        await using var app = Build(args);
        await app.StartAsync();
        var ticket = app.Services.GetRequiredService<World>().MintTicket(new DevTicket("alice", CollectSeconds: 86400));
        Console.WriteLine($"Rennono stand-in at {app.Urls.First()}. A ticket for alice (all hubs): {ticket}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Builds the stand-in, not yet started, with fresh seeded state. It listens where --urls (or ASPNETCORE_URLS)
    /// says, else at <see cref="DefaultUrl"/>; StandIn:CredentialMinutes (60) sets how long a credential lasts.
    /// After StartAsync, <c>app.Urls</c> holds the bound address, also for port 0.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args, ApplicationName = typeof(StandIn).Assembly.GetName().Name,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            // Tickets and sealed strings stay copyable: '+' is written as itself, not as \u002B.
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        });
        builder.Services.AddSingleton(new World(
            TimeSpan.FromMinutes(builder.Configuration.GetValue("StandIn:CredentialMinutes", 60.0))));

        var app = builder.Build();
        var world = app.Services.GetRequiredService<World>();
        app.Use(async (context, next) =>
        {
            try
            {
                var path = context.Request.Path;
                if (path.StartsWithSegments("/api/s3/v1") && !Uncredentialed.Any(p => path.StartsWithSegments(p)))
                    context.Items[typeof(Token)] = world.Authenticate(context.Request.Headers[CredentialHeader].FirstOrDefault());
                await next();
            }
            catch (Refusal refusal) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                context.Response.StatusCode = refusal.Status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                if (refusal.Code is not null) context.Response.Headers[RefusalHeader] = refusal.Code;
                await context.Response.WriteAsync(refusal.Message);
            }
        });
        MapApi(app.MapGroup("/api/s3/v1"), world);
        MapDev(app.MapGroup("/dev"), world);
        // The stand-in scanner: it records what it is asked to scan, and whether Rennono gave the ticket for it.
        app.MapPost("/scanner/api/scan", (ScanAsked asked) =>
        {
            world.Scanned(asked);
            return Results.Accepted();
        });
        return app;
    }

    private static Token Caller(HttpContext context) => (Token)context.Items[typeof(Token)]!;

    private static void MapApi(RouteGroupBuilder api, World world)
    {
        api.MapPost("tokens/peek", (TicketProof proof) =>
        {
            var (hub, folder) = world.Peek(proof);
            return new { hubId = hub, folderId = folder };
        });
        api.MapPost("tokens/claim", (TicketProof proof) => world.Claim(proof));
        api.MapPost("credentials/renew", (HttpContext c) =>
        {
            var (credential, expires) = world.Renew(c.Request.Headers[CredentialHeader].FirstOrDefault());
            return new { credential, expiresUtc = expires };
        });

        api.MapGet("buckets", (HttpContext c) => new { buckets = world.Buckets(Caller(c)) });
        api.MapPost("buckets", (HttpContext c, NewHub body) => world.CreateHub(Caller(c), body.Name));
        api.MapDelete("buckets/{id:guid}", (HttpContext c, Guid id) =>
        {
            world.DeleteHub(Caller(c), id);
            return Results.NoContent();
        });
        api.MapGet("hubs/{hub}/central-accounts", (HttpContext c, string hub) => world.CentralAccounts(Caller(c), hub));
        api.MapGet("hubs/{hub}/tenant-key", (HttpContext c, string hub) =>
        {
            var (keyDataSecurity, keyX, keyY) = world.TenantKey(Caller(c), hub);
            return new { keyDataSecurity, keyX, keyY };
        });

        api.MapPost("documents", (HttpContext c, DocumentBody body) => new { id = world.PostDocument(Caller(c), body) });
        api.MapPut("documents/{id:guid}", (HttpContext c, Guid id, DocumentBody body) =>
            new { id = world.PutDocument(Caller(c), id, body) });
        api.MapDelete("documents/{id:guid}", (HttpContext c, Guid id, string? domainAlias) =>
        {
            world.Delete(Caller(c), id, domainAlias, folderOnly: false);
            return Results.NoContent();
        });
        api.MapDelete("documents/{id:guid}/folder", (HttpContext c, Guid id, string? domainAlias) =>
        {
            world.Delete(Caller(c), id, domainAlias, folderOnly: true);
            return Results.NoContent();
        });
        api.MapGet("documents/{id:guid}/recipients", (HttpContext c, Guid id) => world.Recipients(Caller(c), id));
        api.MapPost("documents/{id:guid}/copy", (HttpContext c, Guid id, DocumentBody body) =>
            new { id = world.Copy(Caller(c), id, body) });

        api.MapGet("children", (HttpContext c, Guid domain, Guid? parent, Guid? after, int? limit) =>
        {
            var (children, next, hasMore) = world.Children(Caller(c), domain, parent, after, limit);
            return new { children, next, hasMore };
        });
        api.MapGet("changes", (HttpContext c, Guid domain, string? since, int? limit) =>
        {
            var (changes, next, hasMore) = world.Changes(Caller(c), domain, since, limit);
            return new { changes, next, hasMore };
        });
        api.MapGet("ids", (HttpContext c, Guid domain, Guid? after, int? limit) =>
        {
            var (ids, next, hasMore) = world.Ids(Caller(c), domain, after, limit);
            return new { ids, next, hasMore };
        });
        api.MapGet("removals", (HttpContext c, Guid domain, string? since, Guid? afterId, int? limit, bool? latest) =>
        {
            var (digests, hasMore, from, after) = world.Removals(Caller(c), domain, since, afterId, limit, latest == true);
            return new { removals = digests.Select(digest => new { digest }), hasMore, since = from, afterId = after, status = "0" };
        });

        api.MapPost("physical", (HttpContext c, NewPhysical body) => new { id = world.NewPhysical(Caller(c), body.DomainAlias) });
        api.MapPut("physical/{id:guid}/chunks/{num:int}", async (HttpContext c, Guid id, int num) =>
        {
            using var bytes = new MemoryStream();
            await c.Request.Body.CopyToAsync(bytes, c.RequestAborted);
            world.PutChunk(Caller(c), id, num, bytes.ToArray());
            return Results.NoContent();
        });
        api.MapPost("physical/{id:guid}/seal", (HttpContext c, Guid id, SealBody body) =>
        {
            world.Seal(Caller(c), id, body);
            return Results.NoContent();
        });
        api.MapDelete("physical/{id:guid}", (HttpContext c, Guid id) =>
        {
            world.GiveUp(Caller(c), id);
            return Results.NoContent();
        });
        api.MapGet("chunks", (HttpContext c, Guid id, int num) =>
            Results.Bytes(world.Chunk(Caller(c), id, num), "application/octet-stream"));

        api.MapPost("documents/{id:guid}/scan-ticket", (HttpContext c, Guid id) =>
        {
            var (token, tenant) = world.ScanTicket(Caller(c), id);
            return new { token, tenant };
        });

        api.MapGet("guest-link", (HttpContext c, Guid? document, Guid? folder) =>
            world.GuestLink(Caller(c), document, folder) is { } key
                ? Results.Ok(new { keyX = key.PublicKeyX, keyY = key.PublicKeyY })
                : Results.NoContent());
    }

    private static void MapDev(RouteGroupBuilder dev, World world)
    {
        dev.MapPost("tickets", (DevTicket asked) => new { ticket = world.MintTicket(asked) });
        dev.MapPost("tokens/{name}/expire", (string name) =>
        {
            world.ExpireToken(name);
            return Results.NoContent();
        });
        dev.MapPost("tokens/{name}/revoke", (string name) =>
        {
            world.RevokeToken(name);
            return Results.NoContent();
        });
        dev.MapPost("hubs/{name}/close", (string name) =>
        {
            world.CloseHub(name);
            return Results.NoContent();
        });
        dev.MapGet("scans", () => world.Scans());
        dev.MapGet("carried", (string hub, string path) => world.Carried(hub, path));
        dev.MapPost("guest-links", (DevGuestLink asked) =>
        {
            var key = world.AddGuestLink(asked.Folder);
            return new { keyX = key.PublicKeyX, keyY = key.PublicKeyY };
        });
    }
}
