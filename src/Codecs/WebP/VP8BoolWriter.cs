/*
 * Encodes a sequence of bits, each with a given probability, into a byte stream. _range and
 * _bottom hold the current interval and shift left as it narrows. Whole bytes leave the top of
 * _bottom, and a carry out of _bottom is added back into bytes already written. Bytes collect in
 * _cur, which joins _full once it is filled. Callers write bits, call Finish once, then size a
 * buffer from its result and call CopyTo.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.WebP;

/// <summary>
/// Boolean arithmetic encoder (RFC 6386 §7.3) with carry propagation by
/// backward byte-stuffing. The output is a chain of fixed chunks so growth
/// never copies already-written data and carries can reach into completed
/// chunks without revisiting them.
/// </summary>
internal sealed class VP8BoolWriter
{
    private const int ChunkSize = 1 << 16;

    private readonly List<byte[]> _full = [];
    private int _fullBytes;

    private byte[] _cur;
    private int _pos;

    private uint _range = 255;
    private uint _bottom;
    private int _bitCount = 24;

    /// <summary>
    /// The first chunk is clamped to 64..65536 bytes, so it can be shorter than later chunks;
    /// AddOne therefore uses each chunk's own Length.
    /// </summary>
    public VP8BoolWriter(int capacity = 1024) => _cur = new byte[int.Clamp(capacity, 64, ChunkSize)];

    public int Length => _fullBytes + _pos;

    public void PutBit(int bit, int prob)
    {
        // The interval splits in proportion to prob/256: with range 255 and prob 128, split = 1 +
        // (254*128 >> 8) = 128. A zero keeps the lower part and a one moves bottom up past it.
        var split = 1u + ((_range - 1) * (uint)prob >> 8);
        if (bit != 0)
        {
            _bottom += split;
            _range -= split;
        }
        else
        {
            _range = split;
        }

        // Renormalise by doubling until range is at least 128. A set bit 31 is about to leave
        // _bottom, so it is first carried into the bytes already written.
        while (_range < 128)
        {
            _range <<= 1;
            if ((_bottom & 0x8000_0000) != 0)
            {
                AddOne();
            }

            _bottom <<= 1;
            // _bitCount counts the shifts left before a byte is ready: 24 for the first byte, then
            // 8 for each byte after it. The top byte is emitted and masked off.
            if (--_bitCount == 0)
            {
                Append((byte)(_bottom >> 24));
                _bottom &= 0xff_ffff;
                _bitCount = 8;
            }
        }
    }

    /// <summary>
    /// Writes the most significant bit first, each at the even probability 128.
    /// </summary>
    public void PutLiteral(int value, int bits)
    {
        while (bits-- > 0)
        {
            PutBit(value >> bits & 1, 128);
        }
    }

    /// <summary>
    /// The magnitude comes first and the sign bit after it, so zero is written with a 0 sign.
    /// </summary>
    public void PutSignedLiteral(int value, int bits)
    {
        PutLiteral(int.Abs(value), bits);
        PutBit(value < 0 ? 1 : 0, 128);
    }

    /// <summary>
    /// Flushes the pending bits of bottom, after any final carry, as four more bytes, and returns
    /// the total byte count that CopyTo will write.
    /// </summary>
    public int Finish()
    {
        int n = _bitCount;
        uint bottom = _bottom;
        if ((bottom & (1u << (32 - n))) != 0)
        {
            AddOne();
        }

        bottom <<= n & 7;
        n >>= 3;
        while (--n >= 0)
        {
            bottom <<= 8;
        }

        for (int i = 0; i < 4; i++)
        {
            Append((byte)(bottom >> 24));
            bottom <<= 8;
        }

        return Length;
    }

    /// <summary>
    /// destination must hold at least Length bytes. Full chunks go first, in order, then the used
    /// part of the current chunk.
    /// </summary>
    public void CopyTo(Span<byte> destination)
    {
        foreach (var chunk in _full)
        {
            chunk.CopyTo(destination);
            destination = destination[chunk.Length..];
        }

        _cur.AsSpan(0, _pos).CopyTo(destination);
    }

    /// <summary>
    /// Adds one at the last written byte, moving back across chunk boundaries: ...12 ff ff becomes
    /// ...13 00 00. With nothing written, or only ff bytes, the carry is dropped.
    /// </summary>
    private void AddOne()
    {
        var chunk = _cur;
        int index = _pos;
        int full = _full.Count;
        while (true)
        {
            if (index == 0)
            {
                if (full == 0)
                {
                    return;
                }

                chunk = _full[--full];
                index = chunk.Length;
            }

            if (chunk[--index] != 0xff)
            {
                chunk[index]++;
                return;
            }

            chunk[index] = 0;
        }
    }

    /// <summary>
    /// A filled chunk is moved to _full rather than copied, which keeps its bytes reachable by
    /// AddOne.
    /// </summary>
    private void Append(byte b)
    {
        if (_pos == _cur.Length)
        {
            _full.Add(_cur);
            _fullBytes += _cur.Length;
            _cur = new byte[ChunkSize];
            _pos = 0;
        }

        _cur[_pos++] = b;
    }
}
