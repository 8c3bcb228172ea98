/*
 * Stages encoded strip data in memory while the encoder still has to size the directory that
 * precedes it. Bytes arrive through the IBufferWriter methods or Write and fill pooled chunks of
 * 1 MiB (or larger when a single span request asks for more); a chunk that cannot serve the next
 * request is closed at its current length and a new one is rented. WrittenCount is the total
 * staged so far, the offset the next byte will take. WriteTo copies every chunk, in order, to a
 * stream, and Dispose returns the chunks to the pool.
 */
using System.Buffers;

namespace OneImage.Codecs.Tiff;

internal sealed class TiffChunkSink : IBufferWriter<byte>, IDisposable
{
    private const int ChunkSize = 1 << 20;

    /// <summary>Closed chunks with the number of bytes used in each.</summary>
    private readonly List<(byte[] Buffer, int Length)> _full = [];
    private byte[]? _current;
    private int _used;
    /// <summary>Bytes held by the closed chunks.</summary>
    private long _fullBytes;

    /// <summary>Total bytes staged, counting the closed chunks and the used part of the current one.</summary>
    public long WrittenCount => _fullBytes + _used;

    /// <summary>Marks bytes written into the span last handed out as used.</summary>
    public void Advance(int count) => _used += count;

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        Ensure(sizeHint);
        return _current.AsMemory(_used);
    }

    public Span<byte> GetSpan(int sizeHint = 0)
    {
        Ensure(sizeHint);
        return _current.AsSpan(_used);
    }

    /// <summary>Appends the bytes, spilling into new chunks as each one fills.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            Span<byte> room = GetSpan(1);
            int n = Math.Min(room.Length, data.Length);
            data[..n].CopyTo(room);
            _used += n;
            data = data[n..];
        }
    }

    /// <summary>Writes all staged bytes to the stream in the order they were staged.</summary>
    public void WriteTo(Stream destination)
    {
        foreach (var (buffer, length) in _full)
            destination.Write(buffer, 0, length);
        if (_current is not null && _used > 0)
            destination.Write(_current, 0, _used);
    }

    public void Dispose()
    {
        foreach (var (buffer, _) in _full)
            Pools<byte>.Pool.Return(buffer);
        _full.Clear();
        _fullBytes = 0;
        if (_current is not null)
            Pools<byte>.Pool.Return(_current);
        _current = null;
        _used = 0;
    }

    /// <summary>Makes at least <paramref name="sizeHint"/> bytes (at least one) free in the current chunk.</summary>
    private void Ensure(int sizeHint)
    {
        sizeHint = Math.Max(sizeHint, 1);
        if (_current is not null && _current.Length - _used >= sizeHint) return;
        if (_current is not null)
        {
            // The current chunk is closed as it stands; its free tail is never used.
            if (_used > 0)
            {
                _full.Add((_current, _used));
                _fullBytes += _used;
            }
            else
            {
                Pools<byte>.Pool.Return(_current);
            }
        }
        _current = Pools<byte>.Pool.Rent(Math.Max(ChunkSize, sizeHint));
        _used = 0;
    }
}
