/*
 * Adds, serves, renews and drops gateway tokens against the Rennono fixture. Tickets minted by the
 * fixture are spent into temporary folders, either through the fixture or through GatewayHost with
 * arguments of a test's own, which lets a test leave out or change the Rennono URL. The tests
 * check the printed output and refusal texts of add-token, per-token rights and reach, and a
 * running gateway taking in a new token. They also check a renewed credential shared through the
 * tokens file by two gateways, a revoked token, and a copied program run as a service process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using S3LocalServer.Infrastructure;
using S3LocalServer.Storage.Rennono;

namespace S3LocalServer.Tests;

/// <summary>Tokens: adding them, serving them, renewing them and letting them go, against the stand-in.</summary>
[Collection(nameof(Rennono))]
public sealed class TokensTests(Rennono rennono)
{
    /// <summary>
    /// A fresh eight-character prefix per test instance keeps names and keys apart in the shared
    /// Rennono service.
    /// </summary>
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    private static string Folder() => Directory.CreateTempSubdirectory("s3gateway").FullName;

    /// <summary>
    /// The caller supplies the full argument list, so it can leave out or change the
    /// --S3Gateway:Rennono:Url setting.
    /// </summary>
    private static Task<AddedToken> AddAsync(string[] arguments, string copied) =>
        GatewayHost.AddTokenAsync(GatewayHost.CreateBuilder(arguments), new RennonoProduct(), copied);

    [Fact]
    public async Task Add_token_prints_the_token_and_its_keys()
    {
        // Console.Out is captured for the printed token and restored in the finally block.
        var said = new StringWriter();
        var output = Console.Out;
        Console.SetOut(said);
        try
        {
            // The ticket has allowUpload set to false, so the token is printed as read-only.
            var ticket = await rennono.TicketAsync("alice", allowUpload: false, name: $"printed-{_run}");
            Assert.Equal(0, await Program.Main(["add-token", ticket, "--contentRoot", Folder(), "--S3Gateway:Rennono:Url=" + rennono.Url]));
        }
        finally
        {
            Console.SetOut(output);
        }
        var text = said.ToString();
        // The text has two spaces before "(read-only)".
        Assert.Contains($"printed-{_run} added  (read-only), until", text);
        Assert.Contains("For alice@", text);
        // The access key is "AKRN" followed by 16 characters from A-Z and 2-7.
        Assert.Matches(@"AccessKeyId     = AKRN[A-Z2-7]{16}\n", text);
        // The secret is 40 characters without spaces.
        Assert.Matches(@"SecretAccessKey = \S{40}\n", text);
    }

    [Fact]
    public async Task Refused_tickets_say_why_and_are_not_spent()
    {
        var folder = Folder();
        var name = $"refusals-{_run}";
        var ticket = await rennono.TicketAsync("alice", name: name);

        // With the part up to the first colon cut off and no Rennono URL set, the refusal is
        // exactly RennonoClouds.Unnamed.
        Assert.Equal(RennonoClouds.Unnamed, (await AddAsync(["--contentRoot", folder], ticket["dev-1:".Length..])).Refusal);
        // The prefix zz-9 replaces the ticket's own, and the refusal names it as unknown.
        Assert.Contains("does not know (zz-9)", (await rennono.AddTokenAsync(folder, "zz-9:" + ticket["dev-1:".Length..])).Refusal);
        var remote = await AddAsync(["--contentRoot", folder, "--S3Gateway:Rennono:Url=http://rennono.example.test/"], ticket);
        // A plain-HTTP URL to another host is refused with exit code 2.
        Assert.Equal((2, true), (remote.ExitCode, remote.Refusal!.Contains("over HTTP to this machine itself")));
        // A ticket minted with zero seconds to collect has already lapsed.
        Assert.Contains("not collected in time", (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", collectSeconds: 0))).Refusal);

        // The ticket still works after all the refusals above, so none of them spent it.
        Assert.Equal(name, (await rennono.AddTokenAsync(folder, ticket)).Token?.Name);
        // Spending the same ticket into a second folder is refused because a gateway already uses
        // it.
        Assert.Contains("already in use by a gateway", (await rennono.AddTokenAsync(Folder(), ticket)).Refusal);

        var elsewhere = await AddAsync(["--contentRoot", folder, "--S3Gateway:Rennono:Url=" + rennono.Url.Replace("127.0.0.1", "localhost")], await rennono.TicketAsync("alice"));
        Assert.Contains("A gateway serves one Rennono", elsewhere.Refusal);
        var oneHub = await rennono.TicketAsync("alice", hub: "beta");
        // A ticket for the beta hub alone overlaps the all-hubs token already in this folder. In a
        // fresh folder it is accepted.
        Assert.Contains("overlaps a token already on this gateway", (await rennono.AddTokenAsync(folder, oneHub)).Refusal);
        Assert.NotNull((await rennono.AddTokenAsync(Folder(), oneHub)).Token);

        var twin = await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", name: name));
        // A second token with the same name in one folder gets "-2" appended. The note says
        // Rennono keeps the original name.
        Assert.Equal(name + "-2", twin.Token?.Name);
        Assert.Contains($"in Rennono it is still {name}", twin.Note);
    }

    [Fact]
    public async Task A_token_does_what_its_rights_allow_and_sees_only_its_reach()
    {
        var (_, full) = await rennono.ServeAsync("alice");
        var key = $"rights/{_run}/in.txt";
        await full.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "inside" });
        // This key lies outside the folder path rights/<run> that a later token is limited to.
        await full.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = $"rights/{_run}.txt", ContentBody = "outside" });

        var (_, readOnly) = await rennono.ServeAsync("alice", allowUpload: false);
        Assert.Equal("inside", await new StreamReader((await readOnly.GetObjectAsync("alpha", key)).ResponseStream).ReadToEndAsync());
        // A token without upload rights can read but not write.
        Assert.Equal("AccessDenied", await Rennono.RefusedAsync(() => readOnly.PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = key, ContentBody = "no" }), HttpStatusCode.Forbidden));

        var (_, noDelete) = await rennono.ServeAsync("alice", allowDelete: false);
        Assert.Equal("AccessDenied", await Rennono.RefusedAsync(() => noDelete.DeleteObjectAsync("alpha", key), HttpStatusCode.Forbidden));

        var (_, oneHub) = await rennono.ServeAsync("alice", hub: "beta");
        Assert.Equal(["beta"], (await oneHub.ListBucketsAsync()).Buckets.Select(b => b.BucketName));

        var (_, oneFolder) = await rennono.ServeAsync("alice", hub: "alpha", folderPath: $"rights/{_run}");
        // Limited to a folder, the token lists keys relative to that folder. The key outside it is
        // not listed.
        Assert.Equal(["in.txt"], (await oneFolder.ListObjectsV2Async(new ListObjectsV2Request { BucketName = "alpha" })).S3Objects.Select(o => o.Key));
    }

    [Fact]
    public async Task A_running_gateway_takes_in_a_token_added_beside_it_in_a_store_of_its_own()
    {
        var folder = Folder();
        var alpha = (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", hub: "alpha"))).Token!;
        // With console set, the gateway watches the folder for tokens added while it runs.
        var gateway = await rennono.GatewayAsync(folder, console: true);
        Assert.Equal(["alpha"], (await gateway.Client(alpha).ListBucketsAsync()).Buckets.Select(b => b.BucketName));

        var beta = (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", hub: "beta"))).Token!;
        ListBucketsResponse? listed = null;
        // The new token is refused until the gateway takes it in. This polls up to 50 times, 100
        // ms apart.
        for (var tries = 0; listed is null && tries < 50; tries++)
        {
            try { listed = await gateway.Client(beta).ListBucketsAsync(); }
            catch (AmazonS3Exception) { await Task.Delay(100); }
        }
        Assert.Equal(["beta"], listed!.Buckets.Select(b => b.BucketName));
        // The first token still sees only alpha, so taking in the second did not widen it.
        Assert.Equal(["alpha"], (await gateway.Client(alpha).ListBucketsAsync()).Buckets.Select(b => b.BucketName));
    }

    [Fact]
    public async Task An_expired_credential_is_renewed_written_down_and_taken_by_another_gateway()
    {
        var folder = Folder();
        var token = (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", name: $"renewed-{_run}"))).Token!;
        // Both gateways serve the same folder and share its tokens file.
        var (one, two) = (await rennono.GatewayAsync(folder), await rennono.GatewayAsync(folder));
        await one.Client(token).ListBucketsAsync();
        await two.Client(token).ListBucketsAsync();

        // A write always reaches Rennono; a listing of the hubs may come from what the gateway holds.
        Task Write(Gateway gateway) => gateway.Client(token).PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = $"renewed/{_run}/{Guid.NewGuid()}", ContentBody = "x" });
        // This endpoint expires the token's credential on the Rennono side.
        await rennono.DevAsync($"tokens/renewed-{_run}/expire");
        await Write(one);
        var written = GatewayTokens.Load(folder, NullLogger.Instance)!.Tokens.Single();
        // The write through the first gateway renewed the credential and wrote the new one, with a
        // future expiry, to the tokens file.
        Assert.NotEqual(token.Credential, written.Credential);
        Assert.True(written.ExpiresUtc > DateTime.UtcNow);

        await Write(two);
        // The second gateway's write leaves the file's credential as the first renewal wrote it.
        Assert.Equal(written.Credential, GatewayTokens.Load(folder, NullLogger.Instance)!.Tokens.Single().Credential);
    }

    [Fact]
    public async Task A_token_rennono_no_longer_knows_is_dropped_and_with_the_last_the_account_is_forgotten()
    {
        var folder = Folder();
        var token = (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice", name: $"revoked-{_run}"))).Token!;
        var gateway = await rennono.GatewayAsync(folder);
        await gateway.Client(token).ListBucketsAsync();

        await rennono.DevAsync($"tokens/revoked-{_run}/revoke");
        // After revocation, both writes and hub listings are refused with AccessDenied.
        Assert.Equal("AccessDenied", await Rennono.RefusedAsync(() => gateway.Client(token).PutObjectAsync(new PutObjectRequest { BucketName = "alpha", Key = $"revoked/{_run}", ContentBody = "x" }), HttpStatusCode.Forbidden));
        Assert.Equal("AccessDenied", await Rennono.RefusedAsync(() => gateway.Client(token).ListBucketsAsync(), HttpStatusCode.Forbidden));
        // With its last token dropped, the folder no longer has a tokens file.
        Assert.False(File.Exists(Path.Combine(folder, GatewayTokens.FileName)));
    }

    [Fact]
    public async Task The_service_serves_on_the_port_it_is_given_or_else_the_port_kept_in_the_tokens_file()
    {
        // The program as it ships: its own folder, the store beside it, the tokens file in it.
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Five parents up from the test output folder, then into S3LocalServer/bin with the same
        // configuration and framework folder names, locate the program's own build output.
        var shipped = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "S3LocalServer", "bin", bin.Parent.Name, bin.Name);
        var program = Folder();
        // Only the files at the top level of that output are copied into the new folder.
        foreach (var file in Directory.GetFiles(shipped))
            File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        // The token is added to the copied program's folder, so the tokens file sits beside the
        // program.
        var token = (await rennono.AddTokenAsync(program, await rennono.TicketAsync("alice"))).Token!;

        var given = FreePort();
        await ServesAsync(program, token, given, ["--service", "--port", given.ToString()]);
        // GatewayPort.Keep stores another free port in the tokens file. The run without --port
        // must serve on it.
        var kept = GatewayPort.Keep(program, FreePort(), out _)!.Value;
        await ServesAsync(program, token, kept, ["--service"]);
    }

    private async Task ServesAsync(string program, GatewayToken token, int port, string[] arguments)
    {
        // The program is started through dotnet with the working directory set to the temp folder,
        // so it cannot pick up its folder from the working directory.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(program, "S3LocalServer.dll"), .. arguments, "--S3Gateway:Rennono:Url=" + rennono.Url]) { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        using var service = Process.Start(start)!;
        try
        {
            // A Gateway is used here only to build a client, so no WebApplication is passed.
            var client = new Gateway(null!, $"http://127.0.0.1:{port}", program).Client(token);
            // Listing is retried every 200 ms while the process starts up. The exception filter
            // lets the failure through once 100 tries have passed or the process has exited.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    Assert.Contains("alpha", (await client.ListBucketsAsync()).Buckets.Select(b => b.BucketName));
                    return;
                }
                catch (Exception) when (tries < 100 && !service.HasExited)
                {
                    await Task.Delay(200);
                }
            }
        }
        finally
        {
            // Killing the whole process tree stops the service whether the check passed or failed.
            service.Kill(entireProcessTree: true);
        }
    }

    private static int FreePort()
    {
        // Port 0 makes the system choose a free port. Stopping the listener releases it for the
        // service to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
