/*
 * Decodes the blocks of arithmetic-coded JPEG scans (T.81 Annex D and F, with the progressive
 * forms of Annex G). The QM decoder keeps the code register C, the interval A and the bit count
 * CT, and starts lazily, so the first decision of a scan or restart interval reads its two
 * leading bytes. Bytes come through the reader's bit buffer, which unstuffs 0xFF00 and holds a
 * marker as pending; once the data is used up, zero bytes are fed without reading further.
 * Statistics bins are bytes holding the MPS in bit 7 and the state index below it; the DC and AC
 * areas are per conditioning table, and the DC contexts per component.
 */
namespace OneImage.Codecs.Jpeg;

/// <summary>
/// Arithmetic (QM-coder) entropy decoding of one scan's blocks, sequential and progressive, with
/// the DAC conditioning values taken from the tables.
/// </summary>
internal sealed class JpegArithmeticDecoder
{
    private const int DcBins = 64;
    private const int AcBins = 256;
    /// <summary>State 113 is the fixed, never adapted estimate used for signs and correction bits.</summary>
    private const int FixedState = 113;

    /// <summary>Qe values of Table D.2, plus the fixed state.</summary>
    private static readonly ushort[] s_qe =
    {
        0x5A1D, 0x2586, 0x1114, 0x080B, 0x03D8, 0x01DA, 0x00E5, 0x006F, 0x0036, 0x001A, 0x000D, 0x0006, 0x0003, 0x0001,
        0x5A7F, 0x3F25, 0x2CF2, 0x207C, 0x17B9, 0x1182, 0x0CEF, 0x09A1, 0x072F, 0x055C, 0x0406, 0x0303, 0x0240, 0x01B1,
        0x0144, 0x00F5, 0x00B7, 0x008A, 0x0068, 0x004E, 0x003B, 0x002C,
        0x5AE1, 0x484C, 0x3A0D, 0x2EF1, 0x261F, 0x1F33, 0x19A8, 0x1518, 0x1177, 0x0E74, 0x0BFB, 0x09F8, 0x0861, 0x0706,
        0x05CD, 0x04DE, 0x040F, 0x0363, 0x02D4, 0x025C, 0x01F8, 0x01A4, 0x0160, 0x0125, 0x00F6, 0x00CB, 0x00AB, 0x008F,
        0x5B12, 0x4D04, 0x412C, 0x37D8, 0x2FE8, 0x293C, 0x2379, 0x1EDF, 0x1AA9, 0x174E, 0x1424, 0x119C, 0x0F6B, 0x0D51,
        0x0BB6, 0x0A40,
        0x5832, 0x4D1C, 0x438E, 0x3BDD, 0x34EE, 0x2EAE, 0x299A, 0x2516,
        0x5570, 0x4CA9, 0x44D9, 0x3E22, 0x3824, 0x32B4, 0x2E17,
        0x56A8, 0x4F46, 0x47E5, 0x41CF, 0x3C3D, 0x375E,
        0x5231, 0x4C0F, 0x4639, 0x415E, 0x5627, 0x50E7, 0x4B85, 0x5597, 0x504F, 0x5A10, 0x5522, 0x59EB,
        0x5A1D,
    };

    /// <summary>Next state after an MPS renormalization.</summary>
    private static readonly byte[] s_nextMps =
    {
        1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 13,
        15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28,
        29, 30, 31, 32, 33, 34, 35, 9,
        37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50,
        51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 32,
        65, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 78,
        79, 48,
        81, 82, 83, 84, 85, 86, 87, 71,
        89, 90, 91, 92, 93, 94, 86,
        96, 97, 98, 99, 100, 93,
        102, 103, 104, 99, 106, 107, 103, 109, 107, 111, 109, 111,
        FixedState,
    };

    /// <summary>Next state after an LPS.</summary>
    private static readonly byte[] s_nextLps =
    {
        1, 14, 16, 18, 20, 23, 25, 28, 30, 33, 35, 9, 10, 12,
        15, 36, 38, 39, 40, 42, 43, 45, 46, 48, 49, 51, 52, 54,
        56, 57, 59, 60, 62, 63, 32, 33,
        37, 64, 65, 67, 68, 69, 70, 72, 73, 74, 75, 77, 78, 79,
        48, 50, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 61, 61,
        65, 80, 81, 82, 83, 84, 86, 87, 87, 72, 72, 74, 74, 75,
        77, 77,
        80, 88, 89, 90, 91, 92, 93, 86,
        88, 95, 96, 97, 99, 99, 93,
        95, 101, 102, 103, 104, 99,
        105, 106, 107, 103, 105, 108, 109, 110, 111, 110, 112, 112,
        FixedState,
    };

    /// <summary>States whose LPS swaps the sense of the MPS.</summary>
    private static bool Switches(int state) =>
        state is 0 or 14 or 36 or 64 or 80 or 88 or 95 or 105 or 110 or 112;

    private readonly JpegReader _r;
    private readonly JpegTables _t;
    private readonly int _precision;

