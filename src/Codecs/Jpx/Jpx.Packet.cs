/*
 * Reads packet-header bits most significant first. After a 0xFF byte, the next byte yields only
 * its low 7 bits. Reading past the data sets Overrun and returns zero bits instead of throwing, so
 * callers must check Overrun.
 */
using System;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// Reader for the packet headers of a JPEG 2000 tile-part: big-endian
/// bits with stuffing after any 0xFF byte.
/// </summary>
internal ref struct JpxBitReader
{
    readonly ReadOnlySpan<byte> _data;
    int _pos;
    int _cur;
    int _left;
    bool _lastWasFF;

    public JpxBitReader(ReadOnlySpan<byte> data, int pos)
    {
        _data = data; _pos = pos; _cur = 0; _left = 0; _lastWasFF = false;
        Overrun = false;
    }

    public bool Overrun { get; private set; }
    public int Position => _pos;

    public int Bit()
    {
        if (_left == 0)
        {
            if (_pos >= _data.Length) { Overrun = true; return 0; }
            _cur = _data[_pos++];
            _left = _lastWasFF ? 7 : 8; // stuffing: one ignored bit after FF
            _lastWasFF = _cur == 0xFF;
        }
        _left--;
        return (_cur >> _left) & 1;
    }

    public int Bits(int count)
    {
        int v = 0;
        for (int i = 0; i < count; i++) v = (v << 1) | Bit();
        return v;
    }

    /// <summary>Packet headers end by byte-aligning (skipping the stuffed
    /// bit if the terminating byte was 0xFF).</summary>
    public void Align()
    {
        _left = 0;
        if (_lastWasFF)
        {
            // After a 0xFF byte, the following byte holds only a stuffed bit, so it is skipped.
            if (_pos < _data.Length) _pos++; else Overrun = true;
            _lastWasFF = false;
        }
    }
}
