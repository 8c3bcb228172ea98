/*
 * Converts 8-bit gray rows to float working values through a lookup table and back with rounding,
 * clamping and an optional table encode. It also runs the horizontal resampling filter over blocks
 * of eight interleaved rows. ScatterRow fills one lane of a block at a time. Once the lanes hold
 * rows, HorizontalFilterRows reads the block through per-pixel start, count and offset arrays into
 * a shared weight array, and writes eight output rows spaced dstStride apart. It validates its
 * arguments first, then takes an AVX path or falls back to HorizontalFilterRowsReference, which
 * computes the same per-lane sums with checked span indexing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// Row <i>range</i> kernels for the separable resampling pass. They work on blocks of <see cref="Rows"/>
/// source rows interleaved column by column (<c>block[column · Rows + lane]</c>), so one vector holds
/// one column of the whole block.
/// </summary>
internal static class ResampleRowsKernel
{
    /// <summary>Rows per block, one per <c>Vector256&lt;float&gt;</c> lane.</summary>
    public const int Rows = 8;

    /// <summary>
    /// Reports the same condition that picks the vector path inside HorizontalFilterRows; when it
    /// is false, that method runs the reference loop instead.
    /// </summary>
    public static bool IsAccelerated => Avx.IsSupported;

    public static bool Handles(in ResampleLayout l) => l.Stride == 1;

    /// <summary>
    /// Gathers one source row into lane <paramref name="lane"/> of an <c>interleaved[column · Rows +
    /// lane]</c> block.
    /// </summary>
    public static void ScatterRow(ReadOnlySpan<float> row, Span<float> block, int lane)
    {
        // The uint cast folds a negative lane into the same out-of-range test, and the block must
        // hold Rows floats for every column of the row.
        if ((uint)lane >= Rows || block.Length < row.Length * Rows)
            throw new ArgumentException("Block is too small.");

        ref float b = ref MemoryMarshal.GetReference(block);
        ref float r = ref MemoryMarshal.GetReference(row);
        // Column x of the row lands at x·Rows + lane, so for lane 2 a three-pixel row writes
        // indices 2, 10 and 18 and leaves the other lanes untouched.
        for (int x = 0; x < row.Length; x++)
            Unsafe.Add(ref b, x * Rows + lane) = Unsafe.Add(ref r, x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> Look(ref byte s, float* table, int index)
    {
        ulong lk = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref s, index));
        return Avx2.GatherVector256(table, Avx2.ConvertToVector256Int32(Vector128.AsByte(Vector128.CreateScalarUnsafe(lk))), 4);
    }

    /// <summary>
    /// 8×8 column-major → row-major transpose as three unpack/shuffle rounds.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Transpose(
        Vector256<float> a0, Vector256<float> a1, Vector256<float> a2, Vector256<float> a3,
        Vector256<float> a4, Vector256<float> a5, Vector256<float> a6, Vector256<float> a7,
        ref float d, nuint at, nuint step)
    {
        // round 1: interleave neighbouring columns
        Vector256<float> t0 = Avx.UnpackLow(a0, a1);
        Vector256<float> t1 = Avx.UnpackHigh(a0, a1);
        Vector256<float> t2 = Avx.UnpackLow(a2, a3);
        Vector256<float> t3 = Avx.UnpackHigh(a2, a3);
        Vector256<float> t4 = Avx.UnpackLow(a4, a5);
        Vector256<float> t5 = Avx.UnpackHigh(a4, a5);
        Vector256<float> t6 = Avx.UnpackLow(a6, a7);
        Vector256<float> t7 = Avx.UnpackHigh(a6, a7);

        // round 2: combine 64-bit pairs within each 128-bit lane
        Vector256<float> u0 = Avx.Shuffle(t0, t2, 68);
        Vector256<float> u1 = Avx.Shuffle(t0, t2, 238);
        Vector256<float> u2 = Avx.Shuffle(t1, t3, 68);
        Vector256<float> u3 = Avx.Shuffle(t1, t3, 238);
        Vector256<float> u4 = Avx.Shuffle(t4, t6, 68);
        Vector256<float> u5 = Avx.Shuffle(t4, t6, 238);
        Vector256<float> u6 = Avx.Shuffle(t5, t7, 68);
        Vector256<float> u7 = Avx.Shuffle(t5, t7, 238);

        // round 3: swap 128-bit halves and store one output row each
        Avx.Permute2x128(u0, u4, 32).StoreUnsafe(ref d, at);
        Avx.Permute2x128(u1, u5, 32).StoreUnsafe(ref d, at + step);
        Avx.Permute2x128(u2, u6, 32).StoreUnsafe(ref d, at + 2 * step);
        Avx.Permute2x128(u3, u7, 32).StoreUnsafe(ref d, at + 3 * step);
        Avx.Permute2x128(u0, u4, 49).StoreUnsafe(ref d, at + 4 * step);
        Avx.Permute2x128(u1, u5, 49).StoreUnsafe(ref d, at + 5 * step);
        Avx.Permute2x128(u2, u6, 49).StoreUnsafe(ref d, at + 6 * step);
        Avx.Permute2x128(u3, u7, 49).StoreUnsafe(ref d, at + 7 * step);
    }

    /// <summary>
    /// Unpacks <paramref name="width"/> 8-bit gray source bytes into <paramref name="width"/> working floats
    /// through the working-space table — <c>ToLinear8</c> for the linear pass, <c>Identity8</c> otherwise.
    /// </summary>
    public static void UnpackGray8(ReadOnlySpan<byte> src, Span<float> dst, int width, bool linear)
    {
        if (src.Length < width || dst.Length < width) throw new ArgumentException("Row buffers are too small.");
        // Each source byte, 0 to 255, is used directly as an index into the chosen table.
        var table = linear ? SrgbTables.ToLinear8 : SrgbTables.Identity8;
        ref byte s = ref MemoryMarshal.GetReference(src);
        ref float d = ref MemoryMarshal.GetReference(dst);
        ref float t = ref MemoryMarshal.GetArrayDataReference(table);
        int x = 0;
        // Four lookups per iteration, then the tail loop finishes the last width mod 4 pixels; a
        // width of 0 or less writes nothing.
        for (; x + 4 <= width; x += 4)
        {
            float v0 = Unsafe.Add(ref t, Unsafe.Add(ref s, x));
            float v1 = Unsafe.Add(ref t, Unsafe.Add(ref s, x + 1));
            float v2 = Unsafe.Add(ref t, Unsafe.Add(ref s, x + 2));
            float v3 = Unsafe.Add(ref t, Unsafe.Add(ref s, x + 3));
            Unsafe.Add(ref d, x) = v0; Unsafe.Add(ref d, x + 1) = v1; Unsafe.Add(ref d, x + 2) = v2; Unsafe.Add(ref d, x + 3) = v3;
        }
        for (; x < width; x++) Unsafe.Add(ref d, x) = Unsafe.Add(ref t, Unsafe.Add(ref s, x));
    }

    /// <summary>
    /// Packs <paramref name="width"/> working floats to 8-bit gray: scale, add <c>0.5</c>, truncate and
    /// clamp, and — for the linear pass — encode back through the inverse table.
    /// </summary>
    public static void PackGray8(ReadOnlySpan<float> src, Span<byte> dst, int width, bool linear)
    {
        if (src.Length < width || dst.Length < width) throw new ArgumentException("Row buffers are too small.");
        byte[] enc = SrgbTables.FromLinear8;   // one load per pixel, never a powf
        ref float s = ref MemoryMarshal.GetReference(src);
        ref byte d = ref MemoryMarshal.GetReference(dst);
        ref byte codec = ref MemoryMarshal.GetArrayDataReference(enc);
        // The linear pass quantizes to 16-bit precision so that the clamped integer can index
        // FromLinear8, which maps it to the output byte; the other pass quantizes straight to the
        // byte value.
        float scale = linear ? 65535f : 255f;
        int max = linear ? 65535 : 255;
        int x = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            var scale8 = Vector256.Create(scale);
            var half8 = Vector256.Create(0.5f);
            var max8 = Vector256.Create(max);
            // Holds the eight clamped integers so they can be used one by one, either as table
            // indices or as bytes.
            Span<int> outBuf = stackalloc int[Rows];

            for (; x + 8 <= width; x += 8)
            {
                // Scale, add half, convert, then clamp to [0, max]; on the byte pass 0.5 gives
                // 128.0 and becomes 128, while 1.2 gives 306.5, truncates to 306 and clamps to
                // 255.
                Vector256.CopyTo(
                    Vector256.Min(Vector256.Max(Vector256.ConvertToInt32(Vector256.LoadUnsafe(ref s, (nuint)x) * scale8 + half8), Vector256<int>.Zero), max8),
                    outBuf);
                if (linear)
                {
                    Unsafe.Add(ref d, x) = Unsafe.Add(ref codec, outBuf[0]); Unsafe.Add(ref d, x + 1) = Unsafe.Add(ref codec, outBuf[1]);
                    Unsafe.Add(ref d, x + 2) = Unsafe.Add(ref codec, outBuf[2]); Unsafe.Add(ref d, x + 3) = Unsafe.Add(ref codec, outBuf[3]);
                    Unsafe.Add(ref d, x + 4) = Unsafe.Add(ref codec, outBuf[4]); Unsafe.Add(ref d, x + 5) = Unsafe.Add(ref codec, outBuf[5]);
                    Unsafe.Add(ref d, x + 6) = Unsafe.Add(ref codec, outBuf[6]); Unsafe.Add(ref d, x + 7) = Unsafe.Add(ref codec, outBuf[7]);
                }
                else { for (int k = 0; k < 8; k++) Unsafe.Add(ref d, x + k) = (byte)outBuf[k]; }
            }
        }
        // Scalar tail, and the whole row when Vector256 is not accelerated; the cast truncates
        // toward zero, so −0.3 gives (int)0.2 = 0, and the clamp pulls larger negatives up to 0.
        for (; x < width; x++)
        {
            int v = Math.Clamp((int)(Unsafe.Add(ref s, x) * scale + 0.5f), 0, max);
            Unsafe.Add(ref d, x) = linear ? Unsafe.Add(ref codec, v) : (byte)v;
        }
    }

    // ─── HorizontalFilterRows ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Horizontal pass over a row block: <c>dst[lane · dstStride + pixel] =
    /// Σ_k block[(start + k)·Rows + lane] × weights[offset + k]</c>, summed in support order per lane.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void HorizontalFilterRows(
        ReadOnlySpan<float> block, Span<float> dst, int dstStride,
        ReadOnlySpan<int> start, ReadOnlySpan<int> count, ReadOnlySpan<int> offset, ReadOnlySpan<float> weights)
    {
        int n = start.Length;
        // dstStride ≥ n keeps the eight output rows from overlapping; the last row starts at
        // 7·dstStride and needs n floats, hence the length bound, and the n > 0 guard lets an
        // empty table pass with any dst.
        if (count.Length < n || offset.Length < n || dstStride < n || n > 0 && dst.Length < 7L * dstStride + n)
            throw new ArgumentException("Output buffers do not match the weight table.");
        for (int p = 0; p < n; p++)
        {
            // count must be positive because both paths seed each sum with tap 0 before looping;
            // the long arithmetic keeps the end checks from overflowing int.
            if (start[p] < 0 || count[p] <= 0 || (start[p] + count[p]) * (long)Rows > block.Length ||
                (long)offset[p] + count[p] > weights.Length)
                throw new ArgumentException("Weight table reads outside the source row.");
        }
        // The reference path runs only after the same validation, so both paths reject the same
        // input.
        if (!Avx.IsSupported)
        {
            HorizontalFilterRowsReference(block, dst, dstStride, start, count, offset, weights);
            return;
        }

        ref float b = ref MemoryMarshal.GetReference(block);
        ref float w = ref MemoryMarshal.GetReference(weights);
        ref float d = ref MemoryMarshal.GetReference(dst);
        int pixel = 0;

        // Eight output pixels per iteration with one accumulator each; every accumulator holds
        // that pixel's value for all eight block rows at once.
        for (; pixel + Rows <= n; pixel += Rows)
        {
            // Starts become float offsets into the interleaved block, so tap k of pixel j begins
            // at s_j + k·Rows.
            int s0 = start[pixel + 0] * Rows, s1 = start[pixel + 1] * Rows, s2 = start[pixel + 2] * Rows, s3 = start[pixel + 3] * Rows;
            int s4 = start[pixel + 4] * Rows, s5 = start[pixel + 5] * Rows, s6 = start[pixel + 6] * Rows, s7 = start[pixel + 7] * Rows;
            int c0 = count[pixel], c1 = count[pixel + 1], c2 = count[pixel + 2], c3 = count[pixel + 3];
            int c4 = count[pixel + 4], c5 = count[pixel + 5], c6 = count[pixel + 6], c7 = count[pixel + 7];

            ref float w0 = ref Unsafe.Add(ref w, offset[pixel + 0]), w1 = ref Unsafe.Add(ref w, offset[pixel + 1]);
            ref float w2 = ref Unsafe.Add(ref w, offset[pixel + 2]), w3 = ref Unsafe.Add(ref w, offset[pixel + 3]);
            ref float w4 = ref Unsafe.Add(ref w, offset[pixel + 4]), w5 = ref Unsafe.Add(ref w, offset[pixel + 5]);
            ref float w6 = ref Unsafe.Add(ref w, offset[pixel + 6]), w7 = ref Unsafe.Add(ref w, offset[pixel + 7]);

            // Tap 0 initializes each accumulator, which relies on the count > 0 check above.
            Vector256<float> a0 = Vector256.LoadUnsafe(ref b, (nuint)s0) * Vector256.Create(w0);
            Vector256<float> a1 = Vector256.LoadUnsafe(ref b, (nuint)s1) * Vector256.Create(w1);
            Vector256<float> a2 = Vector256.LoadUnsafe(ref b, (nuint)s2) * Vector256.Create(w2);
            Vector256<float> a3 = Vector256.LoadUnsafe(ref b, (nuint)s3) * Vector256.Create(w3);
            Vector256<float> a4 = Vector256.LoadUnsafe(ref b, (nuint)s4) * Vector256.Create(w4);
            Vector256<float> a5 = Vector256.LoadUnsafe(ref b, (nuint)s5) * Vector256.Create(w5);
            Vector256<float> a6 = Vector256.LoadUnsafe(ref b, (nuint)s6) * Vector256.Create(w6);
            Vector256<float> a7 = Vector256.LoadUnsafe(ref b, (nuint)s7) * Vector256.Create(w7);

            // The steady span: taps every one of the eight pixels still owns.
            int steady = Math.Min(Math.Min(Math.Min(c0, c1), Math.Min(c2, c3)), Math.Min(Math.Min(c4, c5), Math.Min(c6, c7)));
            // With counts 4, 5, 4, 6, 4, 4, 5, 4, steady is 4, so this loop adds taps 1 to 3 for
            // all eight pixels; the suffix then adds tap 4 for pixels 1 and 6, and taps 4 and 5
            // for pixel 3.
            for (int k = 1; k < steady; k++)
            {
                a0 += Vector256.LoadUnsafe(ref b, (nuint)(s0 + k * Rows)) * Unsafe.Add(ref w0, k);
                a1 += Vector256.LoadUnsafe(ref b, (nuint)(s1 + k * Rows)) * Unsafe.Add(ref w1, k);
                a2 += Vector256.LoadUnsafe(ref b, (nuint)(s2 + k * Rows)) * Unsafe.Add(ref w2, k);
                a3 += Vector256.LoadUnsafe(ref b, (nuint)(s3 + k * Rows)) * Unsafe.Add(ref w3, k);
                a4 += Vector256.LoadUnsafe(ref b, (nuint)(s4 + k * Rows)) * Unsafe.Add(ref w4, k);
                a5 += Vector256.LoadUnsafe(ref b, (nuint)(s5 + k * Rows)) * Unsafe.Add(ref w5, k);
                a6 += Vector256.LoadUnsafe(ref b, (nuint)(s6 + k * Rows)) * Unsafe.Add(ref w6, k);
                a7 += Vector256.LoadUnsafe(ref b, (nuint)(s7 + k * Rows)) * Unsafe.Add(ref w7, k);
            }
            // The suffix: each pixel finishes its own remaining taps [steady, count).
            for (int k = steady; k < c0; k++) { a0 += Vector256.LoadUnsafe(ref b, (nuint)(s0 + k * Rows)) * Unsafe.Add(ref w0, k); }
            for (int k = steady; k < c1; k++) { a1 += Vector256.LoadUnsafe(ref b, (nuint)(s1 + k * Rows)) * Unsafe.Add(ref w1, k); }
            for (int k = steady; k < c2; k++) { a2 += Vector256.LoadUnsafe(ref b, (nuint)(s2 + k * Rows)) * Unsafe.Add(ref w2, k); }
            for (int k = steady; k < c3; k++) { a3 += Vector256.LoadUnsafe(ref b, (nuint)(s3 + k * Rows)) * Unsafe.Add(ref w3, k); }
            for (int k = steady; k < c4; k++) { a4 += Vector256.LoadUnsafe(ref b, (nuint)(s4 + k * Rows)) * Unsafe.Add(ref w4, k); }
            for (int k = steady; k < c5; k++) { a5 += Vector256.LoadUnsafe(ref b, (nuint)(s5 + k * Rows)) * Unsafe.Add(ref w5, k); }
            for (int k = steady; k < c6; k++) { a6 += Vector256.LoadUnsafe(ref b, (nuint)(s6 + k * Rows)) * Unsafe.Add(ref w6, k); }
            for (int k = steady; k < c7; k++) { a7 += Vector256.LoadUnsafe(ref b, (nuint)(s7 + k * Rows)) * Unsafe.Add(ref w7, k); }

            // The accumulators are pixel-major, so Transpose turns them into row-major stores: row
            // r receives pixels pixel to pixel + 7 at r·dstStride + pixel, so pixel 8 with stride
            // 100 puts row 3 at 308 to 315.
            Transpose(a0, a1, a2, a3, a4, a5, a6, a7, ref d, (nuint)pixel, (nuint)dstStride);
        }

        // Remaining pixels one at a time, stored lane by lane.
        for (; pixel < n; pixel++)
        {
            int s0 = start[pixel] * Rows;
            int c0 = count[pixel];
            ref float w0 = ref Unsafe.Add(ref w, offset[pixel]);
            Vector256<float> a0 = Vector256.LoadUnsafe(ref b, (nuint)s0) * w0;
            for (int k = 1; k < c0; k++)
                a0 += Vector256.LoadUnsafe(ref b, (nuint)(s0 + k * Rows)) * Unsafe.Add(ref w0, k);
            // Lane k of the accumulator is row k's result, written to column pixel of that row;
            // with n = 11, pixels 8, 9 and 10 go through this loop.
            for (int k = 0; k < Rows; k++) Unsafe.Add(ref d, k * dstStride + pixel) = a0[k];
        }
    }

    /// <summary>
    /// Scalar reference for <see cref="HorizontalFilterRows"/> — the same lane-private accumulator,
    /// spelled by hand.
    /// </summary>
    public static void HorizontalFilterRowsReference(
        ReadOnlySpan<float> block, Span<float> dst, int dstStride,
        ReadOnlySpan<int> start, ReadOnlySpan<int> count, ReadOnlySpan<int> offset, ReadOnlySpan<float> weights)
    {
        // Computes each (pixel, lane) sum on its own, seeding with tap 0 and adding taps 1 to
        // count − 1 in order; it does no argument checks of its own, so an out-of-range read fails
        // through span indexing.
        for (int pixel = 0; pixel < start.Length; pixel++)
            for (int lane = 0; lane < Rows; lane++)
            {
                float sum = block[start[pixel] * Rows + lane] * weights[offset[pixel]];
                for (int k = 1; k < count[pixel]; k++)
                    sum += block[(start[pixel] + k) * Rows + lane] * weights[offset[pixel] + k];
                dst[lane * dstStride + pixel] = sum;
            }
    }
}