    private readonly byte[][] _dcStats = new byte[16][];
    private readonly byte[][] _acStats = new byte[16][];
    private byte _fixed = FixedState;
    /// <summary>DC conditioning context per component index: 0, 4, 8, 12 or 16.</summary>
    private int[] _dcContext = Array.Empty<int>();
    private JpegComponent[] _comps = Array.Empty<JpegComponent>();

    private uint _c;
    private int _a, _ct;
    private bool _started, _ended;

    public JpegArithmeticDecoder(JpegReader reader, JpegTables tables, int precision)
    {
        _r = reader;
        _t = tables;
        _precision = precision;
    }

    /// <summary>Sets up the statistics areas the scan's components use, all in their initial state.</summary>
    public void StartScan(JpegComponent[] comps)
    {
        _comps = comps;
        var maxIndex = 0;
        foreach (var c in comps)
        {
            maxIndex = Math.Max(maxIndex, c.Index);
            _dcStats[c.DcTable] ??= new byte[DcBins];
            _acStats[c.AcTable] ??= new byte[AcBins];
        }
        _dcContext = new int[maxIndex + 1];
        Reset();
    }

    /// <summary>
    /// At a restart marker the statistics and contexts return to their initial state and the
    /// decoder starts again on the next interval's bytes; the reader has already consumed the
    /// marker.
    /// </summary>
    public void Restart() => Reset();

    private void Reset()
    {
        foreach (var c in _comps)
        {
            Array.Clear(_dcStats[c.DcTable]);
            Array.Clear(_acStats[c.AcTable]);
            _dcContext[c.Index] = 0;
        }
        _fixed = FixedState;
        _started = false;
        _ended = false;
    }

    // ---- QM decoder ----

    /// <summary>
    /// The next byte of entropy data, unstuffed. A byte made of the reader's padding means the
    /// data has ended: the padding is dropped, leaving the pending marker in place, and zeros
    /// follow from then on.
    /// </summary>
    private int NextByte()
    {
        if (_ended) return 0;
        var b = 0;
        for (var i = 0; i < 8; i++) b = (b << 1) | _r.GetBit();
        if (_r.Overrun)
        {
            _r.ResetBits();
            _ended = true;
            return 0;
        }
        return b;
    }

    /// <summary>INITDEC: two bytes into the code register, A at 1.0 (0x10000).</summary>
    private void Init()
    {
        _c = ((uint)NextByte() << 24) | ((uint)NextByte() << 16);
        _a = 0x10000;
        _ct = 0;
        _started = true;
    }

    /// <summary>Decodes one binary decision with the statistics bin st[i].</summary>
    private int Decode(byte[] st, int i) => Decode(ref st[i]);

    private int Decode(ref byte bin)
    {
        if (!_started) Init();
        var state = bin & 0x7F;
        var mps = bin >> 7;
        int qe = s_qe[state];
        _a -= qe;
        int d;
        if ((int)(_c >> 16) < _a)
        {
            // MPS sub-interval; renormalization is needed only once A drops below 0.75.
            if (_a >= 0x8000) return mps;
            if (_a < qe)
            {
                d = 1 - mps;
                bin = Lps(state, mps);
            }
            else
            {
                d = mps;
                if (state != FixedState) bin = (byte)((mps << 7) | s_nextMps[state]);
            }
        }
        else
        {
            // LPS sub-interval: C drops by A, and A becomes Qe unless the exchange applies.
            _c -= (uint)_a << 16;
            if (_a < qe)
            {
                d = mps;
                if (state != FixedState) bin = (byte)((mps << 7) | s_nextMps[state]);
            }
            else
            {
                d = 1 - mps;
                bin = Lps(state, mps);
            }
            _a = qe;
        }

        // RENORMD: shift until A is at least 0x8000, taking a new byte every eight shifts.
        do
        {
            if (_ct == 0)
            {
                _c |= (uint)NextByte() << 8;
                _ct = 8;
            }
            _a <<= 1;
            _c <<= 1;
            _ct--;
        }
        while (_a < 0x8000);
        return d;
    }

    private static byte Lps(int state, int mps)
    {
        if (state == FixedState) return FixedState;
        if (Switches(state)) mps = 1 - mps;
        return (byte)((mps << 7) | s_nextLps[state]);
    }

    // ---- Blocks ----

    /// <summary>Largest magnitude category bit allowed for the sample precision.</summary>
    private int MagnitudeLimit => 1 << (_precision + 3);

