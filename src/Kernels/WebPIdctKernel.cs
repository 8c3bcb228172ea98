/*
 * Adds the inverse transform of a 16-coefficient 4×4 block to a 4×4 pixel region of a byte buffer
 * in place, clamping each pixel to 0–255. Add checks the arguments once, then calls AddVector when
 * SSE2 is available and AddScalar otherwise. Both run two passes with the same integer rounding.
 * AddVector keeps each pass in four int32 vectors and transposes after each pass, while AddScalar
 * keeps the first pass in a transposed 16-int scratch span. Destination row i starts at off + i *
 * stride.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// The VP8 inverse-DCT + add-residual step, vectorised. Columns are independent
/// in the first pass, so a register holds a whole row (4 x int32); the second
/// pass is the same transform applied to the column of values that first pass
/// produced, which we get by transposing. Two 4x4 transposes bridge the passes.
/// Holds the exact scalar rounding, so it is bit-identical to the portable path.
/// </summary>
internal static class WebPIdctKernel
{
    public static void Add(ReadOnlySpan<short> input, byte[] dst, int off, int stride)
    {
        // The last row starts at off + 3 * stride and needs four bytes, so with off 0 and stride
        // 32 the buffer must hold at least 100 bytes. The long arithmetic keeps a large off or
        // stride from wrapping past the check, and a stride below 4 would make rows overlap.
        if (input.Length < 16 || off < 0 || stride < 4 || off + 3L * stride + 4L > dst.Length)
            throw new ArgumentException("Invalid block.");

        if (Sse2.IsSupported)
            AddVector(input, dst, off, stride);
        else
            AddScalar(input, dst, off, stride);
    }

    // VP8 transform multipliers: (x * 20091 >> 16) + x and x * 35468 >> 16,
    // in the same 32-bit arithmetic as the scalar path.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Mul1(Vector128<int> a) =>
        Vector128.ShiftRightArithmetic(a * 20091, 16) + a;

    /// <summary>
    /// Worked example with 100: Mul1 gives (2009100 &gt;&gt; 16) + 100 = 130, and Mul2 gives
    /// 3546800 &gt;&gt; 16 = 54.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Mul2(Vector128<int> a) =>
        Vector128.ShiftRightArithmetic(a * 35468, 16);

    // 4x4 int32 transpose via the unpack ladder. SSE2 exposes no blend, so the
    // 64-bit recombination goes through UnpackLow/UnpackHigh reinterpreted.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Transpose(ref Vector128<int> r0, ref Vector128<int> r1,
                                   ref Vector128<int> r2, ref Vector128<int> r3)
    {
        var t0 = Sse2.UnpackLow(r0, r1);   // r0 c0-1 | r1 c0-1
        var t1 = Sse2.UnpackLow(r2, r3);   // r2 c0-1 | r3 c0-1
        var t2 = Sse2.UnpackHigh(r0, r1);  // r0 c2-3 | r1 c2-3
        var t3 = Sse2.UnpackHigh(r2, r3);  // r2 c2-3 | r3 c2-3

        r0 = Vector128.AsInt32(Sse2.UnpackLow(
            Vector128.AsInt64(t0), Vector128.AsInt64(t1)));   // r0 c0..c3
        r1 = Vector128.AsInt32(Sse2.UnpackHigh(
            Vector128.AsInt64(t0), Vector128.AsInt64(t1)));   // r1 c0..c3
        r2 = Vector128.AsInt32(Sse2.UnpackLow(
            Vector128.AsInt64(t2), Vector128.AsInt64(t3)));   // r2 c0..c3
        r3 = Vector128.AsInt32(Sse2.UnpackHigh(
            Vector128.AsInt64(t2), Vector128.AsInt64(t3)));   // r3 c0..c3
    }

    /// <summary>
    /// Reads one coefficient row as a single 64-bit load, and lane k of the result is column k.
    /// </summary>
    private static Vector128<int> Row(ReadOnlySpan<short> input, int row)
    {
        // Four int16 -> four int32. Only the low 64 bits are used; the upper
        // half is ignored by WidenLower.
        var lo = BinaryPrimitives.ReadUInt64LittleEndian(
            MemoryMarshal.AsBytes(input.Slice(row * 4, 4)));
        return Vector128.WidenLower(Vector128.CreateScalarUnsafe(lo).AsInt16());
    }

    private static void AddVector(ReadOnlySpan<short> input, byte[] dst, int off, int stride)
    {
        // Lane k of each row vector is column k, so each line below runs the scalar first loop's
        // body for all four columns at once. For example, v0 lane k ends up equal to scalar t[k *
        // 4].
        var x = Row(input, 0);
        var r1 = Row(input, 1);
        var r2 = Row(input, 2);
        var r3 = Row(input, 3);

        // First pass == scalar first loop, on all four rows at once.
        var c0 = x + r2;
        var c1 = x - r2;
        var c2 = Mul2(r1) - Mul1(r3);
        var c3 = Mul1(r1) + Mul2(r3);

        var v0 = c0 + c3;
        var v1 = c1 + c2;
        var v2 = c1 - c2;
        var v3 = c0 - c3;

        // Afterwards v0..v3 hold t[0..3], t[4..7], t[8..11] and t[12..15], so lane i matches what
        // the scalar second loop reads in iteration i.
        Transpose(ref v0, ref v1, ref v2, ref v3);

        // Second pass == scalar second loop; 4 is the VP8 rounding bias.
        var dc = v0 + Vector128.Create(4);
        // The bias goes in once here and reaches all four outputs through c0 and c1.
        c0 = dc + v2;
        c1 = dc - v2;
        c2 = Mul2(v1) - Mul1(v3);
        c3 = Mul1(v1) + Mul2(v3);

        var o0 = Vector128.ShiftRightArithmetic(c0 + c3, 3);
        var o1 = Vector128.ShiftRightArithmetic(c1 + c2, 3);
        var o2 = Vector128.ShiftRightArithmetic(c1 - c2, 3);
        var o3 = Vector128.ShiftRightArithmetic(c0 - c3, 3);

        // Before this, lane i of o0 belongs to column 0 of destination row i, and transposing
        // turns each vector into one destination row.
        Transpose(ref o0, ref o1, ref o2, ref o3);

        var dst4 = dst.AsSpan();
        var zero = Vector128<int>.Zero;
        var max = Vector128.Create(255);

        for (int i = 0; i < 4; i++)
        {
            var row = i switch { 0 => o0, 1 => o1, 2 => o2, _ => o3 };
            int p = off + i * stride;

            // Load four dest bytes, widen, add the row, clip, narrow, store.
            var d0 = Vector128.WidenLower(Vector128.WidenLower(Vector128.CreateScalarUnsafe(BinaryPrimitives.ReadUInt32LittleEndian(dst4.Slice(p, 4))).AsByte())).AsInt32();
            // The clamp keeps every lane within 0–255, so the truncating narrows below lose
            // nothing.
            var clipped = Vector128.Min(Vector128.Max(d0 + row, zero), max);

            // Narrow to bytes; lane 0 holds the four pixels.
            var narrowed16 = Vector128.Narrow(Vector128.AsUInt32(clipped), Vector128.AsUInt32(clipped));
            var narrowed = Vector128.Narrow(narrowed16, narrowed16).AsUInt32();
            BinaryPrimitives.WriteUInt32LittleEndian(dst4.Slice(p, 4), narrowed.ToScalar());
        }
    }

    internal static void AddScalar(ReadOnlySpan<short> input, byte[] dst, int off, int stride)
    {
        static int M1(int n) => ((n * 20091) >> 16) + n;
        static int M2(int o) => (o * 35468) >> 16;
        static byte Clip(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;

        // t[c * 4 + k] is the first-pass result for column c at row k, so the second loop reads
        // row i at t[i], t[4 + i], t[8 + i] and t[12 + i].
        Span<int> t = stackalloc int[16];

        for (int i = 0; i < 4; i++)
        {
            int a = input[i] + input[8 + i];
            int b = input[i] - input[8 + i];
            int c = M2(input[4 + i]) - M1(input[12 + i]);
            int d = M1(input[4 + i]) + M2(input[12 + i]);
            t[i * 4 + 0] = a + d;
            t[i * 4 + 1] = b + c;
            t[i * 4 + 2] = b - c;
            t[i * 4 + 3] = a - d;
        }

        for (int i = 0; i < 4; i++)
        {
            // Adding 4 before the final >> 3 rounds to nearest. With only input[0] = 80, the first
            // loop sets t[0..3] to 80, so every pixel gains (80 + 4) >> 3 = 10.
            int dcVal = t[i] + 4;
            int a = dcVal + t[8 + i];
            int b = dcVal - t[8 + i];
            int c = M2(t[4 + i]) - M1(t[12 + i]);
            int d = M1(t[4 + i]) + M2(t[12 + i]);
            int p = off + i * stride;
            // The shift is arithmetic, so negative residuals round toward minus infinity, for
            // example -9 >> 3 = -2.
            dst[p + 0] = Clip(dst[p + 0] + ((a + d) >> 3));
            dst[p + 1] = Clip(dst[p + 1] + ((b + c) >> 3));
            dst[p + 2] = Clip(dst[p + 2] + ((b - c) >> 3));
            dst[p + 3] = Clip(dst[p + 3] + ((a - d) >> 3));
        }
    }
}
