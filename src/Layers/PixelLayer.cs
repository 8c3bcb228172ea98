/*
 * A pixel layer is a canvas placed at an integer offset on the document, and its bounds are the
 * canvas size at that offset. Moving it changes only the offset and redraws both the old and the
 * new area. Describe adds position and size after the shared layer parameters. Disposal detaches
 * the layer from its group before freeing the canvas and the mask.
 */
using OneImage.Drawing;

namespace OneImage.Layers;

/// <summary>A layer whose content is its <see cref="Canvas"/>.</summary>
public sealed class PixelLayer : Layer, IDisposable
{
    private int _x, _y;

    /// <summary>
    /// Allocates a new canvas in the document's pixel format.
    /// </summary>
    internal PixelLayer(Document document, string name, int width, int height, int x, int y)
        : base(document, LayerKind.Pixel, name)
    {
        Pixels = document.CreateCanvas(width, height, document.Format);
        _x = x;
        _y = y;
    }

    /// <summary>
    /// Adopts the given canvas as is; Dispose later frees it along with the layer.
    /// </summary>
    internal PixelLayer(Document document, string name, Canvas canvas, int x, int y)
        : base(document, LayerKind.Pixel, name)
    {
        Pixels = canvas;
        _x = x;
        _y = y;
    }

    public Canvas Pixels { get; }

    /// <summary>Horizontal placement. The buffer stays put; this shifts where it draws.</summary>
    public int X
    {
        get => _x;
        set => Move(value, _y);
    }

    public int Y
    {
        get => _y;
        set => Move(_x, value);
    }

    public override ImageRect Bounds => new(_x, _y, Pixels.Width, Pixels.Height);

    internal TileGrid? LastGrid { get; set; }
    internal Node? LastNode { get; set; }

    public void Move(int x, int y)
    {
        if (x == _x && y == _y) return;
        // The old area is invalidated before the offset changes and the new one after, so moving
        // (0,0,50,50) to x 100 redraws both (0,0,50,50) and (100,0,50,50).
        Changed(Bounds);
        _x = x;
        _y = y;
        Changed(Bounds);
    }

    /// <summary>Takes a snapshot of the canvas's tile grid, without sending an edit.</summary>
    public void Flush() => Pixels.SnapshotGrid();

    public void Dispose()
    {
        // Removed from its group first, while still attached, so the area it covered is
        // invalidated before its canvas is freed.
        Parent?.Remove(this);
        Pixels.Dispose();
        DisposeContent();
    }

    internal override void DescribeSelf(List<OpParameter> parameters)
    {
        parameters.Add(new OpParameter("x", (long)_x));
        parameters.Add(new OpParameter("y", (long)_y));
        parameters.Add(new OpParameter("width", (long)Pixels.Width));
        parameters.Add(new OpParameter("height", (long)Pixels.Height));
    }
}
