/*
 * Checks that AwsChunkedStream turns hex-sized chunk framing into the bare payload and throws
 * InvalidDataException on framing it cannot parse.
 */
using System.Text;
using S3LocalServer.Infrastructure;
using S3LocalServer.Protocol;

namespace S3LocalServer.Tests;

public sealed class BodyTests
{
    private static Stream Chunked(string framing) => new AwsChunkedStream(new MemoryStream(Encoding.ASCII.GetBytes(framing)));

    [Fact]
    public async Task An_unsigned_chunked_body_with_a_trailer_decodes_and_broken_framing_is_refused()
    {
        // Chunks of 5 and 6 bytes, then a zero-size chunk and a trailer line; the trailer adds
        // nothing to the decoded bytes.
        var body = Chunked("5\r\nhello\r\n6\r\n world\r\n0\r\nx-amz-checksum-crc32:DUoRhQ==\r\n\r\n");
        Assert.Equal("hello world", Encoding.ASCII.GetString(await body.ReadAllBytesAsync()));

        // The 5-byte chunk stops after 3 bytes.
        await Assert.ThrowsAsync<InvalidDataException>(() => Chunked("5\r\nhel").ReadAllBytesAsync());
        // The size field is not hex.
        await Assert.ThrowsAsync<InvalidDataException>(() => Chunked("zz\r\nhello\r\n0\r\n\r\n").ReadAllBytesAsync());
    }
}
