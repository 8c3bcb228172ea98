/*
 * Tables and transforms for the lossy encoder: the scan order, the coefficient band map, and bit
 * cost tables in 1/256-bit units. It also has a 4x4 forward DCT of the residual, done by a kernel,
 * and a Walsh–Hadamard transform of the sixteen DC terms. VP8QuantMatrix turns step sizes into
 * fixed-point reciprocals, biases and sharpening offsets, and passes them to a quantiser kernel.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.WebP;

/// <summary>
/// Forward transforms, quantisation and rate tables for the lossy encoder.
/// </summary>
internal static class VP8Fwd
{
    /// <summary>
    /// Maps each scan position to its raster index within the 4x4 block.
    /// </summary>
    public static readonly byte[] Zigzag = [0, 1, 4, 8, 5, 2, 3, 6, 9, 12, 13, 10, 7, 11, 14, 15];

    /// <summary>
    /// Maps each coefficient position to its band. The seventeenth entry makes index 16 valid.
    /// </summary>
    public static readonly byte[] Bands = [0, 1, 2, 3, 6, 4, 5, 6, 6, 6, 6, 6, 6, 6, 6, 7, 0];

    public static readonly ushort[] BitCost0 = BuildBitCost(false);
    public static readonly ushort[] BitCost1 = BuildBitCost(true);

    /// <summary>
    /// Cost is -log2(probability) * 256, where p/256 is the chance of a zero bit; for p = 128 both
    /// tables give 256, one bit. Entry 0 copies entry 1, so prob 0 never needs log2 of 0.
    /// </summary>
    private static ushort[] BuildBitCost(bool one)
    {
        var table = new ushort[256];
        for (int p = 1; p < 256; p++)
        {
            double prob = one ? 1 - (p / 256.0) : p / 256.0;
            table[p] = (ushort)Math.Round(-Math.Log2(prob) * 256);
        }

        table[0] = table[1];
        return table;
    }

    public static int BitCost(int bit, int prob) => bit == 0 ? BitCost0[prob] : BitCost1[prob];

    /// <summary>
    /// Forward 4x4 DCT of the difference between source and prediction.
    /// </summary>
    public static void Fdct(ReadOnlySpan<byte> src, int srcOff, int srcStride,
        ReadOnlySpan<byte> pred, int predOff, Span<short> output)
    {
        WebPFdctKernel.Forward(src, srcOff, srcStride, pred, predOff, 32, output);
    }

    /// <summary>Forward WHT of the sixteen DC coefficients.</summary>
    public static void Wht(ReadOnlySpan<short> dc, Span<short> output)
    {
        // Runs a row pass into int scratch, then a column pass that halves each output. With all
        // sixteen inputs equal to 1, the row pass gives [4,0,0,0] per row and output[0] = (8 + 8)
        // >> 1 = 8, with all other outputs 0.
        Span<int> tmp = stackalloc int[16];
        for (int i = 0; i < 4; i++)
        {
            int a0 = dc[i * 4] + dc[i * 4 + 2];
            int a1 = dc[i * 4 + 1] + dc[i * 4 + 3];
            int a2 = dc[i * 4 + 1] - dc[i * 4 + 3];
            int a3 = dc[i * 4] - dc[i * 4 + 2];
            tmp[i * 4] = a0 + a1;
            tmp[i * 4 + 1] = a3 + a2;
            tmp[i * 4 + 2] = a3 - a2;
            tmp[i * 4 + 3] = a0 - a1;
        }

        for (int i = 0; i < 4; i++)
        {
            int a0 = tmp[i] + tmp[8 + i];
            int a1 = tmp[4 + i] + tmp[12 + i];
            int a2 = tmp[4 + i] - tmp[12 + i];
            int a3 = tmp[i] - tmp[8 + i];
            // The arithmetic shift rounds toward minus infinity, and the result is narrowed to
            // short.
            output[i] = (short)((a0 + a1) >> 1);
            output[4 + i] = (short)((a3 + a2) >> 1);
            output[8 + i] = (short)((a3 - a2) >> 1);
            output[12 + i] = (short)((a0 - a1) >> 1);
        }
    }
}

/// <summary>Quantiser pair with biases for one plane kind.</summary>
internal sealed class VP8QuantMatrix
{
    /// <summary>
    /// Index 0 holds the DC step and indices 1..15 the AC step.
    /// </summary>
    public readonly int[] Q = new int[16];
    public readonly int[] IQ = new int[16];
    public readonly int[] Bias = new int[16];
    public readonly int[] Sharpen = new int[16];

    private readonly bool _vectorSafe;
    /// <summary>
    /// IQ is 2^17 / step in fixed point, so step 4 gives 32768. Biases come in 1/256 units and are
    /// shifted left by 9 into the same scale.
    /// </summary>
    private const int QFix = 17;

    public VP8QuantMatrix(int dcStep, int acStep, int biasDc, int biasAc, bool sharpen)
    {
        for (int k = 0; k < 16; k++)
        {
            int step = k == 0 ? dcStep : acStep;
            Q[k] = step;
            IQ[k] = (1 << QFix) / step;

            Bias[k] = (k == 0 ? biasDc : biasAc) << (QFix - 8);

            // For example, k = 3 with step 40 gives (90 * 40) >> 11 = 1.
            Sharpen[k] = sharpen ? (Sharpening[k] * step) >> 11 : 0;
        }

        // For positive steps this is true exactly when every step is at least 4, since 131072 / 3
        // = 43690 exceeds 32768.
        _vectorSafe = IQ.Max() <= 1 << 15;
    }

    private static readonly byte[] Sharpening =
        [0, 30, 60, 90, 30, 60, 90, 90, 60, 90, 90, 90, 90, 90, 90, 90];

    /// <summary>Quantises the sixteen spectrum coefficients.</summary>
    public int Quantize(Span<short> coeffs, Span<short> levels, int first) =>
        WebPQuantKernel.Quantize(coeffs, levels, first, Q, IQ, Bias, Sharpen, _vectorSafe);
}
