/*
 * Blurs the image along one axis by giving each output sample a weighted mix of three per-line
 * aggregates: the line's first sample, its last sample, and the sum over a range of positions.
 * Gaussian and Box each supply a cumulative kernel-weight function. Create turns that function,
 * for each position along the axis and for the chosen edge mode, into three weight arrays. The
 * first tile request runs Gather, which reads the whole input once and caches the aggregates under
 * a lock. Each tile then combines the cached values with the weights and packs the result.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>Gaussian and box blurs along one axis, computed from each line's first, last and summed samples.</summary>
internal sealed class WideAxisBlurNode : Node
{
    private readonly bool _horizontal;
    private readonly ResampleLayout _layout;
    /// <summary>
    /// Per-position weights along the axis for the first sample, the last sample and the summed
    /// range; ComputeTile applies a position's three weights to every line at that position.
    /// </summary>
    private readonly double[] _a, _b, _c;
    /// <summary>
    /// Inclusive positions along the axis whose samples Gather adds into Sum; the clamp branch
    /// leaves out both ends, whose weight goes to First and Last instead.
    /// </summary>
    private readonly int _sumFrom, _sumTo;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first tile is computed, then shared by every later tile.
    /// </summary>
    private Aggregates? _aggregates;

    private WideAxisBlurNode(Node input, bool horizontal, bool linear, double[] a, double[] b, double[] c,
        int sumFrom, int sumTo, OpDescriptor descriptor)
        : base(input.Width, input.Height, input.Format, descriptor, input)
    {
        _horizontal = horizontal;
        _layout = new ResampleLayout(input.Format, linear);
        _a = a; _b = b; _c = c;
        _sumFrom = sumFrom; _sumTo = sumTo;
    }

    public static WideAxisBlurNode Gaussian(Node input, bool horizontal, double sigma, bool linear, EdgeMode edge)
    {
        // The kernel is cut at three sigma, with at least one tap either side. For sigma 1 the
        // radius is 3 and b is 3.5, so total is the normal mass within ±3.5 standard units, which
        // renormalises the cut kernel.
        var radius = Math.Max(1.0, Math.Ceiling(3.0 * sigma));
        var b = (radius + 0.5) / sigma;
        var total = Erf(b / Math.Sqrt(2.0));
        // mass(k) is the share of kernel weight at offsets up to k. Each tap takes the Gaussian
        // mass over its pixel's width, so mass is 0 at k = -radius-1 and 1 at k = radius.
        return Create(input, horizontal, linear, edge, k =>
            Math.Clamp((Erf((k + 0.5) / sigma / Math.Sqrt(2.0)) + total) / (2.0 * total), 0.0, 1.0),
            new OpDescriptor("gaussian_blur_wide_axis", new OpParameter("axis", horizontal ? "x" : "y"),
                new OpParameter("sigma", sigma), new OpParameter("linear", linear),
                new OpParameter("edge", edge.ToString().ToLowerInvariant())));
    }

    public static WideAxisBlurNode Box(Node input, bool horizontal, int radius, bool linear, EdgeMode edge)
    {
        var width = 2.0 * radius + 1.0;
        // The box has width taps of equal weight, so mass(k) counts the taps at offsets up to k;
        // with radius 2 it is 0 at -3, 2/5 at -1 and 1 from 2 on.
        return Create(input, horizontal, linear, edge, k => Math.Clamp(k + radius + 1.0, 0.0, width) / width,
            new OpDescriptor("box_blur_wide_axis", new OpParameter("axis", horizontal ? "x" : "y"),
                new OpParameter("radius", (long)radius), new OpParameter("linear", linear),
                new OpParameter("edge", edge.ToString().ToLowerInvariant())));
    }

    private static WideAxisBlurNode Create(Node input, bool horizontal, bool linear, EdgeMode edge,
        Func<double, double> mass, OpDescriptor descriptor)
    {
        // In every branch the samples in the summed range enter only through their sum: the kernel
        // weight on that range is divided by its count and applied to Sum.
        var n = horizontal ? input.Width : input.Height;
        var a = new double[n];
        var b = new double[n];
        var c = new double[n];
        var sumFrom = 0;
        var sumTo = n - 1;
        if (n == 1)
        {
            // Single-sample line: under constant edges only the weight at offset 0 remains, for
            // example 1/5 for a box of radius 2. Otherwise all weight falls on the one sample,
            // which Sum holds because the range is 0..0.
            c[0] = edge == EdgeMode.Constant ? mass(0) - mass(-1) : 1.0;
        }
        else if (edge == EdgeMode.Mirror)
        {
            // Mirror gives every position weight 1/n on the whole-line sum, so each output sample
            // equals the line mean.
            Array.Fill(c, 1.0 / n);
        }
        else if (edge == EdgeMode.Constant)
        {
            for (var x = 0; x < n; x++)
            {
                // Source positions 0..n-1 lie at offsets -x..n-1-x from x. Their kernel weight is
                // spread over the sum, and weight falling outside the line adds nothing.
                c[x] = (mass(n - 1 - x) - mass(-x - 1)) / n;
            }
        }
        else
        {
            // Replicated edges are modelled by giving First all weight at offsets up to -x and
            // Last all weight from n-1-x on. That leaves positions 1..n-2 for the sum.
            sumFrom = 1;
            sumTo = n - 2;
            for (var x = 0; x < n; x++)
            {
                var lower = mass(-x);
                var upper = mass(n - 2 - x);
                a[x] = lower;
                b[x] = 1.0 - upper;
                // For n = 2 there is no interior, so the two ends carry all the weight.
                c[x] = n >= 3 ? Math.Max(0.0, upper - lower) / (n - 2) : 0.0;
            }
        }
        return new WideAxisBlurNode(input, horizontal, linear, a, b, c, sumFrom, sumTo, descriptor);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var aggregates = GetAggregates(context);
        var rect = TileRect(tx, ty);
        var stride = _layout.Stride;
        var bytes = Format.BytesPerPixel;
        var row = Pools<float>.Pool.Rent(rect.Width * stride);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            for (var dy = 0; dy < rect.Height; dy++)
            {
                for (var dx = 0; dx < rect.Width; dx++)
                {
                    // index picks the weights by position along the blur axis; offset picks the
                    // line's aggregates, with one value per slot of the layout stride.
                    var index = _horizontal ? rect.X + dx : rect.Y + dy;
                    var offset = (_horizontal ? rect.Y + dy : rect.X + dx) * stride;
                    var a = _a[index];
                    var b = _b[index];
                    var c = _c[index];
                    for (var k = 0; k < stride; k++)
                    {
                        row[dx * stride + k] = (float)(a * aggregates.First[offset + k]
                            + b * aggregates.Last[offset + k]
                            + c * aggregates.Sum[offset + k]);
                    }
                }
                // Tile rows are Tile.BasePixels pixels apart, whatever width this tile actually
                // has.
                ResampleKernel.PackRow(row, tile.Span.Slice(dy * Tile.BasePixels * bytes, rect.Width * bytes), rect.Width, _layout);
            }
            return tile;
        }
        catch
        {
            tile.Release();
            throw;
        }
        finally
        {
            Pools<float>.Pool.Return(row);
        }
    }

    private Aggregates GetAggregates(RenderContext context)
    {
        lock (_gate)
        {
            // Concurrent first requests wait for a single Gather instead of each reading the whole
            // input; only the first caller's context is used.
            return _aggregates ??= Gather(context);
        }
    }

    private Aggregates Gather(RenderContext context)
    {
        var source = Inputs[0];
        var stride = _layout.Stride;
        var bytesPerPixel = source.Format.BytesPerPixel;
        var lines = _horizontal ? Height : Width;
        var length = _horizontal ? Width : Height;
        // Each line gets stride slots in each array, and Sum accumulates in double across the
        // whole line.
        var aggregates = new Aggregates(new float[lines * stride], new float[lines * stride], new double[lines * stride]);
        var band = Pools<byte>.Pool.Rent(Tile.BasePixels * Tile.BasePixels * bytesPerPixel);
        var row = Pools<float>.Pool.Rent(Tile.BasePixels * stride);
        try
        {
            // Every source tile is read, so this node's first tile costs a full pass over the
            // input.
            for (var ty = 0; ty < source.TilesY; ty++)
            {
                for (var tx = 0; tx < source.TilesX; tx++)
                {
                    var rect = source.TileRect(tx, ty);
                    Render.ReadRegion(source, rect, band, rect.Width * bytesPerPixel, source.Format, context);
                    for (var dy = 0; dy < rect.Height; dy++)
                    {
                        ResampleKernel.UnpackRow(band.AsSpan(dy * rect.Width * bytesPerPixel, rect.Width * bytesPerPixel),
                            row, rect.Width, _layout);
                        for (var dx = 0; dx < rect.Width; dx++)
                        {
                            var along = _horizontal ? rect.X + dx : rect.Y + dy;
                            var line = (_horizontal ? rect.Y + dy : rect.X + dx) * stride;
                            var first = along == 0;
                            var last = along == length - 1;
                            // One sample can be first, last and summed at once, as in a one-sample
                            // line; samples that are none of these are skipped.
                            var middle = along >= _sumFrom && along <= _sumTo;
                            if (!first && !last && !middle)
                            {
                                continue;
                            }
                            for (var k = 0; k < stride; k++)
                            {
                                var value = row[dx * stride + k];
                                if (first)
                                {
                                    aggregates.First[line + k] = value;
                                }
                                if (last)
                                {
                                    aggregates.Last[line + k] = value;
                                }
                                if (middle)
                                {
                                    aggregates.Sum[line + k] += value;
                                }
                            }
                        }
                    }
                }
            }
            return aggregates;
        }
        finally
        {
            Pools<byte>.Pool.Return(band);
            Pools<float>.Pool.Return(row);
        }
    }

    internal static double Erf(double x)
    {
        // Maclaurin series for erf. term holds (-1)^n a^(2n+1)/n! and each part divides it by
        // 2n+1. The loop stops when a part drops below 1e-18 of the sum, or after at most 200
        // terms. At |x| of 4 or more the result is rounded to ±1, and odd symmetry restores the
        // sign.
        var a = Math.Abs(x);
        if (a >= 4.0)
        {
            return x < 0.0 ? -1.0 : 1.0;
        }
        var sum = a;
        var term = a;
        var square = a * a;
        for (var n = 1; n < 200; n++)
        {
            term *= -square / n;
            var part = term / (2 * n + 1);
            sum += part;
            if (Math.Abs(part) < 1e-18 * Math.Abs(sum))
            {
                break;
            }
        }
        var result = 2.0 / Math.Sqrt(Math.PI) * sum;
        return x < 0.0 ? -result : result;
    }

    private sealed record Aggregates(float[] First, float[] Last, double[] Sum);
}
