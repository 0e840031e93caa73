using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// Real S3 sends every response with a request id, so this emulator's
/// responses carry one too: a random 16-hex id, and the second,
/// base64-looking id real S3 adds after it.
/// </summary>
public sealed class RequestIdMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        // 8 random bytes give 16 hex characters, and 32 bytes give 44 base64 characters. Both are
        // set before next runs, so they are in place before the response starts.
        context.Response.Headers["x-amz-request-id"] =
            Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        context.Response.Headers["x-amz-id-2"] =
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        return next(context);
    }
}
