/*
 * Blends an overlay with straight alpha onto a backdrop at an opacity and writes a separate
 * destination. It handles two layouts: a 3-byte backdrop and destination with a 4-byte overlay,
 * and 4 bytes throughout. Each public vector method first trims its spans to exactly the pixel
 * count. It then runs chunk loops while hardware acceleration is reported: 128-bit only for RGB,
 * and 256-bit then 128-bit for RGBA. Whatever pixels are left go to the matching scalar method,
 * with all three spans sliced at the current pixel. The RGB pair takes opacity in the fixed-point
 * form OpacityFixed produces, the RGBA pair takes the float, and the three shuffle tables are
 * read-only state used only by the RGB vector loop.
 */
using System;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// The Porter-Duff <c>over</c> operation: an overlay composited onto a backdrop at a given
/// opacity. Each overload has a scalar form and a vectorized form that hands its remainder
/// to the scalar one.
/// </summary>
/// <remarks>
/// The 8-bit RGB path uses integer arithmetic with a fixed-point opacity:
/// round(fraction · 65536) clamped to [0, 65536]. The RGBA path uses float arithmetic
/// with straight alpha and round-half-up conversion back to bytes.
/// </remarks>
internal static class CompositeKernel
{
    /// <summary>
    /// Index shuffles between three bytes per pixel and four. Loads read pixel p at offsets
    /// 3p..3p+2 of each 16-byte chunk (0x80 reads as zero); every pixel is processed as a widened
    /// RGBA quad with a zero fourth lane, and the pack maps lane 4p+c back to <c>destination[3p+c]</c>,
    /// leaving the last four bytes of each 16-byte store as zero. The next iteration overwrites
    /// them; the pixel loop's bound keeps two pixels of room, so the last ones fall to scalar.
    /// </summary>
    private static readonly Vector128<byte> ExpandRgb = Vector128.Create(
        (byte)0, 1, 2, 0x80, (byte)3, 4, 5, 0x80, (byte)6, 7, 8, 0x80, (byte)9, 10, 11, 0x80);
    /// <summary>
    /// Lanes 4p..4p+2 of the narrowed result go to bytes 3p..3p+2, so each pixel's fourth lane is
    /// dropped.
    /// </summary>
    private static readonly Vector128<byte> PackRgb = Vector128.Create(
        (byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 0x80, 0x80, 0x80, 0x80);
    /// <summary>
    /// Byte 3 of each 4-byte pixel lands in the low byte of its uint lane and the other three bytes
    /// read as zero, so each uint lane holds just that pixel's overlay alpha, ready for a 32-bit
    /// multiply by the opacity.
    /// </summary>
    private static readonly Vector128<byte> AlphaPick = Vector128.Create(
        (byte)3, 0x80, 0x80, 0x80, 7, 0x80, 0x80, 0x80, 11, 0x80, 0x80, 0x80, 15, 0x80, 0x80, 0x80);

    /// <summary>
    /// Converts a fractional opacity to 16.16 fixed point with 65536 as full strength: 0.5 gives
    /// 32768, 1.5 clamps to 65536, and -0.2 rounds to -13107 and clamps to 0.
    /// </summary>
    public static uint OpacityFixed(float opacity) =>
        (uint)Math.Clamp((int)MathF.Round(opacity * 65536f), 0, 65536);

    /// <summary>Byte-exact <c>(t + 128 + ((t + 128) &gt;&gt; 8)) &gt;&gt; 8</c>: the vector form below is this identity.</summary>
    private static int Div255(int t)
    {
        // The +128 rounds to nearest: for t = 31900 it becomes 32028, 32028 >> 8 is 125, and
        // (32028 + 125) >> 8 is 125, matching 31900 / 255 ≈ 125.1.
        t += 128;
        return (t + (t >> 8)) >> 8;
    }

    /// <summary>
    /// Reads 3 bytes per backdrop and destination pixel and 4 per overlay pixel, with opacity in
    /// the 16.16 form of OpacityFixed; no alpha is written because the output pixel has none, and
    /// spans are indexed directly, so a too-short span throws at the first index past its end.
    /// </summary>
    public static void OverRgb8Scalar(
        ReadOnlySpan<byte> backdrop,
        ReadOnlySpan<byte> overlayRgba,
        Span<byte> destination,
        int pixels,
        uint opacity)
    {
        for (var i = 0; i < pixels; i++)
        {
            // Scales overlay alpha by opacity with rounding into 0..255: alpha 128 at opacity
            // 32768 gives (4194304 + 32768) >>> 16 = 64, and alpha 255 at 65536 stays 255; with
            // opacity from OpacityFixed the product is at most 255 · 65536, well inside int.
            var alpha = (overlayRgba[(4 * i) + 3] * (int)opacity + 32768) >>> 16;
            for (var channel = 0; channel < 3; channel++)
            {
                // Weights the overlay by alpha and the backdrop by 255 - alpha, then divides by
                // 255: overlay 200, backdrop 100 and alpha 64 give 12800 + 19100 = 31900, which
                // Div255 turns into 125.
                destination[(3 * i) + channel] = (byte)Div255(
                    overlayRgba[(4 * i) + channel] * alpha + backdrop[(3 * i) + channel] * (255 - alpha));
            }
        }
    }

    /// <summary>
    /// Every vector load is bounded by slices of exactly the pixels it uses: the backdrop load
    /// reads 16 bytes from 3p and the overlay load reads 16 bytes from 4p. The loop advances by
    /// four pixels and hands the remainder to scalar.
    /// </summary>
    public static void OverRgb8(
        ReadOnlySpan<byte> backdrop,
        ReadOnlySpan<byte> overlayRgba,
        Span<byte> destination,
        int pixels,
        uint opacity)
    {
        // Trimming to exact lengths makes a too-short span throw here and keeps the 16-byte loads
        // and stores below within the pixels being composited.
        backdrop = backdrop[..(pixels * 3)];
        overlayRgba = overlayRgba[..(pixels * 4)];
        destination = destination[..(pixels * 3)];
        var i = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            var opacityV = Vector128.Create(opacity);
            // Half of 65536, added before the shift so the vector alpha rounds the same way as the
            // scalar one.
            var roundingV = Vector128.Create(32768u);
            var c255 = Vector128.Create((ushort)255);
            var c128 = Vector128.Create((ushort)128);

            // The 16-byte backdrop load and destination store from 3i need 3i + 16 ≤ 3 · pixels,
            // so i + 5.33 ≤ pixels, hence the six-pixel margin; the overlay load needs only i + 4.
            // With 9 pixels the chunk at 0 runs, i = 4 fails 10 ≤ 9, and pixels 4 to 8 go to
            // scalar.
            for (; i + 6 <= pixels; i += 4)
            {
                var overlay = Vector128.Create<byte>(overlayRgba.Slice(4 * i, 16));

                // Source alpha scaled by the composite opacity, spread over the three color lanes of each pixel.
                var alphaWide = Vector128.ShiftRightLogical(
                    Vector128.AsUInt32(Vector128.Shuffle(overlay, AlphaPick)) * opacityV + roundingV, 16);
                // Multiplying by 0x00010101 copies the 0..255 alpha into bytes 0, 1 and 2 of its
                // lane and leaves byte 3 zero, so after widening each color lane carries its
                // pixel's alpha and each fourth lane carries zero.
                var alphaBytes = Vector128.AsByte(alphaWide * Vector128.Create(0x00010101u));

                // Widened to 16 bits per channel, with a zero fourth lane per pixel.
                var overlayLow = Vector128.WidenLower(overlay);
                var overlayHigh = Vector128.WidenUpper(overlay);
                var alphaLow = Vector128.WidenLower(alphaBytes);
                var alphaHigh = Vector128.WidenUpper(alphaBytes);
                // Low halves hold pixels 0 and 1, high halves pixels 2 and 3; ExpandRgb takes only
                // the first 12 backdrop bytes, so bytes belonging to later pixels are ignored.
                var backdropLow = Vector128.WidenLower(
                    Vector128.Shuffle(Vector128.Create<byte>(backdrop.Slice(3 * i, 16)), ExpandRgb));
                var backdropHigh = Vector128.WidenUpper(
                    Vector128.Shuffle(Vector128.Create<byte>(backdrop.Slice(3 * i, 16)), ExpandRgb));

                // overlay * alpha + backdrop * (255 - alpha) + 128, at most 255 * 255 + 128, so it fits in u16.
                var sumLow = overlayLow * alphaLow + backdropLow * (c255 - alphaLow) + c128;
                // In each fourth lane alpha and backdrop are both zero, so the sum is just 128,
                // which divides to 0 and is then dropped by PackRgb.
                var sumHigh = overlayHigh * alphaHigh + backdropHigh * (c255 - alphaHigh) + c128;

                // The lane form of Div255 with the +128 already in the sum; the largest sum,
                // 65153, plus 65153 >> 8 = 254 stays under 65536, so the 16-bit lanes never wrap.
                var divLow = Vector128.ShiftRightLogical(sumLow + Vector128.ShiftRightLogical(sumLow, 8), 8);
                var divHigh = Vector128.ShiftRightLogical(sumHigh + Vector128.ShiftRightLogical(sumHigh, 8), 8);

                // Store a full 16 bytes: the pack picks the 12 real bytes and leaves the rest as
                // zero padding that later pixels overwrite.
                Vector128.Shuffle(Vector128.Narrow(divLow, divHigh), PackRgb)
                    .CopyTo(destination.Slice(3 * i, 16));
            }
        }

        // Two to five pixels remain after at least one vector chunk; otherwise all pixels do, as
        // when Vector128 is not accelerated or fewer than six pixels are given.
        if (i < pixels)
        {
            OverRgb8Scalar(
                backdrop[(3 * i)..],
                overlayRgba[(4 * i)..],
                destination[(3 * i)..],
                pixels - i,
                opacity);
        }
    }

