/*
 * Collects bytes handed out through the IBufferWriter methods and writes them as PNG chunks of the
 * type given at construction, each with length, type, optional sequence number and CRC. A chunk is
 * emitted when Advance brings the buffer to 64 KiB or more, when a span request would not fit, or
 * on an explicit Flush. Dispose only returns the buffer.
 */
using System.Buffers;
using System.Buffers.Binary;
using OneImage.Compression;

namespace OneImage;

/// <summary>Buffers compressed output into IDAT/fdAT chunks of about 64 KiB. When a sequence counter is given, each chunk carries the next sequence number.</summary>
internal sealed class PngChunkWriter(Stream s, uint type, int[] sequence) : IBufferWriter<byte>, IDisposable {
    private const int Target = 64 * 1024;

    private readonly Stream _s = s;
    private readonly uint _type = type;
    private readonly int[] _seq = sequence;
    /// <summary>
    /// 8 KiB of slack over the target lets a write run past it before Advance flushes.
    /// </summary>
    private byte[] _buf = Pools<byte>.Pool.Rent(Target + 8 * 1024);
    private int _len;

    public void Advance(int count) {
        _len += count;
        if (_len >= Target) Flush();
    }

    public Memory<byte> GetMemory(int sizeHint = 0) { Ensure(sizeHint); return _buf.AsMemory(_len); }

    public Span<byte> GetSpan(int sizeHint = 0) { Ensure(sizeHint); return _buf.AsSpan(_len); }

    public void Flush() {
        if (_len == 0) return;
        Span<byte> head = stackalloc byte[12];
        bool seq = _seq != null;
        // With a sequence counter, the length also counts its 4 bytes, and _seq[0] is advanced in
        // place so writers sharing the array continue one numbering.
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)(_len + (seq ? 4 : 0)));
        BinaryPrimitives.WriteUInt32BigEndian(head[4..], _type);
        int hl = 8;
        if (seq) {
            BinaryPrimitives.WriteInt32BigEndian(head[8..], _seq[0]++);
            hl = 12;
        }

        // The CRC covers type, sequence number and data, never the length field.
        uint crc = Crc32.Update(Crc32.Update(0, head[4..hl]), _buf.AsSpan(0, _len));
        _s.Write(head[..hl]);
        _s.Write(_buf, 0, _len);
        Span<byte> tail = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        _s.Write(tail);
        _len = 0;
    }

    public void Dispose() { ContainerIo.Return(ref _buf); }

    private void Ensure(int hint) {
        hint = Math.Max(hint, 1);
        if (_buf.Length - _len >= hint) return;
        Flush();
        // A request larger than the whole buffer gets a bigger pooled buffer after the flush.
        if (_buf.Length < hint) { Pools<byte>.Pool.Return(_buf); _buf = Pools<byte>.Pool.Rent(hint); }
    }
}
