/*
 * Serves the rows of one frame to encoders by rendering its node through Render.ReadRegion, using
 * the reader's pixel format and render context. ReadRows keeps one rented 128-row band and the
 * index of the band it holds. Sequential reads therefore render each band once, and a read that
 * crosses a band edge is filled from two renders. ReadRegion bypasses that cache and renders any
 * rectangle straight into the caller's buffer. The band stays rented between calls until
 * ReleaseBuffers returns it to the pool.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;

namespace OneImage;

/// <summary>
/// Returns consecutive rows of one decoded frame for the progressive encode paths. Rows are decoded
/// roughly one 128-row band at a time, through the normal render pipeline, in the format the encoder
/// asks for; the working area is a single band, never a whole frame.
/// </summary>
[SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix",
    Justification = "A frame reader reads rows of a frame.")]
public sealed class ImageFrameReader
{
    private readonly Node _node;
    private readonly RenderContext _context;
    /// <summary>
    /// Rented on the first banded read and sized for 128 rows of the row width; kept across calls
    /// until ReleaseBuffers.
    /// </summary>
    private byte[]? _band;
    private int _bandRow = -1;       // Index of the decoded band, or -1 if none.

    internal ImageFrameReader(Node node, PixelFormat format, TimeSpan delay, RenderContext context)
    {
        _node = node;
        _context = context;
        Format = format;
        Delay = delay;
    }

    /// <summary>Gets the frame width in pixels.</summary>
    public int Width => _node.Width;

    /// <summary>Gets the frame height in pixels.</summary>
    public int Height => _node.Height;

    /// <summary>Gets the pixel format the rows are returned in.</summary>
    public PixelFormat Format { get; }

    /// <summary>Gets how long the frame stays on screen, when the container records it.</summary>
    public TimeSpan Delay { get; }

    /// <summary>
    /// Reads rows
    /// <paramref name="y" />
    /// through
    /// <paramref name="y" />
    /// +
    /// <paramref name="count" />
    /// -
    /// 1,
    /// <paramref name="count" />
    /// at a time. Rows are decoded in bands of at most 128 through the normal render pipeline, so a
    /// recipe's filters, rotation and geometry all apply, and the memory cost is one band.
    /// </summary>
    /// <param name="y">The first row to read. Going backwards re-decodes the band.</param>
    /// <param name="count">The number of rows to read, at least 1.</param>
    /// <param name="destination">At least <c>count × Width × Format.BytesPerPixel</c> bytes.</param>
    public void ReadRows(int y, int count, Span<byte> destination)
    {
        // Counts outside 1 to 127 skip the band cache and the bounds checks below, and render the
        // whole requested rectangle in one ReadRegion call with stride 0.
        if (count <= 0 || count >= 128)
        {

            // Too big or unbounded a read: decode it whole rather than in 128-row bands.
            ReadRegion(new ImageRect(0, y, Width, count), destination, 0);
            return;
        }

        // checked turns an overflowing row size into an OverflowException instead of a wrapped
        // length.
        int rowBytes = checked(Width * Format.BytesPerPixel);
        // Written as count > Height - y so that y + count cannot overflow.
        if (y < 0 || count > Height - y)
        {
            throw new ArgumentOutOfRangeException(nameof(y), "The rows lie outside the frame.");
        }

        if ((long)count * rowBytes > destination.Length)
        {
            throw new ArgumentException("Destination is too small for the rows.", nameof(destination));
        }

        const int Band = 128;
        int done = 0;
        while (done < count)
        {
            int row = y + done;
            // Example: row 300 gives bandTop 256 and band index 2, covering rows 256 to 383.
            int bandTop = row / Band * Band;
            if (_bandRow != bandTop / Band)
            {
                // New band: render its rows.
                _band ??= Pools<byte>.Pool.Rent(checked(rowBytes * Band));
                // Marked empty before rendering, so if the render throws, the next call renders
                // again instead of trusting a half-written buffer.
                _bandRow = -1;
                Render.ReadRegion(_node, new ImageRect(0, bandTop, Width, Math.Min(Band, Height - bandTop)),
                    _band, rowBytes, Format, _context);
                _bandRow = bandTop / Band;
            }

            // Rows to copy, capped by what is left in this band. Example: y 120 and count 20 take
            // 8 rows from band 0, then the loop renders band 1 and takes the other 12.
            int take = Math.Min(count - done, Math.Min(Band, Height - bandTop) - (row - bandTop));
            _band.AsSpan((row - bandTop) * rowBytes, take * rowBytes).CopyTo(destination.Slice(done * rowBytes));
            done += take;
        }
    }

    /// <summary>Gets whether the reader can return the decoded image unmodified.</summary>
    internal bool IsPlainDecode => _node is DecodeSourceNode;

    /// <summary>
    /// Never below 1, whatever the context holds.
    /// </summary>
    internal int Degree => Math.Max(1, _context.Degree);

    /// <summary>Releases the cached band, to be called after the encode finishes.</summary>
    internal void ReleaseBuffers()
    {
        // The fields are cleared before the array goes back, so the reader never keeps a buffer
        // the pool may hand out again.
        byte[]? band = _band;
        _band = null;
        _bandRow = -1;
        if (band != null)
        {
            Pools<byte>.Pool.Return(band);
        }
    }

    /// <summary>
    /// Reads any rectangle in
    /// <see cref="Format" />, in full-frame coordinates. Use this when a row iterator does not fit
    /// the loop, such as a filter that needs a window around each pixel.
    /// </summary>
    public void ReadRegion(ImageRect region, Span<byte> destination, int stride) =>
        Render.ReadRegion(_node, region, destination, stride, Format, _context);

    internal static ImageFrameReader Create(ImageFrame frame, PixelFormat format, RenderContext context) =>
        new(frame.Node, format, frame.Delay, context);
}