    /// <summary>
    /// One DC difference (F.2.4.1): zero decision, sign, magnitude category and magnitude bits,
    /// with the component's context updated from the L and U bounds of its table.
    /// </summary>
    private int DecodeDcDiff(JpegComponent c)
    {
        var tb = c.DcTable;
        var st = _dcStats[tb];
        var ctx = _dcContext[c.Index];
        if (Decode(st, ctx) == 0)
        {
            _dcContext[c.Index] = 0;
            return 0;
        }

        var sign = Decode(st, ctx + 1);
        var i = ctx + 2 + sign;
        var m = Decode(st, i);
        if (m != 0)
        {
            i = 20;
            while (Decode(st, i) != 0)
            {
                if ((m <<= 1) >= MagnitudeLimit) throw new ImageFormatException("Invalid JPEG arithmetic DC difference.");
                i++;
            }
        }

        // Zero when |diff| <= 2^(L-1), large when |diff| > 2^U, otherwise small; sign picks the
        // positive or negative context of each.
        if (m < (1 << _t.DcL[tb]) >> 1) _dcContext[c.Index] = 0;
        else if (m > (1 << _t.DcU[tb]) >> 1) _dcContext[c.Index] = 12 + sign * 4;
        else _dcContext[c.Index] = 4 + sign * 4;

        var v = m;
        i += 14;
        while ((m >>= 1) != 0)
            if (Decode(st, i) != 0) v |= m;
        v += 1;
        return sign != 0 ? -v : v;
    }

    /// <summary>
    /// AC coefficients k = ss..se (F.2.4.2): end-of-block decision, zero run, sign with the fixed
    /// estimate, then magnitude category and bits, each stored shifted left by al.
    /// </summary>
    private void DecodeAc(Span<short> block, JpegComponent c, int ss, int se, int al, bool store)
    {
        var tb = c.AcTable;
        var st = _acStats[tb];
        var kx = _t.AcKx[tb];
        var zigzag = JpegConstants.Zigzag;
        for (var k = ss; k <= se; k++)
        {
            var i = 3 * (k - 1);
            if (Decode(st, i) != 0) break;  // end of block
            while (Decode(st, i + 1) == 0)
            {
                i += 3;
                if (++k > se) throw new ImageFormatException("Invalid JPEG arithmetic AC run.");
            }

            var sign = Decode(ref _fixed);
            i += 2;
            var m = Decode(st, i);
            if (m != 0 && Decode(st, i) != 0)
            {
                m <<= 1;
                i = k <= kx ? 189 : 217;
                while (Decode(st, i) != 0)
                {
                    if ((m <<= 1) >= MagnitudeLimit) throw new ImageFormatException("Invalid JPEG arithmetic AC coefficient.");
                    i++;
                }
            }

            var v = m;
            i += 14;
            while ((m >>= 1) != 0)
                if (Decode(st, i) != 0) v |= m;
            v += 1;
            if (store) block[zigzag[k]] = (short)((sign != 0 ? -v : v) << al);
        }
    }

    /// <summary>A sequential block; a DC-only component still decodes its AC data but keeps only DC.</summary>
    public void DecodeSequential(Span<short> block, JpegComponent c, bool dcOnly)
    {
        block = block[..64];
        block.Clear();
        c.DcPred += DecodeDcDiff(c);
        block[0] = (short)c.DcPred;
        DecodeAc(block, c, 1, 63, 0, !dcOnly);
    }

    /// <summary>First DC scan of a progressive frame: the prediction shifted left by al.</summary>
    public void DecodeDcFirst(Span<short> block, JpegComponent c, int al)
    {
        c.DcPred += DecodeDcDiff(c);
        block[0] = (short)(c.DcPred << al);
    }

    /// <summary>DC refinement: one correction bit with the fixed estimate.</summary>
    public void DecodeDcRefine(Span<short> block, int al)
    {
        if (Decode(ref _fixed) != 0) block[0] |= (short)(1 << al);
    }

    public void DecodeAcFirst(Span<short> block, JpegComponent c, int ss, int se, int al)
        => DecodeAc(block, c, ss, se, al, true);

    /// <summary>
    /// AC refinement (G.1.3.3): past the last coefficient already nonzero an end-of-block
    /// decision comes first; nonzero coefficients take a correction bit, and zero ones may become
    /// ±(1 &lt;&lt; al) with the sign from the fixed estimate.
    /// </summary>
    public void DecodeAcRefine(Span<short> block, JpegComponent c, int ss, int se, int al)
    {
        var st = _acStats[c.AcTable];
        var zigzag = JpegConstants.Zigzag;
        var p1 = 1 << al;
        var m1 = -1 << al;
        var kex = se;
        for (; kex > 0; kex--)
            if (block[zigzag[kex]] != 0) break;

        for (var k = ss; k <= se; k++)
        {
            var i = 3 * (k - 1);
            if (k > kex && Decode(st, i) != 0) break;  // end of block
            while (true)
            {
                var z = zigzag[k];
                if (block[z] != 0)
                {
                    if (Decode(st, i + 2) != 0)
                        block[z] = (short)(block[z] + (block[z] < 0 ? m1 : p1));
                    break;
                }
                if (Decode(st, i + 1) != 0)
                {
                    block[z] = (short)(Decode(ref _fixed) != 0 ? m1 : p1);
                    break;
                }
                i += 3;
                if (++k > se) throw new ImageFormatException("Invalid JPEG arithmetic AC refinement.");
            }
        }
    }
}
