using System.IO;
using Microsoft.AspNetCore.Http;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// Reads requests in virtual-host style: when the Host is
/// <c>{bucket}.{domain}</c> for the configured <c>S3Gateway:Domain</c>,
/// the bucket is moved from the host to the front of the path, so that
/// what follows sees the request as if it had arrived in path style.
///
/// A gateway with no configured domain, and a request aimed at the
/// domain itself or outside it, run as always.
/// </summary>
public sealed class VirtualHostStyleMiddleware(
    RequestDelegate next, IConfiguration configuration
)
{
    /// <summary>
    /// <c>.{domain}</c>, or <c>null</c> when no domain is configured.
    /// </summary>
    private readonly string? _suffix = configuration.GetValue<string>("S3Gateway:Domain") is
        { } domain && !string.IsNullOrWhiteSpace(domain)
            ? "." + domain.Trim().TrimStart('.')
            : null
    ;

    public Task InvokeAsync(HttpContext context)
    {
        // With no domain configured, every request passes unchanged.
        if (_suffix is not null)
        {
            var host = context.Request.Host.Host;

            // The label must be a non-empty subdomain: the domain itself is
            // left alone. Host names compare case-insensitively.
            if (host.Length > _suffix.Length && host.EndsWith(
                _suffix, StringComparison.OrdinalIgnoreCase)
            )
            {
                // Example: domain "example.test" and host "Acme.Example.Test" give bucket "Acme",
                // in the case it was sent. "a.b.example.test" gives "a.b". The path "/x.jpg"
                // becomes "/Acme/x.jpg".
                var bucket = host[..^_suffix.Length];
                context.Request.Path = "/" + bucket + context.Request.Path;
            }
        }

        return next(context);
    }
}
