using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using S3LocalServer.Infrastructure;
namespace S3LocalServer.Storage.Rennono;

/// <summary>
/// The gateway's store: a separate store per token this computer was given. A request is
/// carried to the store of the token it came in with.
/// </summary>
internal sealed class RennonoStoreHolder : IObjectStore
{
    private readonly IServiceProvider _services;
    private readonly IHttpContextAccessor _accessor;
    private readonly string _tokensFolder;
    private readonly ILogger<RennonoStoreHolder> _logger;

    /// <summary>
    /// The chunks in flight at a time across every store in this gateway combined, shared so
    /// the limit holds across stores rather than within each one.
    /// </summary>
    private readonly SemaphoreSlim _uplink;
    private FileSystemWatcher? _watcher;
    private Timer? _settle;
    private readonly object _applying = new();

    /// <summary>
    /// The bytes held right now across every store in this gateway, shared by all of them.
    /// </summary>
    private readonly StrongBox<long> _heldBytes = new();

    /// <summary>
    /// Never changed in place: Apply builds a new dictionary and swaps it in whole, so readers use
    /// it without a lock and always see a complete set.
    /// </summary>
    private volatile Dictionary<string, RennonoObjectStore> _stores = new(StringComparer.Ordinal);

    public RennonoStoreHolder(IServiceProvider services, IHttpContextAccessor accessor,
        IWebHostEnvironment environment, IConfiguration configuration, ILogger<RennonoStoreHolder> logger)
    {
        // At least 1: a count of 0 would hold back every chunk for good, and a negative one would
        // throw.
        _uplink = new(Math.Max(1, configuration.GetValue("S3Gateway:Rennono:ChunksInFlight", RennonoObjectStore.ChunksInFlightDefault)));
        _services = services;
        _accessor = accessor;
        _tokensFolder = GatewayTokens.Folder(environment.ContentRootPath, RennonoDiskIndex.GatewayCache());
        _logger = logger;
        // Stores exist as soon as the holder does, without waiting for Watch.
        Apply();
    }

    /// <summary>
    /// Every pair this gateway serves credentials for: the pairs of all of its stores.
    /// </summary>
    public GatewayCredentials[] Pairs => _stores.Values.SelectMany(s => s.Pairs).ToArray();

    /// <summary>
    /// Reads the tokens file and adds a store for every token scope not served yet. Stores
    /// already serving are kept; revoked ones are dropped once the file could be read. A token
    /// whose reach overlaps one already served is not served.
    /// </summary>
    public void Apply()
    {
        lock (_applying)
        {
            var serving = new Dictionary<string, RennonoObjectStore>(StringComparer.Ordinal);
            foreach (var (scope, store) in _stores)
            {
                // Stores already serving are carried over and adopted again; revoked ones are kept
                // until the file is known to be readable.
                if (!store.Revoked) store.Adopt();
                serving[scope] = store;
            }

            GatewayTokens? file;
            using (GatewayTokens.Lock(_tokensFolder))
                file = GatewayTokens.Load(_tokensFolder, _logger);

            // When the file could not be read, revoked stores stay and none is added, so a failed
            // read never empties the gateway.
            if (file is not null)
                foreach (var scope in serving.Where(s => s.Value.Revoked).Select(s => s.Key).ToArray())
                    serving.Remove(scope);

            var scopes = file?.Tokens.Select(t => t.ScopeKey).Distinct() ?? Enumerable.Empty<string>();
            // Shorter scopes first, then ordinal, so among new scopes that overlap, the first in
            // this order is served and the rest refused whatever the file order. Scopes already
            // served win over new ones.
            foreach (var scope in scopes.OrderBy(s => s.Length).ThenBy(s => s, StringComparer.Ordinal))
            {
                if (serving.ContainsKey(scope)) continue;
                if (serving.Any(s => !s.Value.Revoked && GatewayToken.Overlap(s.Key, scope)))
                {
                    _logger.LogWarning(
                        "Rennono: the tokens file holds {Names}, whose reach overlaps another token's here, so they are not served. {Why}",
                        string.Join(", ", file!.Tokens.Where(t => t.ScopeKey == scope).Select(t => t.Name)),
                        GatewayToken.OverlapRefused);
                    continue;
                }

                var store = ActivatorUtilities.CreateInstance<RennonoObjectStore>(_services, scope, _heldBytes, _uplink);
                // A store with no credentials cannot be signed in to, so there is no one to serve.
                if (store.Pairs.Length > 0) serving[scope] = store;
            }

            // Published only once the new set is complete.
            _stores = serving;
        }
    }

    /// <summary>
    /// Closes whichever of this gateway's stores serves the credential.
    /// </summary>
    public bool Remove(string accessKeyId) => _stores.Values.Any(s => s.Remove(accessKeyId));

