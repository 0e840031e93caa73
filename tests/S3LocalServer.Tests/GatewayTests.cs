/*
 * Checks that the gateway accepts a request signed by the AWS SDK with a token's keys and refuses
 * bad ones. A gateway is set up by spending a ticket into a temporary tokens folder and serving
 * that folder. Three bad cases then go through the same client helper: a wrong secret, a header
 * changed after signing, and an access key the folder does not hold.
 */
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using S3LocalServer.Infrastructure;

namespace S3LocalServer.Tests;

/// <summary>Signing in: the gateway's AuthFilter against the AWS SDK's own SigV4 signer.</summary>
[Collection(nameof(Rennono))]
public sealed class GatewayTests(Rennono rennono)
{
    /// <summary>
    /// With MaxErrorRetry at 0, a refused request throws at once. Path-style addressing puts the
    /// bucket in the URL path. The optional factory lets a test swap the transport under the SDK.
    /// </summary>
    private static AmazonS3Client Client(Gateway gateway, string accessKeyId, string secret, HttpClientFactory? http = null) =>
        new(new BasicAWSCredentials(accessKeyId, secret),
            new AmazonS3Config { ServiceURL = gateway.Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1", HttpClientFactory = http, MaxErrorRetry = 0 });

    [Fact]
    public async Task A_request_signed_by_the_sdk_passes_and_a_wrong_one_is_refused()
    {
        var folder = Directory.CreateTempSubdirectory("s3gateway").FullName;
        // The token comes from spending a freshly minted ticket into the folder, which is how the
        // program adds tokens.
        var token = (await rennono.AddTokenAsync(folder, await rennono.TicketAsync("alice"))).Token!;
        var gateway = await rennono.GatewayAsync(folder);

        var listed = await Client(gateway, token.AccessKeyId, token.SecretAccessKey).ListBucketsAsync();
        // The gateway reports the token's access key id as the owner of the listed buckets.
        Assert.Equal(token.AccessKeyId, listed.Owner.Id);

        // The secret here is "x" plus all but the first character of the real one, so the SDK
        // signs with a different key.
        var wrongSecret = await Assert.ThrowsAnyAsync<AmazonS3Exception>(() => Client(gateway, token.AccessKeyId, "x" + token.SecretAccessKey[1..]).ListBucketsAsync());
        Assert.Equal(("SignatureDoesNotMatch", HttpStatusCode.Forbidden), (wrongSecret.ErrorCode, wrongSecret.StatusCode));

        var altered = await Assert.ThrowsAnyAsync<AmazonS3Exception>(() => Client(gateway, token.AccessKeyId, token.SecretAccessKey, new Tampering()).ListBucketsAsync());
        Assert.Equal(("SignatureDoesNotMatch", HttpStatusCode.Forbidden), (altered.ErrorCode, altered.StatusCode));

        // A newly minted key that no token in the folder holds must fail as an unknown key
        // (InvalidAccessKeyId), not as a signature mismatch.
        var unknown = await Assert.ThrowsAnyAsync<AmazonS3Exception>(() => Client(gateway, GatewayCredentials.Mint().AccessKeyId, token.SecretAccessKey).ListBucketsAsync());
        Assert.Equal(("InvalidAccessKeyId", HttpStatusCode.Forbidden), (unknown.ErrorCode, unknown.StatusCode));
    }

    /// <summary>Changes a signed header after the SDK has signed the request.</summary>
    private sealed class Tampering : HttpClientFactory
    {
        /// <summary>
        /// The HttpClient is built over the tampering handler, so every request this client sends
        /// passes through it after signing.
        /// </summary>
        public override HttpClient CreateHttpClient(IClientConfig clientConfig) => new(new Handler());

        private sealed class Handler() : DelegatingHandler(new HttpClientHandler())
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The header is removed first because HttpHeaders.Add would otherwise add a second
                // value to the existing one.
                request.Headers.Remove("x-amz-date");
                // This uses the SigV4 basic ISO 8601 form, one minute earlier, so the date sent
                // differs from the date that was signed.
                request.Headers.Add("x-amz-date", DateTime.UtcNow.AddMinutes(-1).ToString("yyyyMMdd'T'HHmmss'Z'"));
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
