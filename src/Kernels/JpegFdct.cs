/*
 * Turns one 8×8 block of 8-bit samples into integer DCT coefficients and then into quantized
 * values in zigzag order. ForwardQuantize checks every buffer size once and then picks one of
 * three paths. The AVX2 and Vector128 paths run a transform on transposed rows and quantize in
 * natural order, and ToZigzag reorders the result. The scalar path runs Forward and then Quantize,
 * which writes zigzag order directly. All paths apply the same butterflies, shifts and rounding,
 * and divide by quant*8 because the transform output is scaled up by 8.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using static OneImage.Kernels.JpegIdct;

namespace OneImage.Kernels;

/// <summary>
/// Forward DCT specialized for 8-bit JPEG input and the decoder's scaled quant table.
/// The butterflies mirror libjpeg's jfdctint.c.
/// </summary>
internal static class JpegFdct
{
    /// <summary>
    /// Pass1Bits is the extra precision that the row pass leaves on its results. The column pass
    /// removes it again, so the row pass shifts by ConstBits - Pass1Bits (11) and the column pass
    /// by ConstBits + Pass1Bits (15).
    /// </summary>
    private const int ConstBits = 13, Pass1Bits = 2;
    /// <summary>
    /// Integer multipliers shared by the scalar and both vector passes. Each product is brought
    /// back down by Descale with the pass's rotShift, so these values and ConstBits must change
    /// together.
    /// </summary>
    private const int F0298 = 2446, F0390 = 3196, F0541 = 4433, F0765 = 6270, F0899 = 7373, F1175 = 9633, F1501 = 12299, F1847 = 15137, F1961 = 16069, F2053 = 16819, F2562 = 20995, F3072 = 25172;

    /// <summary>
    /// Writes 64 coefficients in natural row-major order (vertical frequency * 8 + horizontal
    /// frequency). output also holds the row-pass results between the two passes. Example: a flat
    /// block of 130 gives 128 at output[0] and zero elsewhere.
    /// </summary>
    public static unsafe void Forward(ReadOnlySpan<byte> samples, int stride, Span<int> output)
    {
        // The last row starts at 7 * stride and needs 8 bytes, hence 7 * stride + 8.
        if(stride < 8 || samples.Length < 7 * stride + 8 || output.Length < 64)
            throw new ArgumentException("FDCT buffer too small.");
        Span<int> workspace = stackalloc int[64];
        for(int i = 0; i < 8; i++)
        {
            ReadOnlySpan<byte> p = samples.Slice(i * stride, 8);
            Span<int> o = output.Slice(i * 8, 8);
            // Sums and differences of mirrored samples split each row into even outputs (from
            // t0..t3) and odd outputs (from t4..t7).
            int t0 = p[0] + p[7], t7 = p[0] - p[7], t1 = p[1] + p[6], t6 = p[1] - p[6];
            int t2 = p[2] + p[5], t5 = p[2] - p[5], t3 = p[3] + p[4], t4 = p[3] - p[4];
            Even(t0, t1, t2, t3, o, true, 11);
            Odd(t4, t5, t6, t7, o, 11);
        }
        // Column pass. Column i is read entirely into t0..t7 before anything is written, so the
        // results can go back into output in place.
        for(int i = 0; i < 8; i++)
        {
            int t0 = output[i] + output[56 + i], t7 = output[i] - output[56 + i];
            int t1 = output[8 + i] + output[48 + i], t6 = output[8 + i] - output[48 + i];
            int t2 = output[16 + i] + output[40 + i], t5 = output[16 + i] - output[40 + i];
            int t3 = output[24 + i] + output[32 + i], t4 = output[24 + i] - output[32 + i];
            // Even and Odd write eight contiguous entries, so the column is built in workspace and
            // then scattered with stride 8.
            Even(t0, t1, t2, t3, workspace, false, 15);
            Odd(t4, t5, t6, t7, workspace, 15);
            for(int k = 0; k < 8; k++)
                output[k * 8 + i] = workspace[k];
        }
    }

    /// <summary>
    /// Adds half of 2^n and then shifts arithmetically, so halves round toward positive infinity.
    /// Descale(6, 2) = 8 &gt;&gt; 2 = 2 and Descale(-6, 2) = -4 &gt;&gt; 2 = -1. The shift binds
    /// looser than +, so this is (x + (1 &lt;&lt; (n - 1))) &gt;&gt; n.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static int Descale(int x, int n) => x + (1 << n - 1) >> n;

    /// <summary>
    /// Fills o[0], o[2], o[4] and o[6]. The shared z1 lets o[2] and o[6] use three multiplies
    /// instead of four.
    /// </summary>
    static void Even(int tmp0, int tmp1, int tmp2, int tmp3, Span<int> o, bool rowPass, int rotShift)
    {
        int t10 = tmp0 + tmp3, t13 = tmp0 - tmp3, t11 = tmp1 + tmp2, t12 = tmp1 - tmp2;
        if(rowPass)
        {
            // The row sum ranges from 0 to 2040. Subtracting 8 * 128 level-shifts the samples to
            // centre on zero, so after << 2 the value lies in [-4096, 4064]. Example: a row of
            // 130s gives (1040 - 1024) << 2 = 64.
            o[0] = (t10 + t11 - (128 << 3)) << Pass1Bits;
            o[4] = (t10 - t11) << Pass1Bits;
        }
        else
        {
            // In the column pass the DC and frequency-4 terms carry only the Pass1Bits scale, so
            // only that is removed. Eight row values of 64 give Descale(512, 2) = 128.
            o[0] = Descale(t10 + t11, Pass1Bits);
            o[4] = Descale(t10 - t11, Pass1Bits);
        }
        int z1 = (t12 + t13) * F0541;
        o[2] = Descale(z1 + t13 * F0765, rotShift);
        o[6] = Descale(z1 + t12 * -F1847, rotShift);
    }

    /// <summary>
    /// Fills o[1], o[3], o[5] and o[7]. Each output sums one scaled input, one of z5 or z6, and one
    /// of z3 or z4, with the shared z34 folded into both z3 and z4. This takes nine multiplies
    /// instead of sixteen.
    /// </summary>
    static void Odd(int tmp4, int tmp5, int tmp6, int tmp7, Span<int> o, int rotShift)
    {
        int z5 = tmp4 + tmp7;
        int z6 = tmp5 + tmp6;
        int z3 = tmp4 + tmp6;
        int z4 = tmp5 + tmp7;
        int z34 = (z3 + z4) * F1175;
        tmp4 *= F0298;
        tmp5 *= F2053;
        tmp6 *= F3072;
        tmp7 *= F1501;
        z5 *= -F0899;
        z6 *= -F2562;
        z3 *= -F1961;
        z4 *= -F0390;
        z3 += z34;
        z4 += z34;

        o[7] = Descale(tmp4 + z5 + z3, rotShift);
        o[5] = Descale(tmp5 + z6 + z4, rotShift);
        o[3] = Descale(tmp6 + z6 + z3, rotShift);
        o[1] = Descale(tmp7 + z5 + z4, rotShift);
    }

    /// <summary>
    /// Ceiling of 2^32 / (quant * 8), so that (n * result) &gt;&gt; 32 approximates n / (quant *
    /// 8). Example: quant 2 gives a divisor of 16 and a result of 268435456, which is exactly 2^32
    /// / 16.
    /// </summary>
    public static uint Reciprocal(int quant)
        => (uint)((0x100000000ul + (uint)(quant * 8) - 1) / (uint)(quant * 8));

    /// <summary>
    /// Round-and-divide the natural-order DCT coefficients by the already-produced decoder table.
    /// This preserves libjpeg's forward-DCT scaling exactly, then returns JPEG zigzag order.
    /// </summary>
    public static void Quantize(ReadOnlySpan<int> coefficients, ReadOnlySpan<int> quant,
        ReadOnlySpan<uint> reciprocal, ReadOnlySpan<byte> zigzag, Span<short> output)
    {
        if(coefficients.Length < 64 || quant.Length < 64 || reciprocal.Length < 64
                || zigzag.Length < 64 || output.Length < 64)
            throw new ArgumentException("Quantizer buffer too small.");
        for(int i = 0; i < 64; i++)
        {
            // The & 63 keeps the natural index inside the block for any table byte. quant,
            // reciprocal and coefficients are all indexed by that natural index.
            int k = zigzag[i] & 63;
            int c = coefficients[k];
            // Four times quant is half of the quant * 8 divisor. Adding it before the reciprocal
            // multiply rounds to nearest. The result is only correct when reciprocal[k] equals
            // Reciprocal(quant[k]).
            int divisor = quant[k] << 2;
            uint recip = reciprocal[k];
            // The magnitude is rounded and the sign put back afterwards, so ties round away from
            // zero. Example: c = -100 with quant 2 gives (108 * 268435456) >> 32 = 6, negated to
            // -6.
            if(c < 0)
                output[i] = (short)-(int)((uint)(-c + divisor) * (ulong)recip >> 32);
            else
                output[i] = (short)(int)((uint)(c + divisor) * (ulong)recip >> 32);
        }
    }

    /// <summary>
    /// Only this entry point checks sizes for the vector paths. ForwardAvx2, ForwardVector128 and
    /// their quantizers rely on it, or on Slice throwing.
    /// </summary>
    public static void ForwardQuantize(ReadOnlySpan<byte> samples, int stride, ReadOnlySpan<int> quant,
        ReadOnlySpan<uint> reciprocal, ReadOnlySpan<byte> zigzag, Span<short> output)
    {
        if(stride < 8 || samples.Length < 7 * stride + 8 || quant.Length < 64 || reciprocal.Length < 64
                || zigzag.Length < 64 || output.Length < 64)
            throw new ArgumentException("FDCT buffer too small.");
        Span<int> coefficients = stackalloc int[64];
        // The vector quantizers read quant and reciprocal in contiguous natural-order runs, so
        // their output goes into a natural-order scratch buffer and is reordered last.
        if(Avx2.IsSupported)
        {
            ForwardAvx2(samples, stride, coefficients);
            Span<short> natural = stackalloc short[64];
            QuantizeAvx2(coefficients, quant, reciprocal, natural);
            ToZigzag(natural, zigzag, output);
        }
        else if(JpegIdct.UsesVector128)
        {
            ForwardVector128(samples, stride, coefficients);
            Span<short> natural = stackalloc short[64];
            QuantizeVector128(coefficients, quant, reciprocal, natural);
            ToZigzag(natural, zigzag, output);
        }
        else
        {
            // Quantize does the zigzag gather itself, so no reorder step follows.
            Forward(samples, stride, coefficients);
            Quantize(coefficients, quant, reciprocal, zigzag, output);
        }
    }

    /// <summary>
    /// Maps each natural index to its zigzag position. This is a true inverse only when the
    /// standard table is a permutation of 0..63. If a natural index appeared twice, the later
    /// position would win.
    /// </summary>
    static byte[] InvertZigzag()
    {
        byte[] result = new byte[64];
        ReadOnlySpan<byte> zigzag = OneImage.Codecs.Jpeg.JpegConstants.Zigzag;
        for(int i = 0; i < 64; i++)
            result[zigzag[i] & 63] = (byte)i;
        return result;
    }

    private static readonly byte[] s_inverseZigzag = InvertZigzag();

    /// <summary>
    /// natural must hold 64 natural-order values. Both branches produce the same output as long as
    /// the standard table is a permutation.
    /// </summary>
    static void ToZigzag(ReadOnlySpan<short> natural, ReadOnlySpan<byte> zigzag, Span<short> output)
    {
        /* For the standard zigzag table, one compare and movemask per group of eight yields the
         * nonzero natural positions.  The output is cleared once and only those are scattered
         * through the inverse table; any other table takes the plain gather loop. */
        if(!Vector128.IsHardwareAccelerated
                || !Unsafe.AreSame(
                    ref MemoryMarshal.GetReference(zigzag),
                    ref MemoryMarshal.GetReference(OneImage.Codecs.Jpeg.JpegConstants.Zigzag)))
        {
            for(int i = 0; i < 64; i++)
                output[i] = natural[zigzag[i] & 63];
            return;
        }

        ulong mask = 0;
        for(int group = 0; group < 8; group++)
        {
            // Each of the eight short lanes contributes one bit, set where the coefficient equals
            // zero. Inverting and masking with 0xFF leaves bits for the nonzero coefficients.
            uint sign = Vector128.ExtractMostSignificantBits(
                Vector128.Equals(Vector128.Create<short>(natural.Slice(group * 8, 8)),
                    Vector128<short>.Zero));
            // Bit j of mask now marks natural[j] as nonzero. Example: if only natural[0] and
            // natural[8] are nonzero, mask is 0x101 and the loop below makes two stores.
            mask |= (ulong)(~sign & 0xFF) << group * 8;
        }
        // Clearing first is required because the scatter writes only the nonzero entries.
        output.Slice(0, 64).Clear();
        ReadOnlySpan<byte> inv = s_inverseZigzag;
        for(; mask != 0;)
        {
            int j = BitOperations.TrailingZeroCount(mask);
            // Clears the lowest set bit, so the loop runs once per nonzero coefficient and ends
            // when mask reaches 0.
            mask &= mask - 1;
            output[inv[j]] = natural[j];
        }
    }

    /// <summary>
    /// An 8×8 transpose of 32-bit values. The two unpack stages build 4×4 transposed blocks inside
    /// each 128-bit half. Permute2x128 with 0x20 joins the two low halves and 0x31 joins the two
    /// high halves. Traced: r0 becomes the first element of every input row, and r4 the fifth.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Transpose(ref Vector256<int> r0, ref Vector256<int> r1, ref Vector256<int> r2,
        ref Vector256<int> r3, ref Vector256<int> r4, ref Vector256<int> r5, ref Vector256<int> r6, ref Vector256<int> r7)
    {
        Vector256<int> u0 = Avx2.UnpackLow(r0, r1);
        Vector256<int> u1 = Avx2.UnpackHigh(r0, r1);
        Vector256<int> u2 = Avx2.UnpackLow(r2, r3);
        Vector256<int> u3 = Avx2.UnpackHigh(r2, r3);
        Vector256<int> u4 = Avx2.UnpackLow(r4, r5);
        Vector256<int> u5 = Avx2.UnpackHigh(r4, r5);
        Vector256<int> u6 = Avx2.UnpackLow(r6, r7);
        Vector256<int> u7 = Avx2.UnpackHigh(r6, r7);
        Vector256<long> a0 = Avx2.UnpackLow(u0.AsInt64(), u2.AsInt64());
        Vector256<long> a1 = Avx2.UnpackHigh(u0.AsInt64(), u2.AsInt64());
        Vector256<long> a2 = Avx2.UnpackLow(u1.AsInt64(), u3.AsInt64());
        Vector256<long> a3 = Avx2.UnpackHigh(u1.AsInt64(), u3.AsInt64());
        Vector256<long> a4 = Avx2.UnpackLow(u4.AsInt64(), u6.AsInt64());
        Vector256<long> a5 = Avx2.UnpackHigh(u4.AsInt64(), u6.AsInt64());
        Vector256<long> a6 = Avx2.UnpackLow(u5.AsInt64(), u7.AsInt64());
        Vector256<long> a7 = Avx2.UnpackHigh(u5.AsInt64(), u7.AsInt64());
        r0 = Avx2.Permute2x128(a0, a4, 0x20).AsInt32();
        r1 = Avx2.Permute2x128(a1, a5, 0x20).AsInt32();
        r2 = Avx2.Permute2x128(a2, a6, 0x20).AsInt32();
        r3 = Avx2.Permute2x128(a3, a7, 0x20).AsInt32();
        r4 = Avx2.Permute2x128(a0, a4, 0x31).AsInt32();
        r5 = Avx2.Permute2x128(a1, a5, 0x31).AsInt32();
        r6 = Avx2.Permute2x128(a2, a6, 0x31).AsInt32();
        r7 = Avx2.Permute2x128(a3, a7, 0x31).AsInt32();
    }

    /// <summary>
    /// MultiplyLow keeps the low 32 bits of each product, which matches the scalar int multiply.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<int> Mul(Vector256<int> a, int k) => Avx2.MultiplyLow(a, Vector256.Create(k));

    /// <summary>
    /// The same round-half-up shift as the scalar Descale, applied to all eight lanes with a shift
    /// count passed in a vector.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<int> Descale(Vector256<int> x, int n)
        => Avx2.ShiftRightArithmetic(Avx2.Add(x, Vector256.Create(1 << n - 1)), Vector128.CreateScalar(n));

    /// <summary>
    /// Runs the scalar Even and Odd butterflies on eight blocks of data at once. Lane i carries row
    /// or column i, and v0..v7 play the roles of p[0..7].
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Pass(ref Vector256<int> v0, ref Vector256<int> v1, ref Vector256<int> v2,
        ref Vector256<int> v3, ref Vector256<int> v4, ref Vector256<int> v5, ref Vector256<int> v6,
        ref Vector256<int> v7, bool rowPass)
    {
        int rotShift = rowPass ? ConstBits - Pass1Bits : ConstBits + Pass1Bits;
        Vector256<int> t0 = Avx2.Add(v0, v7), t7 = Avx2.Subtract(v0, v7);
        Vector256<int> t1 = Avx2.Add(v1, v6), t6 = Avx2.Subtract(v1, v6);
        Vector256<int> t2 = Avx2.Add(v2, v5), t5 = Avx2.Subtract(v2, v5);
        Vector256<int> t3 = Avx2.Add(v3, v4), t4 = Avx2.Subtract(v3, v4);
        Vector256<int> t10 = Avx2.Add(t0, t3), t13 = Avx2.Subtract(t0, t3);
        Vector256<int> t11 = Avx2.Add(t1, t2), t12 = Avx2.Subtract(t1, t2);
        Vector256<int> x0, x4;
        if(rowPass)
        {
            x0 = Avx2.ShiftLeftLogical(Avx2.Subtract(Avx2.Add(t10, t11), Vector256.Create(128 << 3)), Pass1Bits);
            x4 = Avx2.ShiftLeftLogical(Avx2.Subtract(t10, t11), Pass1Bits);
        }
        else
        {
            x0 = Descale(Avx2.Add(t10, t11), Pass1Bits);
            x4 = Descale(Avx2.Subtract(t10, t11), Pass1Bits);
        }
        Vector256<int> z1 = Mul(Avx2.Add(t13, t12), F0541);
        Vector256<int> x2 = Descale(Avx2.Add(z1, Mul(t13, F0765)), rotShift);
        Vector256<int> x6 = Descale(Avx2.Add(z1, Mul(t12, -F1847)), rotShift);
        Vector256<int> z5 = Avx2.Add(t4, t7), z6 = Avx2.Add(t5, t6), z3 = Avx2.Add(t4, t6), z4 = Avx2.Add(t5, t7);
        Vector256<int> z34 = Mul(Avx2.Add(z3, z4), F1175);
        t4 = Mul(t4, F0298);
        t5 = Mul(t5, F2053);
        t6 = Mul(t6, F3072);
        t7 = Mul(t7, F1501);
        z5 = Mul(z5, -F0899);
        z6 = Mul(z6, -F2562);
        z3 = Avx2.Add(Mul(z3, -F1961), z34);
        z4 = Avx2.Add(Mul(z4, -F0390), z34);
        Vector256<int> x7 = Descale(Avx2.Add(Avx2.Add(t4, z5), z3), rotShift);
        Vector256<int> x5 = Descale(Avx2.Add(Avx2.Add(t5, z6), z4), rotShift);
        Vector256<int> x3 = Descale(Avx2.Add(Avx2.Add(t6, z6), z3), rotShift);
        Vector256<int> x1 = Descale(Avx2.Add(Avx2.Add(t7, z5), z4), rotShift);
        v0 = x0; v1 = x1; v2 = x2; v3 = x3; v4 = x4; v5 = x5; v6 = x6; v7 = x7;
    }

    /// <summary>
    /// Reads 8 bytes as one 64-bit value and zero-extends each byte to a 32-bit lane, so lane k
    /// holds sample k of that row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector256<int> LoadRow(ReadOnlySpan<byte> samples, int offset)
        => Avx2.ConvertToVector256Int32(Vector128.CreateScalar(BinaryPrimitives.ReadUInt64LittleEndian(samples.Slice(offset, 8))).AsByte());

    /// <summary>
    /// After the first transpose, r_k holds column k of all rows, so the row pass handles all eight
    /// rows together. After the second transpose, r_i holds row i's coefficients. The column pass
    /// then leaves vertical frequency k in r_k, which is already natural order, so no third
    /// transpose is needed.
    /// </summary>
    public static void ForwardAvx2(ReadOnlySpan<byte> samples, int stride, Span<int> output)
    {
        Vector256<int> r0 = LoadRow(samples, 0), r1 = LoadRow(samples, stride);
        Vector256<int> r2 = LoadRow(samples, 2 * stride), r3 = LoadRow(samples, 3 * stride);
        Vector256<int> r4 = LoadRow(samples, 4 * stride), r5 = LoadRow(samples, 5 * stride);
        Vector256<int> r6 = LoadRow(samples, 6 * stride), r7 = LoadRow(samples, 7 * stride);
        Transpose(ref r0, ref r1, ref r2, ref r3, ref r4, ref r5, ref r6, ref r7);
        Pass(ref r0, ref r1, ref r2, ref r3, ref r4, ref r5, ref r6, ref r7, true);
        Transpose(ref r0, ref r1, ref r2, ref r3, ref r4, ref r5, ref r6, ref r7);
        Pass(ref r0, ref r1, ref r2, ref r3, ref r4, ref r5, ref r6, ref r7, false);
        r0.CopyTo(output.Slice(0, 8)); r1.CopyTo(output.Slice(8, 8));
        r2.CopyTo(output.Slice(16, 8)); r3.CopyTo(output.Slice(24, 8));
        r4.CopyTo(output.Slice(32, 8)); r5.CopyTo(output.Slice(40, 8));
        r6.CopyTo(output.Slice(48, 8)); r7.CopyTo(output.Slice(56, 8));
    }

    public static void QuantizeAvx2(ReadOnlySpan<int> coefficients, ReadOnlySpan<int> quant,
        ReadOnlySpan<uint> reciprocal, Span<short> natural)
    {
        // Sixteen coefficients per iteration fill one 256-bit vector of shorts.
        for(int i = 0; i < 64; i += 16)
        {
            Vector256<int> q0 = QuantizeEight(coefficients.Slice(i, 8), quant.Slice(i, 8), reciprocal.Slice(i, 8));
            Vector256<int> q1 = QuantizeEight(coefficients.Slice(i + 8, 8), quant.Slice(i + 8, 8), reciprocal.Slice(i + 8, 8));
            // PackSignedSaturate interleaves 128-bit halves as q0 low, q1 low, q0 high, q1 high,
            // and clamps each value to [-32768, 32767]. Permute4x64 with 0xD8 reorders the 64-bit
            // blocks as 0, 2, 1, 3, which puts q0 before q1 in natural order.
            Vector256<short> p = Avx2.Permute4x64(Avx2.PackSignedSaturate(q0, q1).AsInt64(), 0xD8).AsInt16();
            p.CopyTo(natural.Slice(i, 16));
        }
    }

    /// <summary>
    /// A vector form of the scalar rounding division. It works on the magnitude plus quant * 4,
    /// takes the high 32 bits of the product with the reciprocal, and restores the sign.
    /// </summary>
    static Vector256<int> QuantizeEight(ReadOnlySpan<int> c, ReadOnlySpan<int> q, ReadOnlySpan<uint> r)
    {
        Vector256<int> coefficient = Vector256.Create(c);
        Vector256<uint> divisor = Avx2.ShiftLeftLogical(Vector256.Create(q).AsUInt32(), 2);
        Vector256<uint> n = Avx2.Add(Vector256.Abs(coefficient), divisor.AsInt32()).AsUInt32();
        Vector256<uint> recip = Vector256.Create(r);
        // Multiply forms full 64-bit products only from the even 32-bit lanes. The odd lanes are
        // shifted down into even position and multiplied separately.
        Vector256<ulong> low = Avx2.Multiply(n, recip);
        Vector256<ulong> high = Avx2.Multiply(Avx2.ShiftRightLogical(n.AsUInt64(), 32).AsUInt32(),
            Avx2.ShiftRightLogical(recip.AsUInt64(), 32).AsUInt32());
        // Shifting the even products right by 32 places their high words in the even lanes. The
        // mask keeps the odd products' high words, which already sit in the odd lanes. The OR
        // combines them.
        Vector256<int> magnitude = Avx2.Or(Avx2.ShiftRightLogical(low, 32).AsUInt32(),
            high.AsUInt32() & Vector256.Create(0xFFFFFFFF00000000ul).AsUInt32()).AsInt32();
        // Sign negates lanes whose coefficient is negative and zeroes lanes whose coefficient is
        // zero. A zero coefficient already gives floor(4q / 8q) = 0, so the zeroing agrees with
        // Quantize.
        return Avx2.Sign(magnitude, coefficient);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector128<int> Mul(Vector128<int> a, int k) => Vector128.Multiply(a, Vector128.Create(k));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector128<int> Descale(Vector128<int> x, int n)
        => Vector128.ShiftRightArithmetic(x + Vector128.Create(1 << n - 1), n);

    /// <summary>
    /// The 128-bit form of the eight-lane Pass. Each call covers four lanes, so ForwardVector128
    /// calls it twice per pass.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void Pass(ref Vector128<int> v0, ref Vector128<int> v1, ref Vector128<int> v2,
        ref Vector128<int> v3, ref Vector128<int> v4, ref Vector128<int> v5, ref Vector128<int> v6,
        ref Vector128<int> v7, bool rowPass)
    {
        int rotShift = rowPass ? ConstBits - Pass1Bits : ConstBits + Pass1Bits;
        Vector128<int> t0 = v0 + v7, t7 = v0 - v7, t1 = v1 + v6, t6 = v1 - v6;
        Vector128<int> t2 = v2 + v5, t5 = v2 - v5, t3 = v3 + v4, t4 = v3 - v4;
        Vector128<int> t10 = t0 + t3, t13 = t0 - t3, t11 = t1 + t2, t12 = t1 - t2;
        Vector128<int> x0, x4;
        if(rowPass)
        {
            x0 = Vector128.ShiftLeft(t10 + t11 - Vector128.Create(128 << 3), Pass1Bits);
            x4 = Vector128.ShiftLeft(t10 - t11, Pass1Bits);
        }
        else
        {
            x0 = Descale(t10 + t11, Pass1Bits);
            x4 = Descale(t10 - t11, Pass1Bits);
        }
        Vector128<int> z1 = Mul(t13 + t12, F0541);
        Vector128<int> x2 = Descale(z1 + Mul(t13, F0765), rotShift);
        Vector128<int> x6 = Descale(z1 + Mul(t12, -F1847), rotShift);
        Vector128<int> z5 = t4 + t7, z6 = t5 + t6, z3 = t4 + t6, z4 = t5 + t7;
        Vector128<int> z34 = Mul(z3 + z4, F1175);
        t4 = Mul(t4, F0298);
        t5 = Mul(t5, F2053);
        t6 = Mul(t6, F3072);
        t7 = Mul(t7, F1501);
        z5 = Mul(z5, -F0899);
        z6 = Mul(z6, -F2562);
        z3 = Mul(z3, -F1961) + z34;
        z4 = Mul(z4, -F0390) + z34;
        Vector128<int> x7 = Descale(t4 + z5 + z3, rotShift);
        Vector128<int> x5 = Descale(t5 + z6 + z4, rotShift);
        Vector128<int> x3 = Descale(t6 + z6 + z3, rotShift);
        Vector128<int> x1 = Descale(t7 + z5 + z4, rotShift);
        v0 = x0;
        v1 = x1;
        v2 = x2;
        v3 = x3;
        v4 = x4;
        v5 = x5;
        v6 = x6;
        v7 = x7;
    }

    /// <summary>
    /// Widens 8 bytes to shorts and then to ints, so lo holds samples 0..3 of the row and hi holds
    /// samples 4..7.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void LoadRow(ReadOnlySpan<byte> samples, int offset, out Vector128<int> lo, out Vector128<int> hi)
    {
        Vector128<ushort> p = Vector128.WidenLower(
            Vector128.CreateScalar(BinaryPrimitives.ReadUInt64LittleEndian(samples.Slice(offset, 8))).AsByte());
        lo = Vector128.WidenLower(p).AsInt32();
        hi = Vector128.WidenUpper(p).AsInt32();
    }

    /// <summary>
    /// Follows the ForwardAvx2 sequence (transpose, row pass, transpose, column pass) with each
    /// eight-wide row split into a low half and a high half.
    /// </summary>
    public static void ForwardVector128(ReadOnlySpan<byte> samples, int stride, Span<int> output)
    {
        LoadRow(samples, 0, out Vector128<int> a0, out Vector128<int> a1);
        LoadRow(samples, stride, out Vector128<int> b0, out Vector128<int> b1);
        LoadRow(samples, 2 * stride, out Vector128<int> c0, out Vector128<int> c1);
        LoadRow(samples, 3 * stride, out Vector128<int> d0, out Vector128<int> d1);
        LoadRow(samples, 4 * stride, out Vector128<int> e0, out Vector128<int> e1);
        LoadRow(samples, 5 * stride, out Vector128<int> f0, out Vector128<int> f1);
        LoadRow(samples, 6 * stride, out Vector128<int> g0, out Vector128<int> g1);
        LoadRow(samples, 7 * stride, out Vector128<int> h0, out Vector128<int> h1);
        Transpose8(ref a0, ref b0, ref c0, ref d0, ref e0, ref f0, ref g0, ref h0,
            ref a1, ref b1, ref c1, ref d1, ref e1, ref f1, ref g1, ref h1);
        Pass(ref a0, ref b0, ref c0, ref d0, ref e0, ref f0, ref g0, ref h0, true);
        Pass(ref a1, ref b1, ref c1, ref d1, ref e1, ref f1, ref g1, ref h1, true);
        Transpose8(ref a0, ref b0, ref c0, ref d0, ref e0, ref f0, ref g0, ref h0,
            ref a1, ref b1, ref c1, ref d1, ref e1, ref f1, ref g1, ref h1);
        Pass(ref a0, ref b0, ref c0, ref d0, ref e0, ref f0, ref g0, ref h0, false);
        Pass(ref a1, ref b1, ref c1, ref d1, ref e1, ref f1, ref g1, ref h1, false);
        // Slicing fails at once if output is shorter than 64, before any half-row is copied.
        output = output.Slice(0, 64);
        a0.CopyTo(output.Slice(0, 4)); a1.CopyTo(output.Slice(4, 4));
        b0.CopyTo(output.Slice(8, 4)); b1.CopyTo(output.Slice(12, 4));
        c0.CopyTo(output.Slice(16, 4)); c1.CopyTo(output.Slice(20, 4));
        d0.CopyTo(output.Slice(24, 4)); d1.CopyTo(output.Slice(28, 4));
        e0.CopyTo(output.Slice(32, 4)); e1.CopyTo(output.Slice(36, 4));
        f0.CopyTo(output.Slice(40, 4)); f1.CopyTo(output.Slice(44, 4));
        g0.CopyTo(output.Slice(48, 4)); g1.CopyTo(output.Slice(52, 4));
        h0.CopyTo(output.Slice(56, 4)); h1.CopyTo(output.Slice(60, 4));
    }

    /// <summary>
    /// Returns the high 32 bits of each 32×32-bit unsigned product. The Sse2 branch uses the same
    /// even/odd split as QuantizeEight.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector128<uint> MultiplyHigh(Vector128<uint> n, Vector128<uint> r)
    {
        if(Sse2.IsSupported)
        {
            Vector128<ulong> low = Sse2.Multiply(n, r);
            Vector128<ulong> high = Sse2.Multiply(Sse2.ShiftRightLogical(n.AsUInt64(), 32).AsUInt32(),
                Sse2.ShiftRightLogical(r.AsUInt64(), 32).AsUInt32());
            return Sse2.ShiftRightLogical(low, 32).AsUInt32() | (high.AsUInt32() & Vector128.Create(0xFFFFFFFF00000000ul).AsUInt32());
        }
        // The other branch uses AdvSimd: each widening multiply gives two full 64-bit products,
        // and after >> 32 the results fit in 32 bits, so Narrow keeps them intact.
        Vector128<ulong> a = AdvSimd.MultiplyWideningLower(n.GetLower(), r.GetLower());
        Vector128<ulong> b = AdvSimd.MultiplyWideningLower(n.GetUpper(), r.GetUpper());
        return Vector128.Narrow(Vector128.ShiftRightLogical(a, 32), Vector128.ShiftRightLogical(b, 32));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static Vector128<int> QuantizeFour(ReadOnlySpan<int> c, ReadOnlySpan<int> q, ReadOnlySpan<uint> r)
    {
        Vector128<int> coefficient = Vector128.Create(c);
        Vector128<int> divisor = Vector128.ShiftLeft(Vector128.Create(q), 2);
        Vector128<uint> n = (Vector128.Abs(coefficient) + divisor).AsUInt32();
        Vector128<int> magnitude = MultiplyHigh(n, Vector128.Create(r)).AsInt32();
        // sign is -1 for negative coefficients and 0 otherwise. (m ^ sign) - sign negates only the
        // negative lanes, so a zero coefficient keeps its zero magnitude.
        Vector128<int> sign = Vector128.ShiftRightArithmetic(coefficient, 31);
        return (magnitude ^ sign) - sign;
    }

    public static void QuantizeVector128(ReadOnlySpan<int> coefficients, ReadOnlySpan<int> quant,
        ReadOnlySpan<uint> reciprocal, Span<short> natural)
    {
        for(int i = 0; i < 64; i += 8)
        {
            Vector128<int> q0 = QuantizeFour(coefficients.Slice(i, 4), quant.Slice(i, 4), reciprocal.Slice(i, 4));
            Vector128<int> q1 = QuantizeFour(coefficients.Slice(i + 4, 4), quant.Slice(i + 4, 4), reciprocal.Slice(i + 4, 4));
            // Vector128.Narrow keeps the low 16 bits of each int, and q0 goes before q1 so the
            // natural order is preserved.
            Vector128.Narrow(q0, q1).CopyTo(natural.Slice(i, 8));
        }
    }
}
