/*
 * Provides the resampling kernels and the cached per-axis weight tables used when resizing.
 * FilterFunctions maps each filter to its support radius, its lowercase name and, for the cubic
 * family, its B/C pair, and evaluates the kernel at a signed distance. WeightTable.Build looks up
 * a table by its exact parameters and otherwise has a thread-local WeightBuffers fill scratch
 * arrays, then copies them into exact-length arrays that the new table owns. The cache is cleared
 * outright once it holds 64 tables. SourceRange then tells a caller which span of source indices a
 * band of output coordinates reads.
 */
namespace OneImage;

internal static class FilterFunctions
{
    /// <summary>
    /// Radius in source units beyond which Evaluate returns zero; every filter not listed,
    /// including Lanczos2 and the cubic family, gets 2. Hermite is listed at 1 because its (0,0)
    /// cubic has an all-zero outer piece.
    /// </summary>
    public static double Support(ResamplingFilter filter) => filter switch
    {
        ResamplingFilter.Nearest or ResamplingFilter.Box => 0.5,
        ResamplingFilter.Bilinear or ResamplingFilter.Hermite => 1.0,
        ResamplingFilter.Lanczos3 or ResamplingFilter.Welch => 3.0,
        ResamplingFilter.Lanczos5 => 5.0,
        ResamplingFilter.Lanczos8 => 8.0,
        _ => 2.0
    };

    /// <summary>
    /// Anything not matched, such as an automatic choice, is reported as "auto".
    /// </summary>
    public static string Name(ResamplingFilter f) => f switch
    {
        ResamplingFilter.Nearest => "nearest",
        ResamplingFilter.Box => "box",
        ResamplingFilter.Bilinear => "bilinear",
        ResamplingFilter.CatmullRom => "catmull-rom",
        ResamplingFilter.Mitchell => "mitchell",
        ResamplingFilter.Lanczos2 => "lanczos2",
        ResamplingFilter.Lanczos3 => "lanczos3",
        ResamplingFilter.Hermite => "hermite",
        ResamplingFilter.Lanczos5 => "lanczos5",
        ResamplingFilter.Lanczos8 => "lanczos8",
        ResamplingFilter.Robidoux => "robidoux",
        ResamplingFilter.RobidouxSharp => "robidoux-sharp",
        ResamplingFilter.Spline => "spline",
        ResamplingFilter.Welch => "welch",
        _ => "auto"
    };

    /// <summary>
    /// A null result marks a non-cubic filter, and Evaluate uses that null test to decide whether
    /// Cubic handles the filter. For example, Hermite's (0,0) reduces the inner piece to 2a³ − 3a²
    /// + 1.
    /// </summary>
    public static (double B, double C)? CubicParameters(ResamplingFilter f) => f switch
    {
        ResamplingFilter.CatmullRom => (0.0, 0.5),
        ResamplingFilter.Mitchell => (1.0 / 3.0, 1.0 / 3.0),
        ResamplingFilter.Hermite => (0.0, 0.0),
        ResamplingFilter.Spline => (1.0, 0.0),
        ResamplingFilter.Robidoux => (12.0 / (19.0 + 9.0 * Math.Sqrt(2.0)), 113.0 / (58.0 + 216.0 * Math.Sqrt(2.0))),
        ResamplingFilter.RobidouxSharp => (6.0 / (13.0 + 7.0 * Math.Sqrt(2.0)), 7.0 / (2.0 + 12.0 * Math.Sqrt(2.0))),
        _ => null
    };

    public static double Evaluate(ResamplingFilter filter, double x)
    {
        var a = Math.Abs(x);
        // Nearest and Box test the signed x on a half-open interval, so a tap exactly at −0.5 gets
        // weight 1 and one at +0.5 gets 0, and a tie never counts both neighbours. Welch
        // multiplies sinc by the window 1 − a²/9 and is zero from a = 3.
        return filter switch
        {
            ResamplingFilter.Nearest or ResamplingFilter.Box => x >= -0.5 && x < 0.5 ? 1 : 0,
            ResamplingFilter.Bilinear => a < 1 ? 1 - a : 0,
            ResamplingFilter.Lanczos2 => Lanczos(a, 2),
            ResamplingFilter.Lanczos3 => Lanczos(a, 3),
            ResamplingFilter.Lanczos5 => Lanczos(a, 5),
            ResamplingFilter.Lanczos8 => Lanczos(a, 8),
            ResamplingFilter.Welch => a >= 3 ? 0 : Sinc(a) * (1 - (a * a) / 9),
            _ when CubicParameters(filter) is (var b, var c) => Cubic(a, b, c),
            _ => throw new ArgumentOutOfRangeException(nameof(filter))
        };
    }

    // Mitchell-Netravali / Keys bicubic kernel, parameterised by B and C
    private static double Cubic(double ax, double b, double c)
    {
        // With Catmull-Rom (b=0, c=0.5) the inner piece gives 6/6 = 1 at a=0 and (9 − 15 + 6)/6 =
        // 0 at a=1. The kernel therefore passes through the samples.
        if (ax < 1)
            return ((12 - 9 * b - 6 * c) * ax * ax * ax + (-18 + 12 * b + 6 * c) * ax * ax + (6 - 2 * b)) / 6;
        if (ax < 2)
            return ((-b - 6 * c) * ax * ax * ax + (6 * b + 30 * c) * ax * ax + (-12 * b - 48 * c) * ax + (8 * b + 24 * c)) / 6;
        return 0;
    }

