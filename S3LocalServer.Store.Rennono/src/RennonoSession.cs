using System.Net;
using Microsoft.Extensions.Logging;
using S3LocalServer.Infrastructure;
namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The hub's client as this gateway uses it: it stamps the credential header this hub checks
/// onto every request, and when a request is refused for its credential, recovers once and
/// sends it again.
/// </summary>
internal sealed class RennonoSession : DelegatingHandler
{
    public const string Refusal = "S3GatewayRefusal";

    public const string WrongCredential = "wrongCredential";

    public const string CredentialExpired = "credentialExpired";

    /// <summary>
    /// The refusal that means the hub closed this gateway's access, so a request is failed
    /// rather than recovered.
    /// </summary>
    public const string HubClosed = "hubClosed";

    public const string CredentialHeader = "S3GatewayCredential";

    /// <summary>
    /// How long a recovery that just failed is kept from being tried again.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Set on a request sent from within a recovery, so it is passed straight through and not
    /// recovered a second time.
    /// </summary>
    public static readonly HttpRequestOptionsKey<bool> Recovering = new("rennono.recovering");

    private readonly Func<GatewayToken?> _serving;
    private readonly Func<string?, GatewayToken?, string?, CancellationToken, Task<bool>>? _recover;
    private readonly CookieContainer _cookies;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// MinValue, so the first recovery is never held back by the wait.
    /// </summary>
    private DateTime _failed = DateTime.MinValue;

    public RennonoSession(
        HttpClientHandler inner,
        Func<GatewayToken?> serving,
        Func<string?, GatewayToken?, string?, CancellationToken, Task<bool>>? recover,
        ILogger logger) : base(inner)
    {
        _cookies = inner.CookieContainer;
        _serving = serving;
        _recover = recover;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request sent from within a recovery: passed through as it is, without stamping or
        // recovering it again.
        if (request.Options.TryGetValue(Recovering, out _))
        {
            var reply = await base.SendAsync(request, cancellationToken);
            return Usable(request, reply);
        }

        var (token, credential) = Stamp(request);
        var response = await base.SendAsync(request, cancellationToken);
        response = Usable(request, response);
        // A hub-closed refusal is final: its body is read as the reason and the response disposed
        // before throwing, since the caller never gets it.
        if (response.StatusCode == HttpStatusCode.Forbidden &&
            response.Headers.TryGetValues(Refusal, out var hubClosed) &&
            hubClosed.FirstOrDefault() == HubClosed)
        {
            var said = await response.Content.ReadAsStringAsync(cancellationToken);
            response.Dispose();
            throw new StoreAccessDeniedException(said);
        }

        // Only a 401 is recovered, and only when a recovery was given and a token was being
        // served; anything else goes back as it is.
        if (response.StatusCode != HttpStatusCode.Unauthorized || _recover is null || token is null)
            return response;

        var refusal = response.Headers.TryGetValues(Refusal, out var p) ? p.FirstOrDefault() : null;
        bool renewed;
        try
        {
            renewed = await RenewAsync(token, refusal, credential, cancellationToken);
        }
        catch
        {
            // If the recovery throws, or waiting on the gate is cancelled, the refused response is
            // disposed rather than left open.
            response.Dispose();
            throw;
        }

        if (!renewed)
        {
            // A dropped token that could not be renewed will not come back, so the caller is told
            // to add a new one instead of getting the 401.
            if (token.Dropped)
            {
                response.Dispose();
                throw new StoreAccessDeniedException("This gateway's token was revoked. Add a new one.");
            }

            return response;
        }

        response.Dispose();
        // A request message can be sent only once, so the retry is a new one with the same method,
        // address, version, content and headers.
        var retry = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version, Content = request.Content };
        foreach (var header in request.Headers)
            retry.Headers.TryAddWithoutValidation(header.Key, header.Value);

        // Replaces the credential header copied from the first request with the renewed one.
        Stamp(retry);
        response = await base.SendAsync(retry, cancellationToken);
        return Usable(retry, response);
    }

    /// <summary>
    /// Recovers credentials, once at a time across the requests of this gateway, and only when
    /// no one already has for the credential this request carried.
    /// </summary>
    private async Task<bool> RenewAsync(GatewayToken token, string? refusal, string? carried, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The credential was already replaced since this request was stamped.
            if (carried is not null &&
                !string.Equals(carried, token.Credential, StringComparison.Ordinal))
                return true;

            // Within the wait after a recovery that failed, nothing is tried.
            if (DateTime.UtcNow - _failed < Wait)
                return false;

            try
            {
                // Runs without cancellation, so one request being cancelled does not break off a
                // recovery that other requests wait on.
                if (!await _recover!(refusal, token, carried, CancellationToken.None))
                    return false;
            }
            catch (Exception ex)
            {
                // Only a thrown recovery starts the wait; one that returns false can be tried
                // again by the next request.
                _failed = DateTime.UtcNow;
                _logger.LogWarning(ex, "Rennono: a request was refused and recovering from it did not work.");
                return false;
            }

            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stamps the credential of the token being served onto the request, unless that token was
    /// dropped.
    /// </summary>
    private (GatewayToken? Token, string? Credential) Stamp(HttpRequestMessage request)
    {
        var token = _serving();
        // A dropped token is still returned so it can be checked after a refusal, but no header is
        // sent; with a null credential RenewAsync skips its already-replaced check.
        var credential = token is { Dropped: false } ? token.Credential : null;
        request.Headers.Remove(CredentialHeader);
        if (credential is not null)
            request.Headers.TryAddWithoutValidation(CredentialHeader, credential);
        return (token, credential);
    }

    /// <summary>
    /// When a cookie is set over plain HTTP, marks every cookie as not secure so it is sent back
    /// over the same scheme.
    /// </summary>
    private HttpResponseMessage Usable(HttpRequestMessage sent, HttpResponseMessage response)
    {
        if (sent.RequestUri?.Scheme == Uri.UriSchemeHttp && response.Headers.Contains("Set-Cookie"))
            foreach (Cookie cookie in _cookies.GetAllCookies())
                cookie.Secure = false;

        return response;
    }
}
