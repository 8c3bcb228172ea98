/*
 * Runs one frame's decode on a dedicated background thread and serves the output band by band. The
 * thread feeds a StripToTileBuffer whose receiver is this session, so each finished 128-row band
 * arrives in Accept as a row of tiles. Accept and TryGetTile meet under _gate: a request raises
 * _maxRequested, which evicts trailing bands and lets the decoder move on, while Accept blocks the
 * decoder once it is more than Ahead band past the highest request. A decode failure is captured
 * and rethrown on the next requesting thread. Abort, called directly or through
 * StreamingSessionHandle, releases buffered bands and makes the next Accept cancel the decode.
 */
using System.Runtime.ExceptionServices;

namespace OneImage;

/// <summary>
/// Row-sequential decode behind a bounded band window: the session
/// decodes on its own thread through a <see cref="StripToTileBuffer"/>, so a tall image never
/// materializes whole. A request for band N blocks (bounded by its own
/// cancellation) while the thread decodes rows; published bands wait in a window of
/// <see cref="Keep"/> bands behind the requested one plus <see cref="Ahead"/> band of
/// read-ahead, and eviction releases whole row tiles (holders keep theirs).
/// </summary>
internal sealed class StreamingSession : ITileRowReceiver
{
    /// <summary>Published row bands retained behind the highest requested row.</summary>
    public const int Keep = 4;

    /// <summary>Row bands the thread decodes past the highest request (read-ahead).</summary>
    public const int Ahead = 1;

    private readonly DecodeSession _decode;
    private readonly int _frame, _scale;
    private readonly ImageRect _request;
    private readonly int _width, _height;
    private readonly PixelFormat _format;
    private readonly object _gate = new();
    /// <summary>
    /// Published bands keyed by tile row. Each array holds the reference every tile was born with,
    /// which is released on eviction or abort.
    /// </summary>
    private readonly Dictionary<int, Tile[]> _rows = new();
    private readonly int _tilesY;

    // State below is guarded by _gate.
    private readonly bool _retain;   // nothing is evicted: row 0 stays in the window
    /// <summary>
    /// Initialized to startBand and then compared against tile-row indices by Accept and
    /// EvictLocked.
    /// </summary>
    private int _maxRequested;
    /// <summary>
    /// The lowest band index that EvictLocked has not yet passed; HoldsTop reads 0 as nothing
    /// evicted.
    /// </summary>
    private int _lowest;
    private readonly int _startBand;   // the band the first request asked for
    private int _nextPublish;        // the thread's position: the next row band it will deliver
    private volatile bool _aborted;
    private ExceptionDispatchInfo? _fault;

    public StreamingSession(DecodeSession decode, int frame, int scale, ImageRect request,
        int width, int height, PixelFormat format, int startBand, bool retain = false)
    {
        _retain = retain;
        _decode = decode; _frame = frame; _scale = scale; _request = request;
        _width = width; _height = height; _format = format;
        // Ceiling division by 128: a height of 300 gives (300 + 127) >> 7 = 3 bands.
        _tilesY = (height + Tile.Size - 1) >> 7;
        _maxRequested = startBand;
        _startBand = startBand;
        // Counted before the thread starts, and Run's finally decrements it however the decode
        // ends.
        Interlocked.Increment(ref s_liveThreads);
        new Thread(Run) { IsBackground = true, Name = "OneImage sequential decode" }.Start();
    }

    /// <summary>True once this session retains its window: it never evicts row 0.</summary>
    public bool Retaining => _retain;

    /// <summary>
    /// True while this session still holds row 0: not aborted, its decode began at the frame's
    /// first row, and nothing has been evicted yet.
    /// </summary>
    public bool HoldsTop
    {
        get { lock (_gate) return !_aborted && _startBand == 0 && _lowest == 0; }
    }

    private static int s_liveThreads;

    /// <summary>Decode threads currently alive (operational gauge: each holds an open source stream).</summary>
    public static int LiveThreads => Volatile.Read(ref s_liveThreads);

