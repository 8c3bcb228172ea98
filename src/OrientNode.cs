/*
 * Presents its input in one of the eight EXIF orientations by reading input pixels in flipped or
 * transposed order, one 128-pixel-square tile at a time. Create builds the node, whose width and
 * height swap for orientations 5 to 8. Source maps an output pixel back to its input pixel, and
 * RequiredInput and ComputeTile both rely on it to find and copy the input region.
 */
using System;

using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// Reorders rectangles with the eight EXIF orientations.
/// </summary>
internal sealed class OrientNode : Node
{
    private readonly bool _transpose;
    /// <summary>
    /// _flipU and _flipV mirror output x and y within the output size, before any transpose;
    /// orientations 5 to 8 reuse the flag pairs of 1 to 4 in that order.
    /// </summary>
    private readonly bool _flipU;
    private readonly bool _flipV;
    private readonly int _orientation;

    private OrientNode(Node input, int orientation)
        : base(
            orientation >= 5 ? input.Height : input.Width,
            orientation >= 5 ? input.Width : input.Height,
            input.Format,
            new OpDescriptor(
                "orient",
                new OpParameter("orientation", (long)orientation)),
            [input])
    {
        _orientation = orientation;
        _transpose = orientation >= 5;
        (_flipU, _flipV) = orientation switch
        {
            2 => (true, false),
            3 => (true, true),
            4 => (false, true),
            6 => (true, false),
            7 => (true, true),
            8 => (false, true),
            _ => (false, false),
        };
    }

    public static Node Create(Node input, int orientation)
    {
        if (orientation is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(orientation),
                "Orientation must be 1 to 8.");
        }

        // Orientation 1 changes nothing, so the input itself is returned and no node is added.
        return orientation == 1 ? input : new OrientNode(input, orientation);
    }

    public int Orientation => _orientation;

    public Node WithInput(Node input) => Create(input, _orientation);

    /// <summary>
    /// Example, orientation 6 with an output 4 wide: output (0, 0) flips to u = 3, v = 0 and
    /// transposes to input (0, 3).
    /// </summary>
    private (int X, int Y) Source(int x, int y)
    {
        int u = _flipU ? Width - 1 - x : x;
        int v = _flipV ? Height - 1 - y : y;

        return _transpose ? (v, u) : (u, v);
    }

    /// <summary>
    /// Flips and transposes map rows onto rows or columns, so opposite output corners land on
    /// opposite corners of the input box; Min and Max reorder them after a flip.
    /// </summary>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        (int firstX, int firstY) = Source(output.X, output.Y);
        (int lastX, int lastY) = Source(output.Right - 1, output.Bottom - 1);

        int left = Math.Min(firstX, lastX);
        int top = Math.Min(firstY, lastY);

        return new ImageRect(
            left,
            top,
            Math.Max(firstX, lastX) - left + 1,
            Math.Max(firstY, lastY) - top + 1);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect rect = TileRect(tx, ty);
        ImageRect source = RequiredInput(0, rect);
        int bpp = Format.BytesPerPixel;

        // Tiles are 128 pixels square, so shifting right by 7 gives a tile index.
        int tileX = source.X >> 7;
        int tileY = source.Y >> 7;
        int tileCols = ((source.Right - 1) >> 7) - tileX + 1;
        int tileRows = ((source.Bottom - 1) >> 7) - tileY + 1;
        var sources = new Tile[tileCols * tileRows];

        // Left uncleared because the loops below write every pixel of rect.
        Tile dst = Tile.Rent(Tile.ByteSize(Format), clear: false);

        try
        {
            for (int i = 0; i < sources.Length; i++)
            {
                sources[i] = Inputs[0].GetTile(
                    tileX + (i % tileCols),
                    tileY + (i / tileCols),
                    context);
            }

            (int stepX, int stepY) = rect.Width <= 1 ? (1, 0) : StepOf(rect);
            // Byte stride between successive source pixels in a tile; orientation 6 steps (0, -1),
            // giving -128 * bpp.
            long step = ((long)stepX * bpp) + ((long)stepY * 128 * bpp);

            for (int row = 0; row < rect.Height; row++)
            {
                (int firstX, int firstY) = Source(rect.X, rect.Y + row);
                // Destination rows sit 128 pixels apart, whatever the rect width.
                Span<byte> dstRow = dst.Span.Slice(row * 128 * bpp, rect.Width * bpp);

                for (int col = 0; col < rect.Width;)
                {
                    int sx = firstX + (col * stepX);
                    int sy = firstY + (col * stepY);

                    Tile sourceTile = sources[
                        ((sy >> 7) - tileY) * tileCols + ((sx >> 7) - tileX)];
                    // A run ends at the source tile's edge in the step direction, so each
                    // GatherRow call reads one tile; stepX = -1 at sx = 130 allows (130 & 127) + 1
                    // = 3 pixels.
                    int run = rect.Width - col;

                    if (stepX != 0)
                    {
                        run = Math.Min(
                            run,
                            stepX > 0 ? 128 - (sx & 127) : (sx & 127) + 1);
                    }
                    else
                    {
                        run = Math.Min(
                            run,
                            stepY > 0 ? 128 - (sy & 127) : (sy & 127) + 1);
                    }

                    long offset = (((sy & 127) * 128L) + (sx & 127)) * bpp;
                    GeometryKernel.GatherRow(
                        sourceTile.Span,
                        offset,
                        step,
                        dstRow.Slice(col * bpp, run * bpp),
                        run,
                        bpp);
                    col += run;
                }
            }

            return dst;
        }
        catch
        {
            // The caller never receives dst on failure, so it is released here.
            dst.Release();
            throw;
        }
        finally
        {
            // Slots stay null when GetTile throws partway through filling the array.
            foreach (Tile sourceTile in sources)
            {
                sourceTile?.Release();
            }
        }
    }

    private (int X, int Y) StepOf(ImageRect output)
    {
        (int first0X, int first0Y) = Source(output.X, output.Y);
        (int first1X, int first1Y) = Source(output.X + 1, output.Y);

        return (first1X - first0X, first1Y - first0Y);
    }
}
