/*
 * Decodes a code-block's coefficients one bit plane at a time. Decode walks the segments, starts
 * either the MQ arithmetic decoder or a raw bit reader at each segment, and runs the cleanup,
 * significance-propagation and refinement passes in a fixed rotating order. The passes share two
 * arrays. The bordered _flags grid records each coefficient's significance, sign, visited and
 * refined state, plus its neighbors' significance and signs. The _mag array accumulates
 * magnitudes. Each pass copies the MQ state _mq into a local and stores it back at the end, so
 * passes run strictly one after another.
 */
using System;
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// EBCOT T1 tier-1 block decoder: the MQ arithmetic decoder and the three-pass
/// bit-plane loops (Annex D of ITU-T T.800). The MQ state tables are
/// generated at startup from the canonical Qe table.
/// </summary>
internal sealed class JpxBlockDecoder
{
    // ───────────────── MQ state tables (Annex E) ─────────────────
    // 94 compact states: state = (entry << 1) | mps, where "entry" indexes the
    // 47-row Qe table below.

    private static readonly ushort[] Qe =
    {
        0x5601, 0x3401, 0x1801, 0x0AC1, 0x0521, 0x0221, 0x5601,
        0x5401, 0x4801, 0x3801, 0x3001, 0x2401, 0x1C01, 0x1601, 0x5601,
        0x5401, 0x5101, 0x4801, 0x3801, 0x3401, 0x3001, 0x2801, 0x2401,
        0x2201, 0x1C01, 0x1801, 0x1601, 0x1401, 0x1201, 0x1101, 0x0AC1, 0x09C1,
        0x08A1, 0x0521, 0x0441, 0x02A1, 0x0221, 0x0141, 0x0111, 0x0085,
        0x0049, 0x0025, 0x0015, 0x0009, 0x0005, 0x0001, 0x5601,
    };

    /// <summary>
    /// Next Qe row after an MPS decision, indexed by the current row; BuildNext turns it into
    /// compact-state form.
    /// </summary>
    private static readonly byte[] Nmps =
    {
        1, 2, 3, 4, 5, 38, 7, 8, 9, 10, 11, 12, 13, 29, 15, 16, 17, 18, 19, 20,
        21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38,
        39, 40, 41, 42, 43, 44, 45, 45, 46,
    };

    /// <summary>
    /// Next Qe row after an LPS decision, indexed by the current row.
    /// </summary>
    private static readonly byte[] Nlps =
    {
        1, 6, 9, 12, 29, 33, 6, 14, 14, 14, 17, 18, 20, 21, 14, 14, 15, 16, 17,
        18, 19, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34,
        35, 36, 37, 38, 39, 40, 41, 42, 43, 46,
    };

    /// <summary>
    /// Rows whose LPS transition also inverts the MPS bit in BuildNext.
    /// </summary>
    private static readonly bool[] Switch =
    {
        true, false, false, false, false, false, true, false, false, false, false,
        false, false, false, true, false, false, false, false, false, false,
        false, false, false, false, false, false, false, false, false, false,
        false, false, false, false, false, false, false, false, false, false,
        false, false, false, false, false, false,
    };

    /// <summary>
    /// Lets a compact state index Qe directly: both MPS variants of a row share one Qe, so states 8
    /// and 9 both read Qe[4]. The table has 128 entries so any state masked with 0x7F stays in
    /// range; entries past 93 stay zero.
    /// </summary>
    private static ushort[] BuildQe()
    {
        var q = new ushort[128];
        for (int i = 0; i < 94; i++) q[i] = Qe[i >> 1];
        return q;
    }

    internal static readonly ushort[] QeByState = BuildQe();

    /// <summary>
    /// Builds NextMps or NextLps in compact form by shifting the next row left and keeping the
    /// current MPS bit, or on the LPS side inverting it where Switch marks the row. Example: state
    /// 1 (row 0, MPS 1) after an LPS goes to row Nlps[0] = 1 with MPS 0, compact state 2.
    /// </summary>
    private static byte[] BuildNext(bool lps)
    {
        var t = new byte[128];
        for (int i = 0; i < 94; i++)
        {
            int s = i >> 1, mps = i & 1;
            t[i] = lps
                ? (byte)((Nlps[s] << 1) | (Switch[s] ? mps ^ 1 : mps))
                : (byte)((Nmps[s] << 1) | mps);
        }
        return t;
    }

