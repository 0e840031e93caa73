using System.Globalization;
using System.Text;

namespace S3LocalServer.Protocol;

/// <summary>
/// The object's bytes out of an aws-chunked body, as AWS SDKs and the aws
/// CLI send an upload with SigV4 streaming: chunks of
/// <c>hex-size[;chunk-signature=...]\r\n&lt;bytes&gt;\r\n</c>, a last chunk of
/// size 0, then trailer lines (<c>x-amz-checksum-crc32:...</c>, perhaps
/// <c>x-amz-trailer-signature:...</c>) up to an empty line or the end of the
/// body.
/// </summary>
/// <remarks>
/// Read-only and forward-only. Chunk signatures and trailer checksums are not
/// checked: the extensions and the trailer lines are read and dropped.
/// Framing that is not aws-chunked, or a body that ends before its last
/// chunk, throws <see cref="InvalidDataException"/>, which
/// <c>S3ExceptionFilter</c> answers as IncompleteBody.
/// </remarks>
public sealed class AwsChunkedStream : Stream
{
    /// <summary>The longest chunk header or trailer line read, CRLF included.</summary>
    private const int MaxLine = 8192;

    private enum State { Header, Data, DataEnd, Trailer, Done }

    private readonly Stream _inner;
    private readonly long? _decodedLength;

    /// <summary>
    /// Framing read ahead of where it is used: the unread bytes are
    /// <c>[_start, _end)</c>. Twice <see cref="MaxLine"/>, so a line that
    /// fits always has room once the buffer is compacted.
    /// </summary>
    private readonly byte[] _buffer = new byte[2 * MaxLine];
    private int _start, _end;

    private State _state = State.Header;

    /// <summary>The bytes of the current chunk not yet handed out.</summary>
    private long _left;

    /// <summary>The object's bytes handed out so far.</summary>
    private long _handed;

    private bool _disposed;

    /// <param name="inner">The body as it arrived.</param>
    /// <param name="decodedLength">
    /// <c>x-amz-decoded-content-length</c> when the client sent one: a body
    /// whose chunks add up to another length throws at its end.
    /// </param>
    public AwsChunkedStream(Stream inner, long? decodedLength = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        _decodedLength = decodedLength;
    }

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
        // With useAsync false nothing below awaits anything that is not already complete, so
        // the result is there at once.
        return ReadCoreAsync(buffer.AsMemory(offset, count), false, CancellationToken.None)
            .GetAwaiter().GetResult();
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        ValidateBufferArguments(buffer, offset, count);
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        ReadCoreAsync(buffer, true, cancellationToken);

    /// <summary>
    /// One read for both <see cref="Read(byte[], int, int)"/> and
    /// <see cref="ReadAsync(Memory{byte}, CancellationToken)"/>: walks the
    /// framing until it has object bytes to give, or the body is done.
    /// </summary>
    private async ValueTask<int> ReadCoreAsync(Memory<byte> destination, bool useAsync, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (destination.Length == 0)
            return 0;

        while (true)
        {
            switch (_state)
            {
                case State.Header:
                {
                    var line = await ReadLineAsync(useAsync, false, cancellationToken)
                        ?? throw new InvalidDataException("The aws-chunked body ended before its last chunk.");
                    _left = ParseChunkSize(line);
                    _state = _left == 0 ? State.Trailer : State.Data;
                    break;
                }
                case State.Data:
                {
                    var want = (int)Math.Min(_left, destination.Length);
                    int read;
                    if (_end > _start)
                    {
                        // Bytes read ahead with the header go first.
                        read = Math.Min(want, _end - _start);
                        _buffer.AsSpan(_start, read).CopyTo(destination.Span);
                        _start += read;
                    }
                    else
                    {
                        // Nothing read ahead: straight from the body, never past this chunk.
                        read = useAsync
                            ? await _inner.ReadAsync(destination[..want], cancellationToken).ConfigureAwait(false)
                            : _inner.Read(destination.Span[..want]);
                        if (read == 0)
                            throw new InvalidDataException("The aws-chunked body ended inside a chunk.");
                    }

                    _left -= read;
                    _handed += read;
                    if (_left == 0)
                        _state = State.DataEnd;
                    return read;
                }
                case State.DataEnd:
                    // Every chunk's bytes are followed by CRLF.
                    while (_end - _start < 2)
                    {
                        if (await FillAsync(useAsync, cancellationToken) == 0)
                            throw new InvalidDataException("The aws-chunked body ended after a chunk's bytes.");
                    }

                    if (_buffer[_start] != (byte)'\r' || _buffer[_start + 1] != (byte)'\n')
                        throw new InvalidDataException("A chunk of the aws-chunked body is longer than its size says.");
                    _start += 2;
                    _state = State.Header;
                    break;
                case State.Trailer:
                {
                    // Trailer lines are dropped; an empty line or the end of the body closes them.
                    var line = await ReadLineAsync(useAsync, true, cancellationToken);
                    if (string.IsNullOrEmpty(line))
                    {
                        _state = State.Done;
                        if (_decodedLength is { } expected && expected != _handed)
                            throw new InvalidDataException($"The aws-chunked body holds {_handed} bytes, and x-amz-decoded-content-length says {expected}.");
                    }
                    break;
                }
                default:
                    return 0;
            }
        }
    }

