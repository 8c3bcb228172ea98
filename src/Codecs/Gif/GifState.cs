/*
 * Holds the reading and per-image state of GIF decoding. GifByteReader buffers a seekable stream
 * in a pooled block so that byte-wise reads of block headers stay in memory, while SeekTo jumps to
 * offsets such as a frame's recorded DataOffset. GifState keeps the screen size, global palette,
 * frame records and their clipped bounding box, along with an animation canvas and a Gate object
 * for locking. Canvases up to 1 MiB are taken from and handed back to one static spare slot with
 * atomic exchanges, and the finalizer hands the canvas back through ReleaseCanvas.
 */
using System.Buffers.Binary;

namespace OneImage.Codecs.Gif;

/// <summary>
/// A positioned reader over a (seekable) stream: pull parsing walks the stream forward and
/// frame data is reached with a seek. A one-block read-ahead keeps the sequential walk — many
/// small block headers per frame — off the Stream read path; seeks outside the block go
/// straight to the stream.
/// </summary>
internal sealed class GifByteReader : IDisposable
{
    private readonly Stream _stream;
    private byte[]? _buf;
    private int _pos, _len;
    private long _bufStart;  // stream offset of _buf[0]

    public GifByteReader(Stream stream)
    {
        _stream = stream;
        // Rent may hand back a larger array, and Fill reads into its full length.
        _buf = Pools<byte>.Pool.Rent(16384);
        // Length is read once here, so the stream must support it, and later growth is not seen.
        Length = stream.Length;
        // With nothing buffered yet, this takes the stream-seek path and sets the stream to the
        // start.
        SeekTo(0);
    }

    public long Length { get; }
    public long Position => _bufStart + _pos;
    public bool AtEnd => Position >= Length;

    public void SeekTo(long position)
    {
        // A target inside the buffer, or exactly at its end, only moves _pos. At the end, the next
        // read refills from where the stream already stands, so Position stays continuous. For
        // example, with the buffer at 0 holding 16384 bytes, a seek to 16384 makes the next read
        // fill from 16384.
        if (position >= _bufStart && position <= _bufStart + _len && _len > 0)
        {
            _pos = (int)(position - _bufStart);
            return;
        }
        // Outside the buffer, the stream is moved and the buffer emptied, so the next read refills
        // from the new position.
        _stream.Position = position;
        _bufStart = position;
        _pos = 0;
        _len = 0;
    }

    public int ReadByte()
    {
        // Returns -1 once the stream is exhausted.
        if (_pos >= _len && !Fill()) return -1;
        return _buf![_pos++];
    }

    /// <summary>
    /// Copies across refills; a count below the span's length means the stream ended.
    /// </summary>
    public int Read(Span<byte> destination)
    {
        int total = 0;
        while (total < destination.Length)
        {
            if (_pos >= _len && !Fill()) break;
            int count = Math.Min(destination.Length - total, _len - _pos);
            _buf.AsSpan(_pos, count).CopyTo(destination[total..]);
            _pos += count;
            total += count;
        }
        return total;
    }

    public bool Skip(long count)
    {
        long target = Position + count;
        // A skip past the end leaves the reader at Length and reports failure.
        if (target > Length) { SeekTo(Length); return false; }
        SeekTo(target);
        return true;
    }

    /// <summary>Skips data sub-blocks until (and past) the empty terminator.</summary>
    public bool SkipSubBlocks()
    {
        int len;
        // Each sub-block is a length byte followed by that many bytes. A zero length ends the
        // chain and returns true, while end of stream or a truncated block returns false.
        while ((len = ReadByte()) > 0)
            if (!Skip(len)) return false;
        return len == 0;
    }

    public void Dispose()
    {
        byte[]? buf = _buf;
        // The field is cleared before the array is returned, so a second Dispose does nothing.
        _buf = null;
        if (buf is not null) Pools<byte>.Pool.Return(buf);
    }

    private bool Fill()
    {
        // Advancing _bufStart by the old length keeps Position unchanged across the refill; a zero
        // read leaves an empty buffer at the same position.
        _bufStart += _len;
        _pos = 0;
        _len = 0;
        int read = _stream.Read(_buf!, 0, _buf!.Length);
        if (read <= 0) return false;
        _len = read;
        return true;
    }
}

/// <summary>Per-image GIF state the static codec reads directly and animation keeps across its enumeration.</summary>
internal sealed class GifState : IReleasableDecoderState
{
    /// <summary>
    /// Canvases above this size are allocated fresh and never enter the spare slot.
    /// </summary>
    internal const int PooledCanvasBytes = 1048576;

