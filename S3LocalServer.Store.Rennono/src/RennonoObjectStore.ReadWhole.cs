/*
 * Reads a bucket's objects in full once: a per-bucket lock with a second check keeps concurrent
 * callers from repeating the work, and state saved by an earlier run is restored into the index
 * before pulling. The bucket is marked whole only after the pull completes without revocation.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace S3LocalServer.Storage.Rennono;

public sealed partial class RennonoObjectStore : IObjectStore
{
    private async Task EnsureWholeAsync(HttpClient http, S3BucketInfo domain)
    {
        if (_whole.ContainsKey(domain.Id))
            return;

        await HubLock(domain.Id).WaitAsync();
        try
        {
            // This check is repeated because another caller may have finished the bucket while
            // this one waited for the lock.
            if (_whole.ContainsKey(domain.Id))
                return;

            var (kept, cursor, since, afterId, status) = _disk.Load(domain.Id);
            if (kept.Count > 0 || cursor != null)
            {
                byte[]? hubKey = await HubKeyAsync(http, domain);
                // Returning here leaves the bucket unmarked, so a later call starts over.
                if (_revoked)
                    return;

                _index.Apply(domain.Id, kept, cursor, _crypto, hubKey);
                _index.Removals(domain.Id, Array.Empty<S3Removal>(), since, afterId, status);
                _logger.LogInformation("Rennono: {Kept} objects of {Bucket} came from the last run.", kept.Count, domain.Name);
            }

            // Latest removals are fetched only when nothing was saved; otherwise the removal
            // position restored above stands.
            S3RemovalsResult? removals = kept.Count == 0 && cursor == null
                ? await http.GetFromJsonAsync<S3RemovalsResult>($"api/s3/v1/removals?domain={domain.Id}&latest=true", Json.Options)
                : null;

            await PullAsync(http, domain.Id);
            if (_revoked)
                return;

            if (removals != null && (removals.Since.HasValue || removals.Status != null))
            {
                _index.Removals(domain.Id, Array.Empty<S3Removal>(), removals.Since, removals.AfterId, removals.Status);
                if (!_disk.Removed(domain.Id, removals.Since, removals.AfterId, removals.Status))
                    _index.Rewind(domain.Id);
            }

            _whole[domain.Id] = 0;
            _logger.LogInformation("Rennono: read {Bucket} whole, {Objects} objects known.", domain.Name, _index.Count);
        }
        finally
        {
            // Releasing in finally frees the lock on every early return and on any exception.
            HubLock(domain.Id).Release();
        }
    }
}