    internal static readonly byte[] NextMps = BuildNext(false);
    internal static readonly byte[] NextLps = BuildNext(true);

    // ───────────────── zero-coding context tables ─────────────────
    // `f` packs the eight neighbor significance bits: N=1 S=2 W=4 E=8 NW=16
    // NE=32 SW=64 SE=128.

    private static byte[] BuildSigContexts(int kind)
    {
        // Maps each neighbor pattern to a zero-coding context 0..8 from the counts of significant
        // horizontal (h), vertical (v) and diagonal (d) neighbors. Example: W, N and NE set gives
        // h=1, v=1, d=1, so kind 0 yields 7 and kind 2 (hv=2, d=1) yields 5.
        var t = new byte[256];
        for (int f = 0; f < 256; f++)
        {
            int h = ((f & 4) != 0 ? 1 : 0) + ((f & 8) != 0 ? 1 : 0);           // W,E
            int v = ((f & 1) != 0 ? 1 : 0) + ((f & 2) != 0 ? 1 : 0);           // N,S
            int d = ((f & 16) != 0 ? 1 : 0) + ((f & 32) != 0 ? 1 : 0)
                  + ((f & 64) != 0 ? 1 : 0) + ((f & 128) != 0 ? 1 : 0);        // diagonals
            int ctx;
            if (kind == 2) // HH
            {
                int hv = h + v;
                ctx = d >= 3 ? 8 : d == 2 ? (hv >= 1 ? 7 : 6)
                    : d == 1 ? (hv >= 2 ? 5 : hv == 1 ? 4 : 3)
                           : (hv >= 2 ? 2 : hv == 1 ? 1 : 0);
            }
            else
            {
                int a = kind == 0 ? h : v;   // LL/LH context (HL transposes)
                int b = kind == 0 ? v : h;
                ctx = a == 2 ? 8
                    : a == 1 ? (b >= 1 ? 7 : d >= 1 ? 6 : 5)
                    : b == 2 ? 4
                    : b == 1 ? 3
                    : d >= 2 ? 2
                    : d == 1 ? 1 : 0;
            }
            t[f] = (byte)ctx;
        }
        return t;
    }

    // sgn ∈ 0..255: bits N=1 S=2 W=4 E=8 significant, bit4+ sign (1 = negative).
    private static readonly byte[] SigCtxLlLh = BuildSigContexts(0);
    private static readonly byte[] SigCtxHl = BuildSigContexts(1);
    private static readonly byte[] SigCtxHh = BuildSigContexts(2);

    /// <summary>
    /// Sign-coding context + xor bit per sgn state, built from Table D.3.
    /// </summary>
    private static byte[] BuildSignContexts()
    {
        var t = new byte[256];
        for (int sgn = 0; sgn < 256; sgn++)
        {
            // Combines two opposite neighbors: a significant one adds +1, or −1 when its sign bit
            // (the significance bit shifted up by four) is set; clamping makes one positive and
            // one negative neighbor cancel to 0.
            int Contribution(int bitA, int bitB)
            {
                int c = 0;
                if ((sgn & bitA) != 0) c += (sgn & (bitA << 4)) != 0 ? -1 : 1;
                if ((sgn & bitB) != 0) c += (sgn & (bitB << 4)) != 0 ? -1 : 1;
                return Math.Clamp(c, -1, 1);
            }

            int hc = Contribution(1, 2); // N,S
            int vc = Contribution(4, 8); // W,E
            int ctx;
            int spb = 0;
            // The five contexts 9..13 follow from the pair (vc, hc); a negative vc mirrors the
            // positive case and sets the predicted bit spb.
            if (vc == 1)
            {
                ctx = hc == 1 ? 13 : (hc == 0 ? 12 : 11);
            }
            else if (vc == 0)
            {
                ctx = hc == 0 ? 9 : 10;
                spb = hc == -1 ? 1 : 0;
            }
            else
            {
                ctx = hc == 1 ? 11 : (hc == 0 ? 12 : 13);
                spb = 1;
            }
            // Context in the low bits, xor bit in bit 7, unpacked by DecodeSign. Example: only E
            // significant and negative gives vc=−1, hc=0, so context 12 with xor bit 1.
            t[sgn] = (byte)(ctx | (spb << 7));
        }
        return t;
    }

