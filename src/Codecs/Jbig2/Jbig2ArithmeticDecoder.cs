/*
 * The MQ arithmetic decoder of T.88 Annex E over one byte range of the data. Each context is one
 * byte of a caller-owned array, (Qe row << 1) | MPS, so the state tables and the byte input are
 * the JPEG 2000 decoder's, which uses the same coder.
 */
using OneImage.Codecs.Jpx;

namespace OneImage.Codecs.Jbig2;

internal sealed class Jbig2ArithmeticDecoder
{
    private readonly byte[] _data;
    private readonly int _end;
    private uint _c, _a;
    private int _ct, _bp;

    public Jbig2ArithmeticDecoder(byte[] data, int start, int end)
    {
        _data = data;
        _end = Math.Min(end, data.Length);
        _bp = start;
        uint c = (uint)(start >= _end ? 0xFF : data[start]) << 16;
        var b = JpxBlockDecoder.ByteIn(data, start, _end, c);
        _c = b.C << 7;
        _ct = b.Ct - 7;
        _bp = b.Bp;
        _a = 0x8000;
    }

    /// <summary>Decodes one bit in the given context of the array.</summary>
    public int Decode(byte[] cx, int context)
    {
        int state = cx[context];
        uint qe = JpxBlockDecoder.QeByState[state];
        int d;
        _a -= qe;
        if ((_c >> 16) < qe)
        {
            // The lower sub-interval, with conditional exchange.
            if (_a < qe)
            {
                d = state & 1;
                cx[context] = JpxBlockDecoder.NextMps[state];
            }
            else
            {
                d = (state & 1) ^ 1;
                cx[context] = JpxBlockDecoder.NextLps[state];
            }

            _a = qe;
        }
        else
        {
            _c -= qe << 16;
            if ((_a & 0x8000) != 0) return state & 1;
            if (_a < qe)
            {
                d = (state & 1) ^ 1;
                cx[context] = JpxBlockDecoder.NextLps[state];
            }
            else
            {
                d = state & 1;
                cx[context] = JpxBlockDecoder.NextMps[state];
            }
        }

        do
        {
            if (_ct == 0)
            {
                var b = JpxBlockDecoder.ByteIn(_data, _bp, _end, _c);
                _c = b.C;
                _ct = b.Ct;
                _bp = b.Bp;
            }

            _a <<= 1;
            _c <<= 1;
            _ct--;
        }
        while ((_a & 0x8000) == 0);

        return d;
    }
}
