/*
 * Collects decoded rows into one contiguous byte array of height times width times
 * bytes-per-pixel. Rows must arrive strictly top to bottom, with no gaps.
 */
namespace OneImage;

/// <summary>Row sink that accumulates the whole output in one buffer.</summary>
internal sealed class BufferSink : IRowSink
{
    private readonly int _rowBytes;
    private int _next;

    public BufferSink(int width, int height, PixelFormat format)
    {
        Width = width; Height = height; Format = format;
        _rowBytes = width * format.BytesPerPixel;
        Data = new byte[(long)_rowBytes * height];
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public byte[] Data { get; }

    public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        // The next call must start where the last one ended, and the rows must not run past
        // Height.
        if (y != _next || y + rowCount > Height) throw new ImageOperationException("Rows arrived out of order.");
        rows[..(rowCount * _rowBytes)].CopyTo(Data.AsSpan(y * _rowBytes));
        _next += rowCount;
    }
}
