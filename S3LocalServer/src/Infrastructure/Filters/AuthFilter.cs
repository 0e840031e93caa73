using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using S3LocalServer.Responses.Errors;
using S3LocalServer.Storage;

namespace S3LocalServer.Infrastructure.Filters;

/// <summary>
/// Signs every request in: verifies the AWS Signature Version 4 in its
/// Authorization header against the pairs the gateway serves, and refuses
/// anything else with a 403 in S3's XML envelope. A request signed in
/// carries its account in <c>Items["Account"]</c> and its token in
/// <c>Items[GatewayToken.RequestItem]</c>.
/// </summary>
/// <remarks>
/// Only the header's signature is checked: not chunk signatures, not the
/// body against x-amz-content-sha256, and not the clock. Presigned URLs
/// (the signature in the query) are not served.
/// </remarks>
/// <param name="pairs">The access key pairs served now; asked on every request.</param>
public sealed class AuthFilter(Func<GatewayCredentials[]> pairs) : IAsyncAuthorizationFilter
{
    /// <summary>The only algorithm served.</summary>
    internal const string Algorithm = "AWS4-HMAC-SHA256";

    /// <summary>The payload hash of an empty body, used when x-amz-content-sha256 is absent.</summary>
    internal static readonly string EmptySha256 = Convert.ToHexStringLower(SHA256.HashData([]));

    public Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var refused = SignIn(context.HttpContext);
        if (refused is not null)
            context.Result = refused;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signs <paramref name="http"/> in, or gives the error that refuses it.
    /// </summary>
    private IActionResult? SignIn(HttpContext http)
    {
        var request = http.Request;
        string resource = request.Path;

        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith(Algorithm + " ", StringComparison.Ordinal))
            return new ErrorAccessDeniedResult(resource);

        var authorization = ParseAuthorization(header);
        if (authorization is null)
            return new ErrorResult("AuthorizationHeaderMalformed",
                "The authorization header is malformed: it needs Credential=AKID/date/region/service/aws4_request, SignedHeaders and Signature.",
                StatusCodes.Status400BadRequest, resource);

        // Several pairs may share a key when a token was renewed; a live one is preferred.
        var pair = (pairs() ?? [])
            .Where(p => string.Equals(p.AccessKeyId, authorization.AccessKeyId, StringComparison.Ordinal))
            .OrderBy(p => p.Token?.Dropped == true)
            .FirstOrDefault();
        if (pair is null)
            return new ErrorResult("InvalidAccessKeyId",
                "The AWS Access Key Id you provided does not exist in our records.",
                StatusCodes.Status403Forbidden, resource);
        if (pair.Token?.Dropped == true)
            return new ErrorAccessDeniedResult(resource);

        var date = request.Headers["x-amz-date"].ToString();
        if (date.Length == 0)
            return new ErrorResult("AccessDenied",
                "AWS authentication requires a valid Date or x-amz-date header",
                StatusCodes.Status403Forbidden, resource);

        // The target as the client sent it: Request.Path is decoded, and may have been rewritten
        // by VirtualHostStyleMiddleware.
        var target = http.Features.Get<IHttpRequestFeature>()?.RawTarget;
        if (string.IsNullOrEmpty(target))
            target = request.PathBase.Add(request.Path).ToUriComponent() + request.QueryString.ToUriComponent();

        var payloadHash = request.Headers["x-amz-content-sha256"].ToString();
        if (payloadHash.Length == 0)
            payloadHash = EmptySha256;

        var canonical = CanonicalRequest(request.Method, target, request.Headers,
            authorization.SignedHeaders, payloadHash);
        var expected = Signature(pair.SecretAccessKey, authorization, date, canonical);

        byte[] given;
        try { given = Convert.FromHexString(authorization.Signature); }
        catch (FormatException) { given = []; }

        if (!CryptographicOperations.FixedTimeEquals(expected, given))
            return new ErrorResult("SignatureDoesNotMatch",
                "The request signature we calculated does not match the signature you provided. Check your key and signing method.",
                StatusCodes.Status403Forbidden, resource);

