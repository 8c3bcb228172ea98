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
}
