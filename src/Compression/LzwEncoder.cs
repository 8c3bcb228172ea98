/*
 * Compresses bytes into an LZW code stream in GIF or TIFF bit order and writes it in batches to an
 * IBufferWriter. Write may be called repeatedly; the current prefix, the hash dictionary and the
 * partial output byte stay on the instance between calls. The first Write or Finish sends a clear
 * code. Finish flushes the last prefix, the end code and any partial byte, and Write then throws
 * until Reset. Code widths follow a count of the entries the decoder will have made, so both sides
 * switch width at the same code.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace OneImage.Compression;

// Resumable LZW encoder with a hashed dictionary that persists across Write()
// calls: the hash holds prefix->code pairs and is cleared on the clear code, so
// a clear is one fill of the single 64KB table.

internal sealed class LzwEncoder
{
    const int OutSize = 4096;
    const int HashSize = 1 << 14;   // 4096-code table at a <=50% fill factor.

    IBufferWriter<byte> _sink;

    readonly LzwVariant _variant;
    int _minSize, _clear, _eoi, _first;
    readonly int _early;            // TIFF widens a code one emit early
    readonly int _fullAt;           // GIF fills its 4096 entries; TIFF lets a 12-bit code clear
    int _outPos;
    ulong _bitbuf;
    int _bitcount;

    /// <summary>
    /// Keys fit in an int because prefixes stay below 4096 and bytes below 256.
    /// </summary>
    readonly int[] _keys = new int[HashSize];            // prefix << 8 | byte, -1 empty
    readonly ushort[] _vals = new ushort[HashSize];      // dictionary code for the matching key
    readonly byte[] _out = new byte[OutSize];

    int _cur = -1;          // current prefix, -1 until the first byte
    /// <summary>
    /// _dictNext numbers the encoder's entries. _decNext tracks the decoder's table, which lags by
    /// one because the decoder adds no entry for the first code after a clear. _emitted counts
    /// codes since that clear.
    /// </summary>
    int _dictNext, _decNext, _emitted, _codeSize;
    bool _started, _finished;

    public LzwEncoder(IBufferWriter<byte> sink, LzwVariant variant, int minCodeSize = 8)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _variant = variant;
        _early = variant == LzwVariant.Tiff ? 1 : 0;
        _fullAt = variant == LzwVariant.Tiff ? 4094 : 4096;
        Reset(sink, minCodeSize);
    }

    /// <summary>
    /// Keeps the current sink; the next Write or Finish starts a fresh stream with a clear.
    /// </summary>
    public void Reset(int minCodeSize = 8) => Reset(_sink, minCodeSize);

    public void Reset(IBufferWriter<byte> sink, int minCodeSize = 8)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _minSize = Lzw.RootBits(_variant, minCodeSize);
        _clear = 1 << _minSize;
        _eoi = _clear + 1;
        _first = _clear + 2;
        _outPos = 0;
        _bitbuf = 0;
        _bitcount = 0;
        _cur = -1;
        _started = _finished = false;
        ResetTable();
    }

    void ResetTable()
    {
        // Marks every slot empty; codes restart one bit wider than the roots.
        Array.Fill(_keys, -1);
        _dictNext = _first;
        _decNext = _first;
        _emitted = 0;
        _codeSize = _minSize + 1;
    }

    public void Write(ReadOnlySpan<byte> data)
    {
        if (_finished) throw new InvalidOperationException("The stream is already finished.");
        Start();
        // Locals for the loop; _cur is written back at the end and before the throw.
        int prefix = _cur, clear = _clear;
        for (int i = 0; i < data.Length; i++)
        {
            int b = data[i];
            if (b >= clear)
            {
                // Bytes before the bad one stay encoded and their prefix is kept, so the encoder
                // can continue.
                _cur = prefix;
                throw new ArgumentException("A symbol exceeds the range allowed by the minimum code size.", nameof(data));
            }
            // No prefix yet since Reset: the byte becomes the prefix without a lookup.
            if (prefix < 0)
            {
                prefix = b;
                continue;
            }
            int key = prefix << 8 | b;
            // Fibonacci hash: the top 14 bits of the product index the table.
            int h = key * -1640531535 >>> 18;
            while (true)
            {
                int k = _keys[h];
                if (k == key)                       // hit
                {
                    prefix = _vals[h];
                    break;
                }
                if (k < 0)                          // empty: emit prefix, record, continue
                {
                    // The longest match goes out and (prefix, byte) takes the next code, the same
                    // entry the decoder builds from the next code's first byte.
                    Emit(prefix);
                    _keys[h] = key;
                    _vals[h] = (ushort)_dictNext++;
                    // Once the table reaches the size the decoder can follow,
                    // send a clear and start over.
                    if (_dictNext >= _fullAt)
                    {
                        // The clear is written at the current width, before the width and table
                        // are reset.
                        PutCode(_clear);
                        ResetTable();
                    }
                    prefix = b;
                    break;
                }
                h = (h + 1) & (HashSize - 1);   // linear probe with wrap
            }
        }
        _cur = prefix;
    }

    public void Finish()
    {
        if (_finished) return;
        Start();
        // A pending prefix goes out before the end code; Finish with nothing written sends only
        // the clear and end codes.
        if (_cur >= 0) { Emit(_cur); _cur = -1; }
        PutCode(_eoi);
        if (_bitcount > 0)      // TIFF's partial byte is MSB-justified; the tail is zero bits.
        {
            if (_variant == LzwVariant.Tiff) _out[_outPos++] = (byte)(_bitbuf << (8 - _bitcount));
            else _out[_outPos++] = (byte)_bitbuf;
            _bitcount = 0;
            _bitbuf = 0;
        }
        Drain();
        _finished = true;
    }

    void Start()
    {
        if (_started) return;
        _started = true;
        PutCode(_clear);
    }

    // Follows the decoder's table size so the code width grows where the
    // decoder's does; TIFF grows it one code early.
    void Emit(int code)
    {
        PutCode(code);
        // The first code after a clear adds no decoder entry, and at 4096 entries the width stays
        // at 12. With 8-bit roots, GIF grows to 10 bits when _decNext reaches 512 and TIFF at 511.
        if (_emitted > 0 && _decNext < Lzw.MaxCodes)
        {
            _decNext++;
            if (_decNext + _early == (1 << _codeSize) && _codeSize < Lzw.MaxBits) _codeSize++;
        }
        _emitted++;
    }

    // TIFF packs codes most significant bit first, GIF least significant bit first.
    void PutCode(int code)
    {
        if (_variant == LzwVariant.Tiff)
        {
            // Bits above _bitcount are never read again; with 14 bits buffered, the byte sent is
            // bits 13 to 6.
            _bitbuf = (_bitbuf << _codeSize) | (uint)code;
            _bitcount += _codeSize;
            while (_bitcount >= 8)
            {
                _out[_outPos++] = (byte)(_bitbuf >> (_bitcount - 8));
                _bitcount -= 8;
            }
        }
        else
        {
            _bitbuf |= (ulong)code << _bitcount;
            _bitcount += _codeSize;
            while (_bitcount >= 8)
            {
                _out[_outPos++] = (byte)_bitbuf;
                _bitbuf >>= 8;
                _bitcount -= 8;
            }
        }
        // One code adds at most two bytes and Finish at most one more, so an 8-byte margin is
        // enough.
        if (_outPos > OutSize - 8) Drain();   // keeps room for the next code's bytes
    }

    void Drain()
    {
        if (_outPos > 0)
        {
            _sink.Write(_out.AsSpan(0, _outPos));
            _outPos = 0;
        }
    }

    // Convenience for tests and small inputs.
    public static byte[] Compress(ReadOnlySpan<byte> data, LzwVariant variant, int minCodeSize = 8)
    {
        // Starts at half the input size, at least 64; the writer grows as needed.
        var ms = new ArrayBufferWriter<byte>(Math.Max(64, data.Length / 2));
        var e = new LzwEncoder(ms, variant, minCodeSize);
        e.Write(data);
        e.Finish();
        return ms.WrittenSpan.ToArray();
    }
}
