/*
 * Recycles float arrays in thirteen queues, one per power of two from 1024 to 4M elements, unless
 * Override sends every call to a supplied ArrayPool. Rent rounds up to a power of two and reuses a
 * queued array or allocates an uninitialized one, so arrays may be longer than asked and hold
 * stale data. Return keeps only arrays of an exact class size, and only while the total held stays
 * within 32 MiB.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Numerics;

namespace OneImage;

/// <summary>
/// Shared recycling for large <see cref="float"/> work buffers. Power-of-two classes, no trimming
/// and a hard ceiling on retained bytes.
/// </summary>
internal static class FloatScratch
{
    private const int MinShift = 10; // 1024 floats
    private const int MaxShift = 22; // 4M floats
    private const long MaxPooledBytes = 32L << 20;
    private static readonly ConcurrentQueue<float[]>[] s_queues = CreateQueues();
    private static long s_pooledBytes;

    /// <summary>When set, every rent and return goes to this pool instead (deterministic tests).</summary>
    public static ArrayPool<float>? Override { get; set; }

    public static long PooledBytes => Interlocked.Read(ref s_pooledBytes);

    public static float[] Rent(int length)
    {
        var pool = Override;
        if (pool is not null)
            return pool.Rent(length);

        var shift = Shift(length);
        // Requests above 4M floats get an exact-length array, and Return will later refuse it.
        if (shift > MaxShift)
            return GC.AllocateUninitializedArray<float>(length);

        if (s_queues[shift - MinShift].TryDequeue(out var array))
        {
            Interlocked.Add(ref s_pooledBytes, -(long)array.Length * sizeof(float));
            return array;
        }

        return GC.AllocateUninitializedArray<float>(1 << shift);
    }

    public static void Return(float[]? array)
    {
        if (array is null)
            return;

        var pool = Override;
        if (pool is not null)
        {
            pool.Return(array);
            return;
        }

        var shift = Shift(array.Length);
        if (shift > MaxShift || array.Length != (1 << shift))
            return; // foreign size: let the GC have it

        var bytes = (long)array.Length * sizeof(float);
        // Reserving the bytes before enqueueing means two concurrent returns cannot both slip
        // under the cap; the one that passes it undoes its add.
        if (Interlocked.Add(ref s_pooledBytes, bytes) > MaxPooledBytes)
        {
            Interlocked.Add(ref s_pooledBytes, -bytes);
            return;
        }

        s_queues[shift - MinShift].Enqueue(array);
    }

    /// <summary>
    /// Rounds up to the exponent of the next power of two, with MinShift as the floor: 1000 gives
    /// 10, 1025 gives 11 and 0 gives 10.
    /// </summary>
    private static int Shift(int length)
        => Math.Max(MinShift, 32 - BitOperations.LeadingZeroCount((uint)(Math.Max(1, length) - 1)));

    private static ConcurrentQueue<float[]>[] CreateQueues()
    {
        var queues = new ConcurrentQueue<float[]>[MaxShift - MinShift + 1];
        for (var i = 0; i < queues.Length; i++)
            queues[i] = new ConcurrentQueue<float[]>();

        return queues;
    }
}
