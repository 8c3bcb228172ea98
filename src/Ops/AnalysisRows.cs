/*
 * The per-sample-type routines behind AnalysisKernel.HistogramTile and StatsTile for the sample
 * types not read as bytes: float histograms of Half or float samples, integer statistics of byte
 * or ushort samples and float statistics of Half or float samples. Tiles have the 128-pixel row
 * stride; alpha is the last sample of a pixel.
 */
using System.Numerics;

namespace OneImage.Kernels;

internal static partial class AnalysisKernel
{
    /// <summary>Counts float samples on the 0-1 scale: value·bins rounded down, with values outside the range
    /// (and NaN) put in the nearest end bin.</summary>
    private static long HistogramFloat<T>(ReadOnlySpan<T> tile, int width, int height, int c, int bins, bool skipAlpha,
        Span<uint> counts) where T : struct, IFloatingPoint<T>
    {
        long pixels = 0;
        for (var line = 0; line < height; line++)
        {
            var src = tile.Slice(line * 128 * c, width * c);
            for (var x = 0; x < width; x++)
            {
                var pixel = src.Slice(x * c, c);
                if (skipAlpha && T.IsZero(pixel[c - 1])) continue;
                pixels++;
                for (var ch = 0; ch < c; ch++)
                {
                    var v = float.CreateTruncating(pixel[ch]) * bins;
                    var bin = float.IsNaN(v) ? 0 : (int)Math.Clamp(v, 0, bins - 1);
                    counts[ch * bins + bin]++;
                }
            }
        }
        return pixels;
    }

    /// <summary>Adds each channel's count, sum, sum of squares, minimum and maximum of integer samples.</summary>
    private static long StatsInt<T>(ReadOnlySpan<T> tile, int width, int height, int c, bool skipAlpha,
        Span<ChannelSums> sums) where T : struct, IBinaryInteger<T>, IUnsignedNumber<T>
    {
        long pixels = 0;
        for (var line = 0; line < height; line++)
        {
            var src = tile.Slice(line * 128 * c, width * c);
            for (var x = 0; x < width; x++)
            {
                var pixel = src.Slice(x * c, c);
                if (skipAlpha && T.IsZero(pixel[c - 1])) continue;
                pixels++;
                for (var ch = 0; ch < c; ch++)
                {
                    var v = ulong.CreateTruncating(pixel[ch]);
                    ref var s = ref sums[ch];
                    s.Count++;
                    s.Sum += v;
                    s.SumSquares += v * v;
                    s.MinInt = Math.Min(s.MinInt, v);
                    s.MaxInt = Math.Max(s.MaxInt, v);
                }
            }
        }
        return pixels;
    }

    /// <summary>Adds each channel's float samples with Welford's running mean and sum of squared deviations.</summary>
    private static long StatsFloat<T>(ReadOnlySpan<T> tile, int width, int height, int c, bool skipAlpha,
        Span<ChannelSums> sums) where T : struct, IFloatingPoint<T>
    {
        long pixels = 0;
        for (var line = 0; line < height; line++)
        {
            var src = tile.Slice(line * 128 * c, width * c);
            for (var x = 0; x < width; x++)
            {
                var pixel = src.Slice(x * c, c);
                if (skipAlpha && T.IsZero(pixel[c - 1])) continue;
                pixels++;
                for (var ch = 0; ch < c; ch++)
                {
                    var v = double.CreateTruncating(pixel[ch]);
                    ref var s = ref sums[ch];
                    s.Count++;
                    var delta = v - s.Mean;
                    s.Mean += delta / s.Count;
                    s.M2 += delta * (v - s.Mean);
                    s.MinFloat = Math.Min(s.MinFloat, v);
                    s.MaxFloat = Math.Max(s.MaxFloat, v);
                }
            }
        }
        return pixels;
    }
}
