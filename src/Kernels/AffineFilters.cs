/*
 * Resamples a source image under an affine map or under given per-pixel source positions.
 * AffineKernel.SampleRow takes each output pixel's continuous source position and picks a window
 * of 2*Support taps per axis, or one tap when Support is 0. It gets per-axis weights from
 * AffineFilterTable.Fill, normalizes them and sums the taps read from a prepared region of the
 * source. Taps go through MapIndex for the edge mode, and Resolve rebases them into the region; a
 * missing tap adds the background colour with its weight. Four-channel pixels whose whole window
 * lies inside the source take a vectorized path that reads the region without edge mapping.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

// Per-filter weight tables sampled on a grid of fractional offsets, plus the tap-weight helpers the
// affine sampler uses.
internal static class AffineFilterTable
{
    // Spacing of the fractional grid: 2^-11 px.
    public const int Resolution = 2048;

    // Half-width of the tap window: the sampler uses 2*Support taps per axis, or a single tap when
    // it is 0 (the discrete filters).
    public static int Support(ResamplingFilter filter) => filter switch
    {
        ResamplingFilter.Nearest or ResamplingFilter.Box => 0,
        ResamplingFilter.Bilinear => 1,
        ResamplingFilter.Lanczos3 => 3,
        ResamplingFilter.Lanczos5 => 5,
        ResamplingFilter.Lanczos8 => 8,
        ResamplingFilter.Welch => 3,
        _ => 2
    };

    private static readonly float[][] s_tables = new float[16][];

    // The filter's weights at distances 0, 1/Resolution, ... up to its support, built once per filter
    // and shared. The last entry sits at the support, where Weight gives 0. The discrete filters read
    // no table and get an empty one.
    public static float[] Get(ResamplingFilter filter)
    {
        int support = Support(filter);
        if (support == 0) return [];
        ref float[] slot = ref s_tables[(int)filter];
        var table = Volatile.Read(ref slot);
        if (table != null) return table;
        table = new float[support * Resolution + 1];
        for (int i = 0; i < table.Length; i++)
            table[i] = (float)FilterFunctions.Evaluate(filter, (double)i / Resolution);
        return Interlocked.CompareExchange(ref slot, table, null) ?? table;
    }

    // Cubic (B, C) parameters of the two Robidoux filters, resolved once per process.
    private static readonly (float, float) s_robidoux = ((float)FilterFunctions.CubicParameters(ResamplingFilter.Robidoux).Value.Item1, (float)FilterFunctions.CubicParameters(ResamplingFilter.Robidoux).Value.Item2);
    private static readonly (float, float) s_robidouxSharp = ((float)FilterFunctions.CubicParameters(ResamplingFilter.RobidouxSharp).Value.Item1, (float)FilterFunctions.CubicParameters(ResamplingFilter.RobidouxSharp).Value.Item2);

    // ---- on-axis fill -----------------------------------------------------------------------
    // Fills the 2*support tap weights for the fractional offset frac. Bilinear and the six cubics
    // are computed directly; every other filter interpolates its table.
    public static void Fill(ResamplingFilter filter, ReadOnlySpan<float> table, int support, float frac, Span<float> w)
    {
        switch (filter)
        {
            // Bilinear taps sit at base and base+1, so the two weights are complementary
            // fractions: frac 0.3 gives 0.7 and 0.3.
            case ResamplingFilter.Bilinear:
                w[0] = 1f - frac; w[1] = frac;
                return;
            // Each cubic writes exactly four weights, for the taps at distances 1+frac, frac,
            // 1-frac and 2-frac. That needs a Support of 2, which these filters get from the
            // default arm of Support.
            case ResamplingFilter.CatmullRom: Cubic(0f, 0.5f, frac, w); return;
            case ResamplingFilter.Mitchell: Cubic(1f / 3f, 1f / 3f, frac, w); return;
            case ResamplingFilter.Hermite: Cubic(0f, 0f, frac, w); return;
            case ResamplingFilter.Spline: Cubic(1f, 0f, frac, w); return;
            case ResamplingFilter.Robidoux: Cubic(s_robidoux.Item1, s_robidoux.Item2, frac, w); return;
            case ResamplingFilter.RobidouxSharp: Cubic(s_robidouxSharp.Item1, s_robidouxSharp.Item2, frac, w); return;
            default:
                // Tap j lies at base-support+1+j and the sample point at base+frac, so its
                // distance is j-support+1-frac. For Lanczos3 with frac 0.25 the distances are
                // -2.25, -1.25, -0.25, 0.75, 1.75 and 2.75.
                for (int j = 0; j < 2 * support; j++)
                    w[j] = Weight(table, j - support + 1 - frac);
                return;
        }
    }

    // Cubic (B, C) kernel evaluated in Horner form at the four taps around t: the outer taps use
    // the 1..2 piece, the inner taps the 0..1 piece.
    private static void Cubic(float b, float c, float t, Span<float> w)
    {
        // p0a and p0b are the x^3 coefficients of the 0..1 and 1..2 pieces, and p1a and p1b their
        // x^2 coefficients. p1c is the 1..2 piece's x coefficient and p0c the 0..1 constant; the
        // 1..2 constant (8B+24C)/6 is added inline below.
        float p0a = (12f - 9f * b - 6f * c) / 6f, p0b = (-b - 6f * c) / 6f, p0c = (6f - 2f * b) / 6f;
        float p1a = (-18f + 12f * b + 6f * c) / 6f, p1b = (6f * b + 30f * c) / 6f, p1c = (-12f * b - 48f * c) / 6f;
        // Tap 1 lies at distance t and tap 2 at q = 1-t, while taps 0 and 3 lie at t2 = 1+t and q2
        // = 2-t. Hermite (B = C = 0) at t = 0 gives weights 0, 1, 0, 0.
        float q = 1f - t, t2 = 1f + t, q2 = 2f - t;
        w[0] = ((p0b * t2 + p1b) * t2 + p1c) * t2 + (8f * b + 24f * c) / 6f;
        w[1] = (p0a * t + p1a) * t * t + p0c;
        w[2] = (p0a * q + p1a) * q * q + p0c;
        w[3] = ((p0b * q2 + p1b) * q2 + p1c) * q2 + (8f * b + 24f * c) / 6f;
    }

    // Linear interpolation of the table at |distance|, in steps of 1/Resolution. Distances that
    // reach the table's last entry weigh 0.
    public static float Weight(ReadOnlySpan<float> table, float distance)
    {
        // Distance -0.5 gives pos 1024 and returns table[1024] exactly. An index b at or past
        // Length-1 has no right neighbour to interpolate with, so it weighs 0.
        float pos = MathF.Abs(distance) * Resolution;
        int b = (int)pos;
        if (b >= table.Length - 1) return 0f;
        float frac = pos - b;
        return table[b] + (table[b + 1] - table[b]) * frac;
    }
}

// Inverse warp sampling: for each output pixel compute a continuous source position, then blend a
// Support(filter)*2 × Support(filter)*2 tap window weighted on both axes.
internal static class AffineKernel
{
    /// <summary>
    /// SampleRow's stackalloc'd weight and index buffers have this length, so no filter's Support
    /// may exceed MaxTaps/2.
    /// </summary>
    public const int MaxTaps = 16; // 2*ceil(Lanczos8), the widest continuous filter

    // Maps a tap index into [0, n) under the edge mode, or -1 when the tap is missing.
    public static int MapIndex(int i, int n, EdgeMode mode)
    {
        if ((uint)i < (uint)n) return i; // hot path: interior taps are in range
        switch (mode)
        {
            // Mirror reflects with period 2n and repeats the edge pixel: for n = 4, i = -1 maps to
            // 0 and i = 4 maps to 3. The long arithmetic keeps 2n and i % 2n + 2n from overflowing
            // for large n.
            case EdgeMode.Clamp: return i < 0 ? 0 : n - 1;
            case EdgeMode.Mirror:
            {
                int p = (int)(i % (2L * n) + 2L * n) % (2 * n);
                return p < n ? p : 2 * n - 1 - p;
            }
            case EdgeMode.Wrap:
                // The extra + n turns a negative remainder into an index: i = -1 with n = 4 gives
                // 3.
                return (int)(((long)i % n + n) % n);
            default:
                return -1; // Missing
        }
    }

    // Sample count outputs [x0, x0+count) of the row whose source position starts at (rowX, rowY)
    // and advances by (stepX, stepY) per column. Reading coordinates are source pixel indices; the
    // region is the prepared rectangle starting at (regionX, regionY). Each output is stride floats wide.
    public static void SampleRow(ReadOnlySpan<float> region, int regionWidth, int regionHeight,
        int regionX, int regionY, int sourceWidth, int sourceHeight, int stride,
        EdgeMode edge, ReadOnlySpan<float> background, ResamplingFilter filter,
        double rowX, double rowY, double stepX, double stepY, int x0, int count, Span<float> output,
        // Optional per-pixel source positions as (x, y) pairs; a NaN coordinate yields the background.
        ReadOnlySpan<double> positions = default)
    {
        // Zero-edge prepare yields a 0x0 region: Sample becomes an all-background fill.
        if ((stride != 1 && stride != 4 && stride != 2) || background.Length < stride
            || output.Length < (long)count * stride || region.Length < (long)regionWidth * regionHeight * stride
            || (positions.Length != 0 && positions.Length < 2L * count))
            throw new ArgumentException("Sampler buffers do not match the layout.");

        if (regionWidth == 0 || regionHeight == 0)
        {
            for (int px = 0; px < count; px++)
                background[..stride].CopyTo(output[(px * stride)..]);
            return;
        }

        // Support 0 (Nearest, Box) reads the single nearest tap.
        int support = AffineFilterTable.Support(filter);
        float[] table = AffineFilterTable.Get(filter);
        // Only the first taps entries of these buffers are filled and read for each pixel.
        Span<float> wx = stackalloc float[AffineKernel.MaxTaps];
        Span<float> wy = stackalloc float[AffineKernel.MaxTaps];
        Span<int> srcX = stackalloc int[AffineKernel.MaxTaps];
        Span<int> srcY = stackalloc int[AffineKernel.MaxTaps];
        int taps = support == 0 ? 1 : 2 * support;
        // bg4 is read only when stride is 4; strides 1 and 2 take background values per component.
        var bg4 = stride == 4 ? Vector128.Create(background[0], background[1], background[2], background[3]) : default;

        for (int px = 0; px < count; px++)
        {
            // The position comes from the absolute column index rather than a running sum over px,
            // so rounding error does not build up along the row.
            double fx = x0 + px;
            double srcPosX = rowX + fx * stepX, srcPosY = rowY + fx * stepY;
            // Given positions replace the affine map entirely for every pixel.
            if (positions.Length != 0)
            {
                srcPosX = positions[2 * px]; srcPosY = positions[2 * px + 1];
                if (double.IsNaN(srcPosX) || double.IsNaN(srcPosY))
                {
                    background[..stride].CopyTo(output[(px * stride)..]);
                    continue;
                }
            }
            if (support == 0)
            {
                wx[0] = 1; wy[0] = 1;
                // Nearest and Box round half up: 2.5 reads pixel 3 and 2.49 reads pixel 2. A
                // missing tap resolves to -1 and yields the background further down.
                srcX[0] = Resolve((int)Math.Floor(srcPosX + 0.5), sourceWidth, regionX, regionWidth, edge);
                srcY[0] = Resolve((int)Math.Floor(srcPosY + 0.5), sourceHeight, regionY, regionHeight, edge);
            }
            else
            {
                // Floor keeps frac in [0, 1) for negative positions too: -0.25 gives base -1 and
                // frac 0.75.
                int baseX = (int)Math.Floor(srcPosX), baseY = (int)Math.Floor(srcPosY);
                float fracX = (float)(srcPosX - baseX), fracY = (float)(srcPosY - baseY);
                AffineFilterTable.Fill(filter, table, support, fracX, wx);
                AffineFilterTable.Fill(filter, table, support, fracY, wy);
                // normalize both tap sets to sum 1
                float sw = 0f, sh = 0f;
                for (int j = 0; j < taps; j++) { sw += wx[j]; sh += wy[j]; }
                // Dividing by the sums makes each axis's weights add to 1, so a flat area keeps
                // its value even where table or cubic weights do not sum exactly to 1.
                float iw = 1f / sw, ih = 1f / sh;
                for (int j = 0; j < taps; j++) { wx[j] *= iw; wy[j] *= ih; }
                // This test is against the full source size. The check after it then requires the
                // window to lie inside the prepared region as well.
                if (stride == 4 && baseX - support + 1 >= 0 && baseX + support < sourceWidth
                    && baseY - support + 1 >= 0 && baseY + support < sourceHeight)
                {
                    // Interior: every tap lies inside the source, so the prepared region is read
                    // directly without edge mapping.
                    int tx0 = baseX - support + 1 - regionX, ty0 = baseY - support + 1 - regionY;
                    if (tx0 < 0 || ty0 < 0 || tx0 + taps > regionWidth || ty0 + taps > regionHeight)
                        throw new ImageOperationException("Sampler taps fell outside the prepared source region.");
                    ref float src = ref MemoryMarshal.GetReference(region);
                    var acc = Vector128<float>.Zero;
                    for (int j = 0; j < taps; j++)
                    {
                        // s is a float index: region row ty0+j, column tx0, times 4 channels. Tap
                        // i is 4*i floats further along the same row.
                        nuint s = ((nuint)(ty0 + j) * (uint)regionWidth + (uint)tx0) * 4;
                        var r = Vector128.LoadUnsafe(in src, s) * Vector128.Create(wx[0]);
                        for (int i = 1; i < taps; i++)
                            r += Vector128.LoadUnsafe(in src, s + (nuint)i * 4) * Vector128.Create(wx[i]);
                        // Separable sum: each row is first weighted across by wx, then the row
                        // total is weighted by wy[j].
                        acc += r * Vector128.Create(wy[j]);
                    }
                    Vector128.StoreUnsafe(acc, ref MemoryMarshal.GetReference(output), (nuint)px * 4);
                    continue;
                }
                // Both axes have taps entries, so one loop resolves the column index and the row
                // index for tap j. The sums below combine them as a full taps × taps grid.
                for (int j = 0; j < taps; j++)
                {
                    int x = baseX - support + 1 + j, y = baseY - support + 1 + j;
                    srcX[j] = Resolve(x, sourceWidth, regionX, regionWidth, edge);
                    srcY[j] = Resolve(y, sourceHeight, regionY, regionHeight, edge);
                }
            }
            ref float o = ref MemoryMarshal.GetReference(output.Slice(px * stride, stride));
            if (stride == 4)
            {
                var acc = Vector128<float>.Zero;
                for (int j = 0; j < taps; j++)
                {
                    Vector128<float> row;
                    // A missing row contributes the background with weight wy[j], and a missing
                    // column within a row contributes it with weight wx[i2]. Because the weights
                    // are normalized, a window lying entirely off the source produces the
                    // background.
                    if (srcY[j] < 0) row = bg4;
                    else
                    {
                        row = Vector128<float>.Zero;
                        int ry = srcY[j] * regionWidth;
                        for (int i2 = 0; i2 < taps; i2++)
                            row += (srcX[i2] < 0 ? bg4 : Vector128.Create(region.Slice((ry + srcX[i2]) * 4, 4))) * Vector128.Create(wx[i2]);
                    }
                    acc += row * Vector128.Create(wy[j]);
                }
                acc.CopyTo(output.Slice(px * 4, 4));
            }
            else
            {
                // Strides 1 and 2 run the same separable sum, one component at a time.
                for (int comp = 0; comp < stride; comp++)
                {
                    float vSum = 0;
                    for (int j = 0; j < taps; j++)
                    {
                        float row = 0;
                        if (srcY[j] < 0) row = background[comp];
                        else
                        {
                            int ry = srcY[j] * regionWidth;
                            for (int i2 = 0; i2 < taps; i2++)
                                row += (srcX[i2] < 0 ? background[comp] : region[(ry + srcX[i2]) * stride + comp]) * wx[i2];
                        }
                        vSum += row * wy[j];
                    }
                    Unsafe.Add(ref o, comp) = vSum;
                }
            }
        }
    }

    // Maps a tap through the edge mode and rebases it into the prepared region; -1 for a missing tap.
    private static int Resolve(int i, int n, int regionStart, int regionLength, EdgeMode edge)
    {
        // MapIndex returns source coordinates. Subtracting regionStart turns them into a region
        // row or column, and a result outside the region throws rather than reading a neighbouring
        // row.
        int m = MapIndex(i, n, edge);
        if (m < 0) return -1;
        int p = m - regionStart;
        if ((uint)p >= (uint)regionLength)
            throw new ImageOperationException("Sampler tap fell outside the prepared source region.");
        return p;
    }
}
