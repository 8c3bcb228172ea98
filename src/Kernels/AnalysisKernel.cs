/*
 * Counts per-channel histograms and gathers per-channel statistics for one tile at a time. Each
 * tile row holds up to 128 pixels, and rows start 128 pixels apart whatever width is used.
 * HistogramTile and StatsTile first check the buffers, then pick a routine by sample type. Alpha
 * is read as the last channel, and it is consulted only when the format has one. ChannelSums
 * totals can be combined with Merge.
 */
using System.Runtime.InteropServices;

namespace OneImage.Kernels;

/// <summary>Running per-channel statistics. Integer samples are <c>Σx</c> and <c>Σx²</c> in separate counters, exact and order-free;
/// float samples keep a running mean and sum of squared deviations.</summary>
internal struct ChannelSums
{
    public long Count;
    /// <summary>
    /// Integer samples only: the float path of Merge leaves these two untouched.
    /// </summary>
    public ulong Sum, SumSquares;
    public ulong MinInt, MaxInt;
    public double MinFloat, MaxFloat;
    /// <summary>
    /// Float samples only; M2 is the sum of squared deviations from Mean, so the population
    /// variance is M2 / Count.
    /// </summary>
    public double Mean, M2;

    /// <summary>
    /// The minimum sentinels start at the top of their range and MaxFloat starts at negative
    /// infinity, so the first real value replaces each of them; MaxInt already starts at 0, the
    /// lowest ulong.
    /// </summary>
    public static ChannelSums Empty => new() { MinInt = ulong.MaxValue, MinFloat = double.PositiveInfinity, MaxFloat = double.NegativeInfinity };

    /// <summary>Merges <paramref name="other"/> into this in O(1). Integer merges are exact; float merges follow
    /// Chan, Golub and LeVeque.</summary>
    public void Merge(in ChannelSums other, bool floatSamples)
    {
        // Skipping an empty other also keeps the float path from dividing by a zero total when
        // both sides are empty.
        if (other.Count == 0) return;
        if (!floatSamples)
        {
            Count += other.Count;
            Sum += other.Sum;
            SumSquares += other.SumSquares;
            MinInt = Math.Min(MinInt, other.MinInt);
            MaxInt = Math.Max(MaxInt, other.MaxInt);
        }
        else
        {
            var total = Count + other.Count;
            var delta = other.Mean - Mean;
            // Worked case: this holds 1,1 (Count 2, Mean 1, M2 0) and other holds 3,3 (Count 2,
            // Mean 3, M2 0); total is 4 and delta is 2, so M2 becomes 2·2·2·2/4 = 4 and Mean
            // becomes 1 + 2·2/4 = 2, matching the four samples taken directly.
            M2 += other.M2 + delta * delta * Count * other.Count / total;
            Mean += delta * other.Count / total;
            // Count changes last because the M2 and Mean lines above both need the old count.
            Count = total;
            MinFloat = Math.Min(MinFloat, other.MinFloat);
            MaxFloat = Math.Max(MaxFloat, other.MaxFloat);
        }
    }
}

internal static partial class AnalysisKernel
{
    /// <summary>Per-channel counts of one tile into <paramref name="counts"/> at <c>channel * bins + bin</c>; returns the pixels counted.
    /// <paramref name="skipTransparent"/> drops pixels whose alpha is 0 from both the return value and every channel.</summary>
    public static long HistogramTile(ReadOnlySpan<byte> tile, int width, int height, PixelFormat format, int bins, bool skipTransparent, Span<uint> counts)
    {
        var channels = format.ChannelCount;
        // The uint casts also reject negative sizes.
        if (counts.Length < channels * bins || tile.Length < Tile.ByteSize(format) || (uint)width > 128 || (uint)height > 128)
            throw new ArgumentException("Histogram buffers are too small.");
        // Without an alpha channel nothing is skipped, even when skipTransparent is set.
        var skipAlpha = skipTransparent && format.HasAlpha;
        // Any sample type other than U8, U16 and F16 is read as float.
        return format.Sample switch
        {
            SampleType.U8 => Histogram8(tile, width, height, channels, bins, skipAlpha, counts),
            SampleType.U16 => Histogram16(MemoryMarshal.Cast<byte, ushort>(tile), width, height, channels, bins, skipAlpha, counts),
            SampleType.F16 => HistogramFloat(MemoryMarshal.Cast<byte, Half>(tile), width, height, channels, bins, skipAlpha, counts),
            _ => HistogramFloat(MemoryMarshal.Cast<byte, float>(tile), width, height, channels, bins, skipAlpha, counts)
        };
    }

