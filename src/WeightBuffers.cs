/*
 * Builds and holds filter weight tables in arrays rented from pools and kept from one build to the
 * next. For each output pixel, Fill finds the source span its filter covers, evaluates the taps,
 * folds taps outside the source onto the edge pixels, trims zero taps from both ends and
 * normalizes by their total. A table is read through Start (first source pixel), Count (tap count)
 * and Offset (position of the first weight in Weights). WeightCount is the number of valid
 * weights, which can be fewer than Weights.Length. Each Fill overwrites the previous table, and
 * Dispose returns the buffers to their pools.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace OneImage;

/// <summary>
/// Reusable storage for weight tables. Building a table allocates nothing once the buffers have grown
/// to the biggest size seen.
/// </summary>
internal sealed class WeightBuffers : IDisposable
{
    /// <summary>
    /// Scratch space for the raw taps and the edge-folded taps of one output pixel.
    /// </summary>
    private double[] _taps = Array.Empty<double>();
    private double[] _folded = Array.Empty<double>();

    public int[] Start { get; private set; } = Array.Empty<int>();
    public int[] Count { get; private set; } = Array.Empty<int>();
    public int[] Offset { get; private set; } = Array.Empty<int>();
    public float[] Weights { get; private set; } = Array.Empty<float>();
    public int WeightCount { get; private set; }
    public int OutputSize { get; private set; }

    /// <summary>
    /// Counts rented lengths, which can exceed what the current table uses.
    /// </summary>
    public long CapacityBytes =>
        ((long)Start.Length + Count.Length + Offset.Length + Weights.Length) * sizeof(float) +
        ((long)_taps.Length + _folded.Length) * sizeof(double);

    /// <summary>
    /// Bytes a weight table of a given shape would take, before building one.
    /// </summary>
    public static long EstimateBytes(int outputSize, double scale, ResamplingFilter filter)
    {
        // Taps per output pixel: one for Nearest, the covered pixels plus slack for Box, and both
        // sides of the widened support plus slack for the other filters.
        double footprint = filter switch
        {
            ResamplingFilter.Nearest => 1,
            ResamplingFilter.Box => Math.Ceiling(scale) + 2,
            _ => 2 * FilterFunctions.Support(filter) * Math.Max(1, scale) + 3,
        };
        // 12 bytes per output for the three int arrays plus four bytes per weight, and 16 bytes
        // per tap for the two double scratch arrays.
        return (long)(outputSize * (12 + footprint * sizeof(float))) + (long)(footprint * 16);
    }

    public void Dispose()
    {
        Release(ref _taps);
        Release(ref _folded);
        Release(Start);
        Release(Count);
        Release(Offset);
        Release(Weights);
        // Properties cannot be passed by ref, so they are reset here after their arrays are
        // returned.
        Start = Count = Offset = Array.Empty<int>();
        Weights = Array.Empty<float>();
        WeightCount = 0;
    }

    private static void Release<T>(ref T[] array)
    {
        Release(array);
        array = Array.Empty<T>();
    }

    private static void Release<T>(T[] array)
    {
        if (array.Length != 0) Pools<T>.Pool.Return(array);
    }

    // Grows a buffer from the pool, keeping its first keep elements.
    private static void Ensure<T>(ref T[] array, int needed, int keep)
    {
        if (array.Length >= needed) return;
        var bigger = Pools<T>.Pool.Rent(needed);
        // Elements up to keep are copied before the old array goes back to the pool; a keep of 0
        // discards them.
        array.AsSpan(0, keep).CopyTo(bigger);
        Release(array);
        array = bigger;
    }

    private void Add(float weight)
    {
        if (WeightCount == Weights.Length)
        {
            var array = Weights;
            // Doubling from a minimum of 64 keeps appends cheap and preserves the weights written
            // so far.
            Ensure(ref array, Math.Max(64, WeightCount * 2), WeightCount);
            Weights = array;
        }
        Weights[WeightCount++] = weight;
    }

    /// <summary>
    /// Build the normalized weight table for <paramref name="outputSize"/> output pixels resampling
    /// a <paramref name="sourceSize"/> line by <paramref name="scale"/> (source/output, > 1 downscales).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Fill(int sourceSize, int outputSize, double scale, ResamplingFilter filter)
    {
        var start = Start;
        var count = Count;
        var offset = Offset;
        // Old entries are discarded, because the loop writes every slot up to outputSize.
        Ensure(ref start, outputSize, 0);
        Ensure(ref count, outputSize, 0);
        Ensure(ref offset, outputSize, 0);
        Start = start;
        Count = count;
        Offset = offset;
        OutputSize = outputSize;
        WeightCount = 0;

        // Identity maps each output to the same source pixel with weight 1, whatever the filter.
        bool identity = sourceSize == outputSize && Math.Abs(scale - 1) < 1e-12;
        Ensure(ref _taps, 8, 0);

        for (int x = 0; x < outputSize; x++)
        {
            Offset[x] = WeightCount;
            if (identity)
            {
                Start[x] = x;
                Count[x] = 1;
                Add(1);
                continue;
            }
            if (filter == ResamplingFilter.Nearest)
            {
                // Picks the source pixel under the output pixel's center, clamped to the source.
                Start[x] = Math.Clamp((int)Math.Floor((x + 0.5) * scale), 0, sourceSize - 1);
                Count[x] = 1;
                Add(1);
                continue;
            }

            int left, right;
            if (filter == ResamplingFilter.Box)
            {
                // Box covers the source interval from x*scale to (x+1)*scale. Example: scale 2.5
                // and x 1 span 2.5 to 5, which is pixels 2 to 4.
                left = (int)Math.Floor(x * scale);
                right = (int)Math.Ceiling((x + 1) * scale) - 1;
            }
            else
            {
                // Sample centers: output pixel x maps to source coordinate (x + 0.5) * scale - 0.5,
                // filtered over its support; downscaling widens the support by the scale factor.
                double center = (x + 0.5) * scale - 0.5;
                double radius = FilterFunctions.Support(filter) * Math.Max(1, scale);
                left = (int)Math.Floor(center - radius);
                right = (int)Math.Ceiling(center + radius);
            }

            int length = right - left + 1;
            Ensure(ref _taps, length, 0);
            double[] taps = _taps;
            double sum = 0;
            for (int i = 0; i < length; i++)
            {
                int s = left + i;
                double weight;
                if (filter == ResamplingFilter.Box)
                {
                    // Box weights are overlap lengths. For the example above they are 0.5, 1 and
                    // 1, summing to 2.5, and they normalize to 0.2, 0.4 and 0.4.
                    double ol = Math.Max(s, x * scale), or = Math.Min(s + 1, (x + 1) * scale);
                    weight = Math.Max(0, or - ol);
                }
                else
                {
                    // Dividing by the scale when downscaling stretches the kernel to match the
                    // widened radius.
                    double distance = (s - ((x + 0.5) * scale - 0.5)) / Math.Max(1, scale);
                    weight = FilterFunctions.Evaluate(filter, distance);
                }
                taps[i] = weight;
                sum += weight;
            }

            // Taps that land outside the source are clamped onto their edge pixel (well defined at
            // borders), the result is normalized and trimmed to where it is non-zero.
            int first = Math.Clamp(left, 0, sourceSize - 1);
            int span = Math.Clamp(right, 0, sourceSize - 1) - first + 1;
            Ensure(ref _folded, span, 0);
            double[] folded = _folded;
            Array.Clear(folded, 0, span);
            // Folding keeps the tap total, so dividing by sum still makes the weights add up to 1.
            for (int i = 0; i < length; i++) folded[Math.Clamp(left + i, 0, sourceSize - 1) - first] += taps[i];

            // Trimming keeps at least one tap.
            int a = 0, b = span - 1;
            while (a < b && folded[a] == 0) a++;
            while (b > a && folded[b] == 0) b--;

            // A total of zero or less cannot be normalized, so this pixel falls back to the
            // nearest source pixel.
            if (sum <= 0)
            {
                Start[x] = Math.Clamp((int)Math.Floor((x + 0.5) * scale), 0, sourceSize - 1);
                Count[x] = 1;
                Add(1);
                continue;
            }
            Start[x] = first + a;
            Count[x] = b - a + 1;
            for (int i = a; i <= b; i++) Add((float)(folded[i] / sum));
        }
    }
}
