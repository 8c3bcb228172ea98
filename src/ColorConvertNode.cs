/*
 * Converts its single input to this node's pixel format inside the render graph, using a shared
 * ColorTransform. The conversion runs on three paths: as a row stage that converts one row at a
 * time, as a tile producer that fetches the matching source tile and converts it row by row, or,
 * when the input is a decode source, by decoding directly into the caller's buffer. Each tile
 * fetched or rented is released on every exit from ComputeTile, except the returned tile, which
 * passes to the caller.
 */
using OneImage.Kernels;

namespace OneImage;

// Node form of PixelConvert.ConvertTo: color-changing operators become a 1:1 row stage so
// decode -> convert -> operators -> encode stays one image-level graph and tiles stream. This node
// makes no conversion decision. Node owns only pool-backed tiles; ColorTransform is read-only
// shared state with per-call scratch in the row loop, so it stays thread-safe under concurrent
// GetTile.
internal sealed class ColorConvertNode : Node, IRowStage
{
    /// <summary>
    /// Row stride of every tile in pixels; row y of a tile starts at y * 128 * bytesPerPixel in
    /// both the source and the output.
    /// </summary>
    private const int TileStride = Tile.Size;

    private readonly ColorTransform _transform;

    public ColorConvertNode(Node input, ColorTransform transform, PixelFormat format,
        OpDescriptor descriptor)
        : base(input.Width, input.Height, format, descriptor, [input]) => _transform = transform;

    PixelFormat IRowStage.OutputFormat => Format;

    void IRowStage.ConvertRow(ReadOnlySpan<byte> source, Span<byte> destination, int width)
        => _transform.ConvertRow(source, Inputs[0].Format, destination, Format, width);

    // Decoded input straight into the destination: skip the tile materialize+Span.CopyTo.
    public override bool TryReadDirect(Span<byte> destination, PixelFormat destinationFormat,
        int degree, CancellationToken cancellationToken)
        => Inputs[0] is DecodeSourceNode src &&
           src.TryDecodeInto(destination, destinationFormat, this, degree, cancellationToken);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var source = Inputs[0].GetTile(tx, ty, context);
        try
        {
            // Zeroing is skipped because each row's valid prefix is written below.
            var tile = Tile.Rent(Tile.ByteSize(Format), clear: false);
            try
            {
                var rect = TileRect(tx, ty);
                var sourceFormat = Inputs[0].Format;
                int bytesIn = sourceFormat.BytesPerPixel;
                int bytesOut = Format.BytesPerPixel;

                // Tiles keep a fixed row stride; edge tiles convert only the valid prefix of each row.
                for (int y = 0; y < rect.Height; y++)
                {
                    // An edge tile 40 pixels wide in a 4-byte format reads 160 bytes starting at y
                    // * 512 and writes 40 converted pixels at the output format's matching offset.
                    _transform.ConvertRow(source.Span.Slice(y * TileStride * bytesIn, rect.Width * bytesIn), sourceFormat,
                        tile.Span.Slice(y * TileStride * bytesOut, rect.Width * bytesOut), Format, rect.Width);
                }
                return tile;
            }
            catch { tile.Release(); throw; }
        }
        finally
        {
            source.Release();
        }
    }
}
