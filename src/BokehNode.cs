/*
 * Blurs each output tile with a disc-shaped kernel made of several complex components. ComputeTile
 * reads the input region the tile needs, unpacks it to float rows with horizontal padding and
 * optional gamma, then for each component runs a horizontal complex pass over every read row into
 * real and imaginary accumulators, followed by a vertical pass from those accumulators into the
 * tile rows, summing over components. Negative results are cut to zero, gamma is undone, and the
 * rows are packed into a pooled tile. Every scratch buffer is rented from shared pools and
 * returned whether the tile succeeds or fails.
 */
using System.Numerics;
using OneImage.Kernels;

namespace OneImage;

/// <summary>Circular bokeh blur: a disc-shaped blur built from complex kernel components,
/// each applied as a horizontal pass over padded rows followed by a vertical pass over the
/// real and imaginary line accumulators. Optional gamma weighting is applied before the
/// blur and undone afterwards.</summary>
internal sealed class BokehNode : Node
{
    /// <summary>
    /// Supplies Radius, Components and, per component, the centre and half weights for both passes.
    /// </summary>
    private readonly BokehKernels _kernels;
    private readonly ResampleLayout _layout;
    private readonly EdgeMode _edge;
    private readonly float _gamma;
    // Row offsets of the two lines of each vertical tap pair, padded-buffer row units.
    private readonly int[] _offA;
    private readonly int[] _offB;

