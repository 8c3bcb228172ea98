/*
 * Places the input at (left, top) on a canvas of the given size. Each output coordinate is mapped
 * back to a source index under the edge mode, and positions with no source index get a background
 * pixel. RequiredInput uses the per-axis Hull to find the source rectangle one output tile needs.
 * ComputeTile reads that rectangle once and precomputes each output column's source column. It
 * then fills each row in runs, copying consecutive source pixels and filling background runs.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>Places the input on a new canvas, filling outside it by the edge mode or a background colour.</summary>
/// <remarks>
/// The background is converted once into one packed pixel of the output format, and output rows
/// are then filled from it or copied from the source in runs.
/// </remarks>
internal sealed class ExtendNode : Node
{
    private readonly int _left;
    private readonly int _top;
    private readonly EdgeMode _mode;
    /// <summary>
    /// One packed background pixel in the input format, built by BackgroundPixel.
    /// </summary>
    private readonly byte[] _background;

    public ExtendNode(Node input, int left, int top, int width, int height, EdgeMode mode, Rgba32 background)
        : base(width, height, input.Format, new OpDescriptor("extend",
            new OpParameter("left", (long)left), new OpParameter("top", (long)top),
            new OpParameter("width", (long)width), new OpParameter("height", (long)height),
            new OpParameter("mode", mode.ToString().ToLowerInvariant()),
            new OpParameter("red", (long)background.R), new OpParameter("green", (long)background.G),
            new OpParameter("blue", (long)background.B), new OpParameter("alpha", (long)background.A)), input)
    {
        _left = left;
        _top = top;
        _mode = mode;
        _background = BackgroundPixel(input.Format, background);
    }

    /// <summary>The background as one packed pixel of the output format, for the row gather.</summary>
    public static byte[] BackgroundPixel(PixelFormat format, Rgba32 background)
    {
        var packed = new byte[format.BytesPerPixel];
        // Only grayscale and RGB formats receive the colour, converted from a single RGBA8 pixel;
        // any other colour model leaves the pixel as zero bytes.
        if (format.Model is ColorModel.Gray or ColorModel.Rgb)
        {
            ReadOnlySpan<byte> opaque = [background.R, background.G, background.B, background.A];
            ConvertKernel.ConvertRow(opaque, PixelFormat.Rgba8, packed, format, 1);
        }
        return packed;
    }

    /// <summary>
    /// A negative result means the output coordinate has no source pixel, and ComputeTile fills it
    /// with the background.
    /// </summary>
    private int MapX(int x) => AffineKernel.MapIndex(x - _left, Inputs[0].Width, _mode);
    private int MapY(int y) => AffineKernel.MapIndex(y - _top, Inputs[0].Height, _mode);

    /// <remarks>
    /// An output range that reaches no source index gives an empty rectangle.
    /// </remarks>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        // output.Right and output.Bottom are exclusive, matching Hull's half-open run.
        var (left, right) = Hull(output.X, output.Right, _left, Inputs[0].Width);
        var (top, bottom) = Hull(output.Y, output.Bottom, _top, Inputs[0].Height);
        return left > right || top > bottom ? new ImageRect(0, 0, 0, 0) : new ImageRect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>The source indices a contiguous run of output indices maps to.</summary>
    /// <remarks>
    /// Constant and clamp are bounded by the run's two ends, constant also by its overlap with the
    /// source; the other modes are mapped index by index unless the run covers the whole axis.
    /// </remarks>
    private (int Lo, int Hi) Hull(int from, int to, int offset, int n)
    {
        var lo = int.MaxValue;
        var hi = -1;
        if (_mode is EdgeMode.Constant or EdgeMode.Clamp)
        {
            // Both ends are checked, since either can lie outside the source.
            ReadOnlySpan<int> ends = [from, to - 1];
            foreach (var x in ends)
            {
                var m = AffineKernel.MapIndex(x - offset, n, _mode);
                if (m >= 0)
                {
                    lo = Math.Min(lo, m);
                    hi = Math.Max(hi, m);
                }
            }
            // Under constant edges both ends can fall off the source while the middle still covers
            // it, so the overlap is added. For example, with n = 10, offset 5 and run 0..20, the
            // ends map to -5 and 14 and are rejected, and the overlap gives 0..9.
            if (EdgeMode.Constant == _mode)
            {
                var a = Math.Max(from - offset, 0);
                var b = Math.Min(to - 1 - offset, n - 1);
                if (a <= b)
                {
                    lo = Math.Min(lo, a);
                    hi = Math.Max(hi, b);
                }
            }
            // If nothing maps into the source, lo stays int.MaxValue and hi stays -1, which
            // RequiredInput turns into an empty rectangle.
            return (lo, hi);
        }
        if (to - from >= n)
        {
            // A range this long meets every residue the map has.
            return (0, n - 1);
        }
        // Runs shorter than n are mapped one index at a time.
        for (var x = from; x < to; x++)
        {
            var m = AffineKernel.MapIndex(x - offset, n, _mode);
            lo = Math.Min(lo, m);
            hi = Math.Max(hi, m);
        }
        return (lo, hi);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var rect = TileRect(tx, ty);
        var required = RequiredInput(0, rect);
        var bytes = Format.BytesPerPixel;
        var rowBytes = required.Width * bytes;

        // Each entry is an output column's source column, or a negative value for background.
        var map = Pools<int>.Pool.Rent(rect.Width);
        // No buffer is rented when the tile needs no source pixels.
        var sourceRows = required.IsEmpty ? null : Pools<byte>.Pool.Rent(rowBytes * required.Height);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            // The required region is read in one go rather than a row at a time.
            if (sourceRows is not null)
            {
                // sourceRows holds rowBytes per row, indexed relative to required.X and
                // required.Y. The format is unchanged, so bytes are later copied as they are.
                Render.ReadRegion(Inputs[0], required, sourceRows, rowBytes, Format, context);
            }
            for (var x = 0; x < rect.Width; x++)
            {
                map[x] = MapX(rect.X + x);
            }
            for (var y = 0; y < rect.Height; y++)
            {
                var dst = tile.Span.Slice(y * Tile.BasePixels * bytes, rect.Width * bytes);
                var sy = MapY(rect.Y + y);
                // A row with no source row is filled entirely with the background.
                if (sy < 0)
                {
                    GeometryKernel.FillRow(dst, rect.Width, _background);
                    continue;
                }
                var src = sourceRows.AsSpan((sy - required.Y) * rowBytes, rowBytes);
                for (var x = 0; x < rect.Width;)
                {
                    var sx = map[x];
                    var run = 1;
                    if (sx < 0)
                    {
                        // Consecutive background columns are gathered into one fill.
                        while (x + run < rect.Width && map[x + run] < 0)
                        {
                            run++;
                        }
                        GeometryKernel.FillRow(dst.Slice(x * bytes, run * bytes), run, _background);
                    }
                    else
                    {
                        // A source run continues only while the mapped column rises by exactly
                        // one, so repeated or reversed columns break it; map 0, 0, 0, 1, 2 gives
                        // runs of 1, 1 and 3 pixels.
                        while (x + run < rect.Width && map[x + run] == sx + run)
                        {
                            run++;
                        }
                        src.Slice((sx - required.X) * bytes, run * bytes).CopyTo(dst.Slice(x * bytes, run * bytes));
                    }
                    x += run;
                }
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
            Pools<int>.Pool.Return(map);
            if (sourceRows is not null)
            {
                Pools<byte>.Pool.Return(sourceRows);
            }
        }
    }
}
