/*
 * Sends numbered chunks through the given delegate, gathering them into batches when the batch
 * size is above one. A batch goes out highest number first, and its other chunks start together
 * once that one finishes. A semaphore caps chunks held, gathered or in flight, at twice the batch
 * size. Failed chunks are resent by FlushAsync, and the first failure's exception is rethrown by
 * the next AddAsync.
 */
namespace S3LocalServer.Storage.Rennono;

internal sealed class RennonoChunkSender
{
    private readonly Func<int, byte[], Task> _send;
    private readonly int _batch;
    private readonly SemaphoreSlim _room;
    private readonly List<(int Number, byte[] Bytes)> _gathered = [];
    private readonly List<Task> _sending = [];
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte[]> _failed = new();
    private Exception? _why;

    public RennonoChunkSender(Func<int, byte[], Task> send, int batch)
    {
        _send = send;
        // A batch below one is treated as one, and each chunk is then sent straight through.
        _batch = Math.Max(1, batch);
        _room = new SemaphoreSlim(2 * _batch, 2 * _batch);
    }

    public bool HasFailed => !_failed.IsEmpty;

    public async Task AddAsync(int number, byte[] bytes)
    {
        if (_batch == 1)
        {
            await _send(number, bytes);
            return;
        }

        var why = Volatile.Read(ref _why);
        if (why is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(why);

        await _room.WaitAsync();
        _gathered.Add((number, bytes));

        if (_gathered.Count == _batch)
            Launch();
    }

    public async Task FlushAsync()
    {
        Launch();
        await Task.WhenAll(_sending);
        _sending.Clear();

        // Resent one at a time, highest first. A resend that throws leaves that number and every
        // lower one in _failed.
        foreach (var number in _failed.Keys.OrderByDescending(n => n).ToList())
        {
            await _send(number, _failed[number]);
            _failed.TryRemove(number, out _);
        }

        Volatile.Write(ref _why, null);
    }

    public async Task SettleAsync()
    {
        // Gathered chunks are dropped unsent, so their permits are given back here.
        if (_gathered.Count > 0)
            _room.Release(_gathered.Count);
        _gathered.Clear();
        await Task.WhenAll(_sending);
        _sending.Clear();
    }

    private void Launch()
    {
        if (_gathered.Count == 0)
            return;

        // Gathered 5, 3, 4 becomes 5, 4, 3: chunk 5 is sent first, and 4 and 3 start together once
        // it finishes.
        var batch = _gathered.OrderByDescending(c => c.Number).ToArray();
        _gathered.Clear();
        _sending.RemoveAll(t => t.IsCompleted);

        var first = SendAsync(batch[0]);
        _sending.Add(first);

        foreach (var chunk in batch.Skip(1))
            _sending.Add(AfterAsync(first, chunk));
    }

    private async Task AfterAsync(Task first, (int Number, byte[] Bytes) chunk)
    {
        await first;
        await SendAsync(chunk);
    }

    private async Task SendAsync((int Number, byte[] Bytes) chunk)
    {
        try
        {
            await _send(chunk.Number, chunk.Bytes);
        }
        catch (Exception ex)
        {
            _failed[chunk.Number] = chunk.Bytes;
            // Only the first exception is kept, until FlushAsync clears it.
            Interlocked.CompareExchange(ref _why, ex, null);
        }
        finally
        {
            _room.Release();
        }
    }
}
