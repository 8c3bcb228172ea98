/*
 * Converts one row of pixels from one sample format and colour model to another. ConvertRow cuts
 * both rows to width pixels and copies them straight across when the formats are equal. Model
 * changes other than gray to and from RGB go to a colour transform. Otherwise it tries the two
 * fast converters in turn and falls back to ConvertViaFloat. That path uses Unpack to widen
 * samples to floats on the 0-1 scale, and ConvertFloats to undo premultiplication, expand or
 * reduce gray, and reapply alpha. Pack or FloatToU16 then narrows the result, using two float
 * buffers taken from a shared pool and handed back afterwards.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace OneImage.Kernels;

/// <summary>
/// Converts single rows between any two supported formats. Uses a straight copy when
/// nothing changes, a color transform between models other than gray and RGB, the fast
/// paths where they apply, and the float path otherwise.
/// </summary>
internal static class ConvertKernel
{
    /// <summary>Convert one row. <paramref name="width"/> is in pixels.</summary>
    public static void ConvertRow(
        ReadOnlySpan<byte> source, PixelFormat sourceFormat,
        Span<byte> destination, PixelFormat destinationFormat,
        int width)
    {
        int bytesPerSourcePixel = sourceFormat.BytesPerPixel;
        int bytesPerDestinationPixel = destinationFormat.BytesPerPixel;
        // Slicing throws if either buffer is shorter than width pixels, so every later step can
        // assume the spans hold exactly one row.
        var src = source[..(width * bytesPerSourcePixel)];
        var dst = destination[..(width * bytesPerDestinationPixel)];

        if (sourceFormat == destinationFormat)
        {
            src.CopyTo(dst);
            return;
        }

        // The same model, or gray to and from RGB, is handled here; every other model
        // change goes through a color transform.
        bool sameModel = sourceFormat.Model == destinationFormat.Model;
        // Only these two cross-model pairs stay in this kernel, because ConvertFloats knows how to
        // expand gray to RGB and reduce RGB to gray; any other pair would read the wrong channels
        // there.
        bool grayRgb = (sourceFormat.Model == ColorModel.Gray && destinationFormat.Model == ColorModel.Rgb)
            || (sourceFormat.Model == ColorModel.Rgb && destinationFormat.Model == ColorModel.Gray);

        if (!sameModel && !grayRgb)
        {
            // The transform receives the original, unsliced spans together with the width, and the
            // method returns as soon as it finishes.
            ColorTransform.Default(sourceFormat.Model, destinationFormat.Model)
                .ConvertRow(source, sourceFormat, destination, destinationFormat, width);
            return;
        }

        // The first converter that returns true has written the row; the order matters when both
        // could handle a pair.
        if (ConvertFast.TryConvert(src, sourceFormat, dst, destinationFormat, width) ||
            ConvertFast.TryConvertRgbaFloat(src, sourceFormat, dst, destinationFormat, width))
        {
            return;
        }

        ConvertViaFloat(src, sourceFormat, dst, destinationFormat, width);
    }

    /// <summary>The general path: widen to float, change representation, narrow back.</summary>
    public static void ConvertViaFloat(
        ReadOnlySpan<byte> src, PixelFormat sourceFormat,
        Span<byte> dst, PixelFormat destinationFormat,
        int width)
    {
        int sourceChannels = sourceFormat.ChannelCount;
        int destinationChannels = destinationFormat.ChannelCount;

        // Every size below is taken from width times channel count, never from the rented array's
        // length.
        float[] sourceFloats = Pools<float>.Pool.Rent(width * sourceChannels);
        float[] destinationFloats = Pools<float>.Pool.Rent(width * destinationChannels);
        try
        {
            Unpack(src, sourceFormat.Sample, sourceFloats.AsSpan(0, width * sourceChannels));
            ConvertFloats(
                sourceFloats, sourceFormat, destinationFloats, destinationFormat, width);

            // From half floats to 16-bit integers, round in double precision.
            if (destinationFormat.Sample == SampleType.U16 && sourceFormat.Sample == SampleType.F16)
            {
                // Reinterprets the destination bytes as 16-bit samples so that FloatToU16 can
                // write one sample per channel.
                var wide = SpanCast.As<ushort>(dst);
                for (int i = 0; i < width * destinationChannels; i++)
                {
                    wide[i] = FloatToU16(destinationFloats[i]);
                }
            }
            else
            {
                Pack(destinationFloats.AsSpan(0, width * destinationChannels),
                     destinationFormat.Sample, dst);
            }
        }
        finally
        {
            // Returning both buffers in finally keeps them going back to the pool even when a
            // conversion step throws.
            Pools<float>.Pool.Return(sourceFloats);
            Pools<float>.Pool.Return(destinationFloats);
        }
    }

    /// <summary>Decode one row into floats on the 0-1 scale.</summary>
    public static void Unpack(ReadOnlySpan<byte> src, SampleType type, Span<float> dst)
    {
        // The number of samples read is dst.Length, so src must hold at least that many samples of
        // the given type.
        switch (type)
        {
            case SampleType.U8:
            {
                for (int i = 0; i < dst.Length; i++)
                {
                    // For example, the byte 128 becomes 128 / 255, about 0.50196.
                    dst[i] = src[i] / 255f;
                }
                return;
            }
            case SampleType.U16:
            {
                var wide = SpanCast.As<ushort>(src);
                for (int i = 0; i < dst.Length; i++)
                {
                    dst[i] = wide[i] / 65535f;
                }
                return;
            }
            case SampleType.F16:
            {
                var halves = SpanCast.As<Half>(src);
                for (int i = 0; i < dst.Length; i++)
                {
                    dst[i] = (float)halves[i];
                }
                return;
            }
            // Any sample type not listed above is read as 32-bit floats and copied without
            // scaling.
            default:
            {
                var floats = SpanCast.As<float>(src);
                floats[..dst.Length].CopyTo(dst);
                return;
            }
        }
    }

    /// <summary>Round a float on the 0-1 scale onto 16 bits.</summary>
    internal static ushort FloatToU16(float x)
    {
        // Adding 0.5 and then truncating rounds to the nearest value. For example, 0.5 gives
        // 32767.5 + 0.5 = 32768; 1.0 clamps to 65535; negative inputs and NaN fail the
        // greater-than test and give 0.
        double p = x * 65535.0 + 0.5;
        return p > 0.0 ? (p >= 65535.0 ? (ushort)65535 : (ushort)p) : (ushort)0;
    }

    /// <summary>Quantize floats on the 0-1 scale into a destination buffer.</summary>
    public static void Pack(ReadOnlySpan<float> src, SampleType type, Span<byte> dst)
    {
        switch (type)
        {
            case SampleType.U8:
            {
                for (int i = 0; i < src.Length; i++)
                {
                    // For example, 0.5 gives 127.5 + 0.5 = 128. Results at or above 255 clamp to
                    // 255, and negative inputs or NaN give 0.
                    float p = (src[i] * 255f) + 0.5f;
                    dst[i] = p > 0f ? (p >= 255f ? (byte)255 : (byte)p) : (byte)0;
                }
                return;
            }
            case SampleType.U16:
            {
                var wide = SpanCast.As<ushort>(dst);
                for (int i = 0; i < src.Length; i++)
                {
                    float p = (src[i] * 65535f) + 0.5f;
                    // Same rounding and clamping as the 8-bit case, but computed in float
                    // precision, unlike FloatToU16.
                    wide[i] = p > 0f ? (p >= 65535f ? (ushort)65535 : (ushort)p) : (ushort)0;
                }
                return;
            }
            case SampleType.F16:
            {
                var halves = SpanCast.As<Half>(dst);
                for (int i = 0; i < src.Length; i++)
                {
                    // Half values are produced by a plain cast, without clamping to the 0-1 range.
                    halves[i] = (Half)src[i];
                }
                return;
            }
            default:
            {
                src.CopyTo(SpanCast.As<float>(dst));
                return;
            }
        }
    }

    /// <summary>Convert one row of floats between models and representations.</summary>
    private static void ConvertFloats(
        float[] s, PixelFormat sf, float[] d, PixelFormat df, int width)
    {
        // Assumes the alpha sample, when present, sits directly after the colour samples, at index
        // ColorChannels within each pixel.
        int sourceChannels = sf.ChannelCount;
        int destinationChannels = df.ChannelCount;
        int sourceColor = sf.ColorChannels;
        int destinationColor = df.ColorChannels;
        bool sourcePremultiplied = sf.Alpha == AlphaMode.Premultiplied;
        bool destinationPremultiplied = df.Alpha == AlphaMode.Premultiplied;
        bool toRgb = sf.Model == ColorModel.Gray && df.Model == ColorModel.Rgb;
        bool toGray = sf.Model == ColorModel.Rgb && df.Model == ColorModel.Gray;

        // Four slots are enough for up to four colour channels, and also hold the G and B values
        // written when gray is expanded.
        Span<float> color = stackalloc float[4];

        for (int x = 0; x < width; x++)
        {
            int sourceOffset = x * sourceChannels;
            int destinationOffset = x * destinationChannels;
            // A source without alpha is treated as opaque, so a destination with alpha gets 1.
            float alpha = sf.HasAlpha ? s[sourceOffset + sourceColor] : 1f;

            for (int i = 0; i < sourceColor; i++)
            {
                float value = s[sourceOffset + i];
                // Premultiplied colour is divided back by alpha; fully transparent pixels get
                // colour 0 rather than a division by zero.
                color[i] = sourcePremultiplied ? (alpha > 0f ? value / alpha : 0f) : value;
            }

            if (toRgb)
            {
                color[1] = color[0];
                color[2] = color[0];
            }
            else if (toGray)
            {
                // BT.709 weights that sum to 1, applied to straight colour. For example, pure red
                // (1, 0, 0) becomes 0.2126.
                color[0] = (0.2126f * color[0]) + (0.7152f * color[1]) + (0.0722f * color[2]);
            }

            for (int i = 0; i < destinationColor; i++)
            {
                // Premultiplication is applied after any model change, with the same alpha that
                // was read from the source.
                d[destinationOffset + i] = destinationPremultiplied ? color[i] * alpha : color[i];
            }
            if (df.HasAlpha)
            {
                d[destinationOffset + destinationColor] = alpha;
            }
        }
    }
}
