/*
 * Accepts decoded rows without storing them. It only checks that each call continues at the next
 * expected row and stays inside the frame, so RowsWritten still shows whether the decoder
 * finished.
 */
namespace OneImage;

/// <summary>
/// Discards decoded rows while still enforcing callback order and frame completeness.
/// Metadata and sizing operations use it so adapters have exactly one decode entry point.
/// </summary>
internal sealed class NullRowSink : IRowSink
{
    private int _nextRow;

    public NullRowSink(int width, int height, PixelFormat format)
    {
        Width = width;
        Height = height;
        Format = format;
    }

    public int Width { get; }

    public int Height { get; }

    public PixelFormat Format { get; }

    public int RowsWritten => _nextRow;

    public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        if (y != _nextRow || rowCount < 0 || rowCount > Height - y)
            throw new ImageOperationException("Decoder delivered rows out of order or beyond the frame.");
        // Unlike the other sinks, it does not check the byte length of rows, since nothing is read
        // from it.
        _nextRow = y + rowCount;
    }
}
