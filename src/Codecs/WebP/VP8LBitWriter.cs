/*
 * Packs values lowest bit first into a 64-bit accumulator and spills each completed 32-bit word,
 * little-endian, into a chunk buffer. Full chunks are chained in a list, so large outputs never
 * reallocate one huge array. Reserve can merge everything into one buffer sized for the expected
 * remaining bits. When that size turns out exact, Finish returns that buffer without copying;
 * otherwise it concatenates the chunks and appends the leftover bits.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Little-endian-in-memory bit writer for VP8L.</summary>
internal sealed class VP8LBitWriter
{
    private const int MaxChunk = 1024 * 2 * 8 * 256; // 4 MiB cap; doubles up to here
    private readonly List<byte[]> _full = new();
    private byte[] _buf = new byte[4096];
    private int _len;
    private long _fullBytes;   // total bytes in _full (so Finish size is O(1), not O(chunks))
    /// <summary>
    /// _acc holds _nacc pending bits, lowest first; after each Put, _nacc is below 32.
    /// </summary>
    private ulong _acc;
    private int _nacc;

    public void Put(uint value, int nbits)
    {
        // Bits of value above nbits are not masked off and would land in later positions, so
        // callers must pass values that fit. Because _nacc is below 32 on entry, nbits up to 32
        // fits the 64-bit accumulator.
        _acc |= (ulong)value << _nacc;
        _nacc += nbits;
        if (_nacc >= 32)
        {
            // Each flush writes exactly four bytes. If a Reserve-sized buffer has a length not
            // divisible by four, this can still open a new chunk.
            if (_len + 4 > _buf.Length) NextChunk();
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(_len), (uint)_acc);
            _len += 4;
            _acc >>= 32;
            _nacc -= 32;
        }
    }

    private void NextChunk()
    {
        // Full-size chunk moves as-is (zero copy); partial trim does one copy.
        var full = _len == _buf.Length ? _buf : _buf.AsSpan(0, _len).ToArray();
        _full.Add(full);
        _fullBytes += full.Length;
        _buf = new byte[Math.Min(MaxChunk, _buf.Length * 2)];
        _len = 0;
    }

    /// <summary>Merges everything written so far into one buffer sized for
    /// <paramref name="moreBits"/> further bits, so <see cref="Finish"/> can hand it back
    /// without copying. No-op when that size would exceed Array.MaxLength.</summary>
    public void Reserve(long moreBits)
    {
        // Rounds up to whole bytes. Example: 100 bytes written, 5 pending bits and 20 more bits
        // give (800 + 5 + 20 + 7) >> 3 = 104.
        long total = ((_fullBytes + _len) * 8 + _nacc + moreBits + 7) >> 3;
        if (total <= Array.MaxLength)
        {
            var merged = GC.AllocateUninitializedArray<byte>((int)total);
            int pos = 0;
            foreach (var f in _full) { f.CopyTo(merged, pos); pos += f.Length; }
            _buf.AsSpan(0, _len).CopyTo(merged.AsSpan(pos)); pos += _len;
            // _len now counts every merged byte, and the buffer's spare room is exactly the
            // reserved amount.
            _len = pos;
            _full.Clear(); _fullBytes = 0;
            _buf = merged;
        }
    }

    public byte[] Finish()
    {
        int tailBytes = (_nacc + 7) >> 3;
        // Taken only when no chunks are chained and the written bytes plus the residual bytes fill
        // the buffer exactly, as Reserve sets up when its estimate was exact.
        if (_full.Count == 0 && _len + tailBytes == _buf.Length)
        {
            // Single-chunk fast path (the common case after Reserve): flush the residual in
            // place and hand back the buffer itself.
            for (int i = 0; i < tailBytes; i++) _buf[_len + i] = (byte)(_acc >> (8 * i));
            return _buf;
        }
        var result = new byte[checked(_fullBytes + _len + tailBytes)];
        int pos = 0;
        foreach (var f in _full) { f.CopyTo(result, pos); pos += f.Length; }
        _full.Clear();
        _buf.AsSpan(0, _len).CopyTo(result.AsSpan(pos));
        pos += _len;
        for (int i = 0; i < tailBytes; i++) result[pos + i] = (byte)(_acc >> (8 * i));
        return result;
    }
}
