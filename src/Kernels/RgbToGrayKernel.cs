/*
 * Converts rows of U8 RGB or RGBA pixels into U8 or U16 gray with fixed-point luma weights.
 * TryConvert checks the formats and sends each row either to WithAlpha or to Gray8Row/Gray16Row.
 * WithAlpha works pixel by pixel in floats and handles premultiplied sources and gray targets that
 * keep alpha. The row methods run 256-bit or 128-bit vector loops over whole blocks, then finish
 * with a scalar tail of Gray8Pixel/Gray16Pixel. Every integer sum carries a 0x8000 bias, so its
 * low 16 bits show how near a pixel sits to a rounding edge. Luma8/Luma16 and NearBoundary turn
 * that into a mask, and FixBits8/FixBits16 rewrite the flagged pixels from the float Luma.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// The rec.709 luminance kernel for U8 RGB rows into U8 or U16 gray.
///
/// It is integer fixed point. The 8-bit weights are Q16: R = 13933, G = 46871,
/// B = 4732, i.e. 0.2126/0.7152/0.0722 times 65536; the 16-bit weights are the
/// same scaled by 257, so an 8-bit source maps straight to 16-bit gray.
///
/// A pixel whose Q16 fraction lies near a rounding boundary is recomputed with
/// the float luma over unit values, so the integer paths agree with the float
/// reference on every pixel.
/// </summary>
internal static class RgbToGrayKernel
{
    // Q16 weights for 8-bit gray: 0.2126, 0.7152, 0.0722 times 65536.
    private const uint R8 = 13933;
    /// <summary>
    /// The three 8-bit weights sum to exactly 65536, so white gives 255·65536 + 0x8000 = 16744448,
    /// which shifts down to 255 and never leaves 32 bits.
    /// </summary>
    private const uint G8 = 46871;
    private const uint B8 = 4732;
    // Q16 weights for 16-bit gray from 8-bit input: the 8-bit weights times 257.
    private const uint R16 = 3580769;
    /// <summary>
    /// These three sum to 257·65536 = 16842752, so white gives 4294901760 + 0x8000 = 4294934528,
    /// just under 2^32, which shifts down to 65535.
    /// </summary>
    private const uint G16 = 12045936;
    private const uint B16 = 1216047;
    // How close (in Q16 fraction units) to a rounding boundary a sum may come
    // before the pixel is recomputed with the float reference.
    private const uint Margin8 = 512;
    private const uint Margin16 = 2048;

    /// <summary>
    /// One prepped row. True when this kernel handled it; everything else falls
    /// to the scalar converter untouched.
    /// </summary>
    public static bool TryConvert(ReadOnlySpan<byte> src, PixelFormat sf,
        Span<byte> dst, PixelFormat df, int width)
    {
        // Only U8 RGB sources and U8 or U16 gray targets are handled; anything else returns false
        // with dst unwritten.
        if (sf.Model != ColorModel.Rgb || sf.Sample != SampleType.U8 ||
            df.Model != ColorModel.Gray || (df.Sample != SampleType.U8 && df.Sample != SampleType.U16))
            return false;
        if (df.Alpha == AlphaMode.Premultiplied)
            return false;

        bool u16 = df.Sample == SampleType.U16;
        // Un-premultiplying a source and filling a target alpha channel are done only by the
        // per-pixel WithAlpha path. Straight sources into alpha-free gray go to the row methods,
        // where sf.HasAlpha picks a 4-byte rather than 3-byte stride and the alpha byte is
        // ignored.
        if (sf.Alpha == AlphaMode.Premultiplied || df.HasAlpha)
        {
            WithAlpha(src, sf, dst, df, width);
            return true;
        }
        if (u16)
            Gray16Row(src, sf.HasAlpha, SpanCast.As<ushort>(dst), width);
        else
            Gray8Row(src, sf.HasAlpha, dst, width);
        return true;
    }

    /// <summary>
    /// Scalar per-pixel gray, with the same boundary escalation as the rows: a
    /// pixel whose Q16 fraction sits within the margin of a rounding boundary goes
    /// to the float reference instead of trusting the integer sum.
    /// </summary>
    public static byte Gray8Pixel(int r, int g, int b)
    {
        // The 0x8000 bias makes the shift round to nearest. Example: (255,0,0) gives 3552915 +
        // 32768 = 3585683, low 16 bits 46739, far from a boundary, and 3585683 >> 16 = 54.
        uint y = (uint)(r * (int)R8 + g * (int)G8 + b * (int)B8 + 0x8000);
        return NearBoundary(y, Margin8) ? Exact8(r, g, b) : (byte)(y >> 16);
    }

    public static ushort Gray16Pixel(int r, int g, int b)
    {
        // Same rounding with the 16-bit weights and the wider Margin16; white lands exactly on
        // 65535.
        uint y = (uint)(r * (int)R16 + g * (int)G16 + b * (int)B16 + 0x8000);
        return NearBoundary(y, Margin16) ? Exact16(r, g, b) : (ushort)(y >> 16);
    }

    // Within `margin` of a 65536 multiple ⇔ the fraction is outside
    // [margin, 65536-margin).
    private static bool NearBoundary(uint y, uint margin) =>
        ((y & 0xFFFFu) + margin & 0xFFFFu) < 2 * margin;

    // Float luma over unit values: the exact fallback for escalated pixels.
    private static float Luma(int r, int g, int b) =>
        0.2126f * ConvertFast.ByteToUnit[r] + 0.7152f * ConvertFast.ByteToUnit[g] + 0.0722f * ConvertFast.ByteToUnit[b];

    /// <summary>
    /// Exact8 and Exact16 run only for pixels flagged near an edge: a band of 1024 (8-bit) or 4096
    /// (16-bit) out of 65536 fraction values.
    /// </summary>
    private static byte Exact8(int r, int g, int b) => ConvertFast.ToByte(Luma(r, g, b));
    private static ushort Exact16(int r, int g, int b) => ToU16(Luma(r, g, b));

    /// <summary>Rounds a unit value to 16 bits, clamped to [0, 65535].</summary>
    private static ushort ToU16(float unit)
    {
        // Adding 0.5 then truncating rounds to nearest, e.g. 0.5 gives 32768.0 → 32768. Results at
        // or above 65535 clamp, and zero, negatives and NaN all fail f > 0 and give 0.
        float f = unit * 65535f + 0.5f;
        return f > 0f ? (f >= 65535f ? (ushort)65535 : (ushort)f) : (ushort)0;
    }

    /// <summary>Anything with an alpha channel: per pixel, un-premultiplying
    /// in floats where the source is premultiplied.</summary>
    private static void WithAlpha(ReadOnlySpan<byte> src, PixelFormat sf,
        Span<byte> dstBytes, PixelFormat df, int width)
    {
        // bpp is the source stride in bytes (3 or 4) and bpd the target stride in samples (1 for
        // gray, 2 with alpha). For U16, o therefore indexes ushorts rather than bytes.
        int bpp = sf.ChannelCount;
        bool pre = sf.Alpha == AlphaMode.Premultiplied;
        bool hasA = sf.HasAlpha;
        bool u16 = df.Sample == SampleType.U16;
        // dst16 stays default for U8 targets and is touched only when u16 is set.
        Span<ushort> dst16 = u16 ? SpanCast.As<ushort>(dstBytes) : default;
        int bpd = df.ChannelCount;
        var l = ConvertFast.ByteToUnit;
        for (int x = 0; x < width; x++)
        {
            var p = src.Slice(x * bpp, bpp);
            int o = x * bpd;
            if (!pre)
            {
                if (u16)
                {
                    dst16[o] = Gray16Pixel(p[0], p[1], p[2]);
                    // Straight 8-bit alpha widens by 257, so 255 becomes 65535. A source without
                    // alpha fills the target alpha as opaque.
                    if (df.HasAlpha) dst16[o + 1] = hasA ? (ushort)(p[3] * 257) : (ushort)65535;
                }
                else
                {
                    dstBytes[o] = Gray8Pixel(p[0], p[1], p[2]);
                    if (df.HasAlpha) dstBytes[o + 1] = hasA ? p[3] : (byte)255;
                }
                continue;
            }

            // Premultiplied source, alpha always present: Demult, luma, Lift.
            float al = l[p[3]];
            // Dividing each channel by alpha undoes the premultiplication. A zero alpha carries no
            // colour, so such pixels are taken as black instead of dividing by zero.
            float r = al > 0 ? l[p[0]] / al : 0f;
            float g = al > 0 ? l[p[1]] / al : 0f;
            float b = al > 0 ? l[p[2]] / al : 0f;
            // This path skips the Q16 sums and the boundary check and rounds the float luma
            // directly.
            float gr = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            if (u16)
            {
                dst16[o] = ToU16(gr);
                if (df.HasAlpha) dst16[o + 1] = ToU16(al);
            }
            else
            {
                dstBytes[o] = ConvertFast.ToByte(gr);
                if (df.HasAlpha) dstBytes[o + 1] = ConvertFast.ToByte(al);
            }
        }
    }

    // ── Q16, 8-bit: 16 px/iter 256-bit, 8 px/iter 128-bit, scalar tail ──

    public static void Gray8Row(ReadOnlySpan<byte> src, bool alpha, Span<byte> dst, int width)
    {
        int bpp = alpha ? 4 : 3;
        src = src.Slice(0, width * bpp);   // prove the reads against width up front
        dst = dst.Slice(0, width);
        int x = 0;
        // The 256-bit loops also need 128-bit support, because the RGB loader shuffles 128-bit
        // halves. Each vector loop returns how many pixels it finished. The scalar loop picks up
        // from there, including rows shorter than one block.
        if (Vector256.IsHardwareAccelerated && Vector128.IsHardwareAccelerated)
            x = alpha ? Gray8Rgba256(src, dst, width) : Gray8Rgb256(src, dst, width);
        else if (Vector128.IsHardwareAccelerated)
            x = alpha ? Gray8Rgba128(src, dst, width) : Gray8Rgb128(src, dst, width);
        for (; x < width; x++)
        {
            int i = x * bpp;
            dst[x] = Gray8Pixel(src[i], src[i + 1], src[i + 2]);
        }
    }

    // The shared Q16.16 core: for the R8G8B8A8 lanes of `px`, the rounded gray
    // and its escalation mask.
    private static Vector128<uint> Luma8(Vector128<uint> px, out Vector128<uint> near)
    {
        // With little-endian lanes each uint holds one pixel with R in the low byte, so shifts of
        // 0, 8 and 16 with a 0xFF mask isolate R, G and B, and the top alpha byte is never read.
        var af = Vector128.Create(0xFFu);
        var q = (px & af) * Vector128.Create(R8) + (px >> 8 & af) * Vector128.Create(G8)
              + (px >> 16 & af) * Vector128.Create(B8) + Vector128.Create(0x8000u);
        // This is NearBoundary done lane by lane: a flagged lane comes out all ones, the others
        // zero.
        near = Vector128.LessThan((q & Vector128.Create(0xFFFFu)) + Vector128.Create(Margin8) & Vector128.Create(0xFFFFu),
                                  Vector128.Create(2 * Margin8));
        return q >> 16;
    }

    private static Vector256<uint> Luma8(Vector256<uint> px, out Vector256<uint> near)
    {
        // The 256-bit twin of the method above, working on eight pixels per call.
        var af = Vector256.Create(0xFFu);
        var q = (px & af) * Vector256.Create(R8) + (px >> 8 & af) * Vector256.Create(G8)
              + (px >> 16 & af) * Vector256.Create(B8) + Vector256.Create(0x8000u);
        near = Vector256.LessThan((q & Vector256.Create(0xFFFFu)) + Vector256.Create(Margin8) & Vector256.Create(0xFFFFu),
                                  Vector256.Create(2 * Margin8));
        return q >> 16;
    }

    // Four RGB pixels (12 bytes) → four R8G8B8A8 lanes, the alpha byte zeroed
    // by the 0x80 index.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> RgbToLanes(Vector128<byte> v) =>
        Vector128.Shuffle(v, Vector128.Create((byte)0, 1, 2, 0x80, 3, 4, 5, 0x80,
                                              6, 7, 8, 0x80, 9, 10, 11, 0x80));

    // 256-bit path: 16 px per iteration.
    private static int Gray8Rgba256(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        int x = 0;
        // Each pass reads 64 bytes as two 32-byte loads of eight RGBA pixels; x·4 + 64 ≤ width·4
        // keeps both inside the row.
        for (; x + 16 <= width; x += 16)
        {
            var q0 = Luma8(Vector256.AsUInt32(Vector256.Create<byte>(src.Slice(x * 4, 32))), out var n0);
            var q1 = Luma8(Vector256.AsUInt32(Vector256.Create<byte>(src.Slice(x * 4 + 32, 32))), out var n1);
            StoreGray8(q0, q1, dst.Slice(x, 16));
            Fix8(src, 4, dst, x, n0, n1);
        }
        return x;
    }

    private static int Gray8Rgb256(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        int x = 0;
        // The last 16-byte load of a pass spans bytes x·3 + 36 to x·3 + 52, four past the 48 the
        // block covers, hence the length check. Example: width 16 gives a 48-byte row; 52 > 48, so
        // all 16 pixels go through the scalar tail.
        for (; x + 16 <= width && x * 3 + 52 <= src.Length; x += 16)
        {
            var q0 = Luma8(Load8Rgb(src, x * 3), out var n0);
            var q1 = Luma8(Load8Rgb(src, x * 3 + 24), out var n1);
            StoreGray8(q0, q1, dst.Slice(x, 16));
            Fix8(src, 3, dst, x, n0, n1);
        }
        return x;
    }

    // Eight RGB pixels at `offset` as R8G8B8A8 lanes: two four-pixel halves, the
    // second loaded 12 bytes on.
    private static Vector256<uint> Load8Rgb(ReadOnlySpan<byte> src, int offset) =>
        Vector256.AsUInt32(Vector256.Create(RgbToLanes(Vector128.Create<byte>(src.Slice(offset, 16))),
                                            RgbToLanes(Vector128.Create<byte>(src.Slice(offset + 12, 16)))));

    static void StoreGray8(Vector256<uint> q0, Vector256<uint> q1, Span<byte> dst)
    {
        // Narrow truncates each lane to its low half, which loses nothing while lanes hold values
        // up to 255. q0 fills ushort lanes 0–7 and q1 lanes 8–15, and the second narrow keeps that
        // order, giving 16 bytes in pixel order.
        var s = Vector256.Narrow(q0, q1);
        Vector128.CopyTo(Vector128.Narrow(Vector256.GetLower(s), Vector256.GetUpper(s)), dst);
    }

    // Only the escalated lanes touch the scalar path.
    private static void Fix8(ReadOnlySpan<byte> src, int bpp, Span<byte> dst, int x,
        Vector256<uint> n0, Vector256<uint> n1)
    {
        // When neither mask has a set lane, nothing is rewritten. Otherwise each lane's sign bit
        // becomes one bit per pixel, bit k for pixel x + k, with n1 covering the eight pixels
        // after n0.
        if ((n0 | n1) == Vector256<uint>.Zero) return;
        uint bits0 = Vector256.ExtractMostSignificantBits(n0);
        uint bits1 = Vector256.ExtractMostSignificantBits(n1);
        FixBits8(src, bpp, dst, x, bits0);
        FixBits8(src, bpp, dst, x + 8, bits1);
    }

    private static int Gray8Rgba128(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        int x = 0;
        // Eight RGBA pixels per pass, in two 16-byte loads.
        for (; x + 8 <= width; x += 8)
        {
            var q0 = Luma8(Vector128.AsUInt32(Vector128.Create<byte>(src.Slice(x * 4, 16))), out var n0);
            var q1 = Luma8(Vector128.AsUInt32(Vector128.Create<byte>(src.Slice(x * 4 + 16, 16))), out var n1);
            StoreGray8(q0, q1, dst.Slice(x, 8));
            Fix8(src, 4, dst, x, n0, n1);
        }
        return x;
    }

    private static int Gray8Rgb128(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        int x = 0;
        // The second load spans bytes x·3 + 12 to x·3 + 28, four past the 24 the block uses. Rows
        // that fail this check finish in the scalar tail.
        for (; x + 8 <= width && x * 3 + 28 <= src.Length; x += 8)
        {
            var q0 = Luma8(Vector128.AsUInt32(RgbToLanes(Vector128.Create<byte>(src.Slice(x * 3, 16)))), out var n0);
            var q1 = Luma8(Vector128.AsUInt32(RgbToLanes(Vector128.Create<byte>(src.Slice(x * 3 + 12, 16)))), out var n1);
            StoreGray8(q0, q1, dst.Slice(x, 8));
            Fix8(src, 3, dst, x, n0, n1);
        }
        return x;
    }

    static void StoreGray8(Vector128<uint> q0, Vector128<uint> q1, Span<byte> dst)
    {
        // Narrowing against zero puts the eight bytes in the low half. ToScalar takes them as one
        // ulong, and the little-endian write puts lane 0 at dst[0].
        var s = Vector128.Narrow(Vector128.Narrow(q0, q1), Vector128<ushort>.Zero);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(dst,
            Vector128.ToScalar(s.AsUInt64()));
    }

    // Only the escalated lanes touch the scalar path.
    private static void Fix8(ReadOnlySpan<byte> src, int bpp, Span<byte> dst, int x,
        Vector128<uint> n0, Vector128<uint> n1)
    {
        // With 128-bit lanes holding four pixels each, n1 here covers the four pixels after n0.
        if ((n0 | n1) == Vector128<uint>.Zero) return;
        FixBits8(src, bpp, dst, x, Vector128.ExtractMostSignificantBits(n0));
        FixBits8(src, bpp, dst, x + 4, Vector128.ExtractMostSignificantBits(n1));
    }

    private static void FixBits8(ReadOnlySpan<byte> src, int bpp, Span<byte> dst, int x, uint bits)
    {
        // bits &= bits - 1 clears the lowest set bit, so pixels are visited from low to high. For
        // example, 0b1010 rewrites pixel x+1, then x+3.
        for (; bits != 0; bits &= bits - 1)
        {
            int k = BitOperations.TrailingZeroCount(bits);
            // Only R, G and B are read from src, at the given stride.
            int i = (x + k) * bpp;
            dst[x + k] = Exact8(src[i], src[i + 1], src[i + 2]);
        }
    }

    // ── Q16, 16-bit: 8 px/iter 256-bit, 4 px/iter 128-bit, scalar tail ──

    public static void Gray16Row(ReadOnlySpan<byte> src, bool alpha, Span<ushort> dst, int width)
    {
        int bpp = alpha ? 4 : 3;
        src = src.Slice(0, width * bpp);   // prove the reads against width up front
        dst = dst.Slice(0, width);
        int x = 0;
        // Store and fix share one loop, 8 pixels per pass on 256-bit and 4 on 128-bit. RGBA loads
        // stay within width·4 by the width check alone. RGB loads reach x·3 + 28 or x·3 + 16, so
        // they also test the row length.
        if (Vector256.IsHardwareAccelerated && Vector128.IsHardwareAccelerated)
            while (x + 8 <= width && (alpha || x * 3 + 28 <= src.Length))
            {
                var q = Luma16(alpha ? Vector256.AsUInt32(Vector256.Create<byte>(src.Slice(x * 4, 32)))
                                     : Load8Rgb(src, x * 3), out var near);
                // Narrow(q, q) repeats the truncated ushorts; the lower 128 bits are the eight
                // results in pixel order, and values up to 65535 survive the truncation.
                Vector128.CopyTo(Vector256.GetLower(Vector256.Narrow(q, q)), dst.Slice(x, 8));
                // Flagged pixels are rewritten after the store, with mask bit k naming pixel x +
                // k.
                if (near != Vector256<uint>.Zero)
                    FixBits16(src, bpp, dst, x, Vector256.ExtractMostSignificantBits(near));
                x += 8;
            }
        else if (Vector128.IsHardwareAccelerated)
            while (x + 4 <= width && (alpha || x * 3 + 16 <= src.Length))
            {
                var q = Luma16(alpha ? Vector128.AsUInt32(Vector128.Create<byte>(src.Slice(x * 4, 16)))
                                     : Vector128.AsUInt32(RgbToLanes(Vector128.Create<byte>(src.Slice(x * 3, 16)))), out var near);
                // Same narrowing with four lanes; the lower 64 bits hold the four results.
                Vector64.CopyTo(Vector128.GetLower(Vector128.Narrow(q, q)), dst.Slice(x, 4));
                if (near != Vector128<uint>.Zero)
                    FixBits16(src, bpp, dst, x, Vector128.ExtractMostSignificantBits(near));
                x += 4;
            }
        // Covers whatever the vector loop left, and every pixel when no vector acceleration is
        // available.
        for (; x < width; x++)
        {
            int i = x * bpp;
            dst[x] = Gray16Pixel(src[i], src[i + 1], src[i + 2]);
        }
    }

    private static Vector128<uint> Luma16(Vector128<uint> px, out Vector128<uint> near)
    {
        var af = Vector128.Create(0xFFu);
        var q = (px & af) * Vector128.Create(R16) + (px >> 8 & af) * Vector128.Create(G16)
              + (px >> 16 & af) * Vector128.Create(B16) + Vector128.Create(0x8000u);
        // Same test as Luma8 with Margin16, so the band is 4096 wide; the sums still fit in 32
        // bits since white reaches 4294934528.
        near = Vector128.LessThan((q & Vector128.Create(0xFFFFu)) + Vector128.Create((uint)Margin16) & Vector128.Create(0xFFFFu),
                                  Vector128.Create(2 * Margin16));
        return q >> 16;
    }

    private static Vector256<uint> Luma16(Vector256<uint> px, out Vector256<uint> near)
    {
        var af = Vector256.Create(0xFFu);
        var q = (px & af) * Vector256.Create(R16) + (px >> 8 & af) * Vector256.Create(G16)
              + (px >> 16 & af) * Vector256.Create(B16) + Vector256.Create(0x8000u);
        near = Vector256.LessThan((q & Vector256.Create(0xFFFFu)) + Vector256.Create((uint)Margin16) & Vector256.Create(0xFFFFu),
                                  Vector256.Create(2 * Margin16));
        return q >> 16;
    }

    private static void FixBits16(ReadOnlySpan<byte> src, int bpp, Span<ushort> dst, int x, uint bits)
    {
        // Mirrors FixBits8, rewriting each flagged pixel with the 16-bit float fallback.
        for (; bits != 0; bits &= bits - 1)
        {
            int k = BitOperations.TrailingZeroCount(bits);
            int i = (x + k) * bpp;
            dst[x + k] = Exact16(src[i], src[i + 1], src[i + 2]);
        }
    }
}
