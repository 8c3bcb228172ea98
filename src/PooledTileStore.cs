/*
 * Rounds each request up to a power-of-two size and keeps one concurrent queue of free buffers for
 * each size from 2^12 to 2^22 bytes; larger requests go to the shared byte pool. A returned buffer
 * is queued only while the total held stays within the cap; beyond that it is dropped for the
 * garbage collector.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace OneImage;

/// <summary>A tile store pooling power-of-two buffers from 4 KB to 4 MB, up to 48 MB in total; larger buffers go to the shared byte pool.</summary>
sealed class PooledTileStore : ITileStore
{
    const int MinShift = 12;
    const int MaxShift = 22;
    const long MaxPooledBytes = 48L * 1024 * 1024;

    readonly ConcurrentQueue<byte[]>[] _queues = CreateQueues();
    long _pooledBytes;

    public static PooledTileStore Instance { get; } = new();

    public long PooledBytes => Interlocked.Read(ref _pooledBytes);

    public byte[] Rent(int length, bool clear = false)
    {
        // Shift is the exponent of the rounded size: a length of 5000 gives 13, an 8192-byte
        // buffer, and any length up to 4096, including 0, gives 12.
        var shift = Shift(length);
        if (shift > MaxShift)
        {
            var large = Pools<byte>.Pool.Rent(length);
            if (clear)
                large.AsSpan(0, length).Clear();
            return large;
        }
        byte[] buffer;
        if (_queues[shift - MinShift].TryDequeue(out var pooled))
        {
            Interlocked.Add(ref _pooledBytes, -pooled.Length);
            buffer = pooled;
        }
        else
            buffer = GC.AllocateUninitializedArray<byte>(1 << shift);
        // Only the requested length is cleared; the rest of a larger buffer may still hold old
        // data.
        if (clear)
            buffer.AsSpan(0, length).Clear();
        return buffer;
    }

    public void Return(byte[] buffer)
    {
        var shift = Shift(buffer.Length);
        // Buffers above 4 MB, or not exactly a power of two, go to the shared pool instead of a
        // queue.
        if (shift > MaxShift || buffer.Length != 1 << shift)
        {
            Pools<byte>.Pool.Return(buffer, false);
            return;
        }
        // Reserves the bytes first and undoes the reservation when over the cap, so concurrent
        // returns cannot together push the pool past it.
        if (Interlocked.Add(ref _pooledBytes, buffer.Length) > MaxPooledBytes)
        {
            Interlocked.Add(ref _pooledBytes, -buffer.Length);
            return;
        }
        _queues[shift - MinShift].Enqueue(buffer);
    }

    static int Shift(int length) => Math.Max(MinShift, 32 - BitOperations.LeadingZeroCount((uint)(Math.Max(1, length) - 1)));

    static ConcurrentQueue<byte[]>[] CreateQueues()
    {
        var queues = new ConcurrentQueue<byte[]>[MaxShift - MinShift + 1];
        for (var i = 0; i < queues.Length; i++)
            queues[i] = new ConcurrentQueue<byte[]>();
        return queues;
    }
}