    /// <summary>
    /// The straight-alpha composite. Coverage is the opacity-scaled source alpha; math is float
    /// with a scale of 255 for byte channels.
    /// </summary>
    public static void OverRgba8Scalar(
        ReadOnlySpan<byte> backdrop,
        ReadOnlySpan<byte> overlay,
        Span<byte> destination,
        int pixels,
        float opacity)
    {
        for (var i = 0; i < pixels; i++)
        {
            var p = 4 * i;
            // Alphas become fractions of 1; coverage is the overlay alpha after opacity, so alpha
            // 255 at opacity 0.5 gives 0.5.
            var alpha = overlay[p + 3] / 255f;
            var backdropAlpha = backdrop[p + 3] / 255f;
            var coverage = alpha * opacity;
            // Over for alpha: coverage 0.5 over backdrop alpha 0.5 gives 0.5 + 0.5 · 0.5 = 0.75.
            var resultAlpha = coverage + (backdropAlpha * (1f - coverage));
            for (var channel = 0; channel < 3; channel++)
            {
                // Colors are premultiplied by their alpha before blending and divided by
                // resultAlpha afterwards, because both inputs and the output use straight alpha.
                var source = (overlay[p + channel] / 255f) * alpha * opacity;
                var under = (backdrop[p + channel] / 255f) * backdropAlpha;
                var color = source + under * (1f - coverage);
                // When coverage and backdrop alpha are both zero the pixel is fully transparent,
                // and its colors are written as 0 instead of dividing 0 by 0.
                destination[p + channel] = ToByte(resultAlpha > 0 ? color / resultAlpha : 0);
            }

            destination[p + 3] = ToByte(resultAlpha);
        }
    }

