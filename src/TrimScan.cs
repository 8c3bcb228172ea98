/*
 * Determines the background color, then reads the image as RGBA8 in bands of up to 128 rows into
 * one rented scratch buffer. For each row it searches inward from both edges for a non-background
 * pixel and widens a running bounding box; rows without one leave the box unchanged.
 */
namespace OneImage;

/// <summary>Finds the bounds of the pixels that differ from a background color.</summary>
static class TrimScan
{
    /// <summary>Scans the node in 128-row bands as RGBA8; a pixel is background when every channel is within <paramref name="threshold"/> of the background, or when both are fully transparent. Without <paramref name="background"/> the top-left pixel is the background. Returns an empty rect when nothing differs.</summary>
    public static ImageRect Find(Node node, Rgba32? background, int threshold, RenderContext context)
    {
        // Only the gray and RGB models pass; any other model throws before a buffer is rented.
        if (node.Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
            throw new ImageOperationException("Trim works on RGB and gray images.");
        var w = node.Width;
        // Holds one band of 128 rows at 4 bytes per pixel; the same buffer first receives the
        // single background pixel.
        var scratch = Pools<byte>.Pool.Rent(w * 128 * 4);
        try
        {
            var bg = background.GetValueOrDefault();
            if (!background.HasValue)
            {
                // Reads only the top-left pixel, with a stride of 4 bytes.
                Render.ReadRegion(node, new ImageRect(0, 0, 1, 1), scratch, 4, PixelFormat.Rgba8, context);
                bg = new Rgba32(scratch[0], scratch[1], scratch[2], scratch[3]);
            }
            var minX = int.MaxValue;
            var maxX = -1;
            var minY = int.MaxValue;
            var maxY = -1;
            for (var ty = 0; ty < node.Height; ty += 128)
            {
                var rows = Math.Min(128, node.Height - ty);
                Render.ReadRegion(node, new ImageRect(0, ty, w, rows), scratch, w * 4, PixelFormat.Rgba8, context);
                for (var row = 0; row < rows; row++)
                {
                    ReadOnlySpan<byte> line = scratch.AsSpan(row * w * 4, w * 4);
                    var left = -1;
                    for (var col = 0; col < w; col++)
                        if (!IsBackground(line.Slice(col * 4, 4), bg, threshold))
                        {
                            left = col;
                            break;
                        }
                    if (left < 0)
                        continue;
                    // Starting at left means a row with one foreground pixel gets right = left;
                    // the reverse scan stops before left because that pixel is already known to
                    // differ.
                    var right = left;
                    for (var col = w - 1; col > left; col--)
                        if (!IsBackground(line.Slice(col * 4, 4), bg, threshold))
                        {
                            right = col;
                            break;
                        }
                    minX = Math.Min(minX, left);
                    maxX = Math.Max(maxX, right);
                    minY = Math.Min(minY, ty + row);
                    maxY = Math.Max(maxY, ty + row);
                }
            }
            // maxX stays -1 when no row had foreground. Example: foreground only at columns 3 and
            // 6 of row 5 yields (3, 5, 4, 1).
            return maxX < 0 ? new ImageRect(0, 0, 0, 0) : new ImageRect(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }
        finally
        {
            Pools<byte>.Pool.Return(scratch, false);
        }
    }

    static bool IsBackground(ReadOnlySpan<byte> p, Rgba32 bg, int threshold)
    {
        // Two fully transparent pixels match whatever their color channels hold.
        if (p[3] == 0 && bg.A == 0)
            return true;
        // A threshold of 0 requires an exact match on all four channels, alpha included.
        return Math.Abs(p[0] - bg.R) <= threshold
            && Math.Abs(p[1] - bg.G) <= threshold
            && Math.Abs(p[2] - bg.B) <= threshold
            && Math.Abs(p[3] - bg.A) <= threshold;
    }
}
