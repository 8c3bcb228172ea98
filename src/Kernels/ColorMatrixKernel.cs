/*
 * Applies a 5×4 colour matrix to one row of 8-bit pixels, reading 3 or 4 channels and writing 3 or
 * 4 channels. Apply8 checks its arguments and lets Wide8 (256-bit) or, failing that, Wide4
 * (128-bit) convert as many leading pixels as their loop bounds allow. Both wide methods return
 * the index of the first unconverted pixel, and Apply8 finishes the rest one pixel at a time.
 * Inputs are scaled to 0..1, weighted and offset, scaled back by 255, rounded and clamped. When
 * four channels are written but computeAlpha is false, alpha is copied from the source pixel.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

internal static class ColorMatrixKernel
{
    /// <summary>
    /// Maps byte value i to i/255f, giving the scalar path the same 0..1 inputs that the wide paths
    /// compute by dividing by 255.
    /// </summary>
    private static readonly float[] s_unit = BuildUnit();

    private static float[] BuildUnit()
    {
        var table = new float[256];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = i / 255f;
        }

        return table;
    }

    public static void Apply8(
        ReadOnlySpan<byte> src,
        Span<byte> dst,
        int width,
        int inChannels,
        int outChannels,
        bool computeAlpha,
        ReadOnlySpan<float> matrix)
    {
        // The unsigned compare accepts only 3 or 4 channels, since 2 wraps to uint.MaxValue. A
        // 4-channel output with uncomputed alpha needs a source alpha to copy, so that case
        // requires 4-channel input.
        if ((uint)(inChannels - 3) > 1 || (uint)(outChannels - 3) > 1 || matrix.Length < 20 ||
            width < 0 || src.Length < width * inChannels || dst.Length < width * outChannels ||
            (outChannels == 4 && !computeAlpha && inChannels != 4))
        {
            throw new ArgumentException("Invalid color matrix arguments.");
        }

        // Element 4*k+j weights input channel k (red, green, blue, alpha) for output channel j,
        // and elements 16 to 19 are the offsets, so m0 holds red's contribution to all four
        // outputs.
        var m0 = Vector128.Create(matrix[0], matrix[1], matrix[2], matrix[3]);
        var m1 = Vector128.Create(matrix[4], matrix[5], matrix[6], matrix[7]);
        var m2 = Vector128.Create(matrix[8], matrix[9], matrix[10], matrix[11]);
        var m3 = Vector128.Create(matrix[12], matrix[13], matrix[14], matrix[15]);
        var off = Vector128.Create(matrix[16], matrix[17], matrix[18], matrix[19]);
        var v255 = Vector128.Create(255f);
        var half = Vector128.Create(0.5f);
        var zero = Vector128<float>.Zero;
        // These references let the scalar loop skip bounds checks, and the validation above keeps
        // every index inside the spans.
        ref float table = ref MemoryMarshal.GetArrayDataReference(s_unit);
        ref byte sourceRef = ref MemoryMarshal.GetReference(src);
        ref byte destRef = ref MemoryMarshal.GetReference(dst);

        int x = 0;

        // Only one wide method runs, and the 256-bit one is preferred.
        if (Vector256.IsHardwareAccelerated)
        {
            x = Wide8(
                ref sourceRef,
                ref destRef,
                width,
                inChannels,
                outChannels,
                computeAlpha,
                matrix);
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            x = Wide4(
                ref sourceRef,
                ref destRef,
                width,
                inChannels,
                outChannels,
                computeAlpha,
                matrix);
        }

        // Scalar path for the pixels the vector loops left over.
        for (int i = x; i < width; i++)
        {
            int si = i * inChannels;

            // For 3-channel input the alpha row is weighted by 1.0, as in the wide paths. Example
            // with the identity matrix: source byte 200 gives 200/255, which times 255 plus 0.5 is
            // 200.5 and truncates to 200.
            var pixel = Vector128.ConvertToInt32(Vector128.Min(
                Vector128.Max(
                    (m0 * Vector128.Create(Unsafe.Add(ref table, Unsafe.Add(ref sourceRef, si))) +
                    m1 * Vector128.Create(Unsafe.Add(ref table, Unsafe.Add(ref sourceRef, si + 1))) +
                    m2 * Vector128.Create(Unsafe.Add(ref table, Unsafe.Add(ref sourceRef, si + 2))) +
                    m3 * Vector128.Create(inChannels == 4 ? Unsafe.Add(ref table, Unsafe.Add(ref sourceRef, si + 3)) : 1.0f) +
                    off) * v255 + half,
                    zero),
                v255));

            // Two narrowings pack the four lanes, already within 0..255, into the low four bytes
            // with red lowest, so packed is R | G<<8 | B<<16 | A<<24.
            uint packed = Vector128.ToScalar(Vector128.Narrow(
                Vector128.Narrow(Vector128.AsUInt32(pixel), Vector128.AsUInt32(pixel)),
                Vector128<ushort>.Zero).AsUInt32());

            int di = i * outChannels;
            if (outChannels == 3)
            {
                // On little-endian hardware the 16-bit write stores red then green, and blue goes
                // into the third byte, so only three bytes of the pixel are written.
                Unsafe.WriteUnaligned(ref Unsafe.Add(ref destRef, di), (ushort)packed);
                Unsafe.Add(ref destRef, di + 2) = (byte)(packed >> 16);
            }
            else
            {
                if (!computeAlpha)
                {
                    // Keeps the computed RGB and takes alpha from the fourth byte of the source
                    // pixel.
                    packed &= 0x00ff_ffffu;
                    packed |= (uint)Unsafe.Add(ref sourceRef, si + 3) << 24;
                }

                Unsafe.WriteUnaligned(ref Unsafe.Add(ref destRef, di), packed);
            }
        }
    }

    private static int Wide8(
        ref byte s,
        ref byte d,
        int width,
        int inChannels,
        int outChannels,
        bool computeAlpha,
        ReadOnlySpan<float> m)
    {
        bool rgbaSource = inChannels == 4;
        // A flag is false only when every weight that reads that input channel is zero, which lets
        // the loop skip unpacking it. Channel also skips zero weights, so a zeroed channel vector
        // is never multiplied, and a weight toward alpha output counts only when alpha is
        // computed.
        bool needA = !rgbaSource || m[12] != 0 || m[13] != 0 || m[14] != 0 || (computeAlpha && m[15] != 0);
        bool needG = m[4] != 0 || m[5] != 0 || m[6] != 0 || (computeAlpha && m[7] != 0);
        bool needB = m[8] != 0 || m[9] != 0 || m[10] != 0 || (computeAlpha && m[11] != 0);

        var v255 = Vector256.Create(255f);
        var half = Vector256.Create(0.5f);
        var mask = Vector256.Create(0xffu);
        var one = Vector256.Create(1f);
        // Last starting pixel for an 8-pixel step. With a 3-byte side, the accesses at x*3 and
        // x*3+12 reach byte x*3+28 inside pixel x+9, so ten pixels must exist; with 4 bytes on
        // both sides, 32 bytes are exactly eight pixels. Example: width 17 with 4 channels gives
        // 9, so steps run at x=0 and x=8 and the method returns 16.
        int done = inChannels == 3 || outChannels == 3 ? width - 10 : width - 8;
        // Spreads four 3-byte pixels into four 32-bit lanes in the same byte order, and index 128
        // fills each fourth byte with zero; the last four loaded bytes are ignored.
        var rgb2rgba = Vector128.Create((byte)0, 1, 2, 128, 3, 4, 5, 128, 6, 7, 8, 128, 9, 10, 11, 128);
        // Packs the low three bytes of four lanes into 12 bytes and zeroes the last four, which
        // the next store or the scalar loop then overwrites.
        var rgba2rgb = Vector128.Create((byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 128, 128, 128, 128);

        int x = 0;
        for (; x <= done; x += 8)
        {
            Vector256<uint> pixels;
            if (inChannels == 4)
            {
                pixels = Vector256.LoadUnsafe(ref Unsafe.As<byte, uint>(ref s), (uint)x);
            }
            else
            {
                var lo = Vector128.LoadUnsafe(in s, (uint)(x * 3));
                var hi = Vector128.LoadUnsafe(in s, (uint)(x * 3 + 12));
                pixels = Vector256.Create(
                    Vector128.AsUInt32(Vector128.Shuffle(lo, rgb2rgba)),
                    Vector128.AsUInt32(Vector128.Shuffle(hi, rgb2rgba)));
            }

            var sr = Vector256.ConvertToSingle(Vector256.AsInt32(pixels & mask)) / v255;
            var sg = needG ? Vector256.ConvertToSingle(Vector256.AsInt32((pixels >> 8) & mask)) / v255 : Vector256<float>.Zero;
            var sb = needB ? Vector256.ConvertToSingle(Vector256.AsInt32((pixels >> 16) & mask)) / v255 : Vector256<float>.Zero;
            // For 3-channel input alpha is 1.0 for every pixel. For 4-channel input an unneeded
            // alpha stays zero, since all its weights are zero.
            var sa = rgbaSource ? (needA ? Vector256.ConvertToSingle(Vector256.AsInt32(pixels >> 24)) / v255 : Vector256<float>.Zero) : one;

            var dr = Channel(sr, sg, sb, sa, m[0], m[4], m[8], m[12], m[16], v255, half);
            var dg = Channel(sr, sg, sb, sa, m[1], m[5], m[9], m[13], m[17], v255, half);
            var db = Channel(sr, sg, sb, sa, m[2], m[6], m[10], m[14], m[18], v255, half);

            // Each channel result lies within 0..255, so shifting and OR-ing rebuilds the source
            // byte layout with red lowest.
            var result = dr | (dg << 8) | (db << 16);
            if (outChannels == 4)
            {
                // Keeps the top byte of the loaded pixel, which the validation in Apply8
                // guarantees came from 4-channel input.
                var dalpha = computeAlpha ? Channel(sr, sg, sb, sa, m[3], m[7], m[11], m[15], m[19], v255, half) << 24 : (pixels & Vector256.Create(0xff00_0000u));
                result |= dalpha;
                Vector256.StoreUnsafe(result, ref Unsafe.As<byte, uint>(ref d), (uint)x);
            }
            else
            {
                // Each half holds four pixels, and storing the halves 12 bytes apart lets the
                // second store overwrite the four zero bytes left by the first.
                Vector128.StoreUnsafe(Vector128.Shuffle(Vector128.AsByte(Vector256.GetLower(result)), rgba2rgb), ref d, (uint)(x * 3));
                Vector128.StoreUnsafe(Vector128.Shuffle(Vector128.AsByte(Vector256.GetUpper(result)), rgba2rgb), ref d, (uint)(x * 3 + 12));
            }
        }

        return x;
    }

    private static int Wide4(
        ref byte s,
        ref byte d,
        int width,
        int inChannels,
        int outChannels,
        bool computeAlpha,
        ReadOnlySpan<float> m)
    {
        bool rgbaSource = inChannels == 4;
        bool needA = !rgbaSource || m[12] != 0 || m[13] != 0 || m[14] != 0 || (computeAlpha && m[15] != 0);
        bool needG = m[4] != 0 || m[5] != 0 || m[6] != 0 || (computeAlpha && m[7] != 0);
        bool needB = m[8] != 0 || m[9] != 0 || m[10] != 0 || (computeAlpha && m[11] != 0);

        var v255 = Vector128.Create(255f);
        var half = Vector128.Create(0.5f);
        var mask = Vector128.Create(0xffu);
        var one = Vector128.Create(1f);
        // Number of pixels that must exist before a 4-pixel step: a 16-byte 3-channel access at
        // x*3 reaches into pixel x+5, so six are needed, otherwise four. Example: width 9 with
        // 3-channel input runs only x=0 and returns 4, leaving five pixels to Apply8.
        int done = inChannels == 3 || outChannels == 3 ? 6 : 4;
        var rgb2rgba = Vector128.Create((byte)0, 1, 2, 128, 3, 4, 5, 128, 6, 7, 8, 128, 9, 10, 11, 128);
        var rgba2rgb = Vector128.Create((byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 128, 128, 128, 128);

        int x = 0;
        for (; x + done <= width; x += 4)
        {
            // For 3-channel input, one 16-byte load is expanded to four pixels with the same mask
            // as in Wide8.
            var pixels = inChannels == 4
                ? Vector128.LoadUnsafe(ref Unsafe.As<byte, uint>(ref s), (uint)x)
                : Vector128.AsUInt32(Vector128.Shuffle(Vector128.LoadUnsafe(in s, (uint)(x * 3)), rgb2rgba));

            var sr = Vector128.ConvertToSingle(Vector128.AsInt32(pixels & mask)) / v255;
            var sg = needG ? Vector128.ConvertToSingle(Vector128.AsInt32((pixels >> 8) & mask)) / v255 : Vector128<float>.Zero;
            var sb = needB ? Vector128.ConvertToSingle(Vector128.AsInt32((pixels >> 16) & mask)) / v255 : Vector128<float>.Zero;
            var sa = rgbaSource ? (needA ? Vector128.ConvertToSingle(Vector128.AsInt32(pixels >> 24)) / v255 : Vector128<float>.Zero) : one;

            var dr = Channel(sr, sg, sb, sa, m[0], m[4], m[8], m[12], m[16], v255, half);
            var dg = Channel(sr, sg, sb, sa, m[1], m[5], m[9], m[13], m[17], v255, half);
            var db = Channel(sr, sg, sb, sa, m[2], m[6], m[10], m[14], m[18], v255, half);

            var result = dr | (dg << 8) | (db << 16);
            if (outChannels == 4)
            {
                var dalpha = computeAlpha ? Channel(sr, sg, sb, sa, m[3], m[7], m[11], m[15], m[19], v255, half) << 24 : (pixels & Vector128.Create(0xff00_0000u));
                result |= dalpha;
                Vector128.StoreUnsafe(result, ref Unsafe.As<byte, uint>(ref d), (uint)x);
            }
            else
            {
                Vector128.StoreUnsafe(Vector128.Shuffle(Vector128.AsByte(result), rgba2rgb), ref d, (uint)(x * 3));
            }
        }

        return x;
    }

    /// <summary>
    /// Computes one output channel for all lanes: the weighted sum of r, g, b and a in that order,
    /// plus the offset, is scaled by 255, has 0.5 added, is clamped to 0..255 before conversion and
    /// is masked to a byte. A zero weight skips its term, which is why callers may pass a zero
    /// vector for a channel whose weights are all zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> Channel(
        Vector256<float> r,
        Vector256<float> g,
        Vector256<float> b,
        Vector256<float> a,
        float w1,
        float w2,
        float w3,
        float w4,
        float offset,
        Vector256<float> v255,
        Vector256<float> half)
    {
        var sum = r * Vector256.Create(w1);
        if (w2 != 0)
        {
            sum += g * Vector256.Create(w2);
        }
        if (w3 != 0)
        {
            sum += b * Vector256.Create(w3);
        }
        if (w4 != 0)
        {
            sum += a * Vector256.Create(w4);
        }

        sum += Vector256.Create(offset);
        return Vector256.AsUInt32(Vector256.ConvertToInt32Native(Vector256.Min(
            Vector256.Max(sum * v255 + half, Vector256<float>.Zero),
            v255))) & Vector256.Create(0xffu);
    }

    /// <summary>
    /// The 128-bit counterpart of the overload above, used by Wide4 under the same rules.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<uint> Channel(
        Vector128<float> r,
        Vector128<float> g,
        Vector128<float> b,
        Vector128<float> a,
        float w1,
        float w2,
        float w3,
        float w4,
        float offset,
        Vector128<float> v255,
        Vector128<float> half)
    {
        var sum = r * Vector128.Create(w1);
        if (w2 != 0)
        {
            sum += g * Vector128.Create(w2);
        }
        if (w3 != 0)
        {
            sum += b * Vector128.Create(w3);
        }
        if (w4 != 0)
        {
            sum += a * Vector128.Create(w4);
        }

        sum += Vector128.Create(offset);
        return Vector128.AsUInt32(Vector128.ConvertToInt32Native(Vector128.Min(
            Vector128.Max(sum * v255 + half, Vector128<float>.Zero),
            v255))) & Vector128.Create(0xffu);
    }
}
