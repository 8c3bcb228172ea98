/*
 * Warps its single input through a 3x3 projective matrix by evaluating, for every output pixel,
 * the source position under the inverse matrix. The constructor validates the matrix, stores a
 * normalised adjugate as the inverse and unpacks the background colour once. RequiredInput
 * projects the corners of an output rectangle back into the source to size the input window.
 * ComputeTile reads that window in bands and unpacks it to floats, then for each output row fills
 * positions with Positions, samples them with the affine kernel and packs the row into the tile.
 * The origin is added to every output coordinate before projection.
 */
namespace OneImage;

/// <summary>
/// A general projective (homography) resample.  Source positions are evaluated directly from
/// the inverse matrix, so the output is warped exactly rather than approximated more coarsely
/// towards the far side of foreshortened quads.  The destination origin makes plain "apply a
/// matrix about its centre shifted by a known amount" an O(1) parameter change rather than a
/// baked extra transform.
/// </summary>
internal sealed class ProjectiveNode : Node
{
    /// <summary>
    /// Lower bound for the projected weight w. Positions with w at or below it get no projection,
    /// and the constructor scales it to set the singularity threshold.
    /// </summary>
    internal const double MinS = 1e-12;
    /// <summary>
    /// Limit on source coordinate magnitude. Positions turns larger results into NaN, and
    /// RequiredInput clamps to it so the hull stays finite.
    /// </summary>
    private const double FarAway = 1e9;

    private readonly OneImage.Kernels.ResampleLayout _layout;
    private readonly EdgeMode _edge;
    private readonly ResamplingFilter _filter;
    private readonly float[] _background;

    private readonly double _originX, _originY;
    /// <summary>
    /// Entries of the inverse map: the adjugate of the forward matrix times a positive multiple, so
    /// projected points are unchanged and w keeps the sign of the exact inverse.
    /// </summary>
    private readonly double _i11, _i12, _i13, _i21, _i22, _i23, _i31, _i32, _i33;

    public ProjectiveNode(
        Node input, ProjectiveMatrix m, double originX, double originY,
        int width, int height, ResamplingFilter filter, EdgeMode edge,
        Rgba32 background, bool linear)
        : base(width, height, input.Format, new OpDescriptor(
            "perspective",
            new OpParameter("m11", m.M11), new OpParameter("m12", m.M12), new OpParameter("m13", m.M13),
            new OpParameter("m21", m.M21), new OpParameter("m22", m.M22), new OpParameter("m23", m.M23),
            new OpParameter("m31", m.M31), new OpParameter("m32", m.M32), new OpParameter("m33", m.M33),
            new OpParameter("origin_x", originX), new OpParameter("origin_y", originY),
            new OpParameter("width", (long)width), new OpParameter("height", (long)height),
            new OpParameter("filter", FilterFunctions.Name(filter)),
            new OpParameter("edge", edge.ToString().ToLowerInvariant()),
            new OpParameter("linear", linear),
            new OpParameter("red", (long)background.R), new OpParameter("green", (long)background.G),
            new OpParameter("blue", (long)background.B), new OpParameter("alpha", (long)background.A)),
        [input])
    {
        // The determinant is compared with the cube of the largest entry, so the test does not
        // depend on scale. Multiplying every entry by k multiplies both sides by k^3. The identity
        // has det 1 against a bound of 1e-12 and passes. A NaN entry makes scale NaN, and an
        // all-zero matrix makes scale 0; both fail the scale > 0 test and throw.
        var det = m.Determinant;
        var scale = Math.Max(
            Math.Max(Math.Max(Math.Abs(m.M11), Math.Abs(m.M12)), Math.Max(Math.Abs(m.M13), Math.Abs(m.M21))),
            Math.Max(
                Math.Max(Math.Abs(m.M22), Math.Abs(m.M23)),
                Math.Max(Math.Abs(m.M31), Math.Max(Math.Abs(m.M32), Math.Abs(m.M33)))));
        if (!double.IsFinite(det) || !(scale > 0) || Math.Abs(det) <= MinS * scale * scale * scale)
        {
            throw new ImageOperationException("The perspective transform is singular or not finite.");
        }

        // Normalising the adjugate keeps w = 1 at unit scale and bounds the projected terms,
        // which protects the near-plane test and the hull maths against huge coordinates.
        var adjugate = ProjectiveMatrix.Adjugate(m);
        // The adjugate equals det times the inverse, so multiplying by sign(det) turns it into a
        // positive multiple of the inverse. The divisor is nonzero because a nonsingular matrix
        // has a nonsingular adjugate.
        var factor = Math.Sign(det) / MaxAbs(adjugate);
        _i11 = adjugate.M11 * factor; _i12 = adjugate.M12 * factor; _i13 = adjugate.M13 * factor;
        _i21 = adjugate.M21 * factor; _i22 = adjugate.M22 * factor; _i23 = adjugate.M23 * factor;
        _i31 = adjugate.M31 * factor; _i32 = adjugate.M32 * factor; _i33 = adjugate.M33 * factor;
        _originX = originX;
        _originY = originY;

        // The layout comes from the input format and the linear flag. Its Stride is the float
        // count per pixel for every unpacked buffer below.
        _layout = new OneImage.Kernels.ResampleLayout(input.Format, linear);
        _edge = edge;
        _filter = filter;
        // The background is converted to the input format and unpacked once into the same float
        // layout, then handed to the sampling kernel with the edge mode on every row.
        var pixel = ExtendNode.BackgroundPixel(input.Format, background);
        var unpacked = new float[_layout.Stride];
        OneImage.Kernels.ResampleKernel.UnpackRow(pixel, unpacked, 1, in _layout);
        _background = unpacked;
    }

