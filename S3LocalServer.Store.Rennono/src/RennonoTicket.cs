using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Storage.Rennono;

internal static class RennonoTicket
{
    /// <summary>
    /// The HKDF info string for the proof. The service has to derive the same proof, so changing
    /// this makes every peek and claim fail.
    /// </summary>
    private const string ClaimLabel = "rennono/gateway/token-claim/v1";
    /// <summary>
    /// 16 bytes of ticket id followed by a 32-byte key.
    /// </summary>
    private const int TicketBytes = 48;

    /// <summary>
    /// Asks Rennono which hub and folder a ticket is scoped to, without spending it. Empty when it names no hub;
    /// null on any failure.
    /// </summary>
    public static async Task<string?> ReachAsync(string url, string copied)
    {
        try
        {
            // A malformed string makes Open throw InvalidOperationException, which the filter
            // below turns into null.
            var (id, key, proof) = Open(copied);
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/") };
            using var response = await http.PostAsJsonAsync(
                "api/s3/v1/tokens/peek", new { ticketId = id.ToString(), proof = Convert.ToBase64String(proof) });
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = document.RootElement;
            var hub = Field(root, "hubId");
            var folder = Field(root, "folderId");
            // A hub with no folder gives the hub followed by a bare slash.
            return hub is null ? string.Empty : $"{hub}/{folder}";
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the copied string: the id to send, and the two keys it's made of. Pure: no network, no disk.
    /// </summary>
    private static (Guid Id, byte[] Key, byte[] Proof) Open(string copied)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(copied.Trim()); }
        catch (FormatException) { throw new InvalidOperationException("That is not a token string: it is not base64."); }
        if (raw.Length != TicketBytes)
            throw new InvalidOperationException($"That is not a token string: {raw.Length} bytes where there should be {TicketBytes}.");

        // bigEndian keeps the bytes in the same order as the id's text form, and the text form is
        // what is sent.
        var id = new Guid(raw[..16], bigEndian: true);
        // The key itself is never sent. It opens the payload, and only the proof derived from it
        // goes over the wire.
        var key = raw[16..];
        // No salt and 32 bytes of output: the service must use the same parameters for the proofs
        // to match.
        return (id, key, HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt: null, Encoding.UTF8.GetBytes(ClaimLabel)));
    }

    /// <summary>
    /// Redeems one ticket copied from the browser: the owner it names, the private key it carries, and a
    /// gateway token with freshly minted credentials. Throws, with a message meant for the user, on any failure.
    /// </summary>
    public static async Task<(string UserId, string? Email, string? PrivateKey, GatewayToken Token)> SpendAsync(
        string url, string copied)
    {
        var (id, key, proof) = Open(copied);

        // Auto-follow would bring the proof along to the host it redirects to; to follow, it would mean
        // asking again with the new host typed.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/") };
        HttpStatusCode status;
        string body;
        try
        {
            using var response = await http.PostAsJsonAsync(
                "api/s3/v1/tokens/claim", new { ticketId = id.ToString(), proof = Convert.ToBase64String(proof), collect = true });
            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // The ticket may be spent even though its answer was lost.
            throw new InvalidOperationException(
                "The claim was sent and no answer came back, so the ticket may be spent. Add it again: if that says the " +
                "token is already in use by a gateway, revoke it on the web and make another.", error);
        }

        // The body is already read, so a refusal can quote it.
        if ((int)status is < 200 or > 299)
            throw new InvalidOperationException(Explain(status, body));

        // A missing or mistyped field throws from System.Text.Json here, after the ticket has
        // already been spent.
        using var outer = JsonDocument.Parse(body);
        var packed = outer.RootElement.GetProperty("payload").GetString();
        // A ticket admits one caller only: an answer that will not open is lost, and there is no retry.
        var opened = RennonoCrypto.DecryptPacked(key, packed) ?? throw new InvalidOperationException(
            "The ticket was spent, but what came back did not open with its key. The token is lost; make another.");

        using var inner = JsonDocument.Parse(opened);
        // The access keys are minted locally and never come from the service.
        var (accessKeyId, secretAccessKey) = GatewayCredentials.Mint();
        var token = new GatewayToken
        {
            Name = outer.RootElement.GetProperty("name").GetString(),
            Credential = outer.RootElement.GetProperty("credential").GetString(),
            AllowUpload = outer.RootElement.GetProperty("allowUpload").GetBoolean(),
            AllowDelete = !outer.RootElement.TryGetProperty("allowDelete", out var allowDelete) || allowDelete.GetBoolean(),
            ScopeHub = outer.RootElement.TryGetProperty("hubId", out var hub) && hub.ValueKind == JsonValueKind.String ? hub.GetGuid() : null,
            ScopeFolder = outer.RootElement.TryGetProperty("folderId", out var folder) && folder.ValueKind == JsonValueKind.String ? folder.GetGuid() : null,
            ExpiresUtc = outer.RootElement.GetProperty("expiresUtc").GetDateTime(),
            AccessKeyId = accessKeyId,
            SecretAccessKey = secretAccessKey
        };
        return (outer.RootElement.GetProperty("userId").GetString()!,
            outer.RootElement.TryGetProperty("email", out var email) ? email.GetString() : null,
            inner.RootElement.GetProperty("privateKey").GetString(), token);
    }

    /// <summary>
    /// What Rennono's status means to somebody holding the copied string, rather than the bare code.
    /// </summary>
    private static string Explain(HttpStatusCode status, string body) => status switch
    {
        HttpStatusCode.Conflict => "That token is already in use by a gateway: each token works on one computer. " +
            "Make a new token for this computer. If you did not add it anywhere, revoke it on the web: an earlier " +
            "try whose answer was lost, or somebody who saw the string, has it.",
        HttpStatusCode.Gone => "That token was not collected in time and is gone. Make another.",
        HttpStatusCode.NotFound => "Rennono does not know that token. Check the string was copied whole.",
        _ => $"Rennono refused the token: {(int)status} {body}"
    };

    /// <summary>
    /// Null unless the field is a string that parses as a GUID.
    /// </summary>
    internal static Guid? Field(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
            Guid.TryParse(value.GetString(), out var guid) ? guid : null;
}
