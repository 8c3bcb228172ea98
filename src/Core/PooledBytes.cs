/*
 * A whole stream copied into one array rented from the byte pool. The array goes back to the pool
 * when the copy is no longer reachable, so holders keep the PooledBytes itself alive, not only its
 * Memory, while they read.
 */
using System.Buffers;

namespace OneImage;

/// <summary>A pooled copy of a stream's remaining bytes.</summary>
internal sealed class PooledBytes
{
    private byte[]? _array;
    private readonly int _length;

    private PooledBytes(byte[] array, int length)
    {
        _array = array;
        _length = length;
    }

    ~PooledBytes()
    {
        var array = Interlocked.Exchange(ref _array, null);
        if (array is not null) Pools<byte>.Pool.Return(array);
    }

    /// <summary>The copied bytes.</summary>
    public ReadOnlyMemory<byte> Memory => _array.AsMemory(0, _length);

    /// <summary>Reads <paramref name="stream"/> to its end.</summary>
    public static PooledBytes CopyFrom(Stream stream)
    {
        byte[] array = Pools<byte>.Pool.Rent(InitialSize(stream));
        int length = 0;
        try
        {
            int read;
            while ((read = stream.Read(array, length, array.Length - length)) > 0)
            {
                length += read;
                if (length == array.Length) array = Grow(array, length);
            }
        }
        catch
        {
            Pools<byte>.Pool.Return(array);
            throw;
        }
        return new PooledBytes(array, length);
    }

    /// <summary>Reads <paramref name="stream"/> to its end asynchronously.</summary>
    public static async Task<PooledBytes> CopyFromAsync(Stream stream, CancellationToken cancellationToken)
    {
        byte[] array = Pools<byte>.Pool.Rent(InitialSize(stream));
        int length = 0;
        try
        {
            int read;
            while ((read = await stream.ReadAsync(array.AsMemory(length), cancellationToken).ConfigureAwait(false)) > 0)
            {
                length += read;
                if (length == array.Length) array = Grow(array, length);
            }
        }
        catch
        {
            Pools<byte>.Pool.Return(array);
            throw;
        }
        return new PooledBytes(array, length);
    }

    /// <summary>The remaining length of a seekable stream (plus one byte to see the end), else 64 KiB.</summary>
    private static int InitialSize(Stream stream) =>
        stream.CanSeek ? (int)Math.Clamp(stream.Length - stream.Position + 1, 1, Array.MaxLength) : 1 << 16;

    private static byte[] Grow(byte[] array, int length)
    {
        if (length >= Array.MaxLength) throw new ImageLimitException("The stream is too large to load.");
        byte[] larger = Pools<byte>.Pool.Rent((int)Math.Min(2L * length, Array.MaxLength));
        array.AsSpan(0, length).CopyTo(larger);
        Pools<byte>.Pool.Return(array);
        return larger;
    }
}
