/*
 * Defines two per-tile nodes: one applies a registered row kernel to each row of its input tile in
 * the same format, and the other converts each row to a new pixel format. Both fetch the input
 * tile, write into a freshly rented tile and release the input in a finally block.
 */
using System.Runtime.CompilerServices;

namespace OneImage;

/// <summary>A tile-local, element-aligned operation.</summary>
internal sealed class RowOpNode : Node
{
    private readonly RowKernel _kernel;

    public RowOpNode(Node input, string opName, OpDescriptor descriptor)
        : base(input.Width, input.Height, input.Format, descriptor, input)
    {
        // The lookup throws at construction when no CPU row kernel is registered under the op
        // name.
        _kernel = KernelRegistry.Get<RowKernel>(opName);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var source = Inputs[0].GetTile(tx, ty, context);
        try
        {
            // The output length matches the source tile because the format does not change.
            var output = Tile.Rent(source.Length);
            var rect = TileRect(tx, ty);
            var bpp = Format.BytesPerPixel;
            var rowBytes = 128 * bpp;
            // Only the tile's valid width and height are processed, and rows stay at the fixed
            // 128-pixel stride.
            for (var y = 0; y < rect.Height; y++)
                _kernel(source.Span.Slice(y * rowBytes, rect.Width * bpp),
                    output.Span.Slice(y * rowBytes, rect.Width * bpp), Format);
            return output;
        }
        finally
        {
            source.Release();
        }
    }
}

internal sealed class ConvertNode : Node
{
    private readonly ConvertRowKernel _kernel;

    public ConvertNode(Node input, PixelFormat format) : base(input.Width, input.Height, format,
        new("convert", new OpParameter("model", format.Model.ToString().ToLowerInvariant()),
            new OpParameter("sample", format.Sample.ToString().ToLowerInvariant()),
            new OpParameter("alpha", format.Alpha.ToString().ToLowerInvariant())), input)
        => _kernel = KernelRegistry.Get<ConvertRowKernel>("convert");

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var source = Inputs[0].GetTile(tx, ty, context);
        try
        {
            // The output is sized for the target format, since its bytes per pixel may differ from
            // the source's.
            var output = Tile.Rent(Tile.ByteSize(Format));
            var rect = TileRect(tx, ty);
            var sourceBpp = Inputs[0].Format.BytesPerPixel;
            var destBpp = Format.BytesPerPixel;
            for (var y = 0; y < rect.Height; y++)
                _kernel(source.Span.Slice(y * 128 * sourceBpp, rect.Width * sourceBpp), Inputs[0].Format,
                    output.Span.Slice(y * 128 * destBpp, rect.Width * destBpp), Format, rect.Width);
            return output;
        }
        finally
        {
            source.Release();
        }
    }
}