    /// <summary>
    /// The chunk size at the head of a chunk header line, before any
    /// <c>;chunk-signature=...</c>: hexadecimal, at most 16 digits.
    /// </summary>
    internal static long ParseChunkSize(string line)
    {
        var semicolon = line.IndexOf(';');
        var size = semicolon < 0 ? line : line[..semicolon];
        if (size.Length is 0 or > 16
            || !long.TryParse(size, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsed)
            || parsed < 0)
            throw new InvalidDataException("An aws-chunked chunk header does not start with a hexadecimal size.");
        return parsed;
    }

    /// <summary>
    /// The next CRLF-ended line, without its CRLF, or <c>null</c> at the end
    /// of the body. A line cut off by the end of the body is given as it is
    /// when <paramref name="endEndsLine"/>, and otherwise throws.
    /// </summary>
    private async ValueTask<string?> ReadLineAsync(bool useAsync, bool endEndsLine, CancellationToken cancellationToken)
    {
        var scanned = 0;
        while (true)
        {
            var newline = Array.IndexOf(_buffer, (byte)'\n', _start + scanned, _end - _start - scanned);
            if (newline >= 0)
            {
                if (newline == _start || _buffer[newline - 1] != (byte)'\r')
                    throw new InvalidDataException("An aws-chunked line does not end with CRLF.");
                var line = Encoding.Latin1.GetString(_buffer, _start, newline - 1 - _start);
                _start = newline + 1;
                return line;
            }

            scanned = _end - _start;
            if (scanned >= MaxLine)
                throw new InvalidDataException("An aws-chunked line is longer than " + MaxLine + " bytes.");
            if (await FillAsync(useAsync, cancellationToken) == 0)
            {
                if (scanned == 0)
                    return null;
                if (!endEndsLine)
                    throw new InvalidDataException("The aws-chunked body ended inside a chunk header.");
                var rest = Encoding.Latin1.GetString(_buffer, _start, scanned);
                _start = _end;
                return rest;
            }
        }
    }

    /// <summary>
    /// Reads more of the body behind what is buffered, moving the unread
    /// bytes to the front first. 0 at the end of the body.
    /// </summary>
    private async ValueTask<int> FillAsync(bool useAsync, CancellationToken cancellationToken)
    {
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }

        var room = _buffer.AsMemory(_end);
        var read = useAsync
            ? await _inner.ReadAsync(room, cancellationToken).ConfigureAwait(false)
            : _inner.Read(room.Span);
        _end += read;
        return read;
    }

    public override void Flush() { }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
            _inner.Dispose();
        _disposed = true;
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
            await _inner.DisposeAsync().ConfigureAwait(false);
        _disposed = true;
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