    private static readonly byte[] SignCtx = BuildSignContexts();

    // ───────────────── MQ decoder state ─────────────────

    private struct Mq
    {
        /// <summary>
        /// C is the code register whose upper half is compared with Qe, A the interval width, kept
        /// at or above 0x8000 between decisions, Ct the bits left before another byte is needed, Bp
        /// the index of the last byte taken.
        /// </summary>
        public uint C, A;
        public int Ct;
        public int Bp;
    }

    /// <summary>
    /// Bundles the three values ByteIn changes so it can stay static and return them together.
    /// </summary>
    internal readonly record struct ByteInResult(uint C, int Ct, int Bp);

    /// <summary>
    /// Compact state per context, (row &lt;&lt; 1) | MPS; indexes 0..18 are used and every access
    /// masks with 31.
    /// </summary>
    private readonly byte[] _cx = new byte[32];

    private ushort[] _flags = Array.Empty<ushort>(); // significance / visited / sgn working array
    private int[] _mag = Array.Empty<int>();         // magnitude accumulator
    private int[] _result = Array.Empty<int>();      // signed coefficients
    private byte[] _buf = Array.Empty<byte>();
    /// <summary>
    /// End of the current segment's byte range, shared by the MQ and raw readers; reads at or past
    /// it yield 0xFF.
    /// </summary>
    private int _end;
    private Mq _mq;
    /// <summary>
    /// Read position for raw mode only; the MQ decoder keeps its own in _mq.Bp.
    /// </summary>
    private int _bp;
    private int _rawByte, _rawBits;
    private int _w, _h, _stride;
    /// <summary>
    /// When set, SetSignificant leaves the row above a stripe's first row unmarked.
    /// </summary>
    private bool _causal;

    /// <summary>
    /// Valid after Decode; limited to w*h because the arrays are reused and may be larger.
    /// </summary>
    public ReadOnlySpan<int> Result => _result.AsSpan(0, _w * _h);

    /// <summary>Number of coding passes performed (compressed-data candidate count).</summary>
    public int PassesDecoded { get; private set; }

