/*
 * Converts one pixel row between formats that differ only in channel arrangement, alpha presence,
 * alpha mode or sample depth. TryConvert handles integer gray and RGB rows: it reroutes depth-only
 * changes to Widen or Narrow, and layout-only changes to Structural8 or Structural16. When both
 * depth and layout change, it rearranges the row at 8 bits in a pooled buffer. TryConvertRgbaFloat
 * handles RGBA rows with 8-bit or float samples; every pixel goes through unit floats, Convert4
 * and ToByte. Both entry points return false for pairs they do not cover, and the caller is left
 * to choose another path.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
///     Fast row converters for format pairs that need no real color transform: changes of channel
///     arrangement, alpha presence, alpha mode or sample depth.
/// </summary>
internal static class ConvertFast
{
    /// <summary>
    ///     The byte-to-unit-float conversion <c>x/255</c>, tabulated once so the RGBA-float
    ///     converters share one source of truth.
    /// </summary>
    internal static readonly float[] ByteToUnit = CreateByteToUnit();

    // Shuffle index outside 0..15: the shuffle writes a zero byte there.
    private const byte Z = 128;

    /// <summary>
    ///     Converts a row between integer-sample gray and RGB formats: depth changes at equal layout,
    ///     layout changes at equal depth, and both at once through an 8-bit intermediate row.
    /// </summary>
    /// <returns><see langword="true" /> if the formats are eligible and were converted.</returns>
    public static bool TryConvert(ReadOnlySpan<byte> src, PixelFormat sf, Span<byte> dst, PixelFormat df,
        int width)
    {
        var s = sf.Sample;
        var d = df.Sample;

        // A model change is allowed only between gray and RGB. When the models are equal, any
        // model passes this check and is filtered by the later steps.
        if (sf.Model != df.Model && (sf.Model is not (ColorModel.Gray or ColorModel.Rgb) ||
            df.Model is not (ColorModel.Gray or ColorModel.Rgb)))
        {
            return false;
        }

        // Only 8-bit and 16-bit integer samples are handled here; float rows go through
        // TryConvertRgbaFloat instead.
        var sfInt = s is SampleType.U8 or SampleType.U16;
        var dfInt = d is SampleType.U8 or SampleType.U16;

        if (!sfInt || !dfInt)
        {
            return false;
        }

        if (sf.Model == ColorModel.Rgb && df.Model == ColorModel.Gray)
        {
            // The RGB-to-gray result comes entirely from RgbToGrayKernel. A 16-bit RGB source is
            // rejected here without calling that kernel.
            return s == SampleType.U8 &&
                   RgbToGrayKernel.TryConvert(src, sf, dst, df, width);
        }

        // With layout and alpha mode unchanged, every sample scales independently, so the row is
        // handled as one flat run of samples whatever its alpha mode.
        if (s != d && sf.Model == df.Model && sf.Alpha == df.Alpha)
        {
            // For example, a 100-pixel RGBA row gives 400 samples.
            var channelCount = width * sf.ChannelCount;

            if (s == SampleType.U8)
            {
                Widen(src, dst, channelCount);
            }
            else
            {
                Narrow(src, dst, channelCount);
            }

            return true;
        }

        if (s == d)
        {
            // Same depth but a different layout or alpha mode: the samples are moved, not scaled.
            return s == SampleType.U8
                ? Structural8(src, dst, width, sf, df)
                : Structural16(src, dst, width, sf, df);
        }

        // The mixed depth-and-layout path supports only straight or absent alpha, and only the
        // layout pairs that LayoutSupported accepts.
        if (sf.Alpha == AlphaMode.Premultiplied || df.Alpha == AlphaMode.Premultiplied ||
            !LayoutSupported(sf, df))
        {
            return false;
        }

        // Depth and layout both change: rearrange at 8 bits, narrowing before or widening after.
        var buffer = Pools<byte>.Pool.Rent(width * 8);
        try
        {
            // A 16-bit source is narrowed first, so the rearrangement runs on bytes and writes
            // straight into the 8-bit destination.
            if (s == SampleType.U16)
            {
                Narrow(src, buffer, width * sf.ChannelCount);
                return Structural8(buffer, dst, width, sf, df);
            }

            // An 8-bit source is rearranged into the buffer using the destination layout, then
            // widened, so the widening counts the destination's channels.
            if (!Structural8(src, buffer, width, sf, df))
            {
                return false;
            }

            Widen(buffer, dst, width * df.ChannelCount);
            return true;
        }
        finally
        {
            // The buffer is returned on every path, including the early false return.
            Pools<byte>.Pool.Return(buffer, false);
        }
    }

    /// <summary>
    ///     RGBA conversions between 8-bit and float samples, including changes between straight and
    ///     premultiplied alpha.
    /// </summary>
    public static bool TryConvertRgbaFloat(ReadOnlySpan<byte> src, PixelFormat sf, Span<byte> dst, PixelFormat df,
        int width)
    {
        bool fastFormat;
        // This path takes only 4-channel RGB on both sides, with alpha present on both and each
        // sample either 8-bit or float.
        if (
            (sf.Model == ColorModel.Rgb && df.Model == ColorModel.Rgb) && (sf.ChannelCount == 4) &&
            (df.ChannelCount == 4) && (sf.Alpha != AlphaMode.None) && (df.Alpha != AlphaMode.None))
        {
            var sfSample = sf.Sample;
            if (sfSample is SampleType.U8 or SampleType.F32)
            {
                var dfSample = df.Sample;
                fastFormat = dfSample is SampleType.U8 or SampleType.F32;
            }
            else
            {
                fastFormat = false;
            }
        }
        else
        {
            fastFormat = false;
        }

        if (!fastFormat)
        {
            return false;
        }

        // Both flags can be set at once, and both can be clear. With both set, colors are divided
        // by alpha and then multiplied by it again.
        var unPremultiply = sf.Alpha == AlphaMode.Premultiplied;
        var premultiply = df.Alpha == AlphaMode.Premultiplied;

        if (sf.Sample == SampleType.U8)
        {
            // Slicing to width * 4 samples makes the loops below stop at the end of the row, even
            // when the spans are longer.
            ReadOnlySpan<byte> s8 = src[..(width * 4)];

            if (df.Sample == SampleType.F32)
            {
                // The destination bytes are reinterpreted as floats, so dst must hold width * 16
                // bytes.
                var d32 = SpanCast.As<float>(dst)[..(width * 4)];

                U8ToFloat(s8, d32, unPremultiply, premultiply);
            }
            else // U8
            {
                var d8 = dst[..(width * 4)];

                // 8-bit to 8-bit goes through unit floats. With no alpha change a sample comes
                // back unchanged: for example 200 becomes 200/255, and ToByte maps that back to
                // 200.
                for (var i = 0; i < d8.Length; i += 4)
                {
                    (var r, var g, var b, var a) = Convert4(
                        ByteToUnit[s8[i]],
                        ByteToUnit[s8[i + 1]],
                        ByteToUnit[s8[i + 2]],
                        ByteToUnit[s8[i + 3]],
                        unPremultiply, premultiply);

                    d8[i] = ToByte(r);
                    d8[i + 1] = ToByte(g);
                    d8[i + 2] = ToByte(b);
                    d8[i + 3] = ToByte(a);
                }
            }
        }
        else // F32
        {
            ReadOnlySpan<float> s32 = SpanCast.As<float>(src)[..(width * 4)];

            if (df.Sample == SampleType.F32)
            {
                var d32 = SpanCast.As<float>(dst)[..(width * 4)];

                // Float to float with equal alpha modes copies each value through Convert4 without
                // changing it.
                for (var i = 0; i < d32.Length; i += 4)
                {
                    (var r, var g, var b, var a) = Convert4(s32[i], s32[i + 1], s32[i + 2], s32[i + 3],
                        unPremultiply, premultiply);

                    d32[i] = r;
                    d32[i + 1] = g;
                    d32[i + 2] = b;
                    d32[i + 3] = a;
                }
            }
            else // U8
            {
                // Float samples are rounded and clamped to 0..255 by ToByte, so out-of-range
                // floats become 0 or 255.
                var d8 = dst[..(width * 4)];

                for (var i = 0; i < d8.Length; i += 4)
                {
                    (var r, var g, var b, var a) = Convert4(s32[i], s32[i + 1], s32[i + 2], s32[i + 3],
                        unPremultiply, premultiply);

                    d8[i] = ToByte(r);
                    d8[i + 1] = ToByte(g);
                    d8[i + 2] = ToByte(b);
                    d8[i + 3] = ToByte(a);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts the layout pairs that both Structural16 and the mixed-depth path can rearrange. RGB
    /// to gray is absent because TryConvert routes it elsewhere.
    /// </summary>
    private static bool LayoutSupported(PixelFormat sf, PixelFormat df)
    {
        if (sf.Model == ColorModel.Rgb && df.Model == ColorModel.Rgb)
        {
            // RGB to RGB qualifies only when one side has alpha and the other does not.
            return sf.HasAlpha != df.HasAlpha;
        }

        if (sf.Model == ColorModel.Gray && df.Model == ColorModel.Rgb)
        {
            // Gray to RGB qualifies whatever the alpha on either side.
            return true;
        }

        return sf.Model == ColorModel.Gray && df.Model == ColorModel.Gray && sf.HasAlpha != df.HasAlpha;
    }

    /// <summary>
    ///     8-bit layout conversions: alpha added or dropped, gray expanded to RGB, and straight/premultiplied
    ///     changes. Used directly on 8-bit pixels and as the 8-bit intermediate step for mixed 8/16-bit
    ///     conversions.
    /// </summary>
    private static bool Structural8(ReadOnlySpan<byte> src, Span<byte> dst, int width, PixelFormat sf,
        PixelFormat df)
    {
        // Returns false for any pair it cannot rearrange. Nothing is written to dst on those
        // paths.
        var sa = sf.Alpha;
        var da = df.Alpha;

        if (sf.Model == ColorModel.Rgb && df.Model == ColorModel.Rgb)
        {
            if (sa == AlphaMode.Straight && da == AlphaMode.None)
            {
                DropAlpha(src, dst, width);
            }
            else if (sa == AlphaMode.None && da == AlphaMode.Straight)
            {
                AddAlpha(src, dst, width);
            }
            else if (sa == AlphaMode.Straight && da == AlphaMode.Premultiplied && sf.Sample == SampleType.U8 &&
                     df.Sample == SampleType.U8)
            {
                // Premultiplying and unpremultiplying need real 8-bit samples on both sides. This
                // keeps them out of the mixed-depth path, where df may describe 16-bit samples.
                Premultiply(src, dst, width);
            }
            else if (sa == AlphaMode.Premultiplied && da == AlphaMode.Straight && sf.Sample == SampleType.U8 &&
                     df.Sample == SampleType.U8)
            {
                Unpremultiply(src, dst, width);
            }
            else
            {
                return false;
            }

            return true;
        }
        else if (sa == AlphaMode.Premultiplied || da == AlphaMode.Premultiplied)
        {
            // Outside RGB to RGB, no premultiplied alpha is handled. This covers, for example,
            // premultiplied gray with alpha.
            return false;
        }

        if (sf.Model == ColorModel.Gray && df.Model == ColorModel.Rgb)
        {
            // This branch also covers gray with alpha to RGB without alpha; in that case the alpha
            // is dropped.
            GrayToRgb(src, dst, width, sf.HasAlpha, df.HasAlpha);
        }
        else if (sf.Model == ColorModel.Gray && df.Model == ColorModel.Gray && sf.HasAlpha != df.HasAlpha)
        {
            GrayAlphaChange(src, dst, width, df.HasAlpha);
        }
        else
        {
            return false;
        }

        return true;
    }

    // Straight alpha only; premultiplied formats are rejected.
    /// <summary>
    ///     The same layout conversions at 16 bits per channel. A plain copy loop is exact here, since
    ///     samples are only moved, never scaled.
    /// </summary>
    private static bool Structural16(ReadOnlySpan<byte> srcBytes, Span<byte> dstBytes, int width, PixelFormat sf,
        PixelFormat df)
    {
        if (sf.Alpha == AlphaMode.Premultiplied || df.Alpha == AlphaMode.Premultiplied ||
            !LayoutSupported(sf, df))
        {
            return false;
        }

        // Byte spans are reinterpreted as 16-bit samples, so width counts pixels and the slices
        // below index samples.
        var src = SpanCast.As<ushort>(srcBytes);
        var dst = SpanCast.As<ushort>(dstBytes);
        var sc = sf.ChannelCount;
        var dc = df.ChannelCount;
        var grayToRgb = sf.Model == ColorModel.Gray && df.Model == ColorModel.Rgb;
        // Gray to RGB copies one source sample three times. Every other pair copies the source's
        // color channels one to one.
        var colorCopy = grayToRgb ? 1 : sf.ColorChannels;

        for (var x = 0; x < width; x++)
        {
            var sp = src.Slice((x * sc), sc);
            var dp = dst.Slice((x * dc), dc);

            if (grayToRgb)
            {
                // The single gray sample fills R, G and B.
                dp[0] = dp[1] = dp[2] = sp[0];
            }
            else
            {
                for (var i = 0; i < colorCopy; i++)
                {
                    dp[i] = sp[i];
                }
            }

            if (df.HasAlpha)
            {
                // The alpha slot follows the color channels. A source without alpha gives full
                // opacity, 65535.
                dp[df.ColorChannels] = sf.HasAlpha ? sp[sf.ColorChannels] : (ushort)ushort.MaxValue;
            }
        }

        return true;
    }

    private static void DropAlpha(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        // RGBA → RGB, 4 pixels per iteration: load 16 bytes, shuffle the 12 color bytes
        // to the front, store 16 (the last 4 are overwritten by the next iteration).
        var x = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            // Gathers the three color bytes of each of four pixels into the first 12 bytes. The
            // last four indices are only filler.
            var pick = Vector128.Create((byte)0, 1, 2, 4, 5, 6, 8, 9, 10, 12, 13, 14, 0, 0, 0, 0);

            // The vectorized store writes 16 bytes, so besides (x+4 ≤ width) we need
            // (x*3+16 ≤ width*3) to stay inside the destination row.
            while (x + 4 <= width && (x * 3 + 16) <= width * 3)
            {
                // Source bytes x*4 to x*4+15 exist because x + 4 ≤ width.
                Vector128
                    .Shuffle(Vector128.Create(src.Slice(x * 4, 16)), pick).CopyTo(dst.Slice(x * 3, 16));

                x += 4;
            }
        }

        // The scalar loop finishes the pixels the vector loop left, or does the whole row without
        // acceleration. For example, width 8 runs one vector step and then four scalar pixels.
        for (; x < width; x++)
        {
            dst[(x * 3)] = src[(x * 4)];
            dst[(x * 3) + 1] = src[(x * 4) + 1];
            dst[(x * 3) + 2] = src[(x * 4) + 2];
        }
    }

    private static void AddAlpha(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        var x = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            // 12 RGB bytes → 4 RGBA pixels: the shuffle zeroes each alpha byte,
            // which is then OR'd with 255.
            var pick = Vector128.Create(
                (byte)0, 1, 2, Z,
                3, 4, 5, Z,
                6, 7, 8, Z,
                9, 10, 11, Z);

            // The OR sets every alpha byte to 255 and leaves the color bytes that the shuffle
            // placed.
            var opaque = Vector128.Create(
                (byte)0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255);

            // The vector load reads 16 source bytes, so besides (x+4 ≤ width) we need
            // (x*3+16 ≤ width*3) to stay inside the source row.
            while (x + 4 <= width && (x * 3 + 16) <= width * 3)
            {
                (Vector128.Shuffle(Vector128.Create(src.Slice((x * 3), 16)), pick) |
                 opaque).CopyTo(dst.Slice((x * 4), 16));

                x += 4;
            }
        }

        for (; x < width; x++)
        {
            // The scalar tail writes opaque alpha, the same as the vector path.
            dst[(x * 4)] = src[(x * 3)];
            dst[(x * 4) + 1] = src[(x * 3) + 1];
            dst[(x * 4) + 2] = src[(x * 3) + 2];
            dst[(x * 4) + 3] = 255;
        }
    }

    private static void Premultiply(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        var x = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            // the alpha byte of every pixel, for each of the four pixels in the
            // vector
            var alphaIndex = Vector128.Create(
                (byte)3, 3, 3, 3,
                7, 7, 7, 7,
                11, 11, 11, 11,
                15, 15, 15, 15);

            // mask of the alpha byte in each pixel
            var opaque = Vector128.Create(
                (byte)0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255);

            // The bias of 127 before Div255 rounds the product v*a/255 to nearest. For example,
            // 128*128 + 127 = 16511 gives 64, and 16384/255 ≈ 64.25. The largest lane value, 65152
            // + 1 + 254, still fits in 16 bits.
            var bias = Vector128.Create((ushort)127);
            var one = Vector128.Create((ushort)1);

            // Load and store both cover exactly four pixels, so no extra bound is needed here.
            while (x + 4 <= width)
            {
                Vector128<byte> srcVector = Vector128.Create(src.Slice((x * 4), 16));
                // Copies each pixel's alpha into all four of its byte lanes, so the color bytes
                // can be multiplied lane by lane.
                Vector128<byte> alphaVector = Vector128.Shuffle(srcVector, alphaIndex);

                // Widening to 16-bit lanes holds the full product: at most 255 * 255 = 65025.
                Vector128<ushort> lo = Div255(
                    (Vector128.WidenLower(srcVector) * Vector128.WidenLower(alphaVector)) + bias, one);

                Vector128<ushort> hi = Div255(
                    (Vector128.WidenUpper(srcVector) * Vector128.WidenUpper(alphaVector)) + bias, one);

                Vector128
                    .ConditionalSelect(opaque, srcVector,
                        Vector128
                            .Narrow(lo, hi)) // alpha bytes keep the source value, color bytes take the products
                    .CopyTo(dst.Slice((x * 4), 16));

                x += 4;
            }
        }

        // The scalar tail uses the same rounding as Div255. For example, v = 255 and alpha = 255
        // give t = 65152 and (65152 + 1 + 254) >> 8 = 255.
        for (; x < width; x++)
        {
            var p = x * 4;
            var alpha = src[p + 3];
            for (var i = 0; i < 3; i++)
            {
                var v = src[p + i] * alpha + 127;
                dst[p + i] = (byte)((v + 1 + (v >> 8)) >> 8);
            }

            dst[p + 3] = (byte)alpha;
        }
    }

    /// <summary><c>(t + 1 + (t &gt;&gt; 8)) &gt;&gt; 8</c> per 16-bit lane.</summary>
    private static Vector128<ushort> Div255(Vector128<ushort> t, Vector128<ushort> one) =>
        (t + one + (t >> 8)) >> 8;

    private static void Unpremultiply(ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        // Scalar: per-pixel division with clamping.
        for (var x = 0; x < width; x++)
        {
            var p = x * 4;
            var alpha = src[p + 3];

            // Zero alpha carries no color, so the whole pixel, alpha included, becomes zero.
            if (alpha == 0)
            {
                dst[p] = dst[p + 1] = dst[p + 2] = dst[p + 3] = 0;
                continue;
            }

            for (var i = 0; i < 3; i++)
            {
                var v = src[p + i];
                // Rounds v*255/alpha to nearest; for example v = 64 and alpha = 128 give (32640 +
                // 128) / 256 = 128. A color above its alpha clamps to 255; v = 100 and alpha = 50
                // would give 510.
                dst[p + i] = alpha == 255 ? (byte)v : (byte)Math.Min(255, (v * 510 + alpha) / (2 * alpha));
            }

            dst[p + 3] = (byte)alpha;
        }
    }

    private static void GrayToRgb(ReadOnlySpan<byte> src, Span<byte> dst, int width, bool srcAlpha, bool dstAlpha)
    {
        // Source pixels are 1 or 2 bytes, and destination pixels are 3 or 4 bytes.
        var srcStride = srcAlpha ? 2 : 1;
        var dstStride = dstAlpha ? 4 : 3;
        var x = 0;

        // Only a destination with alpha is vectorized, since its pixels are 4 bytes and fit whole
        // in each 16-byte store. Gray to plain RGB always takes the scalar loop.
        if (Vector128.IsHardwareAccelerated && dstAlpha)
        {
            var opaque = Vector128.Create(
                (byte)0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255,
                0, 0, 0, 255);

            if (!srcAlpha)
            {
                var g0 = Vector128.Create(
                    (byte)0, 0, 0, Z,
                    1, 1, 1, Z,
                    2, 2, 2, Z,
                    3, 3, 3, Z);

                var g1 = Vector128.Create(
                    (byte)4, 4, 4, Z,
                    5, 5, 5, Z,
                    6, 6, 6, Z,
                    7, 7, 7, Z);

                var g2 = Vector128.Create(
                    (byte)8, 8, 8, Z,
                    9, 9, 9, Z,
                    10, 10, 10, Z,
                    11, 11, 11, Z);

                var g3 = Vector128.Create(
                    (byte)12, 12, 12, Z,
                    13, 13, 13, Z,
                    14, 14, 14, Z,
                    15, 15, 15, Z);

                // Sixteen gray bytes expand to 64 RGBA bytes in four stores. The loop bound keeps
                // both the load and the stores inside the row.
                while (x + 16 <= width)
                {
                    Vector128<byte> g = Vector128.Create(src.Slice(x, 16));
                    (Vector128.Shuffle(g, g0) | opaque).CopyTo(dst.Slice((x * 4), 16));
                    (Vector128.Shuffle(g, g1) | opaque).CopyTo(dst.Slice((x * 4) + 16));
                    (Vector128.Shuffle(g, g2) | opaque).CopyTo(dst.Slice((x * 4) + 32));
                    (Vector128.Shuffle(g, g3) | opaque).CopyTo(dst.Slice((x * 4) + 48));

                    x += 16;
                }
            }
            else
            {
                var ga0 = Vector128.Create(
                    (byte)0, 0, 0, 1,
                    2, 2, 2, 3,
                    4, 4, 4, 5,
                    6, 6, 6, 7);

                var ga1 = Vector128.Create(
                    (byte)8, 8, 8, 9,
                    10, 10, 10, 11,
                    12, 12, 12, 13,
                    14, 14, 14, 15);

                // Eight gray-alpha pixels, 16 bytes, expand to 32 RGBA bytes. The shuffle repeats
                // each gray byte three times and keeps its alpha byte.
                while (x + 8 <= width)
                {
                    Vector128<byte> ga = Vector128.Create(src.Slice((x * 2), 16));
                    Vector128.Shuffle(ga, ga0).CopyTo(dst.Slice((x * 4), 16));
                    Vector128.Shuffle(ga, ga1).CopyTo(dst.Slice((x * 4) + 16));

                    x += 8;
                }
            }
        }

        // The scalar loop takes the remaining pixels, and the whole row when the vector path is
        // skipped.
        for (; x < width; x++)
        {
            var v = src[x * srcStride];

            dst[x * dstStride] = v;
            dst[(x * dstStride) + 1] = v;
            dst[(x * dstStride) + 2] = v;
            if (dstAlpha)
            {
                // Alpha is copied when the source has it. Otherwise it is opaque.
                dst[(x * dstStride) + 3] = srcAlpha ? src[(x * srcStride) + 1] : (byte)255;
            }
        }
    }

    private static void GrayAlphaChange(ReadOnlySpan<byte> src, Span<byte> dst, int width, bool addAlpha)
    {
        var x = 0;
        // Adding alpha turns G into GA with alpha 255. Removing it keeps the even bytes.
        if (addAlpha)
        {
            if (Vector128.IsHardwareAccelerated)
            {
                var a0 = Vector128.Create(
                    (byte)0, Z, 1, Z,
                    2, Z, 3, Z,
                    4, Z, 5, Z,
                    6, Z, 7, Z);

                var a1 = Vector128.Create(
                    (byte)8, Z, 9, Z,
                    10, Z, 11, Z,
                    12, Z, 13, Z,
                    14, Z, 15, Z);

                var opaque = Vector128.Create(
                    (byte)0, 255, 0, 255,
                    0, 255, 0, 255,
                    0, 255, 0, 255,
                    0, 255, 0, 255);

                // Each step turns 16 gray bytes into 32 gray-alpha bytes. The shuffle zeroes the
                // odd bytes and the OR fills them with 255.
                while (x + 16 <= width)
                {
                    Vector128<byte> g = Vector128.Create(src.Slice(x, 16));
                    (Vector128.Shuffle(g, a0) | opaque).CopyTo(dst.Slice((x * 2)));
                    (Vector128.Shuffle(g, a1) | opaque).CopyTo(dst.Slice((x * 2) + 16));

                    x += 16;
                }
            }

            for (; x < width; x++)
            {
                dst[x * 2] = src[x];
                dst[(x * 2) + 1] = 255;
            }
        }
        else
        {
            // Removing alpha is scalar only: byte 2x of the source becomes byte x of the
            // destination.
            for (; x < width; x++)
            {
                dst[x] = src[x * 2];
            }
        }
    }

    #region matched-depth format change

    private static void Widen(ReadOnlySpan<byte> src, Span<byte> dst, int n)
    {
        // The destination is written as 16-bit samples, so it must hold 2*n bytes.
        var dstSpan = SpanCast.As<ushort>(dst);

        var i = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            // Multiplying by 257 repeats the byte in both halves, so 0 maps to 0 and 255 maps to
            // 65535. The endpoints and their ratios are kept exactly.
            var k = Vector128.Create((ushort)257);
            for (; i + 16 <= n; i += 16)
            {
                Vector128<byte> v = Vector128.Create(src.Slice(i, 16));

                (Vector128.WidenLower(v) * k).CopyTo(dstSpan.Slice(i, 8));
                (Vector128.WidenUpper(v) * k).CopyTo(dstSpan.Slice(i + 8, 8));
            }
        }

        for (; i < n; i++)
        {
            // For example, 200 becomes 51400.
            dstSpan[i] = (ushort)(src[i] * 257);
        }
    }

    private static void Narrow(ReadOnlySpan<byte> src, Span<byte> dst, int n)
    {
        // u16 → u8 by rounding: (x + 128) * 65281 >>> 24 for x in [0, 65535].
        var src16 = SpanCast.As<ushort>(src);

        var i = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            // The multiply runs in 32-bit lanes because (x + 128) * 65281 needs up to 32 bits: for
            // x = 65535 it is 4286546303.
            var bias = Vector128.Create(128U);
            var k = Vector128.Create(65281U); // 2^24 / 257, rounded up

            for (; i + 16 <= n; i += 16)
            {
                Vector128<ushort> v0 = Vector128.Create(src16.Slice(i, 8));
                Vector128<ushort> v1 = Vector128.Create(src16.Slice(i + 8, 8));
                // Each Div257 result is at most 255, so the two truncating narrows, 32-bit to
                // 16-bit and then 16-bit to 8-bit, lose nothing.
                Vector128<ushort> narrowV0 = Vector128.Narrow(Div257(Vector128.WidenLower(v0), bias, k),
                    Div257(Vector128.WidenUpper(v0), bias, k));
                Vector128<ushort> narrowV1 = Vector128.Narrow(Div257(Vector128.WidenLower(v1), bias, k),
                    Div257(Vector128.WidenUpper(v1), bias, k));
                Vector128
                    .Narrow(narrowV0,
                        narrowV1)
                    .CopyTo(dst.Slice(i, 16));
            }
        }

        for (; i < n; i++)
        {
            // This matches x/257 rounded to nearest. For example, 128 gives 16711936 >>> 24 = 0,
            // 129 gives 16777217 >>> 24 = 1, and 65535 gives 255.
            dst[i] = (byte)(((src16[i] + 128) * 65281U) >>> 24);
        }
    }

    #endregion

    #region RGBA float common 8-bit

    private static float[] CreateByteToUnit()
    {
        // There is one entry for every byte value, so any byte can index the table directly.
        var table = new float[256];
        for (var i = 0; i < table.Length; i++)
        {
            table[i] = i / 255f;
        }

        return table;
    }

    /// <summary>
    /// Shares the rounding constants with Narrow's scalar loop, so vector and scalar results agree.
    /// </summary>
    private static Vector128<uint> Div257(Vector128<uint> v, Vector128<uint> bias, Vector128<uint> k) =>
        ((v + bias) * k) >> 24;

    private static void U8ToFloat(ReadOnlySpan<byte> s8, Span<float> d32, bool unPremultiply,
        bool premultiply)
    {
        ReadOnlySpan<float> lut = ByteToUnit;
        // Only the straight-to-premultiplied case gets this loop. Every other combination goes
        // through Convert4.
        if (!unPremultiply && premultiply)
        {
            // For straight -> premultiply we never need to un-premultiply, so we can skip the division and branching entirely.
            for (var i = 0; i < d32.Length; i += 4)
            {
                var a = lut[s8[i + 3]];
                d32[i] = lut[s8[i]] * a;
                d32[i + 1] = lut[s8[i + 1]] * a;
                d32[i + 2] = lut[s8[i + 2]] * a;
                d32[i + 3] = a;
            }
        }
        else
        {
            for (var i = 0; i < d32.Length; i += 4)
            {
                (var r, var g, var b, var a) = Convert4(lut[s8[i]], lut[s8[i + 1]], lut[s8[i + 2]], lut[s8[i + 3]],
                    unPremultiply, premultiply);
                d32[i] = r;
                d32[i + 1] = g;
                d32[i + 2] = b;
                d32[i + 3] = a;
            }
        }
    }

    /// <summary>
    ///     Single-pixel alpha-mode conversion on unit floats: optional un-premultiply, then optional
    ///     premultiply.
    /// </summary>
    private static (float r, float g, float b, float a) Convert4(float r, float g, float b, float a,
        bool unPremultiply,
        bool premultiply)
    {
        // A zero or negative alpha gives zero color. The quotient is not clamped, so a color above
        // its alpha gives a value above 1; for example, r = 0.6 and a = 0.5 give 1.2.
        if (unPremultiply)
        {
            r = a > 0f ? r / a : 0f;
            g = a > 0f ? g / a : 0f;
            b = a > 0f ? b / a : 0f;
        }

        // Alpha itself is never changed, and only the colors are scaled.
        if (premultiply)
        {
            r *= a;
            g *= a;
            b *= a;
        }

        return (r, g, b, a);
    }

    internal static byte ToByte(float unit)
    {
        // Rounds half up after scaling; for example, 0.5 gives 128.0, which becomes 128. The
        // comparison also sends NaN and negatives to 0, and anything at or above 1 becomes 255.
        var s = (unit * 255f) + 0.5f;
        return s > 0f ? (s >= 255f ? (byte)255 : (byte)s) : (byte)0;
    }

    #endregion
}
