/*
 * Covers what a Rennono-backed gateway keeps and follows. A fusion hub is visible to one account
 * and not to another. Another gateway's writes and deletes show after a refresh. Objects keep
 * their ETag and metadata across a restart, uploads carry keywords, validation and scans, and
 * leftover upload parts are swept at start. Each test gets gateways and clients from the shared
 * Rennono fixture and keeps its keys under a short per-test prefix. Checks that only hold after a
 * refresh poll through EventuallyAsync.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using S3LocalServer.Infrastructure;
using S3LocalServer.Storage.Rennono;

namespace S3LocalServer.Tests;

/// <summary>What the store keeps and follows: fusion hubs, other tools' changes, restarts, what an upload carries.</summary>
[Collection(nameof(Rennono))]
public sealed class KeptTests(Rennono rennono)
{
    /// <summary>
    /// Eight hex characters from a new GUID. xUnit builds a fresh instance per test, so each test
    /// writes under its own prefix in the shared hubs.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Maps each key, with the prefix cut off, to its size, so "others/ab12cd34/a.txt" becomes
    /// "a.txt". A null S3Objects (nothing listed) gives an empty dictionary, and a null Size counts
    /// as 0.
    /// </summary>
    private static async Task<Dictionary<string, long>> ListedAsync(AmazonS3Client client, string bucket, string prefix) =>
        (await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = prefix })).S3Objects?
            .ToDictionary(o => o.Key[prefix.Length..], o => o.Size ?? 0) ?? [];

    /// <summary>Asks again until the answer holds, for what shows only after a refresh.</summary>
    private static async Task EventuallyAsync(Func<Task<bool>> holds)
    {
        // Polls up to 100 times with 200 ms between tries, about 20 seconds plus the calls, and
        // then fails the test.
        for (var tries = 0; !await holds(); tries++)
        {
            Assert.True(tries < 100, "It did not come to hold in time.");
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task A_fusion_hub_is_served_under_its_key_and_left_out_where_the_key_does_not_open()
    {
        var (_, alice) = await rennono.ServeAsync("alice");
        var key = $"fusion/{_run}/plan.txt";
        await Rennono.PutAsync(alice, "gamma", key, "under the tenant key");
        Assert.Equal("under the tenant key", await Rennono.TextAsync(alice, "gamma", key));
        // A prefix listing shows the fusion key at its full path.
        Assert.Equal([key], (await alice.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "gamma", Prefix = $"fusion/{_run}/" })).S3Objects.Select(o => o.Key));

        var (_, bob) = await rennono.ServeAsync("bob");
        // A different account lists only alpha and beta, so the gamma hub is left out. The list is
        // sorted so the check does not depend on listing order.
        Assert.Equal(["alpha", "beta"], (await bob.ListBucketsAsync()).Buckets.Select(b => b.BucketName).Order());
    }

    [Fact]
    public async Task What_another_tool_writes_replaces_and_deletes_shows_on_the_next_refresh()
    {
        var (_, writer) = await rennono.ServeAsync("alice");
        var root = $"others/{_run}/";
        await Rennono.PutAsync(writer, "beta", root + "a.txt", "one");
        await Rennono.PutAsync(writer, "beta", root + "level/b.txt", "bee");

        // The reader is a second gateway, limited to hub beta, that refreshes every second. It
        // sees the writer's changes only through Rennono.
        var (_, reader) = await rennono.ServeAsync("alice", hub: "beta", settings: "--S3Gateway:Rennono:RefreshSeconds=1");
        // Both bodies are three bytes: "one" and "bee".
        Assert.Equal(new Dictionary<string, long> { ["a.txt"] = 3, ["level/b.txt"] = 3 }, await ListedAsync(reader, "beta", root));
        // Lists the subfolder once before the changes, so the later delimiter check covers a
        // folder the reader has already listed.
        await reader.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "beta", Prefix = root + "level/", Delimiter = "/" });

        await Rennono.PutAsync(writer, "beta", root + "a.txt", "three");
        await Rennono.PutAsync(writer, "beta", root + "c.txt", "sea");
        await writer.DeleteObjectAsync("beta", root + "level/b.txt");
        await Rennono.PutAsync(writer, "beta", root + "level/d.txt", "dee");

        // "three" is 5 bytes, "sea" and "dee" are 3 each, and level/b.txt is gone.
        var now = new Dictionary<string, long> { ["a.txt"] = 5, ["c.txt"] = 3, ["level/d.txt"] = 3 };
        await EventuallyAsync(async () => now.SequenceEqual(await ListedAsync(reader, "beta", root)));
        // S3Objects is null when nothing is listed. The "== true" turns that null into false, so
        // polling goes on.
        await EventuallyAsync(async () => (await reader.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "beta", Prefix = root + "level/", Delimiter = "/" }))
            .S3Objects?.Select(o => o.Key).SequenceEqual([root + "level/d.txt"]) == true);
        Assert.Equal("three", await Rennono.TextAsync(reader, "beta", root + "a.txt"));
    }

    [Fact]
    public async Task A_restarted_gateway_comes_back_with_the_same_listing_etags_and_metadata()
    {
        var (first, s3) = await rennono.ServeAsync("carol", hub: "alpha");
        var key = $"restart/{_run}/kept.txt";
        var put = new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "kept across restarts" };
        put.Metadata.Add("color", "green");
        await s3.PutObjectAsync(put);
        var before = (await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha", Prefix = $"restart/{_run}/" })).S3Objects.Single();
        // Disposing the first gateway stops it. A new gateway is then built over the same folder.
        await first.App.DisposeAsync();

        var again = await rennono.GatewayAsync(first.Folder);
        // The folder holds exactly one token, read back from its tokens file.
        var token = GatewayTokens.Load(first.Folder, NullLogger.Instance)!.Tokens.Single();
        var after = (await again.Client(token).ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha", Prefix = $"restart/{_run}/" })).S3Objects.Single();
        Assert.Equal((before.Key, before.ETag, before.Size), (after.Key, after.ETag, after.Size));
        // For a single-part put, the ETag is the quoted lowercase hex MD5 of the body.
        Assert.Equal($"\"{Convert.ToHexStringLower(MD5.HashData("kept across restarts"u8))}\"", after.ETag);
        Assert.Equal("green", (await again.Client(token).GetObjectMetadataAsync("alpha", key)).Metadata["color"]);
    }

    [Fact]
    public async Task An_upload_carries_its_keywords_and_validation_and_what_was_written_is_scanned()
    {
        // The "*" antivirus host sends scans to the fixture's scanner endpoint.
        var (gateway, s3) = await rennono.ServeAsync("alice", settings: $"--S3Gateway:Antivirus:Hosts:*={rennono.Url}scanner");
        // The count taken before the uploads lets the later check skip scans that earlier tests
        // recorded.
        var scansBefore = (await rennono.DevAsync<JsonElement[]>("scans"))!.Length;
        var root = $"carried/{_run}/";
        var text = "Quarterly totals, quarterly notes"u8.ToArray();
        var office = RandomNumberGenerator.GetBytes(3000);
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = root + "notes.txt", ContentType = "text/plain", InputStream = new MemoryStream(text) });
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = root + "report.docx", InputStream = new MemoryStream(office) });

        // Keywords are derived with the folder's private key, so the expected list is computed
        // with the same key.
        var privateKey = GatewayTokens.Load(gateway.Folder, NullLogger.Instance)!.PrivateKey;
        var notes = (await rennono.DevAsync<JsonElement>($"carried?hub=alpha&path={root}notes.txt"));
        Assert.Equal(RennonoKeywords.For("notes.txt", "text/plain", text, privateKey), notes.GetProperty("keywords").EnumerateArray().Select(k => k.GetString()));
        // The plain-text upload carries no validation property. The office upload below does.
        Assert.False(notes.TryGetProperty("validation", out _));

        // The expected validation hash is built over the same 3000 random bytes that were
        // uploaded.
        var validation = new RennonoValidation();
        validation.Append(office);
        var report = await rennono.DevAsync<JsonElement>($"carried?hub=alpha&path={root}report.docx");
        Assert.Equal(validation.Hash(), report.GetProperty("validation").GetString());

        // Two ticketed scans, one for each upload, must appear after the earlier count.
        await EventuallyAsync(async () => (await rennono.DevAsync<JsonElement[]>("scans"))!.Skip(scansBefore).Count(s => s.GetProperty("ticketed").GetBoolean()) == 2);
    }

    [Fact]
    public async Task Parts_left_by_a_gateway_that_stopped_mid_upload_are_swept_at_start()
    {
        // This folder sits under the cache root that the fixture sets in XDG_CACHE_HOME, where the
        // store keeps its upload parts.
        var left = Path.Combine(Environment.GetEnvironmentVariable("XDG_CACHE_HOME")!, "s3gateway", "uploads", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(left);
        File.WriteAllText(Path.Combine(left, $"{Guid.NewGuid():N}-1-{Guid.NewGuid():N}.part"), "part");
        File.WriteAllText(Path.Combine(left, ".lock"), "");
        // The lock file is dated five minutes back. Starting a gateway is then expected to remove
        // the whole folder.
        File.SetLastWriteTimeUtc(Path.Combine(left, ".lock"), DateTime.UtcNow.AddMinutes(-5));

        await rennono.ServeAsync("alice");
        Assert.False(Directory.Exists(left));
    }
}