    /// <summary>
    /// Decode a code-block from its (already MQ-terminated) concatenated segment
    /// data. The result is the signed quantized coefficient set; dequantization
    /// happens at the tile level.
    /// </summary>
    public void Decode(byte[] data, ReadOnlySpan<JpxSegment> segments, int w, int h,
                       int bitPlanes, int orient, int style)
    {
        // The product is formed in long so it cannot overflow before the check; passing it also
        // keeps w*h within int range below.
        if (w < 0 || h < 0 || ((long)w + 2) * ((long)h + 2) > Array.MaxLength)
            throw new ArgumentOutOfRangeException(w < 0 ? nameof(w) : nameof(h));
        _w = w;
        _h = h;
        _stride = w + 2;
        int size = (w + 2) * (h + 2);
        // Buffers grow only when too small and are otherwise reused, then cleared to the current
        // size; the one-entry border on every side lets neighbor updates at edges skip bounds
        // checks.
        if (_flags.Length < size) _flags = new ushort[size];
        Array.Clear(_flags, 0, size);
        if (_mag.Length < w * h)
        {
            _mag = new int[w * h];
            _result = new int[w * h];
        }
        Array.Clear(_mag, 0, w * h);

        _causal = (style & 0x08) != 0;
        bool bypass = (style & 0x01) != 0;
        bool resetCx = (style & 0x02) != 0;
        bool segSym = (style & 0x20) != 0;

        byte[] sigCtx = orient switch
        {
            1 => SigCtxHl,          // HL
            3 => SigCtxHh,          // HH
            _ => SigCtxLlLh,        // LL / LH
        };

        ResetContexts();
        _buf = data;

        // passtype counts passes across all segments; (passtype + 2) % 3 is 2 for cleanup, 0 for
        // significance propagation and 1 for refinement, so decoding opens with a cleanup.
        int passtype = 0;
        int bpno = bitPlanes - 1;
        PassesDecoded = 0;

        bool stop = false;
        foreach (var seg in segments)
        {
            // A segment with no passes is skipped without reinitializing any reader.
            if (seg.Passes <= 0) continue;

            // Raw mode is chosen once per segment from the type of its first pass: only with
            // bypass, from passtype 10 on, and not when the segment opens with a cleanup.
            int term = (passtype + 2) % 3;
            bool raw = bypass && passtype >= 10 && term != 2;
            // Offsets are clamped into data, so a segment partly or wholly outside it shrinks or
            // becomes empty, and its missing bytes read as 0xFF.
            int segStart = Math.Clamp(seg.Offset, 0, data.Length);
            int segEnd = (int)Math.Clamp((long)seg.Offset + seg.Length, segStart, data.Length);
            if (raw) RawInit(segStart, segEnd);
            else MqInit(segStart, segEnd);

            for (int sp = 0; sp < seg.Passes; sp++)
            {
                // Example with bitPlanes 3: passtype 0 is cleanup on plane 2, passtypes 1..3 run
                // on plane 1, 4..6 on plane 0, and passtype 7 gives −1, ending decoding and
                // ignoring any remaining passes and segments.
                int bpp = bpno - (passtype + 2) / 3;
                if (bpp < 0)
                {
                    stop = true;
                    break;
                }

                switch ((passtype + 2) % 3)
                {
                    case 0: SigProp(bpp, raw, sigCtx); break;
                    case 1: MagRef(bpp, raw); break;
                    default:
                        Cleanup(bpp, sigCtx);
                        if (segSym)
                        {
                            // segmentation symbol: 1010 under the UNIFORM context
                            MqBit(CtxUniform); MqBit(CtxUniform); MqBit(CtxUniform); MqBit(CtxUniform);
                        }
                        break;
                }

                PassesDecoded++;
                // With this option every context returns to its initial state after each pass,
                // whatever its type.
                if (resetCx) ResetContexts();
                passtype++;
            }

            if (stop) break;
        }

        // Apply signs: magnitude → signed integer.
        var flags = _flags;
        var mags = _mag;
        var result = _result;
        for (int y = 0; y < h; y++)
        {
            int fi = (y + 1) * _stride + 1;
            int oi = y * w;
            for (int x = 0; x < w; x++)
            {
                int m = mags[oi + x];
                // Bit 15 of a coefficient's own flag is its sign, set by SetSignificant;
                // coefficients never found significant keep magnitude 0.
                result[oi + x] = (flags[fi + x] & (SgnN << 7)) != 0 ? -m : m;
            }
        }
    }

    /// <summary>
    /// Per-coefficient flag layout: bits 0..7 neighbor significance, 8..11 signs of the orthogonal
    /// neighbors, then significant, visited in this plane, refined at least once, and bit 15 the
    /// coefficient's own sign.
    /// </summary>
    private const int SigN = 1, SigS = 2, SigW = 4, SigE = 8,
                      SigNW = 16, SigNE = 32, SigSW = 64, SigSE = 128,
                      SgnN = 256, SgnS = 512, SgnW = 1024, SgnE = 2048,
                      Sig = 1 << 12, Visited = 1 << 13, Refined = 1 << 14;
    private const int NeighborMask = SigN | SigS | SigW | SigE | SigNW | SigNE | SigSW | SigSE;

    /// <summary>
    /// These follow the zero-coding (0..8), sign (9..13) and refinement (14..16) contexts.
    /// </summary>
    private const int CtxRun = 17;
    private const int CtxUniform = 18;

    private void ResetContexts()
    {
        Array.Clear(_cx);
        _cx[0] = 8;                   // zero-coding: state 4 (index 8 of the compact tables)
        _cx[CtxRun] = 6;              // run-length: state 3
        _cx[CtxUniform] = 46 << 1;    // uniform: state 46
    }

