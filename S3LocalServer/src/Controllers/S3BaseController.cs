using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using S3LocalServer.Infrastructure;
using S3LocalServer.Protocol;
using S3LocalServer.Storage;

namespace S3LocalServer.Controllers;

/// <summary>
/// What every S3 controller reads the same way: who the request is signed in
/// as, and the object's bytes in the body whichever way they were framed.
/// </summary>
public abstract class S3BaseController : ControllerBase
{
    /// <summary>The body stream once made, so every use in one request reads the same one.</summary>
    private Stream? _content;

    /// <summary>The account <c>AuthFilter</c> signed this request in as.</summary>
    protected Owner? CurrentAccount => HttpContext.GetCurrentAccount();

    /// <summary>
    /// The object's bytes: the body itself when it is plain, or decoded from
    /// aws-chunked framing (SigV4 streaming, signed or unsigned, with or
    /// without a trailer).
    /// </summary>
    protected Stream ContentStream => _content ??= OpenContent(Request);

    /// <summary>
    /// <paramref name="request"/>'s body, unwrapped from aws-chunked framing
    /// when <see cref="IsAwsChunked"/> says it is framed.
    /// </summary>
    internal static Stream OpenContent(HttpRequest request)
    {
        if (!IsAwsChunked(request.Headers))
            return request.Body;

        // When sent, the decoded length is checked at the end of the body.
        long? decoded = long.TryParse(request.Headers["x-amz-decoded-content-length"].ToString(),
            NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : null;
        return new AwsChunkedStream(request.Body, decoded);
    }

    /// <summary>
    /// Whether the body is aws-chunked: <c>x-amz-content-sha256</c> names a
    /// STREAMING- payload (STREAMING-AWS4-HMAC-SHA256-PAYLOAD,
    /// STREAMING-UNSIGNED-PAYLOAD-TRAILER, ...), or <c>Content-Encoding</c>
    /// lists aws-chunked.
    /// </summary>
    internal static bool IsAwsChunked(IHeaderDictionary headers)
    {
        if (headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-", StringComparison.Ordinal))
            return true;

        // Content-Encoding may list aws-chunked beside other codings: "aws-chunked,gzip".
        foreach (var value in headers.ContentEncoding)
        {
            foreach (var coding in (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries))
            {
                if (coding.Equals("aws-chunked", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
