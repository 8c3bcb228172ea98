/*
 * Stores a path's raster source next to two inputs, an original and a processed node, and takes
 * its size and format from the original.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>
/// A node over two inputs (<c>[original, processed]</c>) driven by a path's raster.
/// </summary>
internal sealed class FillSelectNode : Node
{
    private readonly RasterSource _source;

    public FillSelectNode(Node original, Node processed, RasterSource source,
        OpDescriptor descriptor)
        : base(original.Width, original.Height, original.Format, descriptor,
            [original, processed])
    {
        _source = source;
    }

    /// <summary>
    /// Pixels the path reaches come from the processed tile, all others keep the original bytes.
    /// The path is taken antialiased under the nonzero rule, which reaches every pixel a fill of it
    /// under either rule can change.
    /// </summary>
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var raster = _source.Raster;
        if (!raster.MayTouch(tx, ty))
        {
            return Inputs[0].GetTile(tx, ty, context);
        }

        var rect = TileRect(tx, ty);
        var scratch = RasterScratch.Rent();
        try
        {
            if (!TileRasterizer.Rasterize(raster, tx, ty, rect.Width, rect.Height, scratch, true,
                IntersectionRule.NonZero))
            {
                return Inputs[0].GetTile(tx, ty, context);
            }

            var original = Inputs[0].GetTile(tx, ty, context);
            Tile processed;
            try { processed = Inputs[1].GetTile(tx, ty, context); }
            catch { original.Release(); throw; }
            try
            {
                var result = Tile.Rent(original.Length);
                original.Span.CopyTo(result.Span);
                var bpp = Format.BytesPerPixel;
                for (var r = 0; r < rect.Height; r++)
                {
                    var cov = scratch.Coverage.AsSpan(r * 128, 128);
                    var row = r * 128 * bpp;
                    for (var x = scratch.SpanStart[r]; x < scratch.SpanEnd[r]; x++)
                    {
                        if (cov[x] > 0f)
                        {
                            processed.Span.Slice(row + (x * bpp), bpp).CopyTo(result.Span.Slice(row + (x * bpp), bpp));
                        }
                    }
                }

                return result;
            }
            finally
            {
                original.Release();
                processed.Release();
            }
        }
        finally
        {
            RasterScratch.Return(scratch);
        }
    }
}