    /// <summary>
    /// Takes in tokens added beside this gateway, a moment after the tokens file changes, and
    /// on for as long as this gateway runs.
    /// </summary>
    public void Watch()
    {
        // Created with no due time, so it fires only once a file event arms it.
        _settle = new(_ =>
        {
            // Runs on a thread-pool thread, where an uncaught exception would end the process.
            try { Apply(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Rennono: the tokens file changed and could not be taken in; a restart will."); }
        });

        _watcher = new FileSystemWatcher(_tokensFolder, GatewayTokens.FileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };

        // Each event pushes the one-shot timer back to 500 ms, so a burst of writes leads to a
        // single Apply 500 ms after the last event.
        _watcher.Changed += (_, _) => _settle.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
        _watcher.Created += (_, _) => _settle.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
        _watcher.Deleted += (_, _) => _settle.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
        _watcher.Renamed += (_, _) => _settle.Change(TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
        _watcher.EnableRaisingEvents = true;
        _logger.LogInformation("Rennono: watching {Path} for tokens added beside this gateway.", Path.Combine(_tokensFolder, GatewayTokens.FileName));
    }

    /// <summary>
    /// The store of the token that connected the current request, or the only store when
    /// the request carries no token.
    /// </summary>
    private RennonoObjectStore Current()
    {
        // One snapshot, so the lookup and the count see the same set even if Apply swaps it
        // meanwhile.
        var stores = _stores;
        // Items gives null for a missing key, so a request with no token falls through to the
        // count check.
        if (_accessor.HttpContext?.Items[GatewayToken.RequestItem] is GatewayToken token)
            return stores.TryGetValue(token.ScopeKey, out var store)
                ? store
                : throw new StoreAccessDeniedException("This gateway's token was revoked. Add a new one.");

        // With no token, only a gateway holding exactly one store can tell which to use; none or
        // several is refused.
        if (stores.Count == 1) return stores.First().Value;
        throw new StoreAccessDeniedException("This gateway holds no token. Add one.");
    }

    public Task<IReadOnlyList<BucketInfo>> ListBucketsAsync() => Current().ListBucketsAsync();

    public Task<BucketInfo> GetBucketAsync(string bucket) => Current().GetBucketAsync(bucket);

    public Task<bool> CreateBucketAsync(string bucket) => Current().CreateBucketAsync(bucket);

    public Task<BucketDeletion> DeleteBucketAsync(string bucket) => Current().DeleteBucketAsync(bucket);

    public Task<ObjectInfo> HeadAsync(string bucket, string key) => Current().HeadAsync(bucket, key);

    public Task<Stream> OpenReadAsync(string bucket, string key, long offset, long length) =>
        Current().OpenReadAsync(bucket, key, offset, length);

    public Task<ObjectInfo> WriteAsync(string bucket, string key, Stream content, ObjectMetadata metadata, WriteCondition condition) =>
        Current().WriteAsync(bucket, key, content, metadata, condition);

    public Task<bool> DeleteAsync(string bucket, string key, WriteCondition condition) =>
        Current().DeleteAsync(bucket, key, condition);

    public Task<ObjectInfo> CopyAsync(string sourceBucket, string sourceKey, string targetBucket, string targetKey, ObjectMetadata? replacement, WriteCondition condition) =>
        Current().CopyAsync(sourceBucket, sourceKey, targetBucket, targetKey, replacement, condition);

    public Task<ListPage> ListAsync(string bucket, string? prefix, string? delimiter, string? startAfter, string? continuationToken, int maxKeys) =>
        Current().ListAsync(bucket, prefix, delimiter, startAfter, continuationToken, maxKeys);

    public Task<string> CreateUploadAsync(string bucket, string key, ObjectMetadata metadata) =>
        Current().CreateUploadAsync(bucket, key, metadata);

    public Task<string> WritePartAsync(string uploadId, int partNumber, Stream content) =>
        Current().WritePartAsync(uploadId, partNumber, content);

    public Task<string> CopyPartAsync(string uploadId, int partNumber, string sourceBucket, string sourceKey, long offset, long? length) =>
        Current().CopyPartAsync(uploadId, partNumber, sourceBucket, sourceKey, offset, length);

    public Task<IReadOnlyList<UploadPartInfo>> ListPartsAsync(string uploadId) => Current().ListPartsAsync(uploadId);

    public Task<IReadOnlyList<UploadInfo>> ListUploadsAsync(string bucket) => Current().ListUploadsAsync(bucket);

    public Task<ObjectInfo> CompleteUploadAsync(string uploadId, IReadOnlyList<int> partNumbers, WriteCondition condition) =>
        Current().CompleteUploadAsync(uploadId, partNumbers, condition);

    public Task<bool> AbortUploadAsync(string uploadId) => Current().AbortUploadAsync(uploadId);
}