    // One spare small canvas is shared between states so repeated animations reuse it.
    private static byte[]? s_spareCanvas;
    /// <summary>
    /// Records whether the current canvas may be handed back to the spare slot on release.
    /// </summary>
    private bool _canvasPooled;

    public int ScreenWidth, ScreenHeight;
    public int BoxX, BoxY, BoxW, BoxH;      // union of frame rectangles (box-level metadata)
    public uint[]? GlobalPalette;
    public GifFrameRecord[] Frames = [];

    // Animation's running canvas state, swapped into the cache under one gate.
    public readonly object Gate = new();
    public int LastDrawn = -1;
    public byte[]? Canvas;                  // ScreenWidth × ScreenHeight indices after the last drawn frame
    public byte[]? Saved;

    ~GifState()
    {
        ReleaseCanvas();
    }

    /// <summary>Returns a cleared canvas of the given size, reusing the shared spare when it fits.</summary>
    public byte[] AcquireCanvas(int bytes)
    {
        if (bytes > PooledCanvasBytes)
        {
            _canvasPooled = false;
            return new byte[bytes];
        }
        _canvasPooled = true;
        // Taking the spare swaps in null atomically, so two states never hold the same array.
        byte[]? canvas = Interlocked.Exchange(ref s_spareCanvas, null);
        // The spare is reused only if it is big enough and at most twice the request; a
        // 1,000,000-byte spare asked for 400,000 bytes is dropped for a new array. The returned
        // array may be longer than requested, and only the requested bytes are cleared.
        if (canvas is null || canvas.Length < bytes || canvas.Length / 2 > bytes)
            canvas = new byte[bytes];
        canvas.AsSpan(0, bytes).Clear();
        return canvas;
    }

    /// <summary>Sets the box to the union of the frame rectangles clipped to the screen.</summary>
    public void ComputeBox()
    {
        int minX = int.MaxValue, minY = int.MaxValue;
        int maxX = 0, maxY = 0;
        foreach (GifFrameRecord frame in Frames)
        {
            // Frames are clipped at the screen's right and bottom. On a 100-wide screen, a frame
            // at X 90 with width 20 counts as 90 to 100, and one at X 120 is skipped.
            int right = Math.Min(frame.X + frame.Width, ScreenWidth);
            int bottom = Math.Min(frame.Y + frame.Height, ScreenHeight);
            if (right <= frame.X || bottom <= frame.Y) continue;
            minX = Math.Min(minX, frame.X);
            minY = Math.Min(minY, frame.Y);
            maxX = Math.Max(maxX, right);
            maxY = Math.Max(maxY, bottom);
        }
        // When no frame lies inside the screen, the box is empty at the origin.
        if (minX == int.MaxValue)
        {
            BoxX = 0;
            BoxY = 0;
            BoxW = 0;
            BoxH = 0;
            return;
        }
        BoxX = minX;
        BoxY = minY;
        BoxW = maxX - minX;
        BoxH = maxY - minY;
    }

    /// <summary>Drops the animation canvas under the gate; the next frame read draws it again.</summary>
    public void ReleaseCached()
    {
        lock (Gate) ReleaseCanvas();
    }

    /// <summary>Drops the animation canvas, handing a small one back as the shared spare.</summary>
    public void ReleaseCanvas()
    {
        byte[]? canvas = Canvas;
        Canvas = null;
        // LastDrawn goes back to -1, matching the absence of a canvas.
        LastDrawn = -1;
        Saved = null;
        // Only a pooled canvas goes back, and only into an empty slot; otherwise it is left to the
        // garbage collector.
        if (canvas is not null && _canvasPooled)
            Interlocked.CompareExchange(ref s_spareCanvas, canvas, null);
    }
}

/// <summary>
/// One image block's rectangle, flags and palette, with the stream offset of its LZW data so the
/// frame can be decoded later by seeking there.
/// </summary>
internal sealed class GifFrameRecord
{
    public int X, Y, Width, Height;
    public bool Interlaced;
    public uint[]? LocalPalette;
    public long DataOffset;                 // image data: min code size then sub-blocks
    public int MinCodeSize;
    // Graphic Control Extension of the block preceding the image block:
    public int TransparentIndex = -1;
    public int Disposal;                    // 0-3, reserved values treated as none
    public int DelayCentiseconds;
}
