/*
 * Quantizes one 4x4 block of 16 transform coefficients in fixed point, writing back both the
 * dequantized coefficients and the quantized levels. Quantize checks the spans and picks a path:
 * QuantizeVector handles four coefficients per Lane call with 32-bit arithmetic, while Scalar
 * walks the block in scan order with 64-bit products. Coefficients stay in block order, and levels
 * are stored in scan order through the Zigzag table. Both paths return the scan index of the last
 * nonzero level, or -1 when all are zero.
 */
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

internal static class WebPQuantKernel
{
    /// <summary>
    /// Fixed-point shift: a level is ((|coeff| + sharpen) * iq + bias) &gt;&gt; 17, so iq acts as a
    /// multiplier scaled by 2^17.
    /// </summary>
    private const int QFix = 17;
    private const int MaxLevel = 2047;
    /// <summary>
    /// Equals 2^15 = 32768 and follows QFix if that changes.
    /// </summary>
    public const int MaxVectorReciprocal = 1 << (QFix - 2);
    /// <summary>
    /// Maps scan position n to an index in the row-by-row 4x4 block; levels[n] holds the level of
    /// coeffs[Zigzag[n]].
    /// </summary>
    private static readonly byte[] Zigzag = [0, 1, 4, 8, 5, 2, 3, 6, 9, 12, 13, 10, 7, 11, 14, 15];

    public static int Quantize(
        Span<short> coeffs,
        Span<short> levels,
        int first,
        ReadOnlySpan<int> q,
        ReadOnlySpan<int> iq,
        ReadOnlySpan<int> bias,
        ReadOnlySpan<int> sharpen,
        bool vectorSafe)
    {
        // first must be 0 or 1, and the uint cast also rejects negatives. With first=1, index 0 is
        // left untouched in both coeffs and levels.
        if (coeffs.Length < 16 || levels.Length < 16 || q.Length < 16 || iq.Length < 16 ||
            bias.Length < 16 || sharpen.Length < 16 || (uint)first > 1)
            throw new ArgumentException("Invalid block.");
        return vectorSafe && Vector128.IsHardwareAccelerated
            ? QuantizeVector(coeffs, levels, first, q, iq, bias, sharpen)
            : Scalar(coeffs, levels, first, q, iq, bias, sharpen);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Lane(Vector128<int> v, ReadOnlySpan<int> q, ReadOnlySpan<int> iq, ReadOnlySpan<int> bias, ReadOnlySpan<int> sharpen, int at, out Vector128<int> level)
    {
        var neg = Vector128.LessThan(v, Vector128<int>.Zero);
        // Unlike Scalar, the product is formed in 32-bit lanes, so this path matches Scalar only
        // while (|coeff| + sharpen) * iq + bias stays below 2^31.
        level = Vector128.Min(Vector128.ShiftRightLogical((Vector128.Abs(v) + Vector128.Create<int>(sharpen.Slice(at, 4))) * Vector128.Create<int>(iq.Slice(at, 4)) + Vector128.Create<int>(bias.Slice(at, 4)), QFix), Vector128.Create(MaxLevel));
        // neg is all ones (-1) in negative lanes, so (level ^ -1) - (-1) = -level there, and other
        // lanes keep level unchanged.
        level = (level ^ neg) - neg;
        return level * Vector128.Create<int>(q.Slice(at, 4));
    }

    private static int QuantizeVector(
        Span<short> coeffs, Span<short> levels, int first,
        ReadOnlySpan<int> q, ReadOnlySpan<int> iq,
        ReadOnlySpan<int> bias, ReadOnlySpan<int> sharpen)
    {
        // The vector path rewrites all 16 coefficients, so the DC value is saved here and restored
        // below when first is 1.
        var dc = coeffs[0];
        var (dc0, dc1) = Vector128.Widen(Vector128.Create(coeffs));
        var (dc2, dc3) = Vector128.Widen(Vector128.Create(coeffs.Slice(8)));
        var q0 = Lane(dc0, q, iq, bias, sharpen, 0, out var l0);
        var q1 = Lane(dc1, q, iq, bias, sharpen, 4, out var l1);
        var q2 = Lane(dc2, q, iq, bias, sharpen, 8, out var l2);
        var q3 = Lane(dc3, q, iq, bias, sharpen, 12, out var l3);
        Vector128.CopyTo(Vector128.Narrow(q0, q1), coeffs);
        Vector128.CopyTo(Vector128.Narrow(q2, q3), coeffs.Slice(8));
        // Levels come out of the lanes in block order; the loop below reorders them into scan
        // order and finds the last nonzero one.
        Span<short> tmp = stackalloc short[16];
        Vector128.CopyTo(Vector128.Narrow(l0, l1), tmp);
        Vector128.CopyTo(Vector128.Narrow(l2, l3), tmp.Slice(8));
        if (first == 1) coeffs[0] = dc;
        var last = -1;
        for (var n = first; n < 16; n++)
        {
            var v = tmp[Zigzag[n]];
            levels[n] = v;
            if (v != 0) last = n;
        }
        return last;
    }

    public static int Scalar(Span<short> coeffs, Span<short> levels, int first, ReadOnlySpan<int> q, ReadOnlySpan<int> iq, ReadOnlySpan<int> bias, ReadOnlySpan<int> sharpen)
    {
        var last = -1;
        for (var n = first; n < 16; n++)
        {
            var k = Zigzag[n];
            int value = coeffs[k];
            bool neg = value < 0;
            // The cast to long makes the multiply and add 64-bit, and >> binds looser than +, so
            // bias is added before the shift. Example: value=-100, sharpen 0, iq=13107 and
            // bias=65536 give (1310700+65536)>>17 = 10, so levels[n] becomes -10 and coeffs[k]
            // becomes -10*q[k], which is -100 when q is 10.
            var abs = (int)Math.Min((long)((neg ? -value : value) + sharpen[k]) * iq[k] + bias[k] >> QFix, MaxLevel);
            if (abs != 0)
            {
                last = n;
                coeffs[k] = (short)((neg ? -abs : abs) * q[k]);
                levels[n] = (short)(neg ? -abs : abs);
            }
            else
            {
                coeffs[k] = 0;
                levels[n] = 0;
            }
        }
        return last;
    }
}