    // T.800 §D.6: the INITDEC start reads one byte eagerly even for zero-length
    // data — this feeds the synthetic 0xFF + byte-stuffed 0 pair that terminates
    // a non-byte-aligned stream.
    private void MqInit(int start, int end)
    {
        _end = end;
        int curByte = start >= end ? 0xFF : _buf[start];
        uint c = (uint)curByte << 16;
        var cx = ByteIn(_buf, start, end, c);
        // ByteIn has already added the following byte; shifting by 7 with Ct − 7 consumes seven
        // bits at once, and A starts at 0x8000.
        _mq = new Mq { C = cx.C << 7, Ct = cx.Ct - 7, Bp = cx.Bp, A = 0x8000 };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ByteInResult ByteIn(byte[] buf, int bp, int end, uint c)
    {
        int cur = bp >= end ? 0xFF : buf[bp];
        if (cur == 0xFF)
        {
            int b1 = bp + 1 >= end ? 0xFF : buf[bp + 1];
            // A byte above 0x8F after 0xFF is not consumed: the register gets 0xFF00 and the
            // position stays, so every later call repeats this path and the decoder sees only one
            // bits.
            if (b1 > 0x8F) return new ByteInResult(c + 0xFF00, 8, bp);
            // Otherwise the byte after 0xFF carries seven bits, hence the shift by 9 and Ct of 7.
            return new ByteInResult(c + ((uint)b1 << 9), 7, bp + 1);
        }
        bp++;
        int next = bp >= end ? 0xFF : buf[bp];
        return new ByteInResult(c + ((uint)next << 8), 8, bp);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Bit(ref Mq m, byte[] cx, int ctx, byte[] buf, int end)
    {
        // The low bit of the state is the MPS symbol, the rest the compact Qe row.
        int cxv = cx[ctx & 31];
        uint qe = QeByState[cxv & 0x7F];
        uint a = m.A - qe;
        uint c = m.C;
        int d;

        // Upper half of C below Qe selects the Qe sub-interval; under conditional exchange it
        // counts as the MPS when A − Qe is smaller than Qe, else as the LPS, and A becomes Qe
        // before renormalizing.
        if ((c >> 16) < qe)
        {
            if (a < qe)
            {
                d = cxv & 1;
                cx[ctx & 31] = NextMps[cxv & 0x7F];
            }
            else
            {
                d = (cxv & 1) ^ 1;
                cx[ctx & 31] = NextLps[cxv & 0x7F];
            }
            a = qe;
        }
        else
        {
            c -= qe << 16;
            // Upper sub-interval with A still at or above 0x8000: the MPS is returned with no
            // state change and no renormalization.
            if ((a & 0x8000) != 0)
            {
                m.A = a;
                m.C = c;
                return cxv & 1;
            }
            // A fell below 0x8000; exchanging again, an A smaller than Qe makes this the LPS.
            if (a < qe)
            {
                d = (cxv & 1) ^ 1;
                cx[ctx & 31] = NextLps[cxv & 0x7F];
            }
            else
            {
                d = cxv & 1;
                cx[ctx & 31] = NextMps[cxv & 0x7F];
            }
        }

        // renormalization
        int ct = m.Ct;
        // Doubles A and C until bit 15 of A is set, fetching a byte through ByteIn whenever Ct
        // reaches zero.
        do
        {
            if (ct == 0)
            {
                var b = ByteIn(buf, m.Bp, end, c);
                c = b.C;
                ct = b.Ct;
                m.Bp = b.Bp;
            }
            a <<= 1;
            c <<= 1;
            ct--;
        } while ((a & 0x8000) == 0);
        m.A = a;
        m.C = c;
        m.Ct = ct;
        return d;
    }

    /// <summary>
    /// Works on _mq directly, so it must not run while a pass holds a local copy; Decode calls it
    /// only after Cleanup has stored its state back.
    /// </summary>
    private int MqBit(int ctx) => Bit(ref _mq, _cx, ctx, _buf, _end);

    // ───────────────── RAW (bypass) bit source ─────────────────

    private void RawInit(int start, int end)
    {
        _bp = start;
        _end = end;
        _rawByte = 0;
        _rawBits = 0;
    }

    /// <summary>
    /// Returns bits most significant first; the byte after an 0xFF yields only its seven low bits,
    /// and past the segment end every bit is 1.
    /// </summary>
    private int RawBit()
    {
        if (_rawBits == 0)
        {
            int prev = _rawByte;
            _rawByte = _bp >= _end ? 0xFF : _buf[_bp++];
            _rawBits = prev == 0xFF ? 7 : 8;
        }
        _rawBits--;
        return (_rawByte >> _rawBits) & 1;
    }

    // ───────────────── significance propagation ─────────────────

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SetSignificant(ushort[] f, int s, bool causal, int fi, int neg, int y)
    {
        // Marks the coefficient significant with its sign in bit 15, then tells each neighbor from
        // its own side: fi − 1 gets SigE, the row below gets SigN, and so on. Signs go only to the
        // four orthogonal neighbors.
        int sn = neg != 0 ? 1 : 0;
        f[fi] |= (ushort)(Sig | (sn << 15));
        f[fi - 1] |= (ushort)(SigE | (sn * SgnE));
        f[fi + 1] |= (ushort)(SigW | (sn * SgnW));
        f[fi + s] |= (ushort)(SigN | (sn * SgnN));
        f[fi + s - 1] |= SigNE;
        f[fi + s + 1] |= SigNW;
        // In causal mode a stripe's first row (y a multiple of 4) leaves the row above unmarked,
        // so the stripe above never sees it.
        if (!causal || (y & 3) != 0)
        {
            f[fi - s] |= (ushort)(SigS | (sn * SgnS));
            f[fi - s - 1] |= SigSE;
            f[fi - s + 1] |= SigSW;
        }
    }

    /// <summary>
    /// Decodes a sign bit: sign context and predicted bit from the significance
    /// and signs of the coefficient's four orthogonal neighbors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int DecodeSign(ref Mq m, byte[] cx, int f, byte[] buf, int end)
    {
        // neighborhood → (ctx, xorbit), packed: ctx = low bits, xorbit = hi bit.
        int neigh = (f & (SigN | SigS | SigW | SigE))
                  | ((f >> 4) & ((SgnN | SgnS | SgnW | SgnE) >> 4));
        // Packs the four orthogonal significance bits into bits 0..3 and their signs, moved down
        // from bits 8..11, into bits 4..7, the index layout of SignCtx.
        int packed = SignCtx[neigh];
        // Xoring with the predicted bit gives 1 for a negative coefficient.
        return Bit(ref m, cx, packed & 15, buf, end) ^ (packed >> 7);
    }

    private void SigProp(int bp, bool raw, byte[] sigCtx)
    {
        var flags = _flags;
        var mags = _mag;
        var cx = _cx;
        var buf = _buf;
        int end = _end;
        bool causal = _causal;
        // Local copy of the MQ state, stored back at the end; without that the next pass would
        // resume from a stale state.
        var m = _mq;
        int w = _w, h = _h, s = _stride;

        // Stripes of four rows, scanned column by column and top to bottom within each column; a
        // shorter last stripe is never column-skipped.
        for (int k = 0; k < h; k += 4)
        {
            int kmax = Math.Min(k + 4, h);
            for (int i = 0; i < w; i++)
            {
                int fi = ((k + 1) * s) + i + 1;

                // Column-skip: with no significant neighbor for any of the four
                // rows, nothing in this column is coded in this pass.
                if (k + 4 <= h && ((flags[fi] | flags[fi + s] | flags[fi + 2 * s] | flags[fi + 3 * s]) & 255) == 0)
                    continue;

                for (int y = k; y < kmax; y++, fi += s)
                {
                    int f = flags[fi];
                    // Only insignificant coefficients with a significant neighbor are coded; flags
                    // are read fresh, so one made significant earlier in this pass makes later
                    // neighbors eligible.
                    if ((f & Sig) != 0 || (f & 255) == 0) continue;

                    // Visited stops MagRef and Cleanup of this plane from coding it again, whether
                    // or not it turns significant.
                    flags[fi] |= Visited;

                    if ((raw ? RawBit() : Bit(ref m, cx, sigCtx[f & 255], buf, end)) == 0) continue;

                    int neg = raw ? RawBit() : DecodeSign(ref m, cx, f, buf, end);
                    SetSignificant(flags, s, causal, fi, neg, y);
                    // Magnitudes are kept doubled: plane bp sits at bit bp+1 with a trailing one
                    // at bit bp. Example: significant at bp 3 stores 24.
                    mags[(y * w) + i] = 3 << bp;
                }
            }
        }
        _mq = m;
    }

    // ───────────────── magnitude refinement ─────────────────

    private void MagRef(int bp, bool raw)
    {
        var flags = _flags;
        var mags = _mag;
        var cx = _cx;
        var buf = _buf;
        int end = _end;
        var m = _mq;
        int w = _w, h = _h, s = _stride;
        // After refinement at plane bp the value is twice the decoded magnitude plus 2^bp.
        int one = 1 << bp;
        int clear = one << 1; // 2^(bp+1)

        for (int k = 0; k < h; k += 4)
        {
            int kmax = Math.Min(k + 4, h);
            for (int i = 0; i < w; i++)
            {
                int fi = ((k + 1) * s) + i + 1;
                // Column-skip: no significant coefficient in the column ⇒
                // nothing to refine here on this pass.
                if (k + 4 <= h && ((flags[fi] | flags[fi + s] | flags[fi + 2 * s] | flags[fi + 3 * s]) & Sig) == 0)
                    continue;
                for (int y = k; y < kmax; y++, fi += s)
                {
                    int f = flags[fi];
                    // Coefficients made significant by this plane's SigProp are Visited and
                    // skipped; those from earlier passes are refined.
                    if ((f & (Sig | Visited)) != Sig) continue; // significant && !visited

                    // Context 16 after a first refinement, else 15 with any significant neighbor,
                    // else 14.
                    int ctx = (f & Refined) != 0 ? 16 : ((f & 255) != 0 ? 15 : 14);
                    bool bit = raw ? RawBit() == 1 : Bit(ref m, cx, ctx, buf, end) == 1;
                    int idx = y * w + i;
                    // Replaces the old trailing one at bit bp+1 with the decoded bit and sets a
                    // new one at bit bp. Example: 24 refined at bp 2 with bit 1 gives 16 | 8 | 4 =
                    // 28, twice magnitude 12 plus 4.
                    mags[idx] = (mags[idx] & ~clear) | (bit ? clear : 0) | one;
                    flags[fi] |= Refined;
                }
            }
        }
        _mq = m;
    }

    // ───────────────── cleanup ─────────────────

    private void Cleanup(int bp, byte[] sigCtx)
    {
        var flags = _flags;
        var mags = _mag;
        var cx = _cx;
        var buf = _buf;
        int end = _end;
        bool causal = _causal;
        var m = _mq;
        int w = _w, h = _h, s = _stride;
        int orBit = 3 << bp;

        // Four rows at a time per column. A full column whose coefficients are
        // all insignificant, unvisited and without significant neighbors is
        // first coded with the run-length context; the rows after the first
        // significant one are then decoded one by one.
        for (int k = 0; k < h; k += 4)
        {
            int kmax = Math.Min(k + 4, h);
            for (int i = 0; i < w; i++)
            {
                int k2 = k;
                int fi = ((k + 1) * s) + i + 1;

                // Run-length mode needs a full stripe whose four coefficients are insignificant,
                // unvisited and without significant neighbors.
                if (k + 4 <= h && ((flags[fi] | flags[fi + s] | flags[fi + 2 * s] | flags[fi + 3 * s]) & (Sig | Visited | NeighborMask)) == 0)
                {
                    // column run-length check
                    if (Bit(ref m, cx, CtxRun, buf, end) == 0) continue;

                    // Operands are evaluated left to right, so the first uniform bit is the high
                    // bit: bits 1, 0 select row k + 2, and the rows above it stay insignificant.
                    int col = Bit(ref m, cx, CtxUniform, buf, end) << 1 | Bit(ref m, cx, CtxUniform, buf, end);
                    k2 = k + col;
                    int rfi = fi + col * s;
                    // All of this coefficient's neighbors are insignificant, so the sign uses
                    // context 9 with no xor bit.
                    int neg = DecodeSign(ref m, cx, flags[rfi], buf, end);
                    SetSignificant(flags, s, causal, rfi, neg, k2);
                    mags[k2 * w + i] = orBit;
                    k2++;
                    // Normal coding resumes at the row below, whose flags already show the new
                    // significant neighbor.
                    fi = rfi + s;
                }

                for (; k2 < kmax; k2++, fi += s)
                {
                    ref ushort fref = ref flags[fi];
                    int f = fref;
                    // Coefficients already significant or coded by SigProp are skipped, and
                    // Visited is cleared here so the next plane starts unmarked.
                    if ((f & (Sig | Visited)) != 0)
                    {
                        fref = (ushort)(f & ~Visited);
                        continue;
                    }

                    if (Bit(ref m, cx, sigCtx[f & 255], buf, end) == 0) continue;

                    int neg = DecodeSign(ref m, cx, f, buf, end);
                    SetSignificant(flags, s, causal, fi, neg, k2);
                    mags[k2 * w + i] = orBit;
                }
            }
        }
        _mq = m;
    }
}
