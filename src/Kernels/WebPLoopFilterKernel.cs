/*
 * Removes blocking between VP8 blocks by filtering the edges of one macroblock in place: first its
 * vertical edges, then its horizontal ones, in luma and in both chroma planes. FilterNormal and
 * FilterSimple run Check on every plane before any sample is written. Horizontal edges load whole
 * rows straight into 16-lane vectors. Vertical edges are transposed so that each column becomes a
 * vector, filtered the same way and transposed back, using SSE2 unpacks when available and a byte
 * loop otherwise. The filters widen bytes to 16-bit lanes, build per-lane masks and pick new or
 * old samples lane by lane, while ReferenceEdge applies the same arithmetic one segment at a time
 * with plain ints.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// VP8 loop filtering for one macroblock: the luma plane is 16x16 and each chroma plane 8x8.
/// The left and top macroblock edges are filtered only when requested, the inner edges every
/// four samples, and all planes are updated in place.
/// </summary>
internal static class WebPLoopFilterKernel
{
    /// <summary>
    /// Normal filter for one macroblock. `limit` sets the edge-activity thresholds, `ilevel` bounds
    /// the differences between neighbouring samples, and `hevThreshold` marks high-variance lanes.
    /// U and V share one offset and stride.
    /// </summary>
    public static void FilterNormal(
        byte[] y, int yo, int ys, byte[] u, byte[] v, int uvo, int uvs,
        bool left, bool top, bool inner, int limit, int ilevel, int hevThreshold)
    {
        // All three planes are validated before anything is filtered, so an out-of-range
        // macroblock throws while every plane is still untouched.
        Check(y, yo, ys, 16, left, top);
        Check(u, uvo, uvs, 8, left, top);
        Check(v, uvo, uvs, 8, left, top);
        // Both thresholds are compared with 4*|p0-q0| + |p1-q1| in 16-bit lanes. For example,
        // limit 10 gives 29 here for the macroblock edges and 21 for the inner edges.
        short edge = (short)(2 * (limit + 4) + 1);
        short interior = (short)(2 * limit + 1);
        short il = (short)ilevel;
        short hev = (short)hevThreshold;
        // Vertical edges are all filtered before any horizontal edge, so the horizontal passes
        // read samples already changed by the vertical ones. Reordering these blocks changes the
        // output.
        if (left)
        {
            VerticalLuma(y, yo, ys, edge, il, hev, true);
            VerticalChroma(u, v, uvo, uvs, edge, il, hev, true);
        }

        if (inner)
        {
            // Inner luma edges are columns 4, 8 and 12; column 0 is the macroblock edge handled
            // above.
            for (int e = 4; e < 16; e += 4)
                VerticalLuma(y, yo + e, ys, interior, il, hev, false);
            // An 8-wide chroma block has a single inner edge at column 4, and U and V are filtered
            // by the same call.
            VerticalChroma(u, v, uvo + 4, uvs, interior, il, hev, false);
        }

        if (top)
        {
            HorizontalLuma(y, yo, ys, edge, il, hev, true);
            HorizontalChroma(u, v, uvo, uvs, edge, il, hev, true);
        }

        if (inner)
        {
            for (int e = 4; e < 16; e += 4)
                HorizontalLuma(y, yo + e * ys, ys, interior, il, hev, false);
            HorizontalChroma(u, v, uvo + 4 * uvs, uvs, interior, il, hev, false);
        }
    }

    /// <summary>
    /// Luma-only filter that changes just p0 and q0 and tests only the edge threshold, so the
    /// interior and variance limits are passed as zero.
    /// </summary>
    public static void FilterSimple(
        byte[] y, int yo, int ys, bool left, bool top, bool inner, int limit)
    {
        // Validates luma only, since this variant never reads the chroma planes.
        Check(y, yo, ys, 16, left, top);
        short edge = (short)(2 * (limit + 4) + 1);
        short interior = (short)(2 * limit + 1);
        if (left)
            VerticalLuma(y, yo, ys, edge, 0, 0, true, simple: true);
        if (inner)
            for (int e = 4; e < 16; e += 4)
                VerticalLuma(y, yo + e, ys, interior, 0, 0, false, simple: true);
        if (top)
            HorizontalLuma(y, yo, ys, edge, 0, 0, true, simple: true);
        if (inner)
            for (int e = 4; e < 16; e += 4)
                HorizontalLuma(y, yo + e * ys, ys, interior, 0, 0, false, simple: true);
    }

    /// <summary>
    /// Throws unless every sample the filters can reach lies inside p. With o=170, stride=40, size
    /// 16, top and left set, start is 170-160-4=6 and end is 170+15*40+15=785, so p needs at least
    /// 786 bytes. A stride below size is rejected too.
    /// </summary>
    private static void Check(byte[] p, int o, int stride, int size, bool left, bool top)
    {
        ArgumentNullException.ThrowIfNull(p);
        // Filtering the top edge reads four rows above o, and filtering the left edge reads four
        // columns to its left.
        long start = o - (top ? 4L * stride : 0) - (left ? 4 : 0);
        long end = o + ((long)size - 1) * stride + size - 1;
        if (stride < size || start < 0 || end >= p.Length)
            throw new ArgumentException("Macroblock lies outside the plane.");
    }

    // the rows above the edge are p3..p0 and the rows from it downwards q0..q3; sixteen columns
    // are filtered at once.
    private static void HorizontalLuma(
        byte[] p, int o, int stride, short t2, short it, short hev, bool mbEdge, bool simple = false)
    {
        var span = p.AsSpan();
        // Each vector holds one 16-sample row, so lane j is column j on both sides of the edge.
        Vector128<byte> p1 = Vector128.Create<byte>(span.Slice(o - 2 * stride, 16));
        Vector128<byte> p0 = Vector128.Create<byte>(span.Slice(o - stride, 16));
        Vector128<byte> q0 = Vector128.Create<byte>(span.Slice(o, 16));
        Vector128<byte> q1 = Vector128.Create<byte>(span.Slice(o + stride, 16));
        if (simple)
        {
            (Vector128<byte> np0, Vector128<byte> nq0) = Simple(p1, p0, q0, q1, t2);
            Vector128.CopyTo(np0, span.Slice(o - stride, 16));
            Vector128.CopyTo(nq0, span.Slice(o, 16));
            return;
        }
        // The outer rows p3, p2, q2 and q3 are needed only by the normal filter's neighbour tests.
        Vector128<byte> p3 = Vector128.Create<byte>(span.Slice(o - 4 * stride, 16));
        Vector128<byte> p2 = Vector128.Create<byte>(span.Slice(o - 3 * stride, 16));
        Vector128<byte> q2 = Vector128.Create<byte>(span.Slice(o + 2 * stride, 16));
        Vector128<byte> q3 = Vector128.Create<byte>(span.Slice(o + 3 * stride, 16));
        Normal(ref p3, ref p2, ref p1, ref p0, ref q0, ref q1, ref q2, ref q3, t2, it, hev, mbEdge);
        // Only a macroblock edge changes p2 and q2, so inner edges skip storing them. p3 and q3
        // are never written back.
        if (mbEdge)
        {
            Vector128.CopyTo(p2, span.Slice(o - 3 * stride, 16));
            Vector128.CopyTo(q2, span.Slice(o + 2 * stride, 16));
        }
        Vector128.CopyTo(p1, span.Slice(o - 2 * stride, 16));
        Vector128.CopyTo(p0, span.Slice(o - stride, 16));
        Vector128.CopyTo(q0, span.Slice(o, 16));
        Vector128.CopyTo(q1, span.Slice(o + stride, 16));
    }

    // eight bytes of a U row and eight of the matching V row: the lower half of each vector
    // carries U, the upper V.
    private static Vector128<byte> Pair(Span<byte> u, Span<byte> v, int o) =>
        Vector128.Create(
            Vector64.Create<byte>(u.Slice(o, 8)),
            Vector64.Create<byte>(v.Slice(o, 8)));

    /// <summary>
    /// Inverse of Pair: the lower eight lanes go to u at o and the upper eight to v.
    /// </summary>
    private static void Split(Vector128<byte> x, Span<byte> u, Span<byte> v, int o)
    {
        Vector64.CopyTo(x.GetLower(), u.Slice(o, 8));
        Vector64.CopyTo(x.GetUpper(), v.Slice(o, 8));
    }

    private static void HorizontalChroma(
        byte[] pu, byte[] pv, int o, int stride, short t2, short it, short hev, bool mbEdge)
    {
        // U and V rows at the same offset share a vector, so one Normal call filters all eight
        // columns of both planes.
        Span<byte> u = pu.AsSpan(), v = pv.AsSpan();
        Vector128<byte> p3 = Pair(u, v, o - 4 * stride), p2 = Pair(u, v, o - 3 * stride),
            p1 = Pair(u, v, o - 2 * stride), p0 = Pair(u, v, o - stride),
            q0 = Pair(u, v, o), q1 = Pair(u, v, o + stride),
            q2 = Pair(u, v, o + 2 * stride), q3 = Pair(u, v, o + 3 * stride);
        Normal(ref p3, ref p2, ref p1, ref p0, ref q0, ref q1, ref q2, ref q3, t2, it, hev, mbEdge);
        // As with luma, p2 and q2 are stored only for a macroblock edge.
        if (mbEdge)
        {
            Split(p2, u, v, o - 3 * stride);
            Split(q2, u, v, o + 2 * stride);
        }
        Split(p1, u, v, o - 2 * stride);
        Split(p0, u, v, o - stride);
        Split(q0, u, v, o);
        Split(q1, u, v, o + stride);
    }

    // sixteen rows of eight bytes straddling the edge are transposed so that each column becomes
    // sixteen bytes and the filter reads like the horizontal one.
    private static void VerticalLuma(
        byte[] p, int o, int stride, short t2, short it, short hev, bool mbEdge, bool simple = false)
    {
        var span = p.AsSpan();
        // sart holds eight 16-byte columns in the order p3, p2, p1, p0, q0, q1, q2, q3. Byte
        // q*16+i is sample o-4+q of row i.
        Span<byte> sart = stackalloc byte[128];
        Vector128<byte> p3, p2, p1, p0, q0, q1, q2, q3;
        if (Sse2.IsSupported)
        {
            Span<ulong> rows = stackalloc ulong[16];
            for (int i = 0; i < 16; i++)
                rows[i] = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(o - 4 + i * stride, 8));
            Transpose8Columns(rows, sart);
        }
        else
        {
            for (int i = 0; i < 16; i++)
            {
                ulong row = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(o - 4 + i * stride, 8));
                for (int q = 0; q < 8; q++)
                    sart[q * 16 + i] = (byte)(row >> (8 * q));
            }
        }
        p3 = Vector128.Create<byte>(sart.Slice(0, 16));
        p2 = Vector128.Create<byte>(sart.Slice(16, 16));
        p1 = Vector128.Create<byte>(sart.Slice(32, 16));
        p0 = Vector128.Create<byte>(sart.Slice(48, 16));
        q0 = Vector128.Create<byte>(sart.Slice(64, 16));
        q1 = Vector128.Create<byte>(sart.Slice(80, 16));
        q2 = Vector128.Create<byte>(sart.Slice(96, 16));
        q3 = Vector128.Create<byte>(sart.Slice(112, 16));
        // The simple filter yields only new p0 and q0; the other columns keep their loaded values.
        if (simple)
            (p0, q0) = Simple(p1, p0, q0, q1, t2);
        else
            Normal(ref p3, ref p2, ref p1, ref p0, ref q0, ref q1, ref q2, ref q3, t2, it, hev, mbEdge);
        // p3 and q3 are never changed, so their columns stay as loaded and transposing back
        // restores them unaltered.
        Vector128.CopyTo(p2, sart.Slice(16, 16));
        Vector128.CopyTo(p1, sart.Slice(32, 16));
        Vector128.CopyTo(p0, sart.Slice(48, 16));
        Vector128.CopyTo(q0, sart.Slice(64, 16));
        Vector128.CopyTo(q1, sart.Slice(80, 16));
        Vector128.CopyTo(q2, sart.Slice(96, 16));
        if (Sse2.IsSupported)
        {
            Span<ulong> rows = stackalloc ulong[16];
            // TransposeBack rebuilds each row as a ulong with column q in byte q, ready for the
            // little-endian write.
            TransposeBack(sart, rows);
            for (int i = 0; i < 16; i++)
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(o - 4 + i * stride, 8), rows[i]);
        }
        else
        {
            for (int i = 0; i < 16; i++)
            {
                ulong row = 0;
                for (int q = 0; q < 8; q++)
                    row |= (ulong)sart[q * 16 + i] << (8 * q);
                BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(o - 4 + i * stride, 8), row);
            }
        }
    }

    /// <summary>
    /// Uses SSE2 and is called only when it is supported. It turns sixteen 8-byte rows into eight
    /// 16-byte columns, with column i written at cols[i*16] and lane j holding row j.
    /// </summary>
    private static void Transpose8Columns(ReadOnlySpan<ulong> rows, Span<byte> cols)
    {
        // each row is eight bytes in the low half of a vector; neighbouring rows are interleaved
        // bytewise first.
        var r = new Vector128<byte>[8];
        // Viewed as 16-bit lanes, r[i] lane j holds column j of rows 2i and 2i+1.
        for (int i = 0; i < 8; i++)
            r[i] = Sse2.UnpackLow(Vector128.CreateScalarUnsafe(rows[2 * i]).AsByte(), Vector128.CreateScalarUnsafe(rows[2 * i + 1]).AsByte());

        // then in 16-, 32- and 64-bit units, until each vector holds one sixteen-byte column
        var a = new Vector128<ushort>[8];
        for (int i = 0; i < 4; i++)
        {
            // a[2i] holds columns 0-3 of rows 4i to 4i+3 as 32-bit lanes, and a[2i+1] holds
            // columns 4-7 of the same rows.
            a[2 * i] = Sse2.UnpackLow(r[2 * i].AsUInt16(), r[2 * i + 1].AsUInt16());
            a[2 * i + 1] = Sse2.UnpackHigh(r[2 * i].AsUInt16(), r[2 * i + 1].AsUInt16());
        }
        var b = new Vector128<uint>[8];
        for (int i = 0; i < 4; i++)
        {
            // k takes the values 0, 1, 4 and 5, pairing a[k] with a[k+2], which holds the same
            // columns four rows further down. For example, b[0] gets columns 0 and 1 of rows 0-7,
            // and b[4] gets the same columns for rows 8-15.
            int k = (i / 2) * 4 + i % 2;
            b[2 * i] = Sse2.UnpackLow(a[k].AsUInt32(), a[k + 2].AsUInt32());
            b[2 * i + 1] = Sse2.UnpackHigh(a[k].AsUInt32(), a[k + 2].AsUInt32());
        }

        var c = new Vector128<ulong>[8];
        for (int i = 0; i < 4; i++)
        {
            // b[i] and b[i+4] carry the same two columns for rows 0-7 and 8-15, so c[2i] becomes
            // column 2i and c[2i+1] becomes column 2i+1.
            c[2 * i] = Sse2.UnpackLow(b[i].AsUInt64(), b[i + 4].AsUInt64());
            c[2 * i + 1] = Sse2.UnpackHigh(b[i].AsUInt64(), b[i + 4].AsUInt64());
        }
        for (int i = 0; i < 8; i++)
            c[i].AsByte().CopyTo(cols.Slice(i * 16, 16));
    }

    // the inverse of Transpose8Columns: eight sixteen-byte columns back into sixteen eight-byte rows.
    private static void TransposeBack(ReadOnlySpan<byte> cols, Span<ulong> rows)
    {
        var b = new Vector128<ushort>[8];
        for (int k = 0; k < 4; k++)
        {
            Vector128<byte> lo = Vector128.Create<byte>(cols.Slice(32 * k, 16)),
                hi = Vector128.Create<byte>(cols.Slice(32 * k + 16, 16));
            // Interleaving columns 2k and 2k+1 yields 16-bit lanes that each carry one row's pair
            // of bytes, for rows 0-7 in b[2k] and rows 8-15 in b[2k+1].
            b[2 * k] = Sse2.UnpackLow(lo, hi).AsUInt16();
            b[2 * k + 1] = Sse2.UnpackHigh(lo, hi).AsUInt16();
        }
        var d = new Vector128<uint>[8];
        for (int i = 0; i < 4; i++)
        {
            // k again runs 0, 1, 4, 5. d[0] gets rows 0-3 of columns 0-3 as 32-bit lanes, and d[4]
            // gets the same rows for columns 4-7.
            int k = (i / 2) * 4 + i % 2;
            d[2 * i] = Sse2.UnpackLow(b[k], b[k + 2]).AsUInt32();
            d[2 * i + 1] = Sse2.UnpackHigh(b[k], b[k + 2]).AsUInt32();
        }
        var e = new Vector128<ulong>[8];
        for (int i = 0; i < 4; i++)
        {
            // d[i] and d[i+4] hold the left and right four bytes of the same rows, so each 64-bit
            // lane of e is one whole row, and e[m] is rows 2m and 2m+1.
            e[2 * i] = Sse2.UnpackLow(d[i], d[i + 4]).AsUInt64();
            e[2 * i + 1] = Sse2.UnpackHigh(d[i], d[i + 4]).AsUInt64();
        }
        for (int i = 0; i < 8; i++)
            e[i].CopyTo(rows.Slice(2 * i, 2));
    }

    // eight U rows and eight V rows are transposed together, U in the low half of each column
    // and V in the high half, and the filtered result packs back the same way.
    private static void VerticalChroma(
        byte[] pu, byte[] pv, int o, int stride, short t2, short it, short hev, bool mbEdge)
    {
        Span<byte> u = pu.AsSpan(), v = pv.AsSpan();
        Span<byte> sart = stackalloc byte[128];
        if (Sse2.IsSupported)
        {
            Span<ulong> rows = stackalloc ulong[16];
            // With only eight rows per plane, U fills input rows 0-7 of the shared 16-row
            // transpose and V fills rows 8-15.
            for (int i = 0; i < 8; i++)
            {
                rows[i] = BinaryPrimitives.ReadUInt64LittleEndian(u.Slice(o - 4 + i * stride, 8));
                rows[8 + i] = BinaryPrimitives.ReadUInt64LittleEndian(v.Slice(o - 4 + i * stride, 8));
            }
            Transpose8Columns(rows, sart);
        }
        else
        {
            for (int i = 0; i < 8; i++)
            {
                ulong ru = BinaryPrimitives.ReadUInt64LittleEndian(u.Slice(o - 4 + i * stride, 8));
                ulong rv = BinaryPrimitives.ReadUInt64LittleEndian(v.Slice(o - 4 + i * stride, 8));
                for (int q = 0; q < 8; q++)
                {
                    sart[q * 16 + i] = (byte)(ru >> (8 * q));
                    sart[q * 16 + 8 + i] = (byte)(rv >> (8 * q));
                }
            }
        }
        Vector128<byte> p3 = Vector128.Create<byte>(sart.Slice(0, 16)),
            p2 = Vector128.Create<byte>(sart.Slice(16, 16)),
            p1 = Vector128.Create<byte>(sart.Slice(32, 16)),
            p0 = Vector128.Create<byte>(sart.Slice(48, 16)),
            q0 = Vector128.Create<byte>(sart.Slice(64, 16)),
            q1 = Vector128.Create<byte>(sart.Slice(80, 16)),
            q2 = Vector128.Create<byte>(sart.Slice(96, 16)),
            q3 = Vector128.Create<byte>(sart.Slice(112, 16));
        // Chroma has no simple path here; only the normal filter is applied.
        Normal(ref p3, ref p2, ref p1, ref p0, ref q0, ref q1, ref q2, ref q3, t2, it, hev, mbEdge);
        Vector128.CopyTo(p2, sart.Slice(16, 16));
        Vector128.CopyTo(p1, sart.Slice(32, 16));
        Vector128.CopyTo(p0, sart.Slice(48, 16));
        Vector128.CopyTo(q0, sart.Slice(64, 16));
        Vector128.CopyTo(q1, sart.Slice(80, 16));
        Vector128.CopyTo(q2, sart.Slice(96, 16));
        if (Sse2.IsSupported)
        {
            Span<ulong> rows = stackalloc ulong[16];
            TransposeBack(sart, rows);
            for (int i = 0; i < 8; i++)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(u.Slice(o - 4 + i * stride, 8), rows[i]);
                BinaryPrimitives.WriteUInt64LittleEndian(v.Slice(o - 4 + i * stride, 8), rows[8 + i]);
            }
        }
        else
        {
            for (int i = 0; i < 8; i++)
            {
                ulong ru = 0, rv = 0;
                for (int q = 0; q < 8; q++)
                {
                    ru |= (ulong)sart[q * 16 + i] << (8 * q);
                    rv |= (ulong)sart[q * 16 + 8 + i] << (8 * q);
                }
                BinaryPrimitives.WriteUInt64LittleEndian(u.Slice(o - 4 + i * stride, 8), ru);
                BinaryPrimitives.WriteUInt64LittleEndian(v.Slice(o - 4 + i * stride, 8), rv);
            }
        }
    }

    /// <summary>
    /// Widening to 16 bits leaves room for sums such as 3*(q0-p0) and keeps signed differences
    /// intact. The lower eight lanes and the upper eight are filtered separately.
    /// </summary>
    private static (Vector128<byte> P0, Vector128<byte> Q0) Simple(
        Vector128<byte> p1, Vector128<byte> p0, Vector128<byte> q0, Vector128<byte> q1, short t2)
    {
        (Vector128<ushort> lp1, Vector128<ushort> hp1) = Vector128.Widen(p1);
        (Vector128<ushort> lp0, Vector128<ushort> hp0) = Vector128.Widen(p0);
        (Vector128<ushort> lq0, Vector128<ushort> hq0) = Vector128.Widen(q0);
        (Vector128<ushort> lq1, Vector128<ushort> hq1) = Vector128.Widen(q1);
        (Vector128<short> loP0, Vector128<short> loQ0) = SimpleHalf(
            lp1.AsInt16(), lp0.AsInt16(), lq0.AsInt16(), lq1.AsInt16(), t2);
        (Vector128<short> hiP0, Vector128<short> hiQ0) = SimpleHalf(
            hp1.AsInt16(), hp0.AsInt16(), hq0.AsInt16(), hq1.AsInt16(), t2);
        // Filtered lanes are clamped to 0..255 and unfiltered lanes keep their original bytes, so
        // narrowing back loses nothing.
        return (
            Vector128.Narrow(loP0.AsUInt16(), hiP0.AsUInt16()),
            Vector128.Narrow(loQ0.AsUInt16(), hiQ0.AsUInt16()));
    }

    /// <summary>
    /// With t2=29 and p1, p0, q0, q1 = 62, 60, 64, 66, the test is 4*4+4=20, which is within 29, so
    /// Filter2's result is kept. Failing lanes keep their old samples.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (Vector128<short> P0, Vector128<short> Q0) SimpleHalf(
        Vector128<short> p1, Vector128<short> p0, Vector128<short> q0, Vector128<short> q1, short t2)
    {
        // a lane is filtered only where 4*|p0-q0| + |p1-q1| stays within t2.
        Vector128<short> mask =
            Vector128.LessThanOrEqual(
                Vector128.Abs(p0 - q0) * 4 + Vector128.Abs(p1 - q1), Vector128.Create(t2));
        (Vector128<short> np0, Vector128<short> nq0) = Filter2(p1, p0, q0, q1);
        return (
            Vector128.ConditionalSelect(mask, np0, p0),
            Vector128.ConditionalSelect(mask, nq0, q0));
    }

    // widens both halves of the sixteen lanes to 16 bits, filters them and narrows the six
    // updated rows back.
    private static void Normal(
        ref Vector128<byte> p3, ref Vector128<byte> p2, ref Vector128<byte> p1, ref Vector128<byte> p0,
        ref Vector128<byte> q0, ref Vector128<byte> q1, ref Vector128<byte> q2, ref Vector128<byte> q3,
        short t2, short it, short hev, bool mbEdge)
    {
        (Vector128<ushort> lp3, Vector128<ushort> hp3) = Vector128.Widen(p3);
        (Vector128<ushort> lp2, Vector128<ushort> hp2) = Vector128.Widen(p2);
        (Vector128<ushort> lp1, Vector128<ushort> hp1) = Vector128.Widen(p1);
        (Vector128<ushort> lp0, Vector128<ushort> hp0) = Vector128.Widen(p0);
        (Vector128<ushort> lq0, Vector128<ushort> hq0) = Vector128.Widen(q0);
        (Vector128<ushort> lq1, Vector128<ushort> hq1) = Vector128.Widen(q1);
        (Vector128<ushort> lq2, Vector128<ushort> hq2) = Vector128.Widen(q2);
        (Vector128<ushort> lq3, Vector128<ushort> hq3) = Vector128.Widen(q3);
        // The lower eight lanes are filtered here and the upper eight in the next call, with
        // identical thresholds.
        NormalHalf(
            lp3.AsInt16(), lp2.AsInt16(), lp1.AsInt16(), lp0.AsInt16(),
            lq0.AsInt16(), lq1.AsInt16(), lq2.AsInt16(), lq3.AsInt16(), t2, it, hev, mbEdge,
            out Vector128<short> olp2, out Vector128<short> olp1, out Vector128<short> olp0,
            out Vector128<short> olq0, out Vector128<short> olq1, out Vector128<short> olq2);
        NormalHalf(
            hp3.AsInt16(), hp2.AsInt16(), hp1.AsInt16(), hp0.AsInt16(),
            hq0.AsInt16(), hq1.AsInt16(), hq2.AsInt16(), hq3.AsInt16(), t2, it, hev, mbEdge,
            out Vector128<short> ohp2, out Vector128<short> ohp1, out Vector128<short> ohp0,
            out Vector128<short> ohq0, out Vector128<short> ohq1, out Vector128<short> ohq2);

        // Only the six rows that can change are narrowed back; the caller's p3 and q3 keep their
        // loaded values.
        p2 = Vector128.Narrow(olp2.AsUInt16(), ohp2.AsUInt16());
        p1 = Vector128.Narrow(olp1.AsUInt16(), ohp1.AsUInt16());
        p0 = Vector128.Narrow(olp0.AsUInt16(), ohp0.AsUInt16());
        q0 = Vector128.Narrow(olq0.AsUInt16(), ohq0.AsUInt16());
        q1 = Vector128.Narrow(olq1.AsUInt16(), ohq1.AsUInt16());
        q2 = Vector128.Narrow(olq2.AsUInt16(), ohq2.AsUInt16());
    }

    /// <summary>
    /// Applies Min before Max, so the result lies in [lo, hi] whenever lo &lt;= hi.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<short> Clamp(Vector128<short> v, short lo, short hi) =>
        Vector128.Max(Vector128.Min(v, Vector128.Create(hi)), Vector128.Create(lo));

    // the common adjustment of p0 and q0: (a+4)>>3 and (a+3)>>3, each clipped to [-16, 15].
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static (Vector128<short> P0, Vector128<short> Q0) Filter2(
        Vector128<short> p1, Vector128<short> p0, Vector128<short> q0, Vector128<short> q1)
    {
        // a can reach 3*255+127 = 892, which fits a short. With p1, p0, q0, q1 = 62, 60, 64, 66, a
        // = 12-4 = 8, giving a1=(12>>3)=1 and a2=(11>>3)=1, so p0 becomes 61 and q0 becomes 63.
        Vector128<short> a = (q0 - p0) * 3 + Clamp(p1 - q1, -128, 127);
        Vector128<short> a1 = Clamp(Vector128.ShiftRightArithmetic(a + Vector128.Create((short)4), 3), -16, 15);
        Vector128<short> a2 = Clamp(Vector128.ShiftRightArithmetic(a + Vector128.Create((short)3), 3), -16, 15);
        // p0 takes the +3-rounded step and q0 the +4-rounded one. Negative values of a round
        // toward minus infinity because the shift is arithmetic.
        return (Clamp(p0 + a2, 0, 255), Clamp(q0 - a1, 0, 255));
    }

    // the macroblock-edge filter when `mbEdge` is set, the inner-edge filter otherwise; lanes with
    // high edge variance take only the common p0/q0 adjustment.
    private static void NormalHalf(
        Vector128<short> p3, Vector128<short> p2, Vector128<short> p1, Vector128<short> p0,
        Vector128<short> q0, Vector128<short> q1, Vector128<short> q2, Vector128<short> q3,
        short t2, short it, short hevT, bool mbEdge,
        out Vector128<short> op2, out Vector128<short> op1, out Vector128<short> op0,
        out Vector128<short> oq0, out Vector128<short> oq1, out Vector128<short> oq2)
    {
        Vector128<short> it1 = Vector128.Create(it);
        // A lane passes only if it meets the edge threshold and all six neighbour differences stay
        // within it.
        Vector128<short> mask =
            Vector128.LessThanOrEqual(
                Vector128.Abs(p0 - q0) * 4 + Vector128.Abs(p1 - q1), Vector128.Create(t2));
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(p3 - p2), it1);
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(p2 - p1), it1);
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(p1 - p0), it1);
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(q3 - q2), it1);
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(q2 - q1), it1);
        mask &= Vector128.LessThanOrEqual(Vector128.Abs(q1 - q0), it1);
        Vector128<short> vhev = Vector128.Create(hevT);
        // High variance means p1-p0 or q1-q0 exceeds hevT. Such lanes take only Filter2's p0/q0
        // step so that their outer samples are kept.
        Vector128<short> hevm =
            Vector128.GreaterThan(Vector128.Abs(p1 - p0), vhev) |
            Vector128.GreaterThan(Vector128.Abs(q1 - q0), vhev);
        (Vector128<short> np0, Vector128<short> nq0) = Filter2(p1, p0, q0, q1);

        if (mbEdge)
        {
            // Because a is clamped to [-128, 127], a*27+63 stays within 3492. For a=8,
            // a27=(279>>7)=2, a18=(207>>7)=1 and a9=(135>>7)=1, spreading the correction across
            // six samples.
            Vector128<short> a = Clamp((q0 - p0) * 3 + Clamp(p1 - q1, -128, 127), -128, 127);
            Vector128<short> a27 = Vector128.ShiftRightArithmetic(a * 27 + Vector128.Create<short>(63), 7);
            Vector128<short> a18 = Vector128.ShiftRightArithmetic(a * 18 + Vector128.Create<short>(63), 7);
            Vector128<short> a9 = Vector128.ShiftRightArithmetic(a * 9 + Vector128.Create<short>(63), 7);
            Vector128<short> fp2 = Clamp(p2 + a9, 0, 255), fp1 = Clamp(p1 + a18, 0, 255);
            Vector128<short> fp0 = Clamp(p0 + a27, 0, 255), fq0 = Clamp(q0 - a27, 0, 255);
            Vector128<short> fq1 = Clamp(q1 - a18, 0, 255), fq2 = Clamp(q2 - a9, 0, 255);
            // Lanes that pass and have low variance get the six-sample update; high-variance lanes
            // change only p0 and q0, and failing lanes keep every sample.
            Vector128<short> nof = mask & ~hevm;
            op2 = Vector128.ConditionalSelect(nof, fp2, p2);
            op1 = Vector128.ConditionalSelect(nof, fp1, p1);
            oq1 = Vector128.ConditionalSelect(nof, fq1, q1);
            oq2 = Vector128.ConditionalSelect(nof, fq2, q2);
            op0 = Vector128.ConditionalSelect(mask, Vector128.ConditionalSelect(hevm, np0, fp0), p0);
            oq0 = Vector128.ConditionalSelect(mask, Vector128.ConditionalSelect(hevm, nq0, fq0), q0);
            return;
        }

        // The inner-edge step uses only 3*(q0-p0), without the p1-q1 term. For q0-p0=4, a1=12,
        // h1=2, h2=1 and ip1=1, so p1 and p0 rise by 1, q0 drops by 2 and q1 drops by 1.
        Vector128<short> a1 = (q0 - p0) * 3;
        Vector128<short> h1 = Clamp(Vector128.ShiftRightArithmetic(a1 + Vector128.Create((short)4), 3), -16, 15);
        Vector128<short> h2 = Clamp(Vector128.ShiftRightArithmetic(a1 + Vector128.Create((short)3), 3), -16, 15);
        Vector128<short> ip1 = Vector128.ShiftRightArithmetic(h1 + Vector128.Create((short)1), 1);
        Vector128<short> wp1 = Clamp(p1 + ip1, 0, 255);
        Vector128<short> wp0 = Clamp(p0 + h2, 0, 255);
        Vector128<short> wq0 = Clamp(q0 - h1, 0, 255);
        Vector128<short> wq1 = Clamp(q1 - ip1, 0, 255);
        Vector128<short> inner = mask & ~hevm;
        // Inner edges never change p2 or q2.
        op2 = p2;
        oq2 = q2;
        op1 = Vector128.ConditionalSelect(inner, wp1, p1);
        oq1 = Vector128.ConditionalSelect(inner, wq1, q1);
        Vector128<short> hp0 = Vector128.ConditionalSelect(hevm, np0, wp0);
        Vector128<short> hq0 = Vector128.ConditionalSelect(hevm, nq0, wq0);
        op0 = Vector128.ConditionalSelect(mask, hp0, p0);
        oq0 = Vector128.ConditionalSelect(mask, hq0, q0);
    }
    // The scalar form of the same filter, one segment at a time, advancing by `along`.
    internal static void ReferenceEdge(
        byte[] p, int o, int step, int along, int count, int t2, int it, int hevT, bool mbEdge, bool simple)
    {
        // S1 clamps to the signed-byte range, S2 to [-16, 15], and C to 0..255, matching the
        // vector Clamp calls.
        int Abs(int v) => v < 0 ? -v : v;
        int S1(int v) => v < -128 ? -128 : v > 127 ? 127 : v;
        int S2(int v) => v < -16 ? -16 : v > 15 ? 15 : v;
        byte C(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
        // o points at q0 of the current segment. step separates samples across the edge and along
        // moves to the next segment; for example, step 1 and along equal to the stride walk down a
        // vertical edge.
        for (int i = 0; i < count; i++)
        {
            // All eight samples are read even in simple mode, so o-4*step through o+3*step must
            // lie inside p for every segment.
            int p3 = p[o - 4 * step], p2 = p[o - 3 * step], p1 = p[o - 2 * step], p0 = p[o - step];
            int q0 = p[o], q1 = p[o + step], q2 = p[o + 2 * step], q3 = p[o + 3 * step];
            // A segment that fails the edge test is left unchanged, but o still advances to the
            // next one.
            if (4 * Abs(p0 - q0) + Abs(p1 - q1) > t2) { o += along; continue; }
            if (!simple && (Abs(p3 - p2) > it || Abs(p2 - p1) > it || Abs(p1 - p0) > it ||
                Abs(q3 - q2) > it || Abs(q2 - q1) > it || Abs(q1 - q0) > it)) { o += along; continue; }
            bool hev = !simple && (Abs(p1 - p0) > hevT || Abs(q1 - q0) > hevT);
            // The simple filter and high-variance segments share the common step, which changes
            // only p0 and q0.
            if (simple || hev)
            {
                int a = 3 * (q0 - p0) + S1(p1 - q1);
                int a1 = S2((a + 4) >> 3), a2 = S2((a + 3) >> 3);
                p[o - step] = C(p0 + a2); p[o] = C(q0 - a1);
            }
            else if (mbEdge)
            {
                // Macroblock-edge update with 27/18/9 weights, as in NormalHalf. Int arithmetic
                // means no intermediate value needs widening.
                int a = S1(3 * (q0 - p0) + S1(p1 - q1));
                int a27 = (27 * a + 63) >> 7, a18 = (18 * a + 63) >> 7, a9 = (9 * a + 63) >> 7;
                p[o - 3 * step] = C(p2 + a9); p[o - 2 * step] = C(p1 + a18); p[o - step] = C(p0 + a27);
                p[o] = C(q0 - a27); p[o + step] = C(q1 - a18); p[o + 2 * step] = C(q2 - a9);
            }
            else
            {
                // Inner-edge update without the p1-q1 term; p1 and q1 move by half of a1, rounded
                // up.
                int a = 3 * (q0 - p0);
                int a1 = S2((a + 4) >> 3), a2 = S2((a + 3) >> 3);
                int a3 = (a1 + 1) >> 1;
                p[o - 2 * step] = C(p1 + a3); p[o - step] = C(p0 + a2);
                p[o] = C(q0 - a1); p[o + step] = C(q1 - a3);
            }
            o += along;
        }
    }
}
