/*
 * Loads the tokens of one scope from a shared tokens file, under its lock, and keeps this
 * Rennono-backed store in step with that file as tokens are added, renewed or removed. The
 * constructor reads the file and the configuration. Adopt later takes in new tokens of the same
 * scope and account and lets go of ones gone from the file, and WriteDown saves renewals back,
 * queueing the ones it cannot write in _unwritten. Forget and LetGo mark a token dropped, and once
 * no undropped token remains, Wipe clears the index, caches, uploads and keys and sets _revoked.
 * Connect builds one RennonoSession shared by two HttpClients, which pick each request's token
 * through Serving.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// An object store that serves buckets and objects from a Rennono drive, with the tokens kept in the shared tokens file.
/// </summary>
public sealed partial class RennonoObjectStore : IObjectStore
{
    /// <summary>
    /// Default for both the ChunksAtOnce and the ChunksInFlight settings.
    /// </summary>
    public const int ChunksInFlightDefault = 8;

    private readonly RennonoIndex _index = new();
    private readonly RennonoDiskIndex _disk;
    private readonly RennonoCrypto _crypto = new();
    private readonly ILogger<RennonoObjectStore> _logger;
    private readonly string _url;
    private readonly GatewayTokens? _kept;
    private readonly string _tokensFolder;
    private readonly IHttpContextAccessor _accessor;
    private readonly SemaphoreSlim _sync = new(1, 1);
    private readonly SemaphoreSlim _folders = new(1, 1);
    private readonly SemaphoreSlim _indexing = new(1, 1);
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _hubLocks = new();
    /// <summary>
    /// 256 independent one-at-a-time locks, made by projecting each slot of a 256-element array to
    /// its own semaphore.
    /// </summary>
    private readonly SemaphoreSlim[] _keys = new int[256].Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    private readonly TimeSpan _refresh, _reconcile, _timeout, _uploadIdle, _confirm;
    private readonly long _heldCap;
    private readonly int _chunksAtOnce;
    private readonly SemaphoreSlim _uplink;
    private readonly TimeSpan _chunkTimeout;
    /// <summary>
    /// Boxed so that several stores handed the same box add to one count; a store given none gets a
    /// box of its own.
    /// </summary>
    private readonly StrongBox<long> _heldBytes;
    private readonly ConcurrentDictionary<string, (DateTime Fetched, KeychainInfo[] Keys)> _centralAccounts = new();
    private readonly ConcurrentDictionary<(Guid Physical, long Size), string> _digests = new();
    private readonly ConcurrentDictionary<(Guid Document, Guid Physical, long Size), IReadOnlyDictionary<string, string>> _metadata = new();
    /// <summary>
    /// Renewed tokens whose save to the tokens file failed, keyed by access key id; WriteDown adds
    /// to it and removes from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, GatewayToken> _unwritten = new();
    private readonly ConcurrentDictionary<string, RennonoUpload> _uploads = new();
    private readonly ConcurrentDictionary<Guid, byte> _whole = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _cameIntoView = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _walkedForView = new();
    private readonly ConcurrentDictionary<Guid, (Guid[] Arrivals, DateTime At)> _unheld = new();
    private readonly ConcurrentDictionary<string, (string Initiator, int[] PartNumbers, ObjectInfo Object, DateTime At)> _completed = new();
    /// <summary>
    /// A Lazy around the task lets concurrent callers that read the same entry await one task
    /// rather than each starting their own.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Initiator, Lazy<Task<ObjectInfo>> Done)> _sealing = new();
    private readonly CookieContainer _cookies = new();
    private readonly ConcurrentDictionary<Guid, byte[]> _hubKeys = new();
    private HttpClient? _http;
    private HttpClient? _chunkHttp; // the same session with a longer timeout, for chunk transfers
    private readonly Dictionary<string, string> _scanners;
    /// <summary>
    /// The array is replaced as a whole in Adopt and never changed in place, so a reader sees
    /// either the old set or the new one.
    /// </summary>
    private volatile GatewayToken[] _tokens;
    private volatile GatewayCredentials[] _pairs;
    private volatile bool _revoked;
    private S3BucketInfo[] _buckets = [];

    public RennonoObjectStore(IConfiguration configuration, IWebHostEnvironment environment, IHttpContextAccessor accessor,
        ILogger<RennonoObjectStore> logger, string scope = "", StrongBox<long>? heldBytes = null,
        SemaphoreSlim? uplink = null)
    {
        _logger = logger;
        _accessor = accessor;
        _scope = scope;
        _heldBytes = heldBytes ?? new StrongBox<long>();

        // Loading under the folder lock keeps another gateway from rewriting the file mid-read;
        // with no file, _kept is null and no tokens are held.
        _tokensFolder = GatewayTokens.Folder(environment.ContentRootPath, RennonoDiskIndex.GatewayCache());
        using (GatewayTokens.Lock(_tokensFolder))
            _kept = GatewayTokens.Load(_tokensFolder, logger);
        _tokens = _kept?.Tokens.Where(t => t.ScopeKey == scope).ToArray() ?? [];
        _pairs = _tokens.Select(GatewayCredentials.For).ToArray();

        _scanners = configuration.GetSection("S3Gateway:Antivirus:Hosts").GetChildren()
            .Where(h => !string.IsNullOrWhiteSpace(h.Value))
            .ToDictionary(h => h.Key, h => h.Value!.TrimEnd('/'), StringComparer.OrdinalIgnoreCase);

        var configured = configuration.GetValue<string?>("S3Gateway:Rennono:Url");
        _url = _kept?.RennonoUrl ?? configured!; // the tokens file's address wins over the configured one
        // Warns only when a tokens file exists, a URL is configured, and the file's tokens were
        // not added at that URL.
        if (_kept != null && !string.IsNullOrEmpty(configured) && !_kept.AddedAt(configured))
            logger.LogWarning("Rennono: S3Gateway:Rennono:Url says {Configured}, and the tokens were added at {Url}, which is where they go.", configured, _url);
        // With no tokens file, the disk index gets an empty user id.
        _disk = new RennonoDiskIndex(_url, _kept?.UserId ?? "", scope, logger);
        _refresh = TimeSpan.FromSeconds(configuration.GetValue("S3Gateway:Rennono:RefreshSeconds", 30));
        _reconcile = TimeSpan.FromSeconds(configuration.GetValue("S3Gateway:Rennono:ReconcileSeconds", 86400));
        _timeout = TimeSpan.FromSeconds(configuration.GetValue("S3Gateway:Rennono:TimeoutSeconds", 100));
        // Converts MiB to bytes, so the default of 256 gives 268,435,456.
        _heldCap = configuration.GetValue("S3Gateway:Rennono:HeldPartsMiB", 256L) * 1024 * 1024;
        // A configured value of 0 or below becomes 1.
        _chunksAtOnce = Math.Max(1, configuration.GetValue("S3Gateway:Rennono:ChunksAtOnce", ChunksInFlightDefault));
        // A semaphore passed in is shared with other stores, and the ChunksInFlight setting is
        // then ignored.
        _uplink = uplink ?? new SemaphoreSlim(Math.Max(1, configuration.GetValue("S3Gateway:Rennono:ChunksInFlight", ChunksInFlightDefault)));
        // The chunk timeout is never shorter than the main timeout: with TimeoutSeconds 100 and
        // ChunkTimeoutSeconds 60 it comes out as 100 seconds.
        _chunkTimeout = TimeSpan.FromSeconds(Math.Max(_timeout.TotalSeconds, configuration.GetValue("S3Gateway:Rennono:ChunkTimeoutSeconds", 600)));
        _uploadIdle = TimeSpan.FromSeconds(configuration.GetValue("S3Gateway:Rennono:UploadIdleSeconds", 86400));
        _confirm = TimeSpan.FromSeconds(configuration.GetValue("S3Gateway:Rennono:ConfirmSeconds", 30));
    }

    /// <summary>
    /// True when a readable tokens file exists in the gateway cache folder, otherwise only when a
    /// Rennono URL is configured.
    /// </summary>
    public static bool IsConfigured(IConfiguration configuration, string contentRoot)
    {
        var folder = GatewayTokens.Folder(contentRoot, RennonoDiskIndex.GatewayCache());
        using (GatewayTokens.Lock(folder))
            if (GatewayTokens.Load(folder, NullLogger.Instance) != null) return true;
        return !string.IsNullOrEmpty(configuration.GetValue<string?>("S3Gateway:Rennono:Url"));
    }

    /// <summary>
    /// The credential pairs of the tokens held.
    /// </summary>
    public GatewayCredentials[] Pairs => _pairs;

    /// <summary>
    /// Whether the last token is gone and everything this store was built from has been forgotten.
    /// </summary>
    public bool Revoked => _revoked;

    /// <summary>
    /// Takes in tokens of this scope that were added to the shared tokens file, and lets go of held tokens
    /// that are no longer in it.
    /// </summary>
    public void Adopt()
    {
        GatewayTokens? current;
        bool damaged;
        using (GatewayTokens.Lock(_tokensFolder)) current = GatewayTokens.Load(_tokensFolder, _logger, out damaged);
        // A file that could not be read says nothing about which tokens were removed.
        if (!damaged)
            foreach (var token in _tokens.Where(t => !t.Dropped && current?.Tokens.Any(c => c.AccessKeyId == t.AccessKeyId) != true).ToArray())
                LetGo(token, "was removed from this computer beside this gateway");
        var held = _tokens;
        // New tokens are those of this scope whose id none of the held tokens carries; held is
        // read once, so the check and the merge use the same snapshot.
        var kept = current?.Tokens.Where(t => t.ScopeKey == _scope && held.All(h => h.AccessKeyId != t.AccessKeyId)).ToArray() ?? [];
        // A revoked store takes nothing in, even when new tokens appear.
        if (kept.Length == 0 || _revoked) return;
        // The account ids are compared case-insensitively, and a store built with no tokens file
        // has no id to match.
        if (!string.Equals(current!.UserId, _kept?.UserId, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Rennono: the tokens file now names another account; its tokens are not taken in while this one's are held.");
            return;
        }
        // A new array is assigned rather than the old one extended, keeping the volatile fields
        // consistent for concurrent readers.
        _tokens = held.Concat(kept).ToArray();
        _pairs = _tokens.Select(GatewayCredentials.For).ToArray();
        foreach (var token in kept)
            _logger.LogInformation("Rennono: carrying the token {Name} at {Url}, until {Expires:u}.", token.Name, _url, token.ExpiresUtc);
    }

    private readonly string _scope;
    /// <summary>
    /// An AsyncLocal value flows into the awaits of the flow that set it and is not seen by other
    /// requests.
    /// </summary>
    private readonly AsyncLocal<GatewayToken?> _sendingAs = new();

    /// <summary>
    /// The token a request goes out under: the one set for this flow, else the request's own, else the first held one
    /// that may upload, else the first held one.
    /// </summary>
    private GatewayToken Serving() => _sendingAs.Value ?? _accessor.HttpContext?.Items[GatewayToken.RequestItem] as GatewayToken
        ?? _tokens.FirstOrDefault(t => !t.Dropped && t.AllowUpload) ?? _tokens.FirstOrDefault(t => !t.Dropped)!;

    private HttpClient Connect()
    {
        HttpClient? client = null;
        // The lambda reads client when a refusal is recovered, which happens after the assignment
        // below, so the null it starts with is not seen.
        Func<string, GatewayToken, string?, CancellationToken, Task<bool>> recover = (refusal, token, carried, ct) => RecoverAsync(client!, refusal, token, carried, ct);
        // One cookie container serves both clients, and redirects come back to the session instead
        // of being followed.
        var session = new RennonoSession(new HttpClientHandler { CookieContainer = _cookies, AllowAutoRedirect = false }, Serving, recover, _logger);
        client = new(session)
        {
            BaseAddress = new Uri(_url.EndsWith('/') ? _url : _url + "/"),
            Timeout = _timeout,
        };
        // One shared session; the chunk client has the longer timeout and leaves the handler to the main client.
        _chunkHttp = new(session, false) { BaseAddress = client.BaseAddress, Timeout = _chunkTimeout };
        return client;
    }

    /// <summary>
    /// Takes the renewal another gateway on this folder wrote down for the token, if there is one.
    /// </summary>
    private bool Superseded(GatewayToken token)
    {
        // The renewal is copied into the token object itself, so every holder of that object sees
        // the new credential and expiry.
        var renewed = GatewayTokens.Renewed(token, _tokensFolder, _logger);
        if (renewed == null) return false;
        token.Credential = renewed.Credential;
        token.ExpiresUtc = renewed.ExpiresUtc;
        _logger.LogInformation("Rennono: the token {Name} was renewed by another gateway on this folder; carrying that.", token.Name);
        return true;
    }

    /// <summary>
    /// Writes a renewed token into the tokens file; one that cannot be written is kept and written down at a later request.
    /// </summary>
    private void WriteDown(GatewayToken renewed)
    {
        try
        {
            using (GatewayTokens.Lock(_tokensFolder))
            {
                var current = GatewayTokens.Load(_tokensFolder, _logger, out var damaged);
                // Throwing sends the renewal to the catch below, so it is queued and written at a
                // later request instead of overwriting a file that could not be read.
                if (damaged) throw new IOException("The tokens file could not be read.");
                // When the file is gone or names another account, the renewal is dropped from the
                // queue and never retried.
                if (current == null || !string.Equals(current.UserId, _kept!.UserId, StringComparison.OrdinalIgnoreCase))
                {
                    _unwritten.TryRemove(renewed.AccessKeyId, out _);
                    _logger.LogWarning("Rennono: the token {Name} renewed itself, and the tokens file no longer holds this account; it is carried and not written down.", renewed.Name);
                    return;
                }
                // Swaps in the renewed entry by access key id and leaves the other tokens as they
                // are; the in-memory list is updated only after the save succeeds.
                current.Tokens = current.Tokens.Select(t => t.AccessKeyId == renewed.AccessKeyId ? renewed : t).ToList();
                current.Save(_tokensFolder);
                _kept.Tokens = current.Tokens;
            }
            // Logs only when the renewal had been waiting in the queue.
            if (_unwritten.TryRemove(renewed.AccessKeyId, out _))
                _logger.LogInformation("Rennono: the token {Name}'s renewal is written down now.", renewed.Name);
        }
        catch (Exception ex)
        {
            // TryAdd logs only the first failure for a given key; repeated failures stay quiet.
            if (_unwritten.TryAdd(renewed.AccessKeyId, renewed))
                _logger.LogWarning(ex, "Rennono: the token {Name} renewed itself but could not be written down; it is carried, and written down at a later request.", renewed.Name);
        }
    }

    /// <summary>
    /// Only a false result from _kept.Forget while another undropped token is left keeps the store
    /// running; every other outcome wipes it.
    /// </summary>
    private bool Forget(GatewayToken token, string why = "is not one Rennono knows", bool removedHere = false)
    {
        token.Dropped = true;
        var forgotten = _kept!.Forget(token, _tokensFolder, _logger, removedHere);
        if (!forgotten && _tokens.Any(t => !t.Dropped))
        {
            _logger.LogWarning("Rennono: the token {Name} {Why} and has been dropped; its key is refused from now on, and the other tokens go on.", token.Name, why);
            return false;
        }
        // When the file could not forget the token, the private key is blanked in memory before
        // the wipe.
        if (!forgotten) _kept.PrivateKey = string.Empty;
        Wipe(token, why);
        return false;
    }

    /// <summary>
    /// Unlike Forget, leaves the tokens file untouched; when the last token goes, the account id
    /// and key are blanked in memory only.
    /// </summary>
    private void LetGo(GatewayToken token, string why)
    {
        token.Dropped = true;
        if (_tokens.Any(t => !t.Dropped))
        {
            _logger.LogWarning("Rennono: the token {Name} {Why} and has been dropped; its key is refused from now on, and the other tokens go on.", token.Name, why);
            return;
        }
        _kept!.UserId = string.Empty;
        _kept.PrivateKey = string.Empty;
        Wipe(token, why);
    }

    /// <summary>
    /// Forgets everything the last token brought: the index, the keys and the open uploads.
    /// </summary>
    private void Wipe(GatewayToken token, string why)
    {
        // Set first, so Revoked reads true and Adopt refuses new tokens while the clearing runs.
        _revoked = true;
        _index.Clear();
        _whole.Clear();
        _cameIntoView.Clear();
        _walkedForView.Clear();
        _unheld.Clear();
        _buckets = [];
        // Iterates a snapshot of the keys; TryRemove skips an upload another thread removed
        // meanwhile.
        foreach (var key in _uploads.Keys.ToArray())
        {
            if (!_uploads.TryRemove(key, out var upload)) continue;
            // Each upload is closed in the background so Wipe does not wait on the network, and a
            // failure there is only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await upload.CloseAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Rennono: an upload of a revoked token could not be closed cleanly.");
                }
            });
        }
        _crypto.Forget();
        _hubKeys.Clear();
        _disk.Forget();
        _logger.LogWarning("Rennono: the token {Name} {Why}, and it was the last. The key, the tenancy keys and the index are gone.", token.Name, why);
    }

    /// <summary>
    /// Matches undropped tokens only, and returns true once one is found, whatever Forget then
    /// does.
    /// </summary>
    public bool Remove(string accessKeyId)
    {
        var token = _tokens.FirstOrDefault(t => !t.Dropped && t.AccessKeyId == accessKeyId);
        if (token == null) return false;
        Forget(token, "was removed from this computer", true);
        return true;
    }
}
