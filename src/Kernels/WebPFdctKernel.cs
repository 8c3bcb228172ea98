/*
 * Computes a four-by-four forward integer transform of source pixels minus prediction pixels into
 * sixteen shorts. Forward checks the block bounds, then takes the SSE2 vector path when the
 * hardware supports it and the scalar path otherwise. Both paths subtract the prediction from the
 * source, run a butterfly across each row, then run a butterfly down each column with the final
 * rounders. Output index k × 4 + i holds coefficient row k of column i.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// The forward transform (FTransform) of the reference encoder: the residual
/// of a four-by-four block against its prediction, the butterfly transform,
/// and the rounding that turns it into sixteen coefficients. The rotations
/// (2217, 5352), the eight and the rounders (+7 >> 4) are FTransform's own.
///
/// The vector path evaluates every step in int32 lanes of 128-bit vectors in
/// the same order as the scalar form, so both give identical results.
/// </summary>
internal static class WebPFdctKernel
{
    /// <summary>
    /// Transforms the four-by-four residual at the given offsets into
    /// sixteen coefficients.
    /// </summary>
    public static void Forward(
        ReadOnlySpan<byte> src, int srcOff, int srcStride,
        ReadOnlySpan<byte> pred, int predOff, int predStride,
        Span<short> output)
    {
        // The unsigned compares reject negative offsets. The end of the last row is computed in
        // long so that a large stride cannot wrap around and pass the check; each of the four rows
        // needs four readable bytes.
        if (output.Length < 16 || (uint)srcOff > src.Length || srcStride < 4
            || (uint)predOff > pred.Length || predStride < 4
            || srcOff + 3L * srcStride + 4 > src.Length
            || predOff + 3L * predStride + 4 > pred.Length)
        {
            throw new ArgumentException("Invalid block.");
        }

        if (Sse2.IsSupported)
        {
            ForwardVector(src, srcOff, srcStride, pred, predOff, predStride, output);
            return;
        }

        Scalar(src, srcOff, srcStride, pred, predOff, predStride, output);
    }

    /// <summary>src − pred for one row as a vector of its four columns.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Diff(
        ReadOnlySpan<byte> src, int so,
        ReadOnlySpan<byte> pred, int po)
    {
        // The four bytes of a row are loaded as one little-endian word into the low lane, then
        // widened byte → short → int, so lanes 0–3 hold columns 0–3 before the subtraction.
        Vector128<int> s = Vector128.AsInt32(Vector128.WidenLower(Vector128.WidenLower(
            Vector128.AsByte(Vector128.CreateScalar(BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(so, 4)))))));
        Vector128<int> p = Vector128.AsInt32(Vector128.WidenLower(Vector128.WidenLower(
            Vector128.AsByte(Vector128.CreateScalar(BinaryPrimitives.ReadUInt32LittleEndian(pred.Slice(po, 4)))))));
        return s - p;
    }

    /// <summary>
    /// The four-by-four transpose at 32-bit granularity, through 32-bit and
    /// 64-bit unpacks.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Transpose(
        ref Vector128<int> r0, ref Vector128<int> r1, ref Vector128<int> r2, ref Vector128<int> r3)
    {
        // The 32-bit unpacks interleave pairs of rows, and the 64-bit unpacks then gather the
        // halves, so that output vector k holds element k of each input vector.
        Vector128<int> t0 = Sse2.UnpackLow(r0, r1);
        Vector128<int> t1 = Sse2.UnpackLow(r2, r3);
        Vector128<int> t2 = Sse2.UnpackHigh(r0, r1);
        Vector128<int> t3 = Sse2.UnpackHigh(r2, r3);
        r0 = Vector128.AsInt32(Sse2.UnpackLow(Vector128.AsInt64(t0), Vector128.AsInt64(t1)));
        r1 = Vector128.AsInt32(Sse2.UnpackHigh(Vector128.AsInt64(t0), Vector128.AsInt64(t1)));
        r2 = Vector128.AsInt32(Sse2.UnpackLow(Vector128.AsInt64(t2), Vector128.AsInt64(t3)));
        r3 = Vector128.AsInt32(Sse2.UnpackHigh(Vector128.AsInt64(t2), Vector128.AsInt64(t3)));
    }

    private static void ForwardVector(
        ReadOnlySpan<byte> src, int so, int ss,
        ReadOnlySpan<byte> pred, int po, int ps,
        Span<short> output)
    {
        // Each vector holds one residual row. After the first transpose, vector k holds column k,
        // with lane i taken from row i, so whole-vector arithmetic performs the row butterfly for
        // all four rows at once.
        Vector128<int> r0 = Diff(src, so, pred, po);
        Vector128<int> r1 = Diff(src, so + ss, pred, po + ps);
        Vector128<int> r2 = Diff(src, so + 2 * ss, pred, po + 2 * ps);
        Vector128<int> r3 = Diff(src, so + 3 * ss, pred, po + 3 * ps);

        // Horizontal butterfly within each row.
        Transpose(ref r0, ref r1, ref r2, ref r3);
        Vector128<int> sum = r0 + r3, diff = r1 + r2, d1 = r1 - r2, d2 = r0 - r3;
        Vector128<int> h0 = (sum + diff) << 3;
        // ShiftRightArithmetic matches the scalar >> on int, flooring negative values in the same
        // way.
        Vector128<int> h1 = Vector128.ShiftRightArithmetic(d1 * 2217 + d2 * 5352 + Vector128.Create(1812), 9);
        Vector128<int> h2 = (sum - diff) << 3;
        Vector128<int> h3 = Vector128.ShiftRightArithmetic(d2 * 2217 - d1 * 5352 + Vector128.Create(937), 9);

        // Vertical butterfly within each column, with the final rounders.
        Transpose(ref h0, ref h1, ref h2, ref h3);
        // After the second transpose, vector j holds tmp row j, so lane i of h0 + h3 equals the
        // scalar tmp[i] + tmp[12 + i].
        sum = h0 + h3;
        diff = h1 + h2;
        d1 = h1 - h2;
        d2 = h0 - h3;
        Vector128<int> round7 = Vector128.Create(7);
        Vector128<int> low = Vector128.ShiftRightArithmetic(sum + diff + round7, 4);
        // Equals yields −1 in lanes where d2 is zero and 0 elsewhere, so adding 1 leaves a +1
        // exactly where the scalar form adds (a3 != 0 ? 1 : 0).
        Vector128<int> rot = Vector128.ShiftRightArithmetic(d1 * 2217 + d2 * 5352 + Vector128.Create(12000), 16)
            + Vector128.Create(1) + Vector128.Equals(d2, Vector128<int>.Zero);
        Vector128<int> high = Vector128.ShiftRightArithmetic(sum - diff + round7, 4);
        Vector128<int> rot2 = Vector128.ShiftRightArithmetic(d2 * 2217 - d1 * 5352 + Vector128.Create(51000), 16);

        // Narrow places low's lanes in output[0..3] and rot's in output[4..7]; the second call
        // fills output[8..15] in the same way.
        Vector128.Narrow(low, rot).CopyTo(output);
        Vector128.Narrow(high, rot2).CopyTo(output[8..]);
    }

    /// <summary>
    /// The scalar form: the horizontal butterfly within each row of the
    /// residual into a sixteen-int tmp, then the vertical butterfly within
    /// each column with the final rounders (+7 >> 4; the second row of
    /// coefficients one higher wherever its difference term is nonzero).
    /// </summary>
    public static void Scalar(
        ReadOnlySpan<byte> src, int srcOff, int srcStride,
        ReadOnlySpan<byte> pred, int predOff, int predStride,
        Span<short> output)
    {
        // The row pass writes four values per row into tmp[i × 4 .. i × 4 + 3], and the column
        // pass reads down each column from it.
        Span<int> tmp = stackalloc int[16];
        for (int i = 0; i < 4; i++)
        {
            int row = srcOff + i * srcStride, prow = predOff + i * predStride;
            int d0 = src[row] - pred[prow];
            int d1 = src[row + 1] - pred[prow + 1];
            int d2 = src[row + 2] - pred[prow + 2];
            int d3 = src[row + 3] - pred[prow + 3];
            int a0 = d0 + d3, a1 = d1 + d2, a2 = d1 - d2, a3 = d0 - d3;
            tmp[i * 4] = (a0 + a1) << 3;
            // + binds tighter than >>, so the rounder 1812 (937 on the next line) is added before
            // the shift by 9.
            tmp[i * 4 + 1] = a2 * 2217 + a3 * 5352 + 1812 >> 9;
            tmp[i * 4 + 2] = (a0 - a1) << 3;
            tmp[i * 4 + 3] = a3 * 2217 - a2 * 5352 + 937 >> 9;
        }

        for (int i = 0; i < 4; i++)
        {
            // For a flat residual of 5, each row gives tmp values 160, 3, 0, 1. Column 0 then
            // gives a0 = a1 = 320, and output[0] = (640 + 7) >> 4 = 40.
            int a0 = tmp[i] + tmp[12 + i];
            int a1 = tmp[4 + i] + tmp[8 + i];
            int a2 = tmp[4 + i] - tmp[8 + i];
            int a3 = tmp[i] - tmp[12 + i];
            output[i] = (short)(a0 + a1 + 7 >> 4);
            // The (short) casts truncate in the same way as Narrow in the vector path.
            output[4 + i] = (short)((a2 * 2217 + a3 * 5352 + 12000 >> 16) + (a3 != 0 ? 1 : 0));
            output[8 + i] = (short)(a0 - a1 + 7 >> 4);
            output[12 + i] = (short)(a3 * 2217 - a2 * 5352 + 51000 >> 16);
        }
    }
}