        http.Items["Account"] = new Owner { ID = pair.AccessKeyId, DisplayName = pair.Token?.Name ?? string.Empty };
        http.Items[GatewayToken.RequestItem] = pair.Token;
        return null;
    }

    /// <summary>
    /// The parts of a SigV4 Authorization header:
    /// <c>AWS4-HMAC-SHA256 Credential=AKID/date/region/service/aws4_request, SignedHeaders=a;b;c, Signature=hex</c>.
    /// </summary>
    internal sealed record SigV4Authorization(
        string AccessKeyId, string Date, string Region, string Service,
        string[] SignedHeaders, string Signature)
    {
        /// <summary>The credential scope: <c>date/region/service/aws4_request</c>.</summary>
        public string Scope => $"{Date}/{Region}/{Service}/aws4_request";
    }

    /// <summary>
    /// The parts of <paramref name="header"/>, or <c>null</c> when it is not
    /// a whole SigV4 Authorization header.
    /// </summary>
    internal static SigV4Authorization? ParseAuthorization(string header)
    {
        if (!header.StartsWith(Algorithm + " ", StringComparison.Ordinal))
            return null;

        string? credential = null, signedHeaders = null, signature = null;
        // The parts are separated by commas, with or without a space after them.
        foreach (var part in header[(Algorithm.Length + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = part.IndexOf('=');
            if (equals <= 0)
                return null;
            var value = part[(equals + 1)..].Trim();
            switch (part[..equals].Trim())
            {
                case "Credential": credential = value; break;
                case "SignedHeaders": signedHeaders = value; break;
                case "Signature": signature = value; break;
            }
        }

        if (credential is null || signedHeaders is null || string.IsNullOrEmpty(signature))
            return null;

        var scope = credential.Split('/');
        if (scope.Length != 5 || scope[4] != "aws4_request" || scope.Take(4).Any(string.IsNullOrEmpty))
            return null;

        var names = signedHeaders.Split(';');
        if (names.Any(string.IsNullOrEmpty))
            return null;

        return new SigV4Authorization(scope[0], scope[1], scope[2], scope[3], names, signature);
    }

    /// <summary>
    /// SigV4's canonical request for S3: method, canonical URI, canonical
    /// query string, canonical headers, signed headers and payload hash, one
    /// to a line. <paramref name="rawTarget"/> is the request target as sent
    /// (origin form, or absolute form whose scheme and authority are dropped).
    /// </summary>
    internal static string CanonicalRequest(string method, string rawTarget, IHeaderDictionary headers,
        IReadOnlyList<string> signedHeaders, string payloadHash)
    {
        var (path, query) = SplitTarget(rawTarget);
        return method + "\n"
            + CanonicalUri(path) + "\n"
            + CanonicalQueryString(query) + "\n"
            + CanonicalHeaders(headers, signedHeaders) + "\n"
            + string.Join(';', signedHeaders) + "\n"
            + payloadHash;
    }

    /// <summary>
    /// The path and the query (without its <c>?</c>) of a raw request target.
    /// </summary>
    internal static (string Path, string Query) SplitTarget(string rawTarget)
    {
        var target = rawTarget;
        // Absolute form, "http://host/path?query": only what follows the authority is the path.
        var scheme = target.IndexOf("://", StringComparison.Ordinal);
        if (!target.StartsWith('/') && scheme > 0)
        {
            var slash = target.IndexOf('/', scheme + 3);
            var mark = target.IndexOf('?', scheme + 3);
            target = slash < 0 || (mark >= 0 && mark < slash)
                ? "/" + (mark < 0 ? string.Empty : target[mark..])
                : target[slash..];
        }

        var fragment = target.IndexOf('#');
        if (fragment >= 0)
            target = target[..fragment];

        var question = target.IndexOf('?');
        return question < 0 ? (target, string.Empty) : (target[..question], target[(question + 1)..]);
    }

    /// <summary>
    /// The canonical URI of a raw path: each segment percent-decoded, then
    /// encoded with <see cref="AwsEncode(string)"/>; slashes kept and nothing
    /// normalised (S3 neither removes dot segments nor encodes twice). An
    /// empty path is <c>/</c>.
    /// </summary>
    internal static string CanonicalUri(string rawPath)
    {
        if (rawPath.Length == 0)
            return "/";
        return string.Join('/', rawPath.Split('/').Select(segment => AwsEncode(PercentDecode(segment))));
    }

    /// <summary>
    /// The canonical query string of a raw query (without its <c>?</c>):
    /// every name and value percent-decoded then AWS-encoded, sorted by name
    /// then value, <c>name=</c> where there is no value, joined with
    /// <c>&amp;</c>.
    /// </summary>
    internal static string CanonicalQueryString(string rawQuery)
    {
        if (rawQuery.StartsWith('?'))
            rawQuery = rawQuery[1..];

        var parameters = new List<(string Name, string Value)>();
        foreach (var parameter in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = parameter.IndexOf('=');
            var name = equals < 0 ? parameter : parameter[..equals];
            var value = equals < 0 ? string.Empty : parameter[(equals + 1)..];
            parameters.Add((AwsEncode(PercentDecode(name)), AwsEncode(PercentDecode(value))));
        }

        // Sorted by code point, which is ordinal order on the encoded ASCII text.
        return string.Join('&', parameters
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => p.Name + "=" + p.Value));
    }

    /// <summary>
    /// The canonical headers for <paramref name="signedHeaders"/>, in the
    /// order given (SigV4 clients list them sorted): <c>name:value\n</c> for
    /// each, the name lowercase, each value trimmed with runs of spaces made
    /// one, and several values joined by <c>,</c>.
    /// </summary>
    internal static string CanonicalHeaders(IHeaderDictionary headers, IReadOnlyList<string> signedHeaders)
    {
        var canonical = new StringBuilder();
        foreach (var name in signedHeaders)
        {
            canonical.Append(name.ToLowerInvariant()).Append(':');
            if (headers.TryGetValue(name, out var values))
                canonical.Append(string.Join(',', values.Select(v => CanonicalHeaderValue(v ?? string.Empty))));
            canonical.Append('\n');
        }

        return canonical.ToString();
    }

    /// <summary>
    /// <paramref name="value"/> trimmed, with every run of spaces or tabs
    /// inside it made one space.
    /// </summary>
    internal static string CanonicalHeaderValue(string value)
    {
        var trimmed = value.Trim();
        var collapsed = new StringBuilder(trimmed.Length);
        var inRun = false;
        foreach (var c in trimmed)
        {
            if (c is ' ' or '\t')
            {
                if (!inRun)
                    collapsed.Append(' ');
                inRun = true;
            }
            else
            {
                collapsed.Append(c);
                inRun = false;
            }
        }

        return collapsed.ToString();
    }

    /// <summary>
    /// The bytes <paramref name="text"/> stands for: each valid <c>%XX</c> is
    /// one byte, and every other character is its UTF-8. A <c>+</c> stays a
    /// plus, and a <c>%</c> not followed by two hex digits stays itself.
    /// </summary>
    internal static byte[] PercentDecode(string text)
    {
        var bytes = new List<byte>(text.Length);
        Span<byte> utf8 = stackalloc byte[4];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '%' && i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
            {
                bytes.Add((byte)Convert.ToInt32(text.Substring(i + 1, 2), 16));
                i += 2;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                var written = Encoding.UTF8.GetBytes(text.AsSpan(i, 2), utf8);
                bytes.AddRange(utf8[..written]);
                i++;
            }
            else
            {
                var written = Encoding.UTF8.GetBytes(text.AsSpan(i, 1), utf8);
                bytes.AddRange(utf8[..written]);
            }
        }

        return [.. bytes];
    }

    /// <summary>
    /// AWS's URI encoding of <paramref name="text"/>'s UTF-8:
    /// <see cref="AwsEncode(ReadOnlySpan{byte})"/>.
    /// </summary>
    internal static string AwsEncode(string text) => AwsEncode(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// AWS's URI encoding: the unreserved <c>A-Z a-z 0-9 - _ . ~</c> kept,
    /// every other byte <c>%XX</c> in uppercase hex.
    /// </summary>
    internal static string AwsEncode(ReadOnlySpan<byte> bytes)
    {
        var encoded = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            if (b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9'
                or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~')
                encoded.Append((char)b);
            else
                encoded.Append('%').Append(b.ToString("X2"));
        }

        return encoded.ToString();
    }

    /// <summary>
    /// SigV4's string to sign: the algorithm, <paramref name="date"/> (the
    /// x-amz-date header), the credential scope and the canonical request's
    /// SHA-256 in lowercase hex, one to a line.
    /// </summary>
    internal static string StringToSign(string date, string scope, string canonicalRequest) =>
        Algorithm + "\n" + date + "\n" + scope + "\n"
        + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));

    /// <summary>
    /// The signing key: HMAC-SHA256 from <c>"AWS4" + secret</c> through the
    /// scope's date, region, service and <c>aws4_request</c>.
    /// </summary>
    internal static byte[] SigningKey(string secretAccessKey, string date, string region, string service)
    {
        var key = Encoding.UTF8.GetBytes("AWS4" + secretAccessKey);
        foreach (var step in new[] { date, region, service, "aws4_request" })
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(step));
        return key;
    }

    /// <summary>
    /// The signature the request should carry, as bytes: HMAC-SHA256 of the
    /// string to sign under the signing key.
    /// </summary>
    internal static byte[] Signature(string secretAccessKey, SigV4Authorization authorization, string date, string canonicalRequest)
    {
        var key = SigningKey(secretAccessKey, authorization.Date, authorization.Region, authorization.Service);
        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(StringToSign(date, authorization.Scope, canonicalRequest)));
    }
}
