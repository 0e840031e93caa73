/*
 * Sets up the gateway's web host and runs the add-token sub-command. Build registers MVC with the
 * auth and S3 error filters and replaces the XML output formatter. When the product reports itself
 * unconfigured, it returns null before a host is built. Otherwise it registers the store, calls
 * the credentials delegate once, sweeps leftover upload parts, and places the request-id and
 * virtual-host middleware ahead of routing. AddTokenAsync checks the URL and the locked tokens
 * folder before anything is spent, then re-reads the folder under the lock and checks again before
 * saving. Its AddedToken results carry exit code 0 for added, 1 for refused or failed, and 2 for a
 * rejected URL.
 */
namespace S3LocalServer;

using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using S3LocalServer.Infrastructure;
using S3LocalServer.Infrastructure.Filters;

/// <summary>
/// Builds the gateway's host, and adds a token to the gateway's folder.
/// </summary>
public static class GatewayHost
{
    /// <summary>
    /// The builder <c>Build</c> host is produced by, without filters.
    /// </summary>
    public static WebApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Framework logs below Warning are dropped, so the gateway's own informational lines are
        // not buried.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        return builder;
    }

    /// <summary>
    /// The host the gateway serves from, or null when there is no token to
    /// serve yet.
    /// </summary>
    public static WebApplication? Build(WebApplicationBuilder builder, IGatewayProduct product)
    {
        var services = builder.Services;

        services.AddControllers(o =>
        {
            o.Filters.Add(typeof(AuthFilter));          // all controllers require auth
            o.Filters.Add(typeof(S3ExceptionFilter));   // uniform S3 error envelope
            // With no input formatters, model binding cannot turn a request body into an action
            // argument.
            o.InputFormatters.Clear();                  // nothing here consumes a body
            // Removing the form value providers means form fields and uploaded files are never
            // bound either.
            o.ValueProviderFactories.RemoveType<FormValueProviderFactory>();
            o.ValueProviderFactories.RemoveType<FormFileValueProviderFactory>();
            o.ValueProviderFactories.RemoveType<JQueryFormValueProviderFactory>();
        }).AddApplicationPart(typeof(GatewayHost).Assembly).AddXmlSerializerFormatters();

        // Registered after AddXmlSerializerFormatters, so the stock XML output formatter is
        // already present to remove, and XML results go through S3XmlOutputFormatter instead.
        services.Configure<MvcOptions>(o =>
        {
            o.OutputFormatters.RemoveType<XmlSerializerOutputFormatter>();
            o.OutputFormatters.Add(new S3XmlOutputFormatter());
        });

        services.AddHttpContextAccessor();

        // This check comes before AddStore and builder.Build, so an unconfigured gateway returns
        // null without a host ever being built.
        if (!product.IsConfigured(builder.Configuration, builder.Environment.ContentRootPath))
            return null;

        product.AddStore(services);

        var app = builder.Build();
        // The credentials delegate is called once here and its result discarded, so any failure
        // inside it surfaces at startup.
        app.Services.GetRequiredService<Func<GatewayCredentials[]>>()();

        // Sweep returns how many parts it cleared, and the log line is written only when that
        // number is above zero.
        var cleared = product.Sweep();
        if (cleared > 0)
            app.Logger.LogInformation("Rennono: {Count} parts left on disk by a gateway that stopped mid-upload were cleared away.", cleared);

        // Ordering: sets X-Amz-Request-Id before S3ExceptionFilter (OnException) runs, so
        // error envelopes always carry the ID.
        app.UseMiddleware<RequestIdMiddleware>();
        // A client that chose virtual-hosted style names its bucket in the Host
        // header; it is folded into the path here, before anything routes.
        app.UseMiddleware<VirtualHostStyleMiddleware>();

        app.UseRouting();
        app.MapControllers();

        return app;
    }

    /// <summary>
    /// Spends a copied ticket and adds the token it gives to this gateway's
    /// folder.
    /// </summary>
    public static async Task<AddedToken> AddTokenAsync(WebApplicationBuilder builder, IGatewayProduct product, string copied)
    {
        (var account, string url, copied, string? turned) = product.Resolve(copied, builder.Configuration.GetValue<string>("S3Gateway:Rennono:Url"));
        // A non-null turned is a refusal from Resolve, so it ends with code 1 before the URL is
        // even checked.
        if (turned is not null) return new(1, turned, null, null, null, null);

        if (!(Uri.TryCreate(url, UriKind.Absolute, out var endpoint) && (endpoint.Scheme == Uri.UriSchemeHttps || (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback))))
            return new(2, "S3Gateway:Rennono:Url is " + url + ". A token is spent over HTTPS only, or over HTTP to this machine itself.", null, null, null, null);

        using var loggers = LoggerFactory.Create(static b => b.AddConsole());
        var log = loggers.CreateLogger<GatewayCredentials>();

        var folder = GatewayTokens.Folder(builder.Environment.ContentRootPath, product.GatewayCache());

        string? spent = null;
        try
        {
            GatewayTokens? kept;
            bool unreadable;
            // The lock is held only for the read and is released before the awaited network calls
            // below.
            using (GatewayTokens.Lock(folder))
            {
                kept = GatewayTokens.Load(folder, log, out unreadable);
            }

            // Refusing here keeps an unreadable file from being overwritten by a fresh one when
            // Save runs.
            if (unreadable)
                return new(1, "The tokens file in " + folder + " could not be read, so the ticket was not spent: a new file would lose the tokens in it.", null, null, null, null);

            if (kept is not null && !kept.AddedAt(url))
                return new(1, $"The tokens this gateway holds were added at {kept.RennonoUrl}, and this token is for {url} ({account}). A gateway serves one Rennono, so nothing was sent and the token is not used up.", null, null, null, null);

            if (!GatewayTokens.CanSeal())
                return new(1, GatewayTokens.SealRefused, null, null, null, null);

            // The ticket is only spent once nothing here would turn its token away.
            var reach = kept?.Tokens.Count > 0 ? await product.ReachAsync(url, copied) : null;
            if (reach is not null && kept!.Tokens.Any(t => GatewayToken.Overlap(t.ScopeKey, reach)))
                return new(1, GatewayToken.OverlapRefused + " The token is not used up: add the same string there.", null, null, null, null);

            var (userId, shownAs, privateKey, token) = await product.SpendAsync(url, copied);
            // Every later refusal, and the catch block, appends this text, because the token now
            // exists remotely with no local copy.
            spent = "The ticket is spent: " + token.Name + " is live in Rennono and nothing here holds it, so revoke it on the web.";

            using (GatewayTokens.Lock(folder))
            {
                // The file is reloaded under the lock because it may have changed since the first
                // read. With no file, a new one is seeded from this token, so the URL and user
                // checks below pass.
                kept = GatewayTokens.Load(folder, log) ?? new GatewayTokens
                {
                    UserId = userId,
                    PrivateKey = privateKey,
                    RennonoUrl = url
                };

                if (!kept.AddedAt(url))
                    return new(1, $"The tokens this gateway holds were added at {kept.RennonoUrl}, and this token is for {url} ({account}). A gateway serves one Rennono. " + spent, null, null, null, null);

                if (!string.Equals(kept.UserId, userId, StringComparison.OrdinalIgnoreCase))
                    return new(1, "That token belongs to a different account. A gateway serves one. " + spent, null, null, null, null);

                // This repeats the overlap check against the scope of the token actually issued.
                if (kept.Tokens.Any(t => GatewayToken.Overlap(t.ScopeKey, token.ScopeKey)))
                    return new(1, GatewayToken.OverlapRefused + " " + spent, null, null, null, null);

                string? note = null;
                if (kept.Tokens.Any(t => string.Equals(t.Name, token.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var named = token.Name;
                    // The first free suffix is chosen, compared case-insensitively: with build and
                    // build-2 held, the new token becomes build-3.
                    token.Name = Enumerable.Range(2, int.MaxValue - 2)
                        .Select(n => $"{named}-{n}")
                        .First(name => kept.Tokens.All(t => !string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)));
                    note = $"This computer already holds a token called {named}, so this one is {token.Name} here; in Rennono it is still {named}.";
                }

                kept.Tokens.Add(token);
                kept.Save(folder);
                // The account is shown as shownAs, or as userId when that is null.
                return new(0, null, token, shownAs ?? userId, kept.RennonoUrl, note);
            }
        }
        catch (Exception e)
        {
            // Exceptions become code 1, and once the ticket is spent the message also says to
            // revoke the token.
            return new(1, spent is null ? e.Message : e.Message + " " + spent, null, null, null, null);
        }
    }
}
