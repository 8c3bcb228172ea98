/*
 * Collects rows that a decoder delivers strictly in order into one pooled staging band of up to
 * 128 rows. When the band fills or the frame's last row arrives, it copies the band into one
 * freshly rented tile per 128-pixel column and passes that row of tiles to an ITileRowReceiver.
 * The receiver is either GridReceiver, which stores the tiles in a TileGrid, or a
 * StreamingSession. Dispose returns the staging band and leaves committed tiles with the receiver.
 */
namespace OneImage;

/// <summary>
/// Converts a forward, in-order stream of decoded rows into committed <see cref="Tile"/>s, cut
/// 128 rows at a time. It stages only the current 128-row band of bytes — the source rows are
/// dead the moment they are copied into the band. Only a band whose last row has landed is
/// cut into tiles and committed.
/// </summary>
/// <remarks>
/// Two consumers: a decode producing a <see cref="TileGrid"/> passes the grid, whose receiver
/// stores each completed band in it; <see cref="StreamingSession"/> is itself the receiver of
/// its bounded window.
/// </remarks>
internal sealed class StripToTileBuffer : IRowSink, IDisposable
{
    private readonly ITileRowReceiver _receiver;
    private readonly int _tilesX;

    /// <summary>Source bytes per source row.</summary>
    private readonly int _rowBytes;

    /// <summary>The staging band: it holds rows <c>[_nextRow - _bandRows, _nextRow)</c>.</summary>
    private byte[] _band;
    private int _nextRow; // next row to be written
    /// <summary>
    /// Rows currently staged. It is reset to 0 after each flush, so every band starts at a multiple
    /// of 128.
    /// </summary>
    private int _bandRows;

    /// <summary>
    /// Stages into a caller-owned grid, committing each finished band into it.
    /// </summary>
    public StripToTileBuffer(TileGrid grid) : this(grid.Width, grid.Height, grid.Format, new GridReceiver(grid))
    {
    }

    public StripToTileBuffer(int width, int height, PixelFormat format, ITileRowReceiver receiver)
    {
        _receiver = receiver;
        // Tile columns by ceiling division: a width of 300 gives 3, the last one 44 pixels wide.
        _tilesX = (width + Tile.Size - 1) >> 7;
        Width = width; Height = height; Format = format;
        _rowBytes = checked(Width * Format.BytesPerPixel);
        // One band of 128 source rows. At width 300 and 4 bytes per pixel, _rowBytes is 1200 and
        // the rental is at least 153600 bytes. checked makes an oversized size throw instead of
        // wrapping.
        _band = Pools<byte>.Pool.Rent(checked(_rowBytes * Tile.Size));
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }

    /// <summary>Rows delivered so far — callers verify the frame completed (a truncated stream must fail, never publish).</summary>
    public int RowsWritten => _nextRow;

    public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        // _band is null after Dispose, so a late write fails here.
        ObjectDisposedException.ThrowIf(_band == null, this);
        // Rows must continue exactly at _nextRow and stay within the frame; a gap, a repeat or an
        // overrun throws before anything is staged.
        if (y != _nextRow || rowCount < 0 || rowCount > Height - y)
            throw new ImageOperationException($"Decoder delivered rows {y}..{(long)y + rowCount} but " +
                                              $"{_nextRow} was expected next (frame height {Height}).");
        if ((long)rowCount * _rowBytes > rows.Length)
            throw new ImageOperationException("Decoder delivered fewer bytes than the row count implies.");

        int at = 0;
        while (at < rowCount)
        {
            // Fills the band only up to 128 rows. With 100 rows staged and 60 arriving, 28
            // complete the band and trigger a flush, and the other 32 start the next band.
            int take = Math.Min(rowCount - at, Tile.Size - _bandRows);
            rows.Slice(at * _rowBytes, take * _rowBytes).CopyTo(_band.AsSpan(_bandRows * _rowBytes));
            _bandRows += take;
            at += take;
            _nextRow += take;
            // The final band flushes short when the frame ends, for example with 44 rows at a
            // height of 300.
            if (_bandRows == Tile.Size || _nextRow == Height) FlushBand();
        }
    }

    /// <summary>
    /// Returns the staging band. Tiles already committed are the caller's: a grid cut here is
    /// released by the grid's owner, streamed tiles by their holders.
    /// </summary>
    public void Dispose()
    {
        var band = _band;
        _band = null!;
        // A second Dispose finds null and does nothing.
        if (band != null) Pools<byte>.Pool.Return(band);
    }

    /// <summary>
    /// Commits one finished band (1..128 rows starting at a multiple of 128): its row of tiles,
    /// each holding one reference handed to the receiver — cut straight from the band.
    /// </summary>
    private void FlushBand()
    {
        // Safe to derive from the position alone: every band but the last is 128 rows, so
        // _nextRow - _bandRows is 128 * the band index.
        int bpp = Format.BytesPerPixel;
        // Band index. Example: after the last 44 rows of a 300-row frame, (300 - 44) >> 7 = 2.
        int ty = (_nextRow - _bandRows) >> 7;
        int tileStride = Tile.Size * bpp;

        // One tile per tile column, each holding one reference. Because clear is false, only the
        // copied pixels are written here.
        var tiles = new Tile[_tilesX];
        int made = 0;
        try
        {
            for (int tx = 0; tx < _tilesX; tx++)
            {
                int x0 = tx << 7;
                int width = Math.Min(Tile.Size, Width - x0);
                var tile = Tile.Rent(Tile.ByteSize(Format), clear: false);
                tiles[made++] = tile;

                for (int ly = 0; ly < _bandRows; ly++)
                {
                    // Copies width pixels of band row ly. The destination offset uses the tile's
                    // full 128-pixel stride, not the image width.
                    var src = _band.AsSpan(ly * _rowBytes + x0 * bpp, width * bpp);
                    src.CopyTo(tile.Span.Slice(ly * tileStride));
                }
            }
        }
        catch
        {
            // Failure mid-band: release the partial band, never publish it torn.
            for (int i = 0; i < made; i++) tiles[i].Release();
            throw;
        }
        // Reset before Accept, because Accept may throw (on an aborted StreamingSession) after it
        // has released the tiles itself.
        _bandRows = 0;
        _receiver.Accept(ty, tiles);
    }

    /// <summary>
    /// The grid path's receiver: a band's tiles are copied into the grid's row of tiles.
    /// </summary>
    private sealed class GridReceiver(TileGrid grid) : ITileRowReceiver
    {
        private readonly TileGrid _grid = grid;

        /// <summary>
        /// The grid takes over each tile's single reference, placed at row ty of its row-major tile
        /// array.
        /// </summary>
        public void Accept(int ty, Tile[] tiles) => tiles.CopyTo(_grid.Tiles, ty * _grid.TilesX);
    }
}
