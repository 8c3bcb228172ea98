/*
 * Converts interleaved pixels between 8-bit sRGB-encoded samples and float linear light, channel
 * by channel. Decoding looks each colour byte up in a table. Encoding searches a 255-entry table
 * of linear-domain boundaries, starting from a coarse 4097-entry index so only a few forward steps
 * are needed. Alpha is never transfer-converted; it is only scaled between 0..255 and 0..1.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// Per-pixel transfer-function conversion between 8-bit sRGB-encoded samples
/// and float32 linear light.
///
/// EncodeSample rounds to the nearest byte in the encoded domain: each
/// threshold is the linear value of the midpoint between two adjacent bytes.
/// Values at or above 1 map to 255; zero, negative values and NaN map to 0.
/// </summary>
internal static class LinearLightKernel
{
    private const int GuessSteps = 4096;
    /// <summary>
    /// thresholds[i] is the linear value of encoded (i + 0.5)/255, the boundary between bytes i and
    /// i + 1. The encoded byte therefore equals the number of thresholds at or below the input.
    /// </summary>
    private static readonly float[] Thresholds = BuildThresholds();
    private static readonly byte[] Guess = BuildGuess();

    private static float[] BuildThresholds()
    {
        var thresholds = new float[255];
        for (int i = 0; i < thresholds.Length; i++)
        {
            thresholds[i] = SrgbTransfer.DecodeOne((i + 0.5f) / 255);
        }

        return thresholds;
    }

    private static byte[] BuildGuess()
    {
        // guess[k] = the number of thresholds <= k/steps. thresholds
        // increase strictly, so the crossing point increases monotonically
        // with k, and the in-scalar correction loop is forward-only.
        var guess = new byte[GuessSteps + 1];
        float[] thresholds = BuildThresholds();
        int index = 0;
        for (int k = 0; k <= GuessSteps; k++)
        {
            float value = k / (float)GuessSteps;
            while (index < thresholds.Length && thresholds[index] <= value)
            {
                index++;
            }

            guess[k] = (byte)index;
        }

        return guess;
    }

    public static byte EncodeSample(float linear)
    {
        if (!(linear > 0))
        {
            return 0;
        }

        if (linear >= 1)
        {
            return 255;
        }

        float[] thresholds = Thresholds;
        // Here linear is in (0, 1), so the index is 0 to 4095. Guess[k] counts thresholds at or
        // below k/4096, which is never above linear, so the start never overshoots and the loop
        // only moves upward.
        int index = Guess[(int)(linear * GuessSteps)];
        // The index < 255 test stops at the last table entry, which gives byte 255.
        while (index < 255 && linear >= thresholds[index])
        {
            index++;
        }

        return (byte)index;
    }

    /// <summary>
    /// 8-bit sRGB-encoded samples to linear float; alpha is scaled to 0..1.
    /// </summary>
    public static void Decode(
        ReadOnlySpan<byte> pixels, int colors, bool alpha, Span<float> straight, int count)
    {
        // Colour channels go through the 256-entry table; alpha is scaled
        // linearly.
        float[] lut = SrgbTables.ToLinear8;
        // Pixels are interleaved with colour channels first and alpha, when present, last. Slicing
        // throws if either buffer holds fewer than count * stride elements.
        int stride = alpha ? colors + 1 : colors;
        ReadOnlySpan<byte> src = pixels.Slice(0, count * stride);
        Span<float> dst = straight.Slice(0, count * stride);
        int o = 0;
        while (o < src.Length)
        {
            for (int c = 0; c < colors; c++)
            {
                dst[o + c] = lut[src[o + c]];
            }

            if (alpha)
            {
                dst[o + colors] = src[o + colors] * (1 / 255.0f);
            }

            o += stride;
        }
    }

    public static void Encode(
        ReadOnlySpan<float> straight, int colors, bool alpha, Span<byte> pixels, int count)
    {
        int stride = alpha ? colors + 1 : colors;
        ReadOnlySpan<float> src = straight.Slice(0, count * stride);
        Span<byte> dst = pixels.Slice(0, count * stride);
        int o = 0;
        while (o < src.Length)
        {
            for (int c = 0; c < colors; c++)
            {
                dst[o + c] = EncodeSample(src[o + c]);
            }

            if (alpha)
            {
                // Adding 0.5 and truncating rounds to nearest, and the result is clamped to
                // 0..255. NaN and non-positive values fail scaled > 0 and give 0. Example: 0.5
                // gives 128.
                float scaled = src[o + colors] * 255 + 0.5f;
                dst[o + colors] = scaled > 0
                    ? scaled >= 255 ? (byte)255 : (byte)scaled
                    : (byte)0;
            }

            o += stride;
        }
    }
}
