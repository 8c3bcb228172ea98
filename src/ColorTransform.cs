/*
 * Builds, caches and runs color conversions between two profiles. Get keys each transform on both
 * profiles' content keys, the rendering intent and the black-point flag, and keeps built
 * transforms in a least-recently-used list under one shared byte budget guarded by a single lock.
 * Default adds a second map per color-model pair on top of Get. Build chains the source's to-PCS
 * stages, an optional white-point or black-point scale, and the destination's from-PCS stages. The
 * constructor then either tabulates a matrix-shaper pipeline or bakes the pipeline into a grid in
 * parallel tiles, and ConvertRow feeds packed pixels through it in chunks, undoing and redoing
 * premultiplied alpha around the conversion.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// A cached color transform between two profiles, evaluated either exactly through its stage
/// pipeline or quickly through a baked <see cref="OneImage.Kernels.Grid"/> (or a tabulated
/// pipeline for matrix shapers).
/// </summary>
internal sealed partial class ColorTransform
{
    /// <summary>
    /// Budget for all cached transforms together, 32 MiB (33,554,432 bytes); a single transform
    /// larger than this is built and returned but never cached.
    /// </summary>
    internal const long CacheBudgetBytes = 32L << 20;

    /// <summary>
    /// Guards s_cache, s_recent and s_cachedBytes together, so the map, the order list and the byte
    /// total always change as one.
    /// </summary>
    private static readonly object s_gate = new();
    /// <summary>
    /// Maps a key to its node in s_recent, so a hit can move the node to the front without
    /// searching the list.
    /// </summary>
    private static readonly Dictionary<(string, string, RenderingIntent, bool), LinkedListNode<((string, string, RenderingIntent, bool) Key, ColorTransform Transform)>> s_cache = new();
    private static readonly LinkedList<((string, string, RenderingIntent, bool) Key, ColorTransform Transform)> s_recent = new();
    private static long s_cachedBytes;
    /// <summary>
    /// Keeps one transform per model pair apart from the LRU list, so a default stays reachable
    /// after Get has evicted it.
    /// </summary>
    private static readonly ConcurrentDictionary<(ColorModel, ColorModel), ColorTransform> s_defaults = new();

    private readonly StagePipeline _exact;
    private readonly StagePipeline _fastPipeline;
    private readonly Grid? _grid;

    private ColorTransform(ColorProfile source, ColorProfile destination, StagePipeline exact)
    {
        Source = source;
        Destination = destination;
        _exact = exact;
        // Exactly one fast form is prepared: matrix shapers get a tabulated copy and no grid,
        // every other pipeline is baked; UsesGrid tells which.
        if (exact.IsMatrixShaper) _fastPipeline = exact.Tabulated();
        else _grid = Bake(exact);
    }

    /// <summary>
    /// Counts four bytes per grid float, both profiles' ICC bytes and a fixed 64 KiB; the value
    /// must not change while cached, because eviction subtracts it again.
    /// </summary>
    public long ApproximateBytes => (_grid?.Data.Length ?? 0) * 4L + Source.IccBytes.Length + Destination.IccBytes.Length + 64 * 1024;

    internal static long CachedBytes { get { lock (s_gate) return s_cachedBytes; } }

    public ColorProfile Source { get; }
    public ColorProfile Destination { get; }
    public int InChannels => _exact.In;
    public int OutChannels => _exact.Out;
    public bool UsesGrid => _grid is not null;

    public static ColorTransform Get(ColorProfile source, ColorProfile destination, RenderingIntent intent, bool blackPointCompensation)
    {
        // Undefined enum values are rejected before they can become part of a cache key.
        if (!Enum.IsDefined(typeof(RenderingIntent), intent)) throw new ArgumentOutOfRangeException(nameof(intent));
        var key = (source.ContentKey, destination.ContentKey, intent, blackPointCompensation);
        lock (s_gate)
        {
            // A hit moves the node to the front, marking it most recently used.
            if (s_cache.TryGetValue(key, out var node))
            {
                s_recent.Remove(node);
                s_recent.AddFirst(node);
                return node.Value.Transform;
            }
        }
        // Building happens outside the lock so other lookups are not blocked while a grid bakes;
        // two threads missing the same key can both build, and the re-check below makes the later
        // one return the cached transform and drop its own.
        var transform = Build(source, destination, intent, blackPointCompensation);
        lock (s_gate)
        {
            if (s_cache.TryGetValue(key, out var node)) return node.Value.Transform;
            var bytes = transform.ApproximateBytes;
            // Example: with 30 MiB cached, adding 4 MiB gives 34 MiB, and the loop evicts from the
            // least recently used end until the total is at most 32 MiB.
            if (bytes <= CacheBudgetBytes)
            {
                s_cache[key] = s_recent.AddFirst((key, transform));
                s_cachedBytes += bytes;
                // The new entry sits at the front and is itself within budget, so eviction stops
                // before reaching it.
                while (s_cachedBytes > CacheBudgetBytes)
                {
                    s_cachedBytes -= s_recent.Last!.Value.Transform.ApproximateBytes;
                    s_cache.Remove(s_recent.Last.Value.Key);
                    s_recent.RemoveLast();
                }
            }
        }
        return transform;
    }

    /// <summary>
    /// Uses each model's default profile with relative colorimetric intent and black-point
    /// compensation on; GetOrAdd may run the factory more than once under a race, but only one
    /// result is stored per pair.
    /// </summary>
    public static ColorTransform Default(ColorModel from, ColorModel to) => s_defaults.GetOrAdd((from, to),
        static k => Get(ColorProfile.DefaultFor(k.Item1), ColorProfile.DefaultFor(k.Item2), RenderingIntent.RelativeColorimetric, true));

    private static ColorTransform Build(ColorProfile src, ColorProfile dst, RenderingIntent intent, bool bpc)
    {
        var srcData = src.Data;
        var dstData = dst.Data;
        var stages = new List<Stage>();
        // The same profile object on both sides yields an empty stage list, an identity pipeline,
        // whatever the intent.
        if (ReferenceEquals(src, dst)) return new ColorTransform(src, dst, new StagePipeline(stages, ChannelsOf(srcData.Model)));
        stages.AddRange(srcData.BuildToPcs(intent));
        if (intent == RenderingIntent.AbsoluteColorimetric)
        {
            // Align media white points (no chromatic adaptation) — ICC v2 ICC-absolute.
            var sw = srcData.MediaWhite;
            var dw = dstData.MediaWhite;
            // Each axis is multiplied by source white over destination white with zero offset; a
            // source Y of 1.0 against a destination Y of 0.9 scales Y by about 1.11.
            stages.Add(new ScaleStage(stackalloc double[] { sw[0] / dw[0], sw[1] / dw[1], sw[2] / dw[2] }, stackalloc double[] { 0, 0, 0 }));
        }
        else if (srcData.Model != ColorModel.Lab && dstData.Model != ColorModel.Lab
            && (bpc || (dstData.VersionMajor >= 4 && (intent == RenderingIntent.Perceptual || intent == RenderingIntent.Saturation))))
        {
            var la = BlackPoint(srcData, intent);
            var lb = BlackPoint(dstData, intent);
            // No stage is added when the black points agree within 1e-9 on every axis.
            if (Math.Abs(la[0] - lb[0]) > 1e-9 || Math.Abs(la[1] - lb[1]) > 1e-9 || Math.Abs(la[2] - lb[2]) > 1e-9)
            {
                // Per axis, s and o satisfy la*s + o = lb and period*s + o = period. Example:
                // period 1.0, la 0.02, lb 0 gives s ≈ 1.0204 and o ≈ -0.0204, so 0.02 maps to 0
                // and 1.0 stays 1.0.
                var s = new double[3]; var o = new double[3];
                ReadOnlySpan<double> period = stackalloc double[] { 0.9642, 1.0, 0.8249 };
                for (int i = 0; i < 3; i++)
                {
                    var denominator = la[i] - period[i];
                    s[i] = (lb[i] - period[i]) / denominator;
                    o[i] = -period[i] * (lb[i] - la[i]) / denominator;
                }
                stages.Add(new ScaleStage(s, o));
            }
        }
        stages.AddRange(dstData.BuildFromPcs(intent));
        return new ColorTransform(src, dst, new StagePipeline(stages, ChannelsOf(srcData.Model)));
    }

    /// <summary>
    /// Gray has one channel, CMYK four, and every other model three.
    /// </summary>
    private static int ChannelsOf(ColorModel m) => m switch { ColorModel.Gray => 1, ColorModel.Cmyk => 4, _ => 3 };

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Grid Bake(StagePipeline exact)
    {
        int n = exact.In;
        // A CMYK grid thus has 17^4 = 83,521 entries, a three-input grid 49^3 = 117,649.
        int points = n == 1 ? 1024 : n == 3 ? 49 : 17;
        var grid = new Grid(n, points, exact.Out);
        int total = grid.Entries;
        const int tile = 4096;
        // 83,521 entries in 4096-entry tiles make 21 batches, the last holding 1,601.
        int batches = (total + tile - 1) / tile;
        int threads = OperatingSystem.IsBrowser() ? 1 : Math.Min(4, Environment.ProcessorCount);
        // Runs serially in the browser, on one core, or when one tile holds everything, such as
        // the 1,024-entry one-input grid.
        if (threads <= 1 || batches < 2)
        {
            for (int t = 0; t < batches; t++) BakeBatch(exact, grid, points, t * tile, Math.Min(tile, total - t * tile));
        }
        else
        {
            // Each batch writes only the slots of its own entries, so parallel batches never
            // overlap.
            System.Threading.Tasks.Parallel.For(0, batches, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = threads },
                t => BakeBatch(exact, grid, points, t * tile, Math.Min(tile, total - t * tile)));
        }
        return grid;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void BakeBatch(StagePipeline exact, Grid grid, int points, int start, int m)
    {
        int n = exact.In;
        var combos = new float[m * n];
        var samples = new float[m * exact.Out];
        Span<int> digits = stackalloc int[4];
        for (int j = 0; j < m; j++)
        {
            int flat = start + j;
            // Splits the flat index into base-points digits with the last input varying fastest;
            // digits holds four, the largest input count. Example: points 49, n 3, flat 50 gives
            // digits 0, 1, 1 and inputs 0, 1/48, 1/48.
            for (int i = n - 1; i >= 0; i--) { digits[i] = flat % points; flat /= points; }
            for (int i = 0; i < n; i++) combos[j * n + i] = (float)digits[i] / (points - 1);
        }
        exact.Run(combos, samples, m);
        for (int j = 0; j < m; j++)
            for (int i = 0; i < exact.Out; i++)
                grid.Data[(start + j) * 4 + i] = samples[j * exact.Out + i];
    }

    /// <summary>Converts pixels through the exact stage pipeline; channel buffers <c>[n][C]</c>.</summary>
    public void ConvertExact(ReadOnlySpan<float> src, Span<float> dst, int n) => _exact.Run(src, dst, n);

    /// <summary>Converts pixels through the baked grid, or through the tabulated pipeline for matrix shapers.</summary>
    public void ConvertFast(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        if (_grid is not null) GridKernel.Eval(_grid, src, dst, n, false);
        else _fastPipeline.Run(src, dst, n);
    }

    /// <summary>Converts a row; result must fit the destination's color channels (an alpha channel, if any, is copied).</summary>
    public void ConvertRow(ReadOnlySpan<byte> source, PixelFormat sf, Span<byte> destination, PixelFormat df, int width)
    {
        int sc = sf.ColorChannels;
        int dc = df.ColorChannels;
        int sn = sf.ChannelCount;
        int dn = df.ChannelCount;
        // Color channel counts, alpha excluded, must match the pipeline widths; a mismatch throws
        // before any buffer is rented.
        if (sc != InChannels || dc != OutChannels)
            throw new ImageOperationException($"Cannot convert {sf} to {df} with profiles '{Source}' and '{Destination}'.");
        // 8- and 16-bit integer samples use ConvertFast; every other sample type uses the exact
        // pipeline.
        bool fastPath = sf.Sample is SampleType.U8 or SampleType.U16;
        // Rows are handled 512 pixels at a time, so the rented buffers stay the same size however
        // wide the row is.
        const int chunk = 512;
        var f = Pools<float>.Pool.Rent(chunk * sn);
        var cIn = Pools<float>.Pool.Rent(chunk * sc);
        var cOut = Pools<float>.Pool.Rent(chunk * dc);
        var outFull = Pools<float>.Pool.Rent(chunk * dn);
        var alpha = Pools<float>.Pool.Rent(chunk);
        try
        {
            int sbpp = sf.BytesPerPixel, dbpp = df.BytesPerPixel;
            for (int x = 0; x < width; x += chunk)
            {
                int count = Math.Min(chunk, width - x);
                // Unpack yields sn floats per pixel; alpha, when present, is read at index sc,
                // right after the color channels.
                ConvertKernel.Unpack(source.Slice(x * sbpp, count * sbpp), sf.Sample, f.AsSpan(0, count * sn));
                bool premSrc = sf.Alpha == AlphaMode.Premultiplied;
                for (int p = 0; p < count; p++)
                {
                    // Without source alpha, every pixel counts as opaque.
                    float a = sf.HasAlpha ? f[p * sn + sc] : 1f;
                    alpha[p] = a;
                    for (int c = 0; c < sc; c++)
                    {
                        float v = f[p * sn + c];
                        // Premultiplied values are divided by alpha first, and zero alpha gives 0
                        // instead of dividing by zero; stored 0.25 with alpha 0.5 becomes 0.5.
                        cIn[p * sc + c] = premSrc ? (a > 0f ? v / a : 0f) : v;
                    }
                }
                if (fastPath) ConvertFast(cIn, cOut, count); else ConvertExact(cIn, cOut, count);
                bool premDst = df.Alpha == AlphaMode.Premultiplied;
                for (int p = 0; p < count; p++)
                {
                    float a = alpha[p];
                    for (int c = 0; c < dc; c++)
                    {
                        float value = cOut[p * dc + c];
                        // The saved alpha multiplies back in for premultiplied destinations, so a
                        // converted 0.8 with alpha 0.5 is stored as 0.4; a destination without
                        // alpha drops it.
                        outFull[p * dn + c] = premDst ? value * a : value;
                    }
                    if (df.HasAlpha) outFull[p * dn + dc] = a;
                }
                ConvertKernel.Pack(outFull.AsSpan(0, count * dn), df.Sample, destination.Slice(x * dbpp, count * dbpp));
            }
        }
        finally
        {
            // The buffers go back to the pool even when unpacking, converting or packing throws.
            Pools<float>.Pool.Return(f);
            Pools<float>.Pool.Return(cIn);
            Pools<float>.Pool.Return(cOut);
            Pools<float>.Pool.Return(outFull);
            Pools<float>.Pool.Return(alpha);
        }
    }
}