    /// <summary>Round-half-up saturate, the scalar mirror of <see cref="ToByte8"/>.</summary>
    private static byte ToByte(float unit)
    {
        // 0.5 becomes 128.0 and truncates to 128; results at or above 255 saturate to 255 and
        // non-positive ones to 0.
        var scaled = (unit * 255f) + 0.5f;
        return scaled > 0 ? (scaled >= 255 ? (byte)255 : (byte)scaled) : (byte)0;
    }

    /// <summary>
    /// Spans ride <see cref="System.Runtime.InteropServices.MemoryMarshal.Cast{TFrom,TTo}(ReadOnlySpan{TFrom})"/>
    /// into uint views, one pixel per element. The 256-bit loop runs first, then the 128-bit loop,
    /// and the leftover falls to scalar. Where every backdrop pixel of a chunk is opaque and the
    /// opacity lies in [0, 1], the result alpha is 255 and the colors skip the alpha division;
    /// otherwise a zero result alpha yields zero color.
    /// </summary>
    public static void OverRgba8(
        ReadOnlySpan<byte> backdrop,
        ReadOnlySpan<byte> overlay,
        Span<byte> destination,
        int pixels,
        float opacity)
    {
        // Exact lengths give each Cast view exactly pixels uints, one per pixel, and make a
        // too-short span throw here.
        backdrop = backdrop[..(pixels * 4)];
        overlay = overlay[..(pixels * 4)];
        destination = destination[..(pixels * 4)];
        // On a little-endian machine byte 3 of a pixel is the top byte of its uint, so >> 24 gives
        // alpha and (x >> 8c) & 255 gives channel c.
        var backdrop32 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(backdrop);
        var overlay32 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(overlay);
        var destination32 = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(destination);
        var i = 0;
        // Computed once per call and used by both vector loops to allow the opaque-backdrop
        // branch.
        var inRange = opacity is >= 0f and <= 1f;

        if (Vector256.IsHardwareAccelerated)
        {
            var opacityV = Vector256.Create(opacity);
            var c255 = Vector256.Create(255f);
            var half = Vector256.Create(0.5f);
            var zero = Vector256<float>.Zero;
            var one = Vector256.Create(1f);
            var mask = Vector256.Create(255u);

            // Eight pixels per step; fewer than eight remain afterwards, which the 128-bit loop
            // and then the scalar method finish.
            for (; i + 8 <= pixels; i += 8)
            {
                var under = Vector256.Create<uint>(backdrop32.Slice(i, 8));
                var over = Vector256.Create<uint>(overlay32.Slice(i, 8));
                var alpha = Vector256.ConvertToSingle(Vector256.AsInt32(Vector256.ShiftRightLogical(over, 24))) / c255;
                var coverage = alpha * opacityV;
                // This is 1 - coverage, shared by both branches.
                var one_cov = one + Vector256.Create(-1f) * coverage;
                // Each lane's backdrop alpha, 0..255.
                var underAlpha = Vector256.ShiftRightLogical(under, 24);
                Vector256<uint> packed;
                // Only when all eight backdrop pixels are opaque; one translucent lane sends the
                // whole chunk to the general branch. With backdrop alpha 1, result alpha is
                // coverage + (1 - coverage) = 1, so alpha is written as 0xFF and colors skip the
                // division and the backdrop alpha factor.
                if (inRange && Vector256.EqualsAll(underAlpha, Vector256.Create(255u)))
                {
                    packed = Vector256.Create(0xFF000000u);
                    for (var j = 0; j < 3; j++)
                    {
                        var shift = 8 * j;
                        var channel = Vector256.ConvertToSingle(Vector256.AsInt32(
                            Vector256.ShiftRightLogical(over, shift) & mask)) / c255 * alpha * opacityV;
                        var below = Vector256.ConvertToSingle(Vector256.AsInt32(
                            Vector256.ShiftRightLogical(under, shift) & mask)) / c255;
                        // Each ToByte8 lane lies in 0..255, so shifting by 8 · j puts it in its
                        // own byte and the OR leaves the other channels untouched.
                        packed |= Vector256.ShiftLeft(ToByte8(channel + below * one_cov, c255, half, zero), shift);
                    }
                }
                else
                {
                    // result = alpha * opacity + backdropAlpha * (1 - alpha * opacity)
                    // channel = (over[...] * alpha * opacity + under[...] * backdropAlpha * (1 - alpha * opacity)) / result
                    var backAlpha = Vector256.ConvertToSingle(Vector256.AsInt32(underAlpha)) / c255;
                    var resultAlpha = coverage + backAlpha * one_cov;
                    // Lanes with zero result alpha are fully transparent; the select below writes
                    // 0 there, so 0/0 never reaches ToByte8, matching the scalar method.
                    var good = Vector256.GreaterThan(resultAlpha, zero);
                    packed = Vector256.ShiftLeft(ToByte8(resultAlpha, c255, half, zero), 24);
                    for (var j = 0; j < 3; j++)
                    {
                        var shift = 8 * j;
                        var channel = Vector256.ConvertToSingle(Vector256.AsInt32(
                            Vector256.ShiftRightLogical(over, shift) & mask)) / c255 * alpha * opacityV;
                        var below = Vector256.ConvertToSingle(Vector256.AsInt32(
                            Vector256.ShiftRightLogical(under, shift) & mask)) / c255 * backAlpha;
                        var color = channel + below * one_cov;
                        var divided = Vector256.ConditionalSelect(good, color / resultAlpha, zero);
                        packed |= Vector256.ShiftLeft(ToByte8(divided, c255, half, zero), shift);
                    }
                }

                // Stores eight whole pixels, alpha included.
                Vector256.CopyTo(packed, destination32.Slice(i, 8));
            }
        }

        // Runs whether or not the 256-bit loop did: after it, this loop takes one 4-pixel chunk if
        // four to seven pixels are left; without it, this loop walks every 4-pixel chunk from the
        // start.
        if (Vector128.IsHardwareAccelerated)
        {
            var opacityV = Vector128.Create(opacity);
            var c255 = Vector128.Create(255f);
            var half = Vector128.Create(0.5f);
            var zero = Vector128<float>.Zero;
            var one = Vector128.Create(1f);
            var mask = Vector128.Create(255u);

            for (; i + 4 <= pixels; i += 4)
            {
                var under = Vector128.Create<uint>(backdrop32.Slice(i, 4));
                var over = Vector128.Create<uint>(overlay32.Slice(i, 4));
                var alpha = Vector128.ConvertToSingle(Vector128.AsInt32(Vector128.ShiftRightLogical(over, 24))) / c255;
                var coverage = alpha * opacityV;
                var one_cov = one + Vector128.Create(-1f) * coverage;
                var underAlpha = Vector128.ShiftRightLogical(under, 24);
                Vector128<uint> packed;
                // The same opaque-backdrop shortcut as the 256-bit loop, judged over four pixels.
                if (inRange && Vector128.EqualsAll(underAlpha, Vector128.Create(255u)))
                {
                    packed = Vector128.Create(0xFF000000u);
                    for (var j = 0; j < 3; j++)
                    {
                        var shift = 8 * j;
                        var channel = Vector128.ConvertToSingle(Vector128.AsInt32(
                            Vector128.ShiftRightLogical(over, shift) & mask)) / c255 * alpha * opacityV;
                        var below = Vector128.ConvertToSingle(Vector128.AsInt32(
                            Vector128.ShiftRightLogical(under, shift) & mask)) / c255;
                        packed |= Vector128.ShiftLeft(ToByte4(channel + below * one_cov, c255, half, zero), shift);
                    }
                }
                else
                {
                    // result = alpha * opacity + backdropAlpha * (1 - alpha * opacity)
                    // channel = (over[...] * alpha * opacity + under[...] * backdropAlpha * (1 - alpha * opacity)) / result
                    var backAlpha = Vector128.ConvertToSingle(Vector128.AsInt32(underAlpha)) / c255;
                    var resultAlpha = coverage + backAlpha * one_cov;
                    var good = Vector128.GreaterThan(resultAlpha, zero);
                    packed = Vector128.ShiftLeft(ToByte4(resultAlpha, c255, half, zero), 24);
                    for (var j = 0; j < 3; j++)
                    {
                        var shift = 8 * j;
                        var channel = Vector128.ConvertToSingle(Vector128.AsInt32(
                            Vector128.ShiftRightLogical(over, shift) & mask)) / c255 * alpha * opacityV;
                        var below = Vector128.ConvertToSingle(Vector128.AsInt32(
                            Vector128.ShiftRightLogical(under, shift) & mask)) / c255 * backAlpha;
                        var color = channel + below * one_cov;
                        var divided = Vector128.ConditionalSelect(good, color / resultAlpha, zero);
                        packed |= Vector128.ShiftLeft(ToByte4(divided, c255, half, zero), shift);
                    }
                }

                Vector128.CopyTo(packed, destination32.Slice(i, 4));
            }
        }

        // Finishes what the vector loops left, fewer than four pixels once the 128-bit loop has
        // run, using the same formula in scalar form.
        if (i < pixels)
        {
            OverRgba8Scalar(
                backdrop[(4 * i)..],
                overlay[(4 * i)..],
                destination[(4 * i)..],
                pixels - i,
                opacity);
        }
    }

    /// <summary>
    /// Unit-to-byte on eight floats, the lane form of the scalar <see cref="ToByte"/>:
    /// multiply-add round-half-up, clamped to [0, 255] by max/min, then a truncating conversion.
    /// </summary>
    private static Vector256<uint> ToByte8(
        Vector256<float> unit, Vector256<float> c255, Vector256<float> half, Vector256<float> zero) =>
        Vector256.AsUInt32(Vector256.ConvertToInt32Native(Vector256.MinNative(
            Vector256.MaxNative((unit * c255) + half, zero), c255)));

    /// <summary>
    /// The four-lane twin of ToByte8 used by the 128-bit loop, with the same clamp and truncation.
    /// </summary>
    private static Vector128<uint> ToByte4(
        Vector128<float> unit, Vector128<float> c255, Vector128<float> half, Vector128<float> zero) =>
        Vector128.AsUInt32(Vector128.ConvertToInt32Native(Vector128.MinNative(
            Vector128.MaxNative((unit * c255) + half, zero), c255)));
}