    private static double Sinc(double ax)
    {
        // Guards the removable singularity of sin(πa)/(πa) at zero.
        if (ax == 0)
            return 1;
        var pi = Math.PI * ax;
        return Math.Sin(pi) / pi;
    }

    private static double Lanczos(double ax, int lobes)
    {
        if (ax == 0)
            return 1;
        // Past the lobe count the window is zero. Inside, the expression is sinc(a)·sinc(a/lobes)
        // folded into one fraction: lobes·sin(πa)·sin(πa/lobes)/(πa)².
        if (ax >= lobes)
            return 0;
        var pi = Math.PI * ax;
        return (lobes * Math.Sin(pi) * Math.Sin(pi / lobes)) / (pi * pi);
    }
}

/// <summary>
/// Normalised contribution weights for resizing one axis: for each output coordinate,
/// the first source index and the weights applied to the run of taps that follows.
/// Immutable once built and shared freely between threads, so the parallel resampler
/// does no per-coordinate allocation.
/// </summary>
internal sealed class WeightTable
{
    /// <summary>
    /// When the cache reaches this many entries it is cleared outright rather than evicting single
    /// entries, so it never holds more than 64 tables.
    /// </summary>
    private const int MaxCached = 64;

    /// <summary>
    /// Each thread lazily gets its own scratch buffers, so concurrent builds never share the arrays
    /// being filled.
    /// </summary>
    [ThreadStatic]
    private static WeightBuffers? t_scratch;

    // The scratch arrays only grow, so one large pair of steps on a thread would
    // otherwise keep those blocks until the thread ends. Drop anything bigger.
    private const long MaxRetainedScratchBytes = 4096 * 1024;

    // Build runs once per axis but is requested per planar channel, so the built
    // tables are cached. Keyed on the exact parameters.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(int Source, int Output, long ScaleBits, ResamplingFilter Filter), WeightTable> s_cache = new();

    private WeightTable(int[] start, int[] count, int[] offset, float[] weights, int sourceSize)
    {
        Start = start;
        Count = count;
        Offset = offset;
        Weights = weights;
        SourceSize = sourceSize;
    }

    /// <summary>
    /// Returns the shared, prebuilt weight table for resizing one axis. The cached
    /// tables are immutable and shared across threads, so the parallel row resampler
    /// allocates nothing per output row.
    /// </summary>
    public static WeightTable Build(int sourceSize, int outputSize, double scale, ResamplingFilter filter)
    {
        // The scale is keyed by its raw bit pattern, so only bit-identical doubles share an entry.
        // For example, 0.0 and −0.0 are different keys.
        var key = (sourceSize, outputSize, BitConverter.DoubleToInt64Bits(scale), filter);
        if (s_cache.TryGetValue(key, out var table))
            return table;

        var built = BuildCore(sourceSize, outputSize, scale, filter);
        // Two threads that miss the same key can both build a table. Each returns the one it
        // built, and the later store replaces the earlier.
        if (s_cache.Count >= MaxCached)
            s_cache.Clear();
        s_cache[key] = built;
        return built;
    }

    private static WeightTable BuildCore(int sourceSize, int outputSize, double scale, ResamplingFilter filter)
    {
        var buffers = t_scratch ??= new WeightBuffers();
        try
        {
            buffers.Fill(sourceSize, outputSize, scale, filter);
            // The scratch arrays may be longer than this axis needs after earlier calls, so only
            // the first outputSize entries and WeightCount weights are copied. This leaves the
            // table independent of later scratch reuse.
            var start = buffers.Start.AsSpan(0, outputSize).ToArray();
            var count = buffers.Count.AsSpan(0, outputSize).ToArray();
            var offset = buffers.Offset.AsSpan(0, outputSize).ToArray();
            var weights = buffers.Weights.AsSpan(0, buffers.WeightCount).ToArray();
            return new WeightTable(start, count, offset, weights, sourceSize);
        }
        finally
        {
            // Runs even when Fill throws. Scratch that has grown beyond 4096 × 1024 bytes is
            // disposed instead of kept for the thread.
            if (buffers.CapacityBytes > MaxRetainedScratchBytes)
                buffers.Dispose();
        }
    }

    public int[] Start { get; }
    public int[] Count { get; }
    public int[] Offset { get; }
    public float[] Weights { get; }
    public int SourceSize { get; }
    /// <summary>
    /// Always equal to the number of output coordinates the table was built for.
    /// </summary>
    public int OutputSize => Start.Length;

    /// <summary>The narrowest source range that any output coordinate in [outFirst, outEnd) reads.</summary>
    public (int from, int to) SourceRange(int outFirst, int outEnd)
    {
        // Returns the union of the half-open tap ranges [Start, Start + Count), with to
        // exclusive. For example, starts 3 and 5 with four taps each give (3, 9). An empty band
        // returns (int.MaxValue, 0).
        var min = int.MaxValue;
        var max = 0;
        for (var i = outFirst; i < outEnd; i++)
        {
            min = Math.Min(min, Start[i]);
            max = Math.Max(max, Start[i] + Count[i]);
        }
        return (min, max);
    }
}
