using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using S3LocalServer;
using S3LocalServer.Infrastructure;
using S3LocalServer.Storage;

namespace S3LocalServer.Tests;

/// <summary>
/// The gateway's host as GatewayHost builds it, reached by the AWS SDK: signing, bodies and
/// digests, in front of a store that only records what it is given.
/// </summary>
public sealed class GatewayTests : IAsyncLifetime
{
    private static readonly GatewayToken Token = new() { Name = "laptop", AccessKeyId = "AKRNTESTTESTTESTTEST", SecretAccessKey = "c2VjcmV0LXNlY3JldC1zZWNyZXQtc2VjcmV0LXNl", AllowUpload = true };
    private static readonly GatewayToken Gone = new() { Name = "old", AccessKeyId = "AKRNGONEGONEGONEGONE", SecretAccessKey = "Z29uZS1nb25lLWdvbmUtZ29uZS1nb25lLWdvbmUt", Dropped = true };
    private WebApplication _app = null!;
    private string _url = null!;
    private readonly Dictionary<string, byte[]> _written = [];

    public async Task InitializeAsync()
    {
        var builder = GatewayHost.CreateBuilder(["--urls", "http://127.0.0.1:0", "--contentRoot", Path.GetTempPath()]);
        var store = DispatchProxy.Create<IObjectStore, RecordingStore>();
        ((RecordingStore)(object)store).Written = _written;
        _app = GatewayHost.Build(builder, new OneStoreProduct(store, [GatewayCredentials.For(Token), GatewayCredentials.For(Gone)]))!;
        await _app.StartAsync();
        _url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    private AmazonS3Client Client(GatewayToken token, string? secret = null, HttpClientFactory? http = null) =>
        new(new BasicAWSCredentials(token.AccessKeyId, secret ?? token.SecretAccessKey),
            new AmazonS3Config { ServiceURL = _url, ForcePathStyle = true, AuthenticationRegion = "us-east-1", HttpClientFactory = http, MaxErrorRetry = 0 });

    [Fact]
    public async Task A_request_signed_by_the_sdk_passes_and_a_wrong_one_is_refused()
    {
        var listed = await Client(Token).ListBucketsAsync();
        Assert.Equal(HttpStatusCode.OK, listed.HttpStatusCode);
        Assert.Equal(Token.AccessKeyId, listed.Owner.Id);

        var wrongSecret = await Assert.ThrowsAsync<AmazonS3Exception>(() => Client(Token, secret: Gone.SecretAccessKey).ListBucketsAsync());
        Assert.Equal(("SignatureDoesNotMatch", HttpStatusCode.Forbidden), (wrongSecret.ErrorCode, wrongSecret.StatusCode));

        var altered = await Assert.ThrowsAsync<AmazonS3Exception>(() => Client(Token, http: new Tampering()).ListBucketsAsync());
        Assert.Equal(("SignatureDoesNotMatch", HttpStatusCode.Forbidden), (altered.ErrorCode, altered.StatusCode));

        var unknown = new GatewayToken { AccessKeyId = "AKRNNOBODYNOBODYNOBO", SecretAccessKey = Token.SecretAccessKey };
        Assert.Equal("InvalidAccessKeyId", (await Assert.ThrowsAsync<AmazonS3Exception>(() => Client(unknown).ListBucketsAsync())).ErrorCode);
        Assert.Equal("AccessDenied", (await Assert.ThrowsAsync<AmazonS3Exception>(() => Client(Gone).ListBucketsAsync())).ErrorCode);
    }

    [Fact]
    public async Task A_put_reaches_the_store_as_the_objects_bytes()
    {
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        await Client(Token).PutObjectAsync(new PutObjectRequest { BucketName = "bucket", Key = "dir/blob.bin", InputStream = new MemoryStream(bytes) });
        Assert.Equal(bytes, _written["dir/blob.bin"]);
    }

    [Fact]
    public async Task A_content_md5_that_does_not_match_is_a_bad_digest()
    {
        var request = new PutObjectRequest { BucketName = "bucket", Key = "k", ContentBody = "hello", MD5Digest = Convert.ToBase64String(MD5.HashData("other"u8)) };
        var refused = await Assert.ThrowsAsync<AmazonS3Exception>(() => Client(Token).PutObjectAsync(request));
        Assert.Equal(("BadDigest", HttpStatusCode.BadRequest), (refused.ErrorCode, refused.StatusCode));
        Assert.False(_written.ContainsKey("k"));
    }

    /// <summary>Changes a signed header after the SDK has signed the request.</summary>
    private sealed class Tampering : HttpClientFactory
    {
        public override HttpClient CreateHttpClient(IClientConfig clientConfig) => new(new Handler());

        private sealed class Handler() : DelegatingHandler(new HttpClientHandler())
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.Headers.Remove("x-amz-date");
                request.Headers.Add("x-amz-date", DateTime.UtcNow.AddMinutes(-1).ToString("yyyyMMdd'T'HHmmss'Z'"));
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

/// <summary>A product with one store and its pairs, handed to GatewayHost as the program hands it the store it found.</summary>
internal sealed class OneStoreProduct(IObjectStore store, GatewayCredentials[] pairs) : IGatewayProduct
{
    public bool IsConfigured(IConfiguration configuration, string contentRoot) => true;
    public void AddStore(IServiceCollection services) => services.AddSingleton(store).AddSingleton<Func<GatewayCredentials[]>>(() => pairs);
    public int Sweep() => 0;
    public void TakeIn(IServiceProvider services) { }
    public bool Remove(IServiceProvider services, string accessKeyId) => false;
    public void Watch(IServiceProvider services) { }
    public (string? Cloud, string Url, string Ticket, string? Refusal) Resolve(string copied, string devAddress) => throw new NotSupportedException();
    public Task<string> ReachAsync(string url, string copied) => throw new NotSupportedException();
    public Task<(string UserId, string? Email, string? PrivateKey, GatewayToken Token)> SpendAsync(string url, string copied) => throw new NotSupportedException();
    public string? GatewayCache() => null;
    public ProductDescriptor Descriptor { get; } = new("Test", "Test", "", "test", "", 9493);
}

/// <summary>Lists no bucket, knows every bucket, and keeps the bytes of each write.</summary>
public class RecordingStore : DispatchProxy
{
    internal Dictionary<string, byte[]> Written = [];

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "ListBucketsAsync" => Task.FromResult<IReadOnlyList<Storage.BucketInfo>>([]),
        "GetBucketAsync" => Task.FromResult<Storage.BucketInfo?>(new Storage.BucketInfo { Name = (string)args![0]! }),
        "WriteAsync" => WriteAsync((string)args![1]!, (Stream)args[2]!),
        _ => throw new StoreNotSupportedException(method.Name)
    };

    private async Task<ObjectInfo?> WriteAsync(string key, Stream content)
    {
        var bytes = await content.ReadAllBytesAsync();
        Written[key] = bytes;
        return new ObjectInfo { Key = key, Size = bytes.Length, ETag = $"\"{Convert.ToHexStringLower(MD5.HashData(bytes))}\"" };
    }
}
