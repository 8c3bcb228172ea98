/*
 * Receives in-order decoded rows for a region that fits in one tile and copies each row into that
 * tile at the tile's 128-pixel stride. Row y therefore lands at byte y*128*bpp whatever the
 * region's width. It checks order, bounds and byte count like the other sinks, and it tracks
 * RowsWritten for the caller's completeness check.
 */
namespace OneImage;

/// <summary>
/// Stripe sink backed by a single caller-owned tile: copies each delivered row into that
/// tile's span at the tile's row stride. The caller owns the tile and releases it on failure.
/// </summary>
internal sealed class TileRowSink : IRowSink
{
    private readonly Tile _tile;
    private readonly int _bpp;
    private int _nextRow;

    public TileRowSink(Tile tile, int width, int height, PixelFormat format)
    {
        _tile = tile;
        Width = width; Height = height; Format = format;
        _bpp = format.BytesPerPixel;
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public int RowsWritten => _nextRow;

    public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        if (y != _nextRow || rowCount < 0 || rowCount > Height - y)
            throw new ImageOperationException("Decoder delivered rows out of order or beyond the requested region.");
        int sourceRowBytes = Width * _bpp;
        if ((long)rowCount * sourceRowBytes > rows.Length)
            throw new ImageOperationException("Decoder delivered fewer bytes than the row count implies.");
        for (int r = 0; r < rowCount; r++)
        {
            var src = rows.Slice(r * sourceRowBytes, sourceRowBytes);
            // Example at 4 bytes per pixel: row 3 starts 3*128*4 = 1536 bytes into the tile, and
            // only Width*4 bytes of it are written.
            src.CopyTo(_tile.Span.Slice((y + r) * Tile.Size * _bpp));
        }
        _nextRow += rowCount;
    }
}