    /// <summary>
    /// Returns one tile of band <paramref name="ty"/>, retained for the caller (release
    /// with <see cref="Tile.Release"/>), or <c>null</c> if <paramref name="ty"/> lies
    /// before the window or the session was aborted; blocks while the thread has not produced it yet.
    /// </summary>
    public Tile? TryGetTile(int tx, int ty, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            while (true)
            {
                // A published band is still served after a fault has been recorded. The retained
                // tile outlives any later eviction until the caller releases it.
                if (_rows.TryGetValue(ty, out var row)) return row[tx].Retain();
                if (_aborted) return null;
                // A band below the thread's position that is missing from _rows was either evicted
                // or released at once by Accept, so it will never be produced again.
                if (ty < _nextPublish) return null;       // evicted: out of the window
                _fault?.Throw();

                // Raising the highest request moves the window: trailing bands are evicted, and a
                // decoder blocked in Accept is woken to recheck its limit.
                if (ty > _maxRequested)
                {
                    _maxRequested = ty;
                    EvictLocked();
                    Monitor.PulseAll(_gate);              // the thread may resume
                }
                cancellationToken.ThrowIfCancellationRequested();
                // The 50 ms timeout bounds how long a cancellation can go unnoticed, because
                // cancelling the token does not pulse the monitor.
                Monitor.Wait(_gate, millisecondsTimeout: 50);
            }
        }
    }

    /// <summary>Stops the decode thread and frees every buffered band (holders retaining tiles keep theirs).</summary>
    public void Abort()
    {
        lock (_gate)
        {
            // Returning early here makes Abort safe to call more than once, from Dispose and from
            // the finalizer.
            if (_aborted) return;
            _aborted = true;
            foreach (var row in _rows.Values) ReleaseAll(row);
            _rows.Clear();
            // Wakes a decoder waiting in Accept so that it throws OperationCanceledException, and
            // wakes requesters so that they return null.
            Monitor.PulseAll(_gate);
        }
    }

    void ITileRowReceiver.Accept(int ty, Tile[] tiles)
    {
        lock (_gate)
        {
            while (true)
            {
                if (_aborted)
                {
                    ReleaseAll(tiles);
                    throw new OperationCanceledException();
                }
                // Example with _maxRequested 10 and Keep 4: bands below 6 are released at once,
                // bands up to 11 are stored, and band 12 waits.
                if (!_retain && ty < _maxRequested - Keep)
                {
                    // Already behind the window's floor: released at once, never resident.
                    ReleaseAll(tiles);
                    // _nextPublish still advances, so TryGetTile reports the skipped band as out
                    // of the window instead of waiting for it.
                    _nextPublish = ty + 1;
                    return;
                }
                if (ty <= _maxRequested + Ahead)
                {
                    _rows[ty] = tiles;
                    _nextPublish = ty + 1;
                    Monitor.PulseAll(_gate);
                    return;
                }
                // This wait has no timeout. Only a higher request or Abort, both of which pulse
                // _gate, lets the decoder continue.
                Monitor.Wait(_gate);                      // back-pressure until the window advances
            }
        }
    }

    private static void ReleaseAll(Tile[] row)
    {
        foreach (var tile in row) tile.Release();
    }

    /// <summary>Releases whole row tiles trailing <c>_maxRequested - Keep</c> (lock held; <c>_retain</c> pins row 0).</summary>
    private void EvictLocked()
    {
        // A retaining session keeps every band, so its memory grows with the image.
        if (_retain) return;
        int floor = _maxRequested - Keep;
        // Also capped at _tilesY, so a request far past the last band does not advance _lowest
        // beyond the frame's bands.
        while (_lowest < floor && _lowest < _tilesY)
        {
            if (_rows.Remove(_lowest, out var row)) ReleaseAll(row);
            _lowest++;
        }
    }

    private void Run()
    {
        try
        {
            // The stream and the staging buffer are disposed when the decode ends. Committed tiles
            // stay with _rows or with their holders.
            using var stream = _decode.Source.Open();
            using var buffer = new StripToTileBuffer(_width, _height, _format, this);
            // Passes CancellationToken.None because stopping comes from Accept throwing after
            // Abort, not from a token.
            _decode.Decoder.DecodeFrame(stream, _decode.Info, _frame,
                new DecodeRequest(_request, _scale), buffer, _decode.Limits, CancellationToken.None);
            // A decoder that returns early without an error still faults the session, so a
            // truncated image is never served as complete.
            if (buffer.RowsWritten != _height)
                throw new ImageFormatException($"Image data ended after {buffer.RowsWritten} of {_height} rows.");
        }
        catch (OperationCanceledException) when (_aborted)
        {
            // The window dropped this session mid-flight: its decode is cancelled by design.
        }
        catch (Exception error)
        {
            lock (_gate)
            {
                // An error raised after Abort is dropped. Otherwise the next TryGetTile rethrows
                // it with its original stack, and PulseAll wakes waiting requesters so they see
                // it.
                if (!_aborted) _fault = ExceptionDispatchInfo.Capture(error);   // surfaces on the requester thread
                Monitor.PulseAll(_gate);
            }
        }
        finally
        {
            Interlocked.Decrement(ref s_liveThreads);
        }
    }
}

/// <summary>
/// Pins a <see cref="StreamingSession"/> to a handle: the session's decode
/// thread and its buffered row bands live until the handle is disposed or finalized. Holders
/// of individual tiles keep theirs (tile refcount rules) — disposal stops the thread and
/// frees the window only.
/// </summary>
internal sealed class StreamingSessionHandle(StreamingSession session) : IDisposable
{
    public StreamingSession Session { get; } = session;

    /// <summary>Aborts the session: stops its decode thread and releases its row buffers.</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Finalizer backstop: a handle that leaked still stops its session at collection.</summary>
    ~StreamingSessionHandle() => Dispose(false);

    /// <summary>
    /// The disposing flag is not used; Abort takes only the session's own lock and releases tiles,
    /// whichever path calls it.
    /// </summary>
    private void Dispose(bool disposing) => Session.Abort();
}
