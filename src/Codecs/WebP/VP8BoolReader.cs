/*
 * Decodes boolean values from a VP8 arithmetic-coded partition, each read against an 8-bit
 * probability. Up to seven input bytes at a time sit in a 64-bit value register; _bits marks where
 * the current 8-bit window starts, so a refill is needed only when it drops below zero. GetBit and
 * the static BitLocal run the same coder, the latter on state copied out by Export and written
 * back by Import. The multi-bit readers build on GetBit at probability 128. Init must run before
 * any read.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.WebP;

// RFC 6386 §7 range decoder over a bounded byte slice. Once the input is
// exhausted, one zero byte is supplied and Eof is set.

internal struct VP8BoolReader
{
    byte[] _buf;
    int _pos, _end;
    /// <summary>
    /// The byte compared against split is _value &gt;&gt; _bits; lower bits are input not yet
    /// reached.
    /// </summary>
    ulong _value;
    /// <summary>
    /// Stored minus one, in 127..254 between reads.
    /// </summary>
    uint _range;
    int _bits;      // bit space remains in the 64-bit value register
    bool _eof;

    public bool Eof => _eof;

    /// <summary>
    /// end is exclusive; no byte at or past it is read.
    /// </summary>
    public void Init(byte[] buf, int start, int end)
    {
        _buf = buf; _pos = start; _end = end;
        // RFC 6386 range coder: range starts at 254 (kept minus one), value at
        // 0, and bits at -8 so the first refill loads the value.
        _range = 254; _value = 0; _bits = -8; _eof = false;
        LoadNewBytes();
    }

    // GetBit(probability) consumes a one bit when value/range > probability/256.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetBit(int prob)
    {
        uint range = _range;
        if (_bits < 0) LoadNewBytes();
        int bits = _bits;
        // Range 254 (true 255) and prob 128 give split 127: a window above 127 is a one and leaves
        // true range 127; anything else is a zero with true range 128. From here the local holds
        // the true range.
        uint split = (range * (uint)prob) >> 8;
        int bit;
        if ((uint)(_value >> bits) > split)
        {
            range -= split;
            _value -= ((ulong)(split + 1)) << bits;
            bit = 1;
        }
        else
        {
            range = split + 1;
            bit = 0;
        }
        // Normalize by moving the top bit to bit 7 instead of looping.
        int shift = 7 ^ BitOperations.Log2(range);
        range <<= shift;
        _bits -= shift;
        _range = range - 1;
        return bit;
    }

    public int GetValue(int bits)
    {
        int value = 0;
        while (bits-- > 0) value |= GetBit(0x80) << bits;
        return value;
    }

    public int GetSignedValue(int bits)
    {
        int value = GetValue(bits);
        // Magnitude first, then a sign bit where one means negative.
        return GetBit(0x80) != 0 ? -value : value;
    }

    // Flips `v`'s sign when a bit at probability 128 reports it.
    // Branchless: the arithmetic shift expands the bit to all zeros or all
    // ones, and the xor/subtract conditionally negates.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int GetSigned(int v)
    {
        int mask = -GetBit(0x80);    // GetBit ∈ {0,1}; mask = 0 or -1
        return (v ^ mask) - mask;       // v when not flipped, -v when flipped
    }

    // Exposes the reader's state so callers can keep the hot fields in locals
    // and run `BitLocal` on them directly instead of through `[ref this]`.
    public readonly void Export(out byte[] buf, out int pos, out int end,
                                out ulong value, out uint range, out int bits, out bool eof)
    {
        buf = _buf; pos = _pos; end = _end;
        value = _value; range = _range; bits = _bits; eof = _eof;
    }

    /// <summary>
    /// Writes back state advanced by BitLocal; buf and end are not taken, so the run must use the
    /// exported buffer.
    /// </summary>
    public void Import(int pos, ulong value, uint range, int bits, bool eof)
    {
        _pos = pos; _value = value; _range = range; _bits = bits; _eof = eof;
    }

    // Reads one bit from state handed in as locals (excluding `_buf`/`_end`,
    // which never change). Shares the coder with the instance method; exists
    // so hot loops avoid [ref this] round-trips for the decoder state.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int BitLocal(byte[] buf, ref int pos, int end,
                               ref ulong value, ref uint range, ref int bits, ref bool eof, int prob)
    {
        // The same refill and decode steps as LoadNewBytes and GetBit, applied to the caller's
        // locals.
        uint r = range;
        // Refill fused into the read, same as LoadNewBytes.
        if (bits < 0)
        {
            if (pos + 8 <= end)
            {
                value = (BinaryPrimitives.ReadUInt64BigEndian(buf.AsSpan(pos)) >> 8) | (value << 56);
                pos += 7;
                bits += 56;
            }
            else if (pos < end)
            {
                bits += 8;
                value = (uint)buf[pos++] | (value << 8);
            }
            else if (!eof)
            {
                value <<= 8;
                bits += 8;
                eof = true;
            }
            else
            {
                bits = 0;
            }
        }
        int shift = bits;
        uint split = (r * (uint)prob) >> 8;
        int bit;
        if ((uint)(value >> shift) > split)
        {
            r -= split;
            value -= ((ulong)(split + 1)) << shift;
            bit = 1;
        }
        else
        {
            r = split + 1;
            bit = 0;
        }
        int n = 7 ^ BitOperations.Log2(r);
        r <<= n;
        bits -= n;
        range = r - 1;
        return bit;
    }

    // Reloads the 64-bit value register from the next seven input bytes,
    // shifting the partially decoded value up. At the end of the slice it
    // supplies one zero byte and sets eof; after that bits stays at zero.
    void LoadNewBytes()
    {
        if (_pos + 8 <= _end)
        {
            // Loaded whole and shifted rather than assembled a byte at a time.
            ulong newBits = BinaryPrimitives.ReadUInt64BigEndian(_buf.AsSpan(_pos)) >> 8;
            _pos += 7;
            _value = newBits | (_value << 56);
            _bits += 56;
        }
        else if (_pos < _end)
        {
            _bits += 8; _value = (uint)_buf[_pos++] | (_value << 8);
        }
        else if (!_eof)
        {
            _value <<= 8; _bits += 8; _eof = true;
        }
        else
        {
            _bits = 0;
        }
    }
}