    /// <summary>
    /// Largest absolute entry, used only as the divisor that normalises the adjugate.
    /// </summary>
    private static double MaxAbs(ProjectiveMatrix a)
        => Math.Max(
            Math.Max(Math.Max(Math.Abs(a.M11), Math.Abs(a.M12)), Math.Max(Math.Abs(a.M13), Math.Abs(a.M21))),
            Math.Max(
                Math.Max(Math.Abs(a.M22), Math.Abs(a.M23)),
                Math.Max(Math.Abs(a.M31), Math.Max(Math.Abs(a.M32), Math.Abs(a.M33)))));

    // The row part of every term is computed once per row and only the column part once per
    // pixel.
    //
    // Positions with the projected weight below `MinS` are marked NaN rather than projected:
    // dividing a tiny residual of the denominator's constant term would otherwise blow up into
    // an enormous fetch window.
    private void Positions(int y, int x0, int count, Span<double> positions)
    {
        // Pixel centres: output row y is taken at y + 0.5 after the origin shift, and 0.5 is
        // subtracted after projection. With the identity matrix and origin 0, pixel (3, 2) gives u
        // = 3.5, row = 2.5 and weight 1, so the positions are exactly (3, 2).
        var row = _originY + y + 0.5;
        var t1 = _i12 * row + _i13;
        var t2 = _i22 * row + _i23;
        var tw = _i32 * row + _i33;
        // positions is interleaved: column c writes x at 2c and y at 2c + 1, so the span must hold
        // at least 2 * count values.
        for (var column = 0; column < count; column++)
        {
            var u = _originX + x0 + column + 0.5;
            var weight = _i31 * u + tw;
            // A weight at or below MinS and a NaN weight both fail this test, so both end up as
            // NaN positions.
            if (weight > MinS)
            {
                positions[2 * column] = (_i11 * u + t1) / weight - 0.5;
                positions[2 * column + 1] = (_i21 * u + t2) / weight - 0.5;
                // Reciprocals spike where the weight's residual is tiny; any such position lies
                // astronomically far from the source, so collapsing it to NaN keeps downstream
                // index arithmetic finite.
                if (!(Math.Abs(positions[2 * column]) < FarAway) || !(Math.Abs(positions[2 * column + 1]) < FarAway))
                {
                    positions[2 * column] = double.NaN;
                    positions[2 * column + 1] = double.NaN;
                }
            }
            else
            {
                positions[2 * column] = double.NaN;
                positions[2 * column + 1] = double.NaN;
            }
        }
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        var input = Inputs[0];
        // An empty output rectangle needs no input.
        if (output.Width <= 0 || output.Height <= 0)
        {
            return new ImageRect(0, 0, 0, 0);
        }

        // The projected image of the requested region is a projective quadrilateral, so its
        // pixel hull is the hull of the four projected corners clipped against the plane
        // `w <= MinS`.  Because the forward divide only happens *after* clipping, none of these
        // coordinates can be the huge numbers a premultiplied inverse spews out near the
        // singularity.
        var (cx0, cy0) = (_originX + output.X + 0.5, _originY + output.Y + 0.5);
        // The corners are the centres of the outermost output pixels, matching the +0.5 convention
        // in Positions.
        var (cx1, cy1) = (_originX + output.Right - 0.5, _originY + output.Bottom - 0.5);
        Span<(double X, double Y)> quad = [(cx0, cy0), (cx1, cy0), (cx1, cy1), (cx0, cy1)];

        // Each of the 4 edges adds at most its start point and one crossing point, so 8 slots
        // always suffice.
        Span<(double X, double Y)> clipped = stackalloc (double, double)[8];
        var count = 0;
        for (var i = 0; i < 4; i++)
        {
            var (ax, ay) = quad[i];
            var (bx, by) = quad[(i + 1) & 3];
            // Points at or below `MinS` have no defined projection (the forward divide is
            // undefined there), so they are excluded from the hull exactly like NaN positions
            // are excluded from the pixels themselves.
            var wa = _i31 * ax + _i32 * ay + _i33 - MinS;
            var wb = _i31 * bx + _i32 * by + _i33 - MinS;
            if (wa > 0)
            {
                clipped[count++] = (ax, ay);
            }

            if ((wa > 0) != (wb > 0))
            {
                // w is affine in (x, y), so linear interpolation finds the exact crossing. With wa
                // = 2 and wb = -2, f = 0.5 and the midpoint of the edge is added.
                var f = wa / (wa - wb);
                clipped[count++] = (ax + f * (bx - ax), ay + f * (by - ay));
            }
        }

        // No corner or crossing survived: every point of the region has w at or below MinS, so no
        // source pixels are needed.
        if (count == 0)
        {
            return new ImageRect(0, 0, 0, 0);
        }

        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        for (var i = 0; i < count; i++)
        {
            var (vx, vy) = clipped[i];
            // Rounding can leave a crossing point with w just under MinS; the Max keeps the divide
            // bounded.
            var wa = Math.Max(_i31 * vx + _i32 * vy + _i33, MinS);
            var sx = (_i11 * vx + _i12 * vy + _i13) / wa - 0.5;
            var sy = (_i21 * vx + _i22 * vy + _i23) / wa - 0.5;
            minX = Math.Min(minX, Math.Clamp(sx, -FarAway, FarAway));
            maxX = Math.Max(maxX, Math.Clamp(sx, -FarAway, FarAway));
            minY = Math.Min(minY, Math.Clamp(sy, -FarAway, FarAway));
            maxY = Math.Max(maxY, Math.Clamp(sy, -FarAway, FarAway));
        }

        // The hull is widened by one pixel on each side and by the filter's tap support. Hull then
        // turns it into an inclusive index range for the input extent and edge mode. An inverted
        // range means there is nothing to read.
        var taps = OneImage.Kernels.AffineFilterTable.Support(_filter);
        var (cropX0, cropX1) = AffineNode.Hull(_edge, AffineNode.Tap(minX - 1, maxX + 1, taps), input.Width);
        var (cropY0, cropY1) = AffineNode.Hull(_edge, AffineNode.Tap(minY - 1, maxY + 1, taps), input.Height);
        return cropX0 > cropX1 || cropY0 > cropY1
            ? new ImageRect(0, 0, 0, 0)
            : new ImageRect(cropX0, cropY0, cropX1 - cropX0 + 1, cropY1 - cropY0 + 1);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // Same staged structure as the affine node: gather the mapped window in bands and turn
        // each output row's positions into filtered pixels immediately.
        var output = TileRect(tx, ty);
        // The window is recomputed with RequiredInput, so the reads match the region this node
        // reports it needs.
        var window = RequiredInput(0, output);
        var source = Inputs[0];
        var sourceStride = _layout.Stride;
        var sourceBytes = source.Format.BytesPerPixel;
        var destinationBytes = Format.BytesPerPixel;

        const int BandRows = 128;
        var bandRows = Math.Min(BandRows, Math.Max(window.Height, 1));
        // gather holds the whole window as floats. band holds at most 128 raw rows. Max(1, ...)
        // keeps the rent size positive for an empty window.
        var gather = Pools<float>.Pool.Rent(Math.Max(1, window.Width * window.Height * sourceStride));
        var band = Pools<byte>.Pool.Rent(Math.Max(1, bandRows * window.Width * sourceBytes));
        var outputRow = Pools<float>.Pool.Rent(output.Width * sourceStride);
        var positions = Pools<double>.Pool.Rent(output.Width * 2);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            var filled = 0;
            while (filled < window.Height)
            {
                // Cancellation is checked once per band, before each read.
                context.CancellationToken.ThrowIfCancellationRequested();
                // Bands end on multiples of 128 source rows, and the mask relies on 128 being a
                // power of two. Example: window.Y = 100 and height 200 give takes of 28 (rows 100
                // to 127), then 128, then the remaining 44.
                var take = Math.Min(BandRows - ((window.Y + filled) & (BandRows - 1)), window.Height - filled);
                Render.ReadRegion(
                    source,
                    new ImageRect(window.X, window.Y + filled, window.Width, take),
                    band,
                    window.Width * sourceBytes,
                    source.Format,
                    context);
                for (var row = 0; row < take; row++)
                {
                    // Each raw row is unpacked into its final place in gather, at row offset
                    // filled + row.
                    OneImage.Kernels.ResampleKernel.UnpackRow(
                        band.AsSpan(row * window.Width * sourceBytes, window.Width * sourceBytes),
                        gather.AsSpan((filled + row) * window.Width * sourceStride, window.Width * sourceStride),
                        window.Width, in _layout);
                }

                filled += take;
            }

            var window32 = gather.AsSpan(0, window.Width * window.Height * sourceStride);
            var stagingOutput = tile.Span;
            for (var row = 0; row < output.Height; row++)
            {
                // Positions are in source coordinates, and the kernel is given window.X and
                // window.Y to locate them inside gather.
                Positions(output.Y + row, output.X, output.Width, positions);
                OneImage.Kernels.AffineKernel.SampleRow(
                    window32, window.Width, window.Height, window.X, window.Y,
                    source.Width, source.Height, sourceStride, _edge, _background, _filter,
                    0, 0, 0, 0, output.X, output.Width, outputRow, positions.AsSpan(0, output.Width * 2));
                OneImage.Kernels.ResampleKernel.PackRow(
                    outputRow, stagingOutput.Slice(row * 128 * destinationBytes, output.Width * destinationBytes),
                    output.Width, in _layout);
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
            // The pooled scratch buffers go back to their pools on both paths.
            Pools<float>.Pool.Return(gather, clearArray: false);
            Pools<byte>.Pool.Return(band, clearArray: false);
            Pools<float>.Pool.Return(outputRow, clearArray: false);
            Pools<double>.Pool.Return(positions, clearArray: false);
        }
    }
}
