using System.Security.Cryptography;
using S3LocalServer.Storage;

namespace S3LocalServer.Infrastructure;

/// <summary>
/// An upload's bytes, passed through as they are read while their MD5 is
/// taken. The read that reaches the end of <c>inner</c> compares
/// the MD5 with the declared <c>Content-MD5</c>, and throws
/// <see cref="BadDigestException"/> when they differ, so a store that reads
/// to the end before it publishes publishes nothing.
/// </summary>
/// <param name="inner">The object's bytes.</param>
/// <param name="digest">The 16 bytes the Content-MD5 header declared.</param>
public sealed class ContentMd5Stream(Stream inner, byte[] digest) : Stream
{
    private readonly IncrementalHash _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);

    /// <summary>Whether the end of <c>inner</c> has been reached and the MD5 compared.</summary>
    private bool _ended;

    /// <summary>Whether the compared MD5 was the declared one.</summary>
    private bool _matched;

    private bool _disposed;

    public override bool CanRead => !_disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        return Read(buffer.AsSpan(offset, count));
    }

    public override int Read(Span<byte> buffer)
    {
        if (_ended)
            return Ended();
        var read = inner.Read(buffer);
        return Passed(buffer[..read], buffer.Length);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        ValidateBufferArguments(buffer, offset, count);
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_ended)
            return Ended();
        var read = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Passed(buffer.Span[..read], buffer.Length);
    }

    /// <summary>
    /// Hashes what a read gave. A read that asked for bytes and got none is
    /// the end of the body: the digest is compared there.
    /// </summary>
    private int Passed(ReadOnlySpan<byte> read, int asked)
    {
        if (read.Length > 0)
        {
            _md5.AppendData(read);
            return read.Length;
        }

        // An empty buffer reads nothing without meaning the end.
        if (asked == 0)
            return 0;

        _ended = true;
        Span<byte> received = stackalloc byte[16];
        _md5.GetHashAndReset(received);
        _matched = received.SequenceEqual(digest);
        return Ended();
    }

    /// <summary>Every read past the end gives 0, or throws again on a mismatch.</summary>
    private int Ended() =>
        _matched
            ? 0
            : throw new BadDigestException("The Content-MD5 you specified did not match what was received.");

    public override void Flush() { }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _md5.Dispose();
            inner.Dispose();
        }
        _disposed = true;
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _md5.Dispose();
            await inner.DisposeAsync().ConfigureAwait(false);
        }
        _disposed = true;
        await base.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// The body's MD5 is not the Content-MD5 it was sent with; answered as
/// BadDigest (400) by <c>S3ExceptionFilter</c>.
/// </summary>
public sealed class BadDigestException(string message) : StoreException(message);
