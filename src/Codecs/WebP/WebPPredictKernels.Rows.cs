/*
 * The row half of the lossless predictor kernels: ScoreRow histograms one row's residuals for a
 * predictor struct, Predict evaluates one mode for one pixel (for the decoder's inverse transform
 * and the encoder's forward one) and Residual subtracts a prediction byte by byte.
 */
using Mode = OneImage.Codecs.WebP.VP8LPredictorMode;

namespace OneImage.Kernels;

internal static partial class WebPPredictKernels
{
    /// <summary>
    /// Adds each pixel's residual against predictor <typeparamref name="T"/> to the histogram:
    /// blue at 0..255, green at 256..511, red at 512..767 and alpha at 768..1023.
    /// </summary>
    private static void ScoreRow<T>(ReadOnlySpan<uint> cur, ReadOnlySpan<uint> left, ReadOnlySpan<uint> top,
        ReadOnlySpan<uint> topLeft, ReadOnlySpan<uint> topRight, int[] hist) where T : struct, IPredictor
    {
        for (var i = 0; i < cur.Length; i++)
        {
            var r = SubPixels(cur[i], T.Predict(left[i], top[i], topLeft[i], topRight[i]));
            hist[(int)(r & 0xFF)]++;
            hist[256 + (int)((r >> 8) & 0xFF)]++;
            hist[512 + (int)((r >> 16) & 0xFF)]++;
            hist[768 + (int)(r >> 24)]++;
        }
    }

    /// <summary>Prediction of one pixel by <paramref name="mode"/>; modes 14 and 15 are not defined and predict black.</summary>
    public static uint Predict(int mode, uint l, uint t, uint tl, uint tr) => (Mode)mode switch
    {
        Mode.Black => PBlack.Predict(l, t, tl, tr),
        Mode.Left => PLeft.Predict(l, t, tl, tr),
        Mode.Top => PTop.Predict(l, t, tl, tr),
        Mode.TopRight => PTopRight.Predict(l, t, tl, tr),
        Mode.TopLeft => PTopLeft.Predict(l, t, tl, tr),
        Mode.Avg3 => PAvg3.Predict(l, t, tl, tr),
        Mode.AvgLTl => PAvgLTl.Predict(l, t, tl, tr),
        Mode.AvgLT => PAvgLT.Predict(l, t, tl, tr),
        Mode.AvgTlT => PAvgTlT.Predict(l, t, tl, tr),
        Mode.AvgTTr => PAvgTTr.Predict(l, t, tl, tr),
        Mode.Avg4 => PAvg4.Predict(l, t, tl, tr),
        Mode.Select => PSelect.Predict(l, t, tl, tr),
        Mode.Gradient => PGradient.Predict(l, t, tl, tr),
        Mode.HalfGradient => PHalfGradient.Predict(l, t, tl, tr),
        _ => PBlack.Predict(l, t, tl, tr),
    };

    /// <summary>The pixel minus its prediction, per byte modulo 256.</summary>
    public static uint Residual(uint pixel, uint prediction) => SubPixels(pixel, prediction);
}