    public BokehNode(Node input, int radius, int components, double gamma, EdgeMode edge)
        : base(input.Width, input.Height, input.Format,
            new OpDescriptor("bokeh_blur", new OpParameter("radius", (long)radius), new OpParameter("components", (long)components),
                new OpParameter("gamma", gamma), new OpParameter("edge", edge.ToString().ToLowerInvariant())),
            input)
    {
        FilterEdge.Validate(edge);
        _layout = new ResampleLayout(input.Format, linear: false);
        _kernels = new BokehKernels(radius, components);
        _edge = edge;
        _gamma = (float)gamma;
        // Stride from this layout is the number of floats per pixel in every buffer below.
        int stride = _layout.Stride;
        _offA = new int[radius];
        _offB = new int[radius];
        // Tap j sits j pixels either side of pixel radius in a padded row: with radius 3 and
        // stride 4, _offA is {8, 4, 0}, _offB is {16, 20, 24}, and the centre pixel starts at 12.
        for (int j = 1; j <= radius; j++)
        {
            _offA[j - 1] = (radius - j) * stride;
            _offB[j - 1] = (radius + j) * stride;
        }
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => FilterEdge.Need(output, _kernels.Radius, _kernels.Radius, Inputs[0].Width, Inputs[0].Height);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect tile = TileRect(tx, ty);
        Node input = Inputs[0];
        int radius = _kernels.Radius;
        ImageRect required = RequiredInput(0, tile);
        int stride = _layout.Stride, bpp = input.Format.BytesPerPixel;
        // These count the halo pixels the input region does not supply. In the interior required.X
        // equals tile.X - radius, so both are 0; with radius 5, tile.X 0 and required.X 0, leftPad
        // is 5.
        int leftPad = required.X - (tile.X - radius);
        int rightPad = tile.Right + radius - required.Right;
        int bufWidth = (tile.Width + 2 * radius) * stride;
        int rowFloats = tile.Width * stride;

        float[] linear = Pools<float>.Pool.Rent((required.Height + 1) * bufWidth);
        float[] resultRe = Pools<float>.Pool.Rent((required.Height + 1) * rowFloats);
        float[] resultIm = Pools<float>.Pool.Rent((required.Height + 1) * rowFloats);
        float[] line = Pools<float>.Pool.Rent(rowFloats);
        byte[] raw = Pools<byte>.Pool.Rent(required.Width * required.Height * bpp);
        int[] rowsA = Pools<int>.Pool.Rent(radius);
        int[] rowsB = Pools<int>.Pool.Rent(radius);
        Tile output = Tile.Rent(Tile.ByteSize(Format), false);
        try
        {
            Render.ReadRegion(input, required, raw.AsSpan(), required.Width * bpp, input.Format, context);

            // Stage 1 - rows with their edge halo, raised to the gamma exponent when it is not 1.
            bool gamma = _gamma != 1f;
            for (int row = 0; row < required.Height; row++)
            {
                Span<float> dest = linear.AsSpan(row * bufWidth, bufWidth);
                ResampleKernel.UnpackRow(raw.AsSpan(row * required.Width * bpp, required.Width * bpp), dest.Slice(leftPad * stride), required.Width, _layout, []);
                if (gamma)
                    ApplyGamma(dest.Slice(leftPad * stride, required.Width * stride), _gamma);
                FilterEdge.FillRowPadding(dest, stride, tile.X - radius, leftPad, rightPad, required.X, required.Width, input.Width, _edge);
            }

            // Stage 2, one disc component at a time into the two line accumulators.
            linear.AsSpan(required.Height * bufWidth, bufWidth).Clear();
            // When LocalRow returns a negative row, the vertical taps are pointed at this extra
            // zeroed row, so they add nothing.
            resultRe.AsSpan(required.Height * rowFloats, rowFloats).Clear();
            resultIm.AsSpan(required.Height * rowFloats, rowFloats).Clear();
            int outBpp = Format.BytesPerPixel;
            // Rows come from the pool uncleared; component 0 writes each tile row outright and
            // later components add to it, so component 0 must run first.
            float[] rows = Pools<float>.Pool.Rent(tile.Height * rowFloats);
            try
            {
                for (int j = 0; j < _kernels.Components; j++)
                {
                    // The horizontal pass must fill resultRe and resultIm for every read row
                    // before the vertical pass, because the next component overwrites both.
                    for (int row = 0; row < required.Height; row++)
                    {
                        ReadOnlySpan<float> source = linear.AsSpan(row * bufWidth, bufWidth);
                        FilterKernel.SumPairs(source, radius * stride, _kernels.CenterRe[j], _offA, _offB, _kernels.HalfRe[j], resultRe.AsSpan(row * rowFloats, rowFloats));
                        FilterKernel.SumPairs(source, radius * stride, _kernels.CenterIm[j], _offA, _offB, _kernels.HalfIm[j], resultIm.AsSpan(row * rowFloats, rowFloats));
                    }
                    for (int row = 0; row < tile.Height; row++)
                    {
                        // anchor is the local row under the output row; each pair j2 above and
                        // below is mapped through the edge mode the same way.
                        int anchor = FilterEdge.LocalRow(tile.Y + row, input.Height, required.Y, required.Height, _edge);
                        for (int j2 = 1; j2 <= radius; j2++)
                        {
                            int lowerRow = FilterEdge.LocalRow(tile.Y + row - j2, input.Height, required.Y, required.Height, _edge);
                            int upperRow = FilterEdge.LocalRow(tile.Y + row + j2, input.Height, required.Y, required.Height, _edge);
                            rowsA[j2 - 1] = (lowerRow < 0 ? required.Height : lowerRow) * rowFloats;
                            rowsB[j2 - 1] = (upperRow < 0 ? required.Height : upperRow) * rowFloats;
                        }
                        Span<float> target = rows.AsSpan(row * rowFloats, rowFloats);
                        // A tile row is the real accumulator filtered vertically with the A
                        // weights plus the imaginary one with the B weights; component 0 writes
                        // target directly, and every other term goes through line and Add.
                        if (j == 0)
                            FilterKernel.SumPairs(resultRe, anchor * rowFloats, _kernels.CenterA[j], rowsA.AsSpan(0, radius), rowsB.AsSpan(0, radius), _kernels.HalfA[j], target);
                        else
                        {
                            FilterKernel.SumPairs(resultRe, anchor * rowFloats, _kernels.CenterA[j], rowsA.AsSpan(0, radius), rowsB.AsSpan(0, radius), _kernels.HalfA[j], line.AsSpan(0, rowFloats));
                            Add(target, line.AsSpan(0, rowFloats));
                        }
                        FilterKernel.SumPairs(resultIm, anchor * rowFloats, _kernels.CenterB[j], rowsA.AsSpan(0, radius), rowsB.AsSpan(0, radius), _kernels.HalfB[j], line.AsSpan(0, rowFloats));
                        Add(target, line.AsSpan(0, rowFloats));
                    }
                }

                // Clamp negative sums at zero, undo the gamma exponent, and pack.
                for (int row = 0; row < tile.Height; row++)
                {
                    Span<float> values = rows.AsSpan(row * rowFloats, rowFloats);
                    for (int i = 0; i < values.Length; i++)
                        if (!(values[i] > 0f)) values[i] = 0f;
                    if (gamma)
                        ApplyGamma(values, 1f / _gamma);
                    // Output rows sit 128 pixels apart in the tile buffer, whatever the tile
                    // width.
                    ResampleKernel.PackRow(values, output.Span.Slice(row * 128 * outBpp, tile.Width * outBpp), tile.Width, _layout, []);
                }
            }
            finally
            {
                Pools<float>.Pool.Return(rows);
            }
            return output;
        }
        catch
        {
            // On success the caller owns output; on failure it is released here before the
            // exception is rethrown.
            output.Release();
            throw;
        }
        finally
        {
            Pools<float>.Pool.Return(linear); Pools<float>.Pool.Return(resultRe); Pools<float>.Pool.Return(resultIm);
            Pools<float>.Pool.Return(line); Pools<byte>.Pool.Return(raw); Pools<int>.Pool.Return(rowsA); Pools<int>.Pool.Return(rowsB);
        }
    }

    // Fast paths for the cube and the cube root; other exponents go through PowF.
    private static void ApplyGamma(Span<float> values, float exponent)
    {
        // For a gamma of 3, the runtime reciprocal 1f / _gamma rounds to the same float as 1f /
        // 3f. The blur therefore cubes on the way in and takes the cube-root path on the way out.
        if (exponent == 3f)
        {
            for (int i = 0; i < values.Length; i++)
            {
                float value = values[i];
                values[i] = value * value * value;
            }
        }
        else if (exponent == 1f / 3f)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = DeterministicMath.CbrtF(values[i]);
        }
        else
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = DeterministicMath.PowF(values[i], exponent);
        }
    }

    private static void Add(Span<float> dst, ReadOnlySpan<float> src)
    {
        // Whole vectors go first and the scalar loop does the rest: with 8 lanes and length 20,
        // indices 0 to 15 go by vector and 16 to 19 one at a time. src must be at least as long as
        // dst.
        int lanes = Vector<float>.Count, i = 0;
        for (; i + lanes <= dst.Length; i += lanes)
            (new Vector<float>(dst.Slice(i, lanes)) + new Vector<float>(src.Slice(i, lanes))).CopyTo(dst.Slice(i, lanes));
        for (; i < dst.Length; i++) dst[i] += src[i];
    }
}
