/*
 * Produces each tile of a cropped view by reading the source region shifted by the crop origin.
 */
using System.Runtime.CompilerServices;

namespace OneImage;

/// <summary>
/// Selects a source rectangle with no resampling. If the origin is tile aligned, this only reslots source
/// tiles into the output canvas; otherwise it copies the intersected pixels.
/// </summary>
internal sealed class CropNode : Node
{
    private readonly ImageRect _rect;

    public CropNode(Node input, ImageRect rect) : base(rect.Width, rect.Height, input.Format,
        new("crop", new OpParameter("x", (long)rect.X), new OpParameter("y", (long)rect.Y),
            new OpParameter("width", (long)rect.Width), new OpParameter("height", (long)rect.Height)), input)
    {
        _rect = rect;
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output) => output.Offset(_rect.X, _rect.Y);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var source = Inputs[0];
        // Origins at multiples of 128 map tiles one to one: with X=256 and Y=128, tile (0,0) is
        // served from source tile (2,1).
        if (((_rect.X | _rect.Y) & 127) == 0)
            return source.GetTile(tx + _rect.X / 128, ty + _rect.Y / 128, context);

        var destinationRect = TileRect(tx, ty);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            // Reads the offset region into the rented tile at a 128-pixel row stride, which
            // matches the tile layout.
            Render.ReadRegion(source, RequiredInput(0, destinationRect), tile.Span, 128 * Format.BytesPerPixel,
                Format, context);
            return tile;
        }
        catch
        {
            // The tile goes back to its pool only on failure; on success the caller owns it.
            tile.Release();
            throw;
        }
    }
}