    private static long Histogram8(ReadOnlySpan<byte> tile, int width, int height, int c, int bins, bool skipAlpha, Span<uint> counts)
    {
        Span<int> bin = stackalloc int[256];
        // Maps a byte to its bin as value·bins/256 rounded down, e.g. 200 with 16 bins gives 3200
        // >> 8 = 12; the result is always below bins.
        for (var value = 0; value < 256; value++) bin[value] = value * bins >> 8;
        long pixels;
        if (!skipAlpha)
        {
            pixels = (long)width * height;
            for (var line = 0; line < height; line++)
            {
                // Only the first width pixels of each 128-pixel row are read.
                var src = tile.Slice(line * 128 * c, width * c);
                for (var ch = 0; ch < c; ch++)
                {
                    var cell = counts[(ch * bins)..(ch * bins + bins)];
                    // Counts are incremented and never cleared, so earlier contents remain and
                    // totals build up across calls.
                    for (var i = ch; i < src.Length; i += c) cell[bin[src[i]]]++;
                }
            }
        }
        else
        {
            pixels = 0;
            for (var line = 0; line < height; line++)
            {
                var src = tile.Slice(line * 128 * c, width * c);
                for (var x = 0; x < width; x++)
                {
                    var pixel = src.Slice(x * c, c);
                    // Alpha is taken as the last sample of the pixel.
                    if (pixel[c - 1] == 0) continue;
                    pixels++;
                    for (var ch = 0; ch < c; ch++) counts[ch * bins + bin[pixel[ch]]]++;
                }
            }
        }
        return pixels;
    }

    private static long Histogram16(ReadOnlySpan<ushort> tile, int width, int height, int c, int bins, bool skipAlpha, Span<uint> counts)
    {
        long pixels = 0;
        for (var line = 0; line < height; line++)
        {
            var src = tile.Slice(line * 128 * c, width * c);
            for (var x = 0; x < width; x++)
            {
                var pixel = src.Slice(x * c, c);
                if (skipAlpha && pixel[c - 1] == 0) continue;
                pixels++;
                // Scales 16-bit values the same way with a shift of 16: 40000 with 10 bins gives
                // 400000 >>> 16 = 6.
                for (var ch = 0; ch < c; ch++) counts[ch * bins + (pixel[ch] * bins >>> 16)]++;
            }
        }
        return pixels;
    }

    /// <summary>Per-channel count, sum, sum of squares, minimum and maximum of one tile into <paramref name="sums"/>.</summary>
    public static long StatsTile(ReadOnlySpan<byte> tile, int width, int height, PixelFormat format, bool skipTransparent, Span<ChannelSums> sums)
    {
        var channels = format.ChannelCount;
        if (sums.Length < channels || tile.Length < Tile.ByteSize(format) || (uint)width > 128 || (uint)height > 128)
            throw new ArgumentException("Statistics buffers are too small.");
        var skipAlpha = skipTransparent && format.HasAlpha;
        // U8 and U16 both go to StatsInt, with the tile reinterpreted as ushort for U16.
        return format.Sample switch
        {
            SampleType.U8 => StatsInt(tile, width, height, channels, skipAlpha, sums),
            SampleType.U16 => StatsInt(MemoryMarshal.Cast<byte, ushort>(tile), width, height, channels, skipAlpha, sums),
            SampleType.F16 => StatsFloat(MemoryMarshal.Cast<byte, Half>(tile), width, height, channels, skipAlpha, sums),
            _ => StatsFloat(MemoryMarshal.Cast<byte, float>(tile), width, height, channels, skipAlpha, sums)
        };
    }
}
