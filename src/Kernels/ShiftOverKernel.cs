/*
 * Blends an overlay over a backdrop, scaling the overlay by a global opacity in 16.16 fixed point,
 * where 65536 is full strength. Each public entry point, Straight, Opaque and Premultiplied, first
 * trims its spans to the pixel count. It then runs vector loops where the hardware allows and
 * hands the remaining pixels to the matching scalar loop, which calls a one-pixel function. The
 * vector helpers Over and Premultiply repeat the scalar integer formulas in 16-bit lanes. The
 * index i is shared across the vector stages and the tail, so each stage starts where the previous
 * one stopped.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// SIMD kernels for source-over blending under a global opacity. Every kernel has a scalar tail
/// for the pixels the vector loops leave over.
/// </summary>
internal static class ShiftOverKernel
{
    /// <summary>
    /// <c>(t + 128 + ((t + 128) &gt;&gt; 8)) &gt;&gt; 8</c>: a rounded division by 255 without a division.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Div255(int t)
    {
        // Adding 128 rounds to nearest, and adding t >> 8 makes up the gap between dividing by 256
        // and by 255. Example: 255 · 255 = 65025 becomes 65153; 65153 >> 8 = 254; 65153 + 254 =
        // 65407; and 65407 >> 8 = 255.
        t += 128;
        return (t + (t >> 8)) >> 8;
    }

    /// <summary>
    /// <c>(a * opacity + 32768) &gt;&gt;&gt; 16</c>: scales an 8-bit value by a 16.16 opacity, with rounding.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ScaleAlpha(int a, uint opacity) => (int)(uint)(a * (int)opacity + 32768) >>> 16;

    /// <summary>Source-over, straight alpha, one pixel.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void StraightPixel(ReadOnlySpan<byte> back, int pr, int pg, int pb, int sa, Span<byte> dst)
    {
        // A zero scaled alpha copies the four backdrop bytes as they are, alpha included.
        if (sa == 0) { back[..4].CopyTo(dst); return; }

        // The backdrop weight is 256 - sa, applied with a shift by 8. At sa = 0 the backdrop is
        // kept whole. At sa = 255, ia = 1 and b · 1 >> 8 is 0, so only the overlay remains.
        int ia = 256 - sa;
        int ba = back[3];
        int b0 = back[0], b1 = back[1], b2 = back[2];

        // Opaque backdrop: the result stays opaque and needs no unpremultiply.
        if (ba == 255)
        {
            // pr, pg and pb arrive already premultiplied by sa, so this sum is the output colour.
            // Math.Min keeps the byte cast from wrapping. Example: sa = 128, backdrop 200 and
            // overlay 100 give pr = 50, then 50 + (200 · 128 >> 8) = 150.
            dst[0] = (byte)Math.Min(255, pr + (b0 * ia >> 8));
            dst[1] = (byte)Math.Min(255, pg + (b1 * ia >> 8));
            dst[2] = (byte)Math.Min(255, pb + (b2 * ia >> 8));
            dst[3] = 255;
            return;
        }

        // The backdrop is premultiplied with Div255(b · ba) before the over step, and the output
        // alpha is the same over sum taken on the alphas. Example: sa = 128, ba = 128, b0 = 200
        // and pr = 50 give oa = 128 + 64 = 192, Div255(25600) = 100 and o0p = 50 + 50 = 100.
        int oa  = Math.Min(255, sa + (ba * ia >> 8));
        int o0p = pr + (Div255(b0 * ba) * ia >> 8);
        int o1p = pg + (Div255(b1 * ba) * ia >> 8);
        int o2p = pb + (Div255(b2 * ba) * ia >> 8);
        // Dividing by oa turns the premultiplied sums back into straight channels, e.g.
        // Unpremultiply(100, 192) = (25500 + 96) / 192 = 133.
        dst[0] = Unpremultiply(o0p, oa);
        dst[1] = Unpremultiply(o1p, oa);
        dst[2] = Unpremultiply(o2p, oa);
        dst[3] = (byte)oa;
    }

    /// <summary>
    /// Rounds v · 255 / alpha to nearest by adding half the divisor, clamps the result to 255, and
    /// maps alpha 0 to 0 so that there is no division by zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Unpremultiply(int v, int alpha) => alpha == 0 ? (byte)0 : (byte)Math.Min(255, (v * 255 + (alpha >> 1)) / alpha);

    /// <summary>Source-over, opaque backdrop, one pixel.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void OpaquePixel(ReadOnlySpan<byte> back, int pr, int pg, int pb, int sa, Span<byte> dst)
    {
        // back and dst are three-byte pixels here, so only colour is written. The formula is the
        // opaque branch of StraightPixel.
        int ia = 256 - sa;
        int b0 = back[0], b1 = back[1], b2 = back[2];
        dst[0] = (byte)Math.Min(255, pr + (b0 * ia >> 8));
        dst[1] = (byte)Math.Min(255, pg + (b1 * ia >> 8));
        dst[2] = (byte)Math.Min(255, pb + (b2 * ia >> 8));
    }

    /// <summary>Source-over, with the overlay already scaled.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void PremultipliedPixel(ReadOnlySpan<byte> back, int s0, int s1, int s2, int sa, Span<byte> dst)
    {
        // Backdrop and overlay are both premultiplied, so all four channels, alpha included, take
        // the same s + b · (256 - sa) >> 8 step with no unpremultiply.
        int ia = 256 - sa;
        int b0 = back[0], b1 = back[1], b2 = back[2], ba = back[3];
        dst[0] = (byte)Math.Min(255, s0 + (b0 * ia >> 8));
        dst[1] = (byte)Math.Min(255, s1 + (b1 * ia >> 8));
        dst[2] = (byte)Math.Min(255, s2 + (b2 * ia >> 8));
        dst[3] = (byte)Math.Min(255, sa + (ba * ia >> 8));
    }
    /// <summary>Straight-alpha source-over with a global opacity scale.</summary>
    public static void StraightScalar(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        // Each pixel reads four bytes at offset i · 4 from every span, so each span needs pixels ·
        // 4 bytes or the indexing throws.
        for (int i = 0; i < pixels; i++)
        {
            int j = i * 4;
            // Example: alpha 200 at opacity 32768 (one half) gives (6553600 + 32768) >> 16 = 100.
            int sa = ScaleAlpha(overlay[j + 3], opacity);
            // The straight overlay channels are premultiplied by the scaled alpha here, so
            // StraightPixel receives premultiplied colour together with its alpha.
            StraightPixel(
                backdrop.Slice(j, 4),
                Div255(overlay[j + 0] * sa),
                Div255(overlay[j + 1] * sa),
                Div255(overlay[j + 2] * sa),
                sa, destination.Slice(j, 4));
        }
    }

    /// <summary>Opaque-backdrop source-over with a global opacity scale. Destination alpha is not written.</summary>
    public static void OpaqueScalar(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        for (int i = 0; i < pixels; i++)
        {
            int j = i * 4;
            int sa = ScaleAlpha(overlay[j + 3], opacity);
            // Backdrop and destination advance three bytes a pixel (i · 3), and the overlay
            // advances four (j). The overlay's fourth byte only supplies alpha.
            OpaquePixel(
                backdrop.Slice(i * 3, 3),
                Div255(overlay[j + 0] * sa),
                Div255(overlay[j + 1] * sa),
                Div255(overlay[j + 2] * sa),
                sa, destination.Slice(i * 3, 3));
        }
    }

    /// <summary>Premultiplied source-over with a global opacity scale.</summary>
    public static void PremultipliedScalar(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        for (int i = 0; i < pixels; i++)
        {
            int j = i * 4;
            int sa = ScaleAlpha(overlay[j + 3], opacity);
            // The overlay is already premultiplied, so its colour channels are scaled by opacity
            // with ScaleAlpha rather than by alpha with Div255. At opacity 65536 they pass through
            // unchanged.
            PremultipliedPixel(
                backdrop.Slice(j, 4),
                ScaleAlpha(overlay[j + 0], opacity),
                ScaleAlpha(overlay[j + 1], opacity),
                ScaleAlpha(overlay[j + 2], opacity),
                sa, destination.Slice(j, 4));
        }
    }
    /// <summary>s + d·(256 - a) &gt;&gt; 8, clamped: the channel term of the scalar pixel functions.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> Over(Vector128<ushort> s, Vector128<ushort> d, Vector128<ushort> a) =>
        Vector128.Min(s + Vector128.ShiftRightLogical(d * (Vector128.Create((ushort)256) - a), 8), Vector128.Create((ushort)255));

    /// <summary><see cref="Over"/> at 256 bits.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<ushort> Over(Vector256<ushort> s, Vector256<ushort> d, Vector256<ushort> a) =>
        Vector256.Min(s + Vector256.ShiftRightLogical(d * (Vector256.Create((ushort)256) - a), 8), Vector256.Create((ushort)255));

    /// <summary><c>(c · a + 128 + ((c · a + 128) &gt;&gt; 8)) &gt;&gt; 8</c>, which is <see cref="Div255"/> in vector lanes.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> Premultiply(Vector128<ushort> c, Vector128<ushort> a)
    {
        // At most 255 · 255 + 128 = 65153, plus 65153 >> 8 = 254, gives 65407, which fits a 16-bit
        // lane without wrapping.
        var t = c * a + Vector128.Create<ushort>(128);
        return Vector128.ShiftRightLogical(t + Vector128.ShiftRightLogical(t, 8), 8);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<ushort> Premultiply(Vector256<ushort> c, Vector256<ushort> a)
    {
        var t = c * a + Vector256.Create<ushort>(128);
        return Vector256.ShiftRightLogical(t + Vector256.ShiftRightLogical(t, 8), 8);
    }

    /// <summary>
    /// Straight-alpha source-over with a global opacity scale. Groups whose backdrop is opaque on
    /// every pixel are blended in vectors and written with alpha 255; any other group goes through
    /// <see cref="StraightScalar"/>.
    /// </summary>
    public static void Straight(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        // Each span is cut to exactly pixels · 4 bytes. A shorter span throws here, and the
        // open-ended slices of the scalar tail end at the last pixel.
        backdrop = backdrop[..(pixels * 4)];
        overlay = overlay[..(pixels * 4)];
        destination = destination[..(pixels * 4)];
        int i = 0;
        // Example: 13 pixels, with both widths accelerated, go as one group of 8, one group of 4
        // and 1 scalar pixel, because i carries over from loop to loop.
        if (Vector256.IsHardwareAccelerated)
        {
            // o holds the 16.16 opacity and round is one half in that format, giving the same
            // rounding as ScaleAlpha.
            var o = Vector256.Create(opacity);
            var round = Vector256.Create(32768u);
            for (; i + 8 <= pixels; i += 8)
            {
                var wa = Vector256.Create<byte>(backdrop.Slice(i * 4, 32));
                // On little-endian hardware, shifting each 32-bit lane right by 24 leaves byte 3
                // of each pixel, its alpha. The vector formula has no unpremultiply step, so only
                // a group whose eight backdrop alphas are all 255 takes it.
                if (!Vector256.EqualsAll(wa.As<byte, uint>() >> 24, Vector256.Create(255u)))
                {
                    // The whole eight-pixel group goes through the scalar loop, and the loop moves
                    // on to the next group.
                    StraightScalar(backdrop.Slice(i * 4, 32), overlay.Slice(i * 4, 32), destination.Slice(i * 4, 32), 8, opacity);
                    continue;
                }
                var wr = Vector256.Create<byte>(overlay.Slice(i * 4, 32));
                // Scaled alpha (e·k + 32768) >> 16, broadcast to all four bytes of its pixel.
                var e  = wr.As<byte, uint>() >> 24;
                // Multiplying by 0x01010101 copies the scaled alpha, at most 255, into every byte
                // of its lane, so after widening each channel sees its own pixel's alpha. Example:
                // e = 200 at opacity 32768 gives 100, i.e. 0x64646464.
                var s  = (((e * o + round) >> 16) * Vector256.Create(0x01010101u)).As<uint, byte>();
                // Widening splits the 32 bytes into two halves of sixteen 16-bit lanes, four
                // pixels each, so the products have room.
                var lo = Vector256.WidenLower(s);
                var hi = Vector256.WidenUpper(s);
                // The overlay is premultiplied lane by lane and then laid over the backdrop, as in
                // StraightPixel's opaque branch. Over's product d · (256 - a) is at most 65280 and
                // its sum at most 510, and its clamp to 255 means the truncating Narrow loses
                // nothing.
                var dlo = Over(Premultiply(Vector256.WidenLower(wr), lo), Vector256.WidenLower(wa), lo);
                // After narrowing, OR with 0xFF000000 in each lane forces alpha to 255 and
                // overwrites whatever the alpha lane computed.
                var dhi = Over(Premultiply(Vector256.WidenUpper(wr), hi), Vector256.WidenUpper(wa), hi);
                (Vector256.Narrow(dlo, dhi) | Vector256.Create(0xFF000000u).As<uint, byte>()).CopyTo(destination.Slice(i * 4, 32));
            }
        }
        // This loop runs after the 256-bit loop, or alone where only 128-bit vectors are
        // accelerated. It does the same work on four-pixel groups.
        if (Vector128.IsHardwareAccelerated)
        {
            var o = Vector128.Create(opacity);
            var round = Vector128.Create(32768u);
            for (; i + 4 <= pixels; i += 4)
            {
                var wa = Vector128.Create<byte>(backdrop.Slice(i * 4, 16));
                if (!Vector128.EqualsAll(wa.As<byte, uint>() >> 24, Vector128.Create(255u)))
                {
                    StraightScalar(backdrop.Slice(i * 4, 16), overlay.Slice(i * 4, 16), destination.Slice(i * 4, 16), 4, opacity);
                    continue;
                }
                var wr = Vector128.Create<byte>(overlay.Slice(i * 4, 16));
                var e  = wr.As<byte, uint>() >> 24;
                var s  = (((e * o + round) >> 16) * Vector128.Create(0x01010101u)).As<uint, byte>();
                var lo = Vector128.WidenLower(s);
                var hi = Vector128.WidenUpper(s);
                var dlo = Over(Premultiply(Vector128.WidenLower(wr), lo), Vector128.WidenLower(wa), lo);
                var dhi = Over(Premultiply(Vector128.WidenUpper(wr), hi), Vector128.WidenUpper(wa), hi);
                (Vector128.Narrow(dlo, dhi) | Vector128.Create(0xFF000000u).As<uint, byte>()).CopyTo(destination.Slice(i * 4, 16));
            }
        }
        // The remaining pixels, or all of them when no vector width is accelerated, are blended by
        // the scalar loop from offset i · 4.
        if (i < pixels) StraightScalar(backdrop.Slice(i * 4), overlay.Slice(i * 4), destination.Slice(i * 4), pixels - i, opacity);
    }

    /// <summary>
    /// Source-over of a four-byte overlay onto a three-byte opaque backdrop with a global opacity
    /// scale. Four pixels a group: the backdrop is expanded to four bytes a pixel, blended in vectors
    /// and packed back to twelve bytes; the remaining pixels go through <see cref="OpaqueScalar"/>.
    /// </summary>
    public static void Opaque(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        // Backdrop and destination are three bytes a pixel, the overlay four.
        backdrop = backdrop[..(pixels * 3)];
        overlay = overlay[..(pixels * 4)];
        destination = destination[..(pixels * 3)];
        int i = 0;
        // This is the only vector path here: the expand and pack shuffles are 16-byte tables.
        if (Vector128.IsHardwareAccelerated)
        {
            var o = Vector128.Create(opacity);
            var round = Vector128.Create(32768u);
            // The step is four pixels, but the condition needs six. The 16-byte load and store at
            // i · 3 cover five and a third pixels, so i · 3 + 16 must stay within pixels · 3.
            // Example: with 9 pixels only the group at 0 runs (4 + 6 > 9), and pixels 4 to 8 go
            // scalar.
            for (; i + 6 <= pixels; i += 4)
            {
                var wr = Vector128.Create<byte>(overlay.Slice(i * 4, 16));
                // Index 128 is out of range, so Shuffle writes 0 into each fourth byte. The four
                // loaded bytes past the twelfth are dropped.
                var wa = Vector128.Shuffle(Vector128.Create<byte>(backdrop.Slice(i * 3, 16)), ExpandRgb);
                var e  = wr.As<byte, uint>() >> 24;
                // This is the same scaled-alpha broadcast as in Straight. The overlay's alpha lane
                // is blended too, but PackRgb discards it.
                var s  = (((e * o + round) >> 16) * Vector128.Create(0x01010101u)).As<uint, byte>();
                var lo = Vector128.WidenLower(s);
                var hi = Vector128.WidenUpper(s);
                var dlo = Over(Premultiply(Vector128.WidenLower(wr), lo), Vector128.WidenLower(wa), lo);
                var dhi = Over(Premultiply(Vector128.WidenUpper(wr), hi), Vector128.WidenUpper(wa), hi);
                // The last four bytes are zero, so the 16-byte store also writes zeros into pixel
                // i + 4 and the first byte of pixel i + 5. A later group or the scalar tail
                // overwrites those afterwards.
                Vector128.Shuffle(Vector128.Narrow(dlo, dhi), PackRgb).CopyTo(destination.Slice(i * 3, 16));
            }
        }
        if (i < pixels) OpaqueScalar(backdrop.Slice(i * 3), overlay.Slice(i * 4), destination.Slice(i * 3), pixels - i, opacity);
    }

    /// <summary>
    /// Premultiplied source-over with a global opacity scale. At full opacity the pixels are blended
    /// in vectors; otherwise, and for the remaining pixels, <see cref="PremultipliedScalar"/> runs.
    /// </summary>
    public static void Premultiplied(ReadOnlySpan<byte> backdrop, ReadOnlySpan<byte> overlay, Span<byte> destination, int pixels, uint opacity)
    {
        backdrop = backdrop[..(pixels * 4)];
        overlay = overlay[..(pixels * 4)];
        destination = destination[..(pixels * 4)];
        int i = 0;
        // 65536 is 1.0 in 16.16, the only opacity at which ScaleAlpha leaves every byte unchanged.
        // Only then can the vector loops use the overlay bytes as they are; any other opacity
        // sends every pixel to the scalar loop.
        if (opacity == 65536)
        {
            if (Vector256.IsHardwareAccelerated)
            {
                // This picks bytes 3, 7, 11 and so on, each pixel's alpha, four times each.
                // Vector256.Shuffle indexes across all 32 bytes, so indices 19 to 31 reach the
                // upper half.
                var shuffle256 = Vector256.Create(
                    (byte)3, 3, 3, 3, 7, 7, 7, 7, 11, 11, 11, 11, 15, 15, 15, 15,
                    19, 19, 19, 19, 23, 23, 23, 23, 27, 27, 27, 27, 31, 31, 31, 31);
                for (; i + 8 <= pixels; i += 8)
                {
                    var overlay0 = Vector256.Create<byte>(overlay.Slice(i * 4, 32));
                    var backdrop0 = Vector256.Create<byte>(backdrop.Slice(i * 4, 32));
                    var alpha256 = Vector256.Shuffle(overlay0, shuffle256);
                    var alphaLower = Vector256.WidenLower(alpha256);
                    var alphaUpper = Vector256.WidenUpper(alpha256);
                    // Over with the overlay as s and its alpha as a equals PremultipliedPixel at
                    // full opacity, alpha lane included, so no alpha is forced here.
                    Vector256.Narrow(Over(Vector256.WidenLower(overlay0), Vector256.WidenLower(backdrop0), alphaLower),
                                     Over(Vector256.WidenUpper(overlay0), Vector256.WidenUpper(backdrop0), alphaUpper)).CopyTo(destination.Slice(i * 4, 32));
                }
            }
            if (Vector128.IsHardwareAccelerated)
            {
                for (; i + 4 <= pixels; i += 4)
                {
                    var overlay0 = Vector128.Create<byte>(overlay.Slice(i * 4, 16));
                    var backdrop0 = Vector128.Create<byte>(backdrop.Slice(i * 4, 16));
                    var alpha128 = Vector128.Shuffle(overlay0, AlphaOfPixel);
                    var alphaLower = Vector128.WidenLower(alpha128);
                    var alphaUpper = Vector128.WidenUpper(alpha128);
                    Vector128.Narrow(Over(Vector128.WidenLower(overlay0), Vector128.WidenLower(backdrop0), alphaLower),
                                     Over(Vector128.WidenUpper(overlay0), Vector128.WidenUpper(backdrop0), alphaUpper)).CopyTo(destination.Slice(i * 4, 16));
                }
            }
        }
        if (i < pixels) PremultipliedScalar(backdrop.Slice(i * 4), overlay.Slice(i * 4), destination.Slice(i * 4), pixels - i, opacity);
    }

    /// <summary>Spreads four three-byte RGB pixels into four-byte lanes with a zero fourth byte.</summary>
    private static readonly Vector128<byte> ExpandRgb = Vector128.Create(
        (byte)0, 1, 2, 128, 3, 4, 5, 128, 6, 7, 8, 128, 9, 10, 11, 128);

    /// <summary>The pack shuffle of <see cref="Opaque"/>: four four-byte pixels back into twelve RGB bytes.</summary>
    private static readonly Vector128<byte> PackRgb = Vector128.Create(
        (byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 128, 128, 128, 128);

    /// <summary>Broadcasts each pixel's alpha byte to all four of its bytes.</summary>
    private static readonly Vector128<byte> AlphaOfPixel = Vector128.Create(
        (byte)3, 3, 3, 3, 7, 7, 7, 7, 11, 11, 11, 11, 15, 15, 15, 15);
}
