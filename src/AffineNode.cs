/*
 * Resamples the input under an affine transform. The constructor inverts the forward matrix and
 * folds the translation, output origin and half-pixel centres into a base position. It also checks
 * that the output's corners map to finite, bounded source positions. RequiredInput maps an output
 * rectangle's corners back, widens them by the filter support and passes the result through the
 * edge mode to find the source rectangle. ComputeTile unpacks that rectangle into a float buffer,
 * and AffineKernel samples it row by row, stepping by the inverse matrix's columns.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>Resamples its input under an affine transform.</summary>
/// <remarks>
/// The constructor takes the forward matrix a .. d with its offset tx, ty, and the origin of the
/// output extent in that space. Each output pixel is mapped back into the source through the
/// inverse matrix, computed by dividing the coefficients by their determinant.
/// </remarks>
internal sealed class AffineNode : Node
{
    private readonly ResampleLayout _layout;
    private readonly EdgeMode _edge;
    private readonly ResamplingFilter _filter;
    /// <summary>
    /// The background colour in the float layout, one pixel of stride values, passed to
    /// AffineKernel.SampleRow.
    /// </summary>
    private readonly float[] _background;

    // The inverse map, in the same half-open coordinates as the source offset:
    // source = (_baseX, _baseY) + (pixelX, pixelY) * (_ia, _ib; _ic, _id).
    private readonly double _baseX, _baseY;
    private readonly double _ia, _ib, _ic, _id;

    public AffineNode(Node input, double a, double b, double c, double d, double tx, double ty,
        double originX, double originY, int width, int height,
        ResamplingFilter filter, EdgeMode edge, Rgba32 background, bool linear)
        : base(width, height, input.Format, new OpDescriptor("affine",
            new OpParameter("a", a), new OpParameter("b", b), new OpParameter("c", c), new OpParameter("d", d),
            new OpParameter("tx", tx), new OpParameter("ty", ty),
            new OpParameter("origin_x", originX), new OpParameter("origin_y", originY),
            new OpParameter("width", (long)width), new OpParameter("height", (long)height),
            new OpParameter("filter", FilterFunctions.Name(filter)),
            new OpParameter("edge", edge.ToString().ToLowerInvariant()), new OpParameter("linear", linear),
            new OpParameter("red", (long)background.R), new OpParameter("green", (long)background.G),
            new OpParameter("blue", (long)background.B), new OpParameter("alpha", (long)background.A)), input)
    {
        var det = a * d - b * c;
        // A determinant near zero would make the inverse coefficients unbounded, so such
        // transforms are refused before the division.
        if (!double.IsFinite(det) || Math.Abs(det) < 1e-12)
        {
            throw new ImageOperationException("The transform is singular or not finite.");
        }
        _layout = new ResampleLayout(input.Format, linear);
        _edge = edge;
        _filter = filter;

        // The inverse of (a b; c d) is (d -b; -c a) divided by the determinant.
        _ia = d / det;
        _ib = -b / det;
        _ic = -c / det;
        _id = a / det;
        // x0, y0 is the first output pixel's centre in forward space with the translation removed.
        // Mapping it back and subtracting 0.5 puts source pixel centres on whole numbers. With
        // identity and no offsets the base is 0, so output (x, y) reads source (x, y). With a = d
        // = 2, baseX is -0.25 and each output column steps 0.5.
        var x0 = originX + 0.5 - tx;
        var y0 = originY + 0.5 - ty;
        _baseX = _ia * x0 + _ib * y0 - 0.5;
        _baseY = _ic * x0 + _id * y0 - 0.5;

        // Corner positions that are not finite or lie far from the image cannot be bounded by the tap arithmetic.
        foreach (var (cx, cy) in new[] { (0, 0), (width - 1, 0), (0, height - 1), (width - 1, height - 1) })
        {
            var (xx, yy) = Position(cx, cy);
            if (!double.IsFinite(xx) || !double.IsFinite(yy) || Math.Abs(xx) > 1e9 || Math.Abs(yy) > 1e9)
            {
                throw new ImageOperationException("The transform reaches positions too far from the image.");
            }
        }

        // The background takes the same pack-and-unpack path as image pixels, so it is in the same
        // float form as unpacked source rows.
        var packed = ExtendNode.BackgroundPixel(input.Format, background);
        _background = new float[_layout.Stride];
        ResampleKernel.UnpackRow(packed, _background, 1, _layout);
    }

    /// <summary>
    /// Source-index position of output pixel (x, y), with pixel centres at whole numbers.
    /// </summary>
    private (double X, double Y) Position(int x, int y) =>
        (_baseX + y * _ib + x * _ia, _baseY + y * _id + x * _ic);

    /// <summary>Covering source indices along one axis, unclipped.</summary>
    internal static (int Lo, int Hi) Tap(double minPos, double maxPos, int support) => support == 0
        ? ((int)Math.Floor(minPos + 0.5), (int)Math.Floor(maxPos + 0.5))
        : ((int)Math.Floor(minPos) - support + 1, (int)Math.Floor(maxPos) + support);

    /// <remarks>
    /// An affine map puts the extremes of a rectangle's source positions at its corners, so the
    /// four corners bound the taps along each axis.
    /// </remarks>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        var input = Inputs[0];
        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        foreach (var (cx, cy) in new[] { (output.X, output.Y), (output.Right - 1, output.Y),
            (output.X, output.Bottom - 1), (output.Right - 1, output.Bottom - 1) })
        {
            var (sx, sy) = Position(cx, cy);
            minX = Math.Min(minX, sx);
            maxX = Math.Max(maxX, sx);
            minY = Math.Min(minY, sy);
            maxY = Math.Max(maxY, sy);
        }
        // Support 0 selects the nearest pixel, rounding half up. Otherwise a support of s reaches
        // s pixels either side of the floor; for example s = 2 over positions 3.4 to 5.7 gives
        // indices 2 to 7.
        var support = AffineFilterTable.Support(_filter);
        var horizontal = Hull(_edge, Tap(minX, maxX, support), input.Width);
        var vertical = Hull(_edge, Tap(minY, maxY, support), input.Height);
        // Under constant edges a rectangle that lands wholly off the source clips to an inverted
        // span and needs no input.
        if (horizontal.Lo > horizontal.Hi || vertical.Lo > vertical.Hi)
        {
            return new ImageRect(0, 0, 0, 0);
        }
        return new ImageRect(horizontal.Lo, vertical.Lo,
            horizontal.Hi - horizontal.Lo + 1, vertical.Hi - vertical.Lo + 1);
    }

    /// <summary>
    /// The span of source indices a range of indices maps to under the edge mode. A range of at
    /// least <c>n</c> indices covers the whole axis; a shorter one is mapped index by index.
    /// </summary>
    internal static (int Lo, int Hi) Hull(EdgeMode edge, (int Lo, int Hi) range, int n)
    {
        var (from, to) = range;
        switch (edge)
        {
            // Constant edges only clip to the axis; the result is inverted when the range misses
            // it entirely.
            case EdgeMode.Constant:
                return (Math.Max(from, 0), Math.Min(to, n - 1));
            case EdgeMode.Clamp:
                // Clamp takes the two mapped ends directly as the bounds.
                return (AffineKernel.MapIndex(from, n, edge), AffineKernel.MapIndex(to, n, edge));
        }
        // In the remaining modes, a range inside the axis maps to itself and a range of n or more
        // indices covers the whole axis. The length is computed in long so very wide ranges cannot
        // overflow.
        if (from >= 0 && to < n)
        {
            return (from, to);
        }
        if ((long)to - from + 1 >= n)
        {
            return (0, n - 1);
        }
        // Only ranges shorter than n get here, so at most n-1 indices are mapped.
        var lo = int.MaxValue;
        var hi = -1;
        for (var x = from; x <= to; x++)
        {
            var m = AffineKernel.MapIndex(x, n, edge);
            lo = Math.Min(lo, m);
            hi = Math.Max(hi, m);
        }
        return (lo, hi);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var rect = TileRect(tx, ty);
        var required = RequiredInput(0, rect);
        var source = Inputs[0];
        var stride = _layout.Stride;
        var sourceBytes = source.Format.BytesPerPixel;
        var outputBytes = Format.BytesPerPixel;

        // band holds at most one source tile row of the required region, while working holds the
        // whole region unpacked. Max(1, ...) keeps the rented sizes positive when the region is
        // empty.
        var bandRows = Math.Min(Tile.BasePixels, Math.Max(required.Height, 1));
        var working = Pools<float>.Pool.Rent(Math.Max(1, required.Width * required.Height * stride));
        var band = Pools<byte>.Pool.Rent(Math.Max(1, bandRows * required.Width * sourceBytes));
        var row = Pools<float>.Pool.Rent(rect.Width * stride);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            // Read in parts that stay within one row of source tiles, checking for cancellation before each.
            var rowsRead = 0;
            while (rowsRead < required.Height)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                // Each part stops at the next multiple of Tile.BasePixels, with the mask giving
                // the row's offset within its tile row when BasePixels is a power of two. For
                // example, starting 10 rows into a tile row, the part is BasePixels - 10 rows.
                var part = Math.Min(Tile.BasePixels - ((required.Y + rowsRead) & (Tile.BasePixels - 1)), required.Height - rowsRead);
                Render.ReadRegion(source, new ImageRect(required.X, required.Y + rowsRead, required.Width, part),
                    band, required.Width * sourceBytes, source.Format, context);
                for (var pr = 0; pr < part; pr++)
                {
                    // Rows are placed at their offset from required.Y, so working ends up as the
                    // required region in row-major order, required.Width pixels per row.
                    ResampleKernel.UnpackRow(band.AsSpan(pr * required.Width * sourceBytes, required.Width * sourceBytes),
                        working.AsSpan((rowsRead + pr) * required.Width * stride, required.Width * stride),
                        required.Width, _layout);
                }
                rowsRead += part;
            }

            var buffer = (ReadOnlySpan<float>)working.AsSpan(0, required.Width * required.Height * stride);
            for (var by = 0; by < rect.Height; by++)
            {
                var y = rect.Y + by;
                // Row y starts at the base plus y times the inverse's second column, then steps by
                // (_ia, _ic) per output column from rect.X. required's origin and size locate the
                // buffer inside the source, whose full size is also passed.
                AffineKernel.SampleRow(buffer, required.Width, required.Height,
                    required.X, required.Y, source.Width, source.Height, stride,
                    _edge, _background, _filter, _baseX + y * _ib, _baseY + y * _id, _ia, _ic, rect.X, rect.Width, row);
                ResampleKernel.PackRow(row, tile.Span.Slice(by * Tile.BasePixels * outputBytes, rect.Width * outputBytes),
                    rect.Width, _layout);
            }
            return tile;
        }
        catch
        {
            // A tile that fails is returned to its pool before the exception continues.
            tile.Release();
            throw;
        }
        finally
        {
            Pools<float>.Pool.Return(working);
            Pools<byte>.Pool.Return(band);
            Pools<float>.Pool.Return(row);
        }
    }
}
