/*
 * Serves a decoded image region as a tile-producing graph node, choosing one of three modes at
 * construction from the decoder's capabilities and the region size. Random-access decoders decode
 * each requested tile alone. Other decoders either share one forward streaming pass in _stream, or
 * decode the region once into a TileGrid published in _grid. _gate serializes creating and
 * replacing both, and readers first check them with Volatile.Read. A pass that cannot deliver a
 * tile is dropped and then retried with retention, counted as a miss, or after repeated restarts
 * replaced by a grid.
 */
using System.Threading;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// What a decode is opened from: the image source, its decoder, the probed image info and
/// the decode limits.
/// </summary>
internal sealed class DecodeSession
{
    /// <summary>
    /// Bundles what every decode call needs, so nodes made by region, scale or size pushes share
    /// one source, decoder, probed info and set of limits.
    /// </summary>
    public DecodeSession(ImageSource source, IImageDecoder decoder, ImageInfo info,
                         ImageLimits limits)
    {
        Source = source;
        Decoder = decoder;
        Info = info;
        Limits = limits;
    }

    public ImageSource Source { get; }
    public IImageDecoder Decoder { get; }
    public ImageInfo Info { get; }
    public ImageLimits Limits { get; }
}

/// <summary>
/// A decode (of a crop) as a source node.
///
/// A random-access decoder produces tiles independently and on demand. Other decoders
/// either stream — one forward pass decodes the region top to bottom and hands out tiles
/// as their rows complete — or, for regions below <see cref="StreamingMinBytes"/>,
/// materialize the whole region into a tile grid on first use.
/// </summary>
internal sealed partial class DecodeSourceNode : Node
{
    private readonly DecodeSession _session;
    private readonly int _frame;
    /// <summary>
    /// _scale is the downscale denominator, 1 when there is none; _targetWidth and _targetHeight
    /// stay 0 unless a render size was pushed.
    /// </summary>
    private readonly int _scale;
    private readonly int _targetWidth;
    private readonly int _targetHeight;
    /// <summary>
    /// Frame coordinates at this scale; tile and direct requests are offset by its origin before
    /// decoding.
    /// </summary>
    private readonly ImageRect _region;
    private readonly bool _randomAccess;
    /// <summary>
    /// The modes are exclusive: _randomAccess first, else _streaming, else materialized; both flags
    /// are fixed at construction.
    /// </summary>
    private readonly bool _streaming;

    // Lazily materialized state — guarded by _gate.
    private TileGrid _grid;
    private StreamingSessionHandle _stream; // the current decode pass over this source
    /// <summary>
    /// Counts failed passes that were neither retained nor recorded as misses; Recover materializes
    /// once it exceeds MaxRestarts.
    /// </summary>
    private int _restarts;
    private int _directPulled; // a non-streaming source decodes into one destination, once
    /// <summary>
    /// Set by Recover after a failed retaining request and read when CurrentSession starts a pass;
    /// BeginForwardPass and ReleaseDecoded clear it.
    /// </summary>
    private bool _retainNext; // the next pass should retain its tiles

    // Regions smaller than this materialize instead of streaming.
    public static long StreamingMinBytes { get; set; } = 16_777_216;

    // Largest region a streaming pass may retain whole (see CanRetain).
    public static long RetainLimitBytes { get; set; } = 134_217_728;

    // Decode restarts allowed before the source materializes.
    public const int MaxRestarts = 2;

    /// <summary>
    /// Guards _grid, _stream, _restarts and _retainNext; _directPulled is claimed with Interlocked
    /// instead.
    /// </summary>
    private readonly object _gate = new();

    private DecodeSourceNode(DecodeSession session, int frame, int scale, ImageRect region, int unused,
                             int targetWidth, int targetHeight)
        : base(
            region.Width,
            region.Height,
            session.Info.Frames[frame].Format,
            new OpDescriptor("decode",
                new OpParameter("format", session.Info.Format.Name),
                new OpParameter("frame", (long)frame),
                new OpParameter("scale", (long)scale),
                new OpParameter("target_width", (long)targetWidth),
                new OpParameter("target_height", (long)targetHeight),
                new OpParameter("x", (long)region.X),
                new OpParameter("y", (long)region.Y),
                new OpParameter("width", (long)region.Width),
                new OpParameter("height", (long)region.Height)),
            Array.Empty<Node>())
    {
        _session = session;
        _frame = frame;
        _scale = scale;
        _targetWidth = targetWidth;
        _targetHeight = targetHeight;
        _region = region;
        var region2 = _region;
        var cap = session.Decoder.Capabilities;
        _randomAccess = (cap & DecoderCapabilities.RandomAccess) == DecoderCapabilities.RandomAccess;
        // Only progressive decodes of at least StreamingMinBytes stream; smaller regions
        // materialize into a grid. Streaming is off in the browser.
        bool big = (long)region2.Width * region2.Height * Format.BytesPerPixel >= StreamingMinBytes;
        // Example at 4 bytes per pixel: a 2048×2048 region is 16,777,216 bytes, exactly the
        // default threshold, so it streams, while 2048×2047 materializes. The long multiply keeps
        // large regions from overflowing int.
        _streaming = !_randomAccess && !OperatingSystem.IsBrowser() && big;
    }

    /// <summary>
    /// Only random-access tiles are cacheable, and not when the decoder is an ICheapTileDecoder;
    /// streamed and materialized tiles never are.
    /// </summary>
    public override bool Cacheable => _randomAccess && _session.Decoder is not ICheapTileDecoder;

    public override bool Streaming => _streaming;

    public bool IsStreamingDecode => _streaming;

    /// <summary>True when the current pass retains its whole region.</summary>
    public bool Retaining => Volatile.Read(ref _stream)?.Session.Retaining ?? false;

    /// <summary>
    /// Example at 4 bytes per pixel: 8192×4096 is 134,217,728 bytes, exactly the default limit, so
    /// such a region may still be retained.
    /// </summary>
    private bool CanRetain => (long)Width * Height * Format.BytesPerPixel <= RetainLimitBytes;

    /// <summary>A forward traversal is about to start: drop a pass that neither retains its
    /// tiles nor holds the top tile.</summary>
    public void BeginForwardPass()
    {
        lock (_gate)
        {
            // Once a grid exists, the pass is left alone. Otherwise a pass that neither retains
            // tiles nor holds the top tile is disposed, so the traversal's first tile request
            // starts a new pass at that tile's row.
            if (_grid == null && _stream != null && !_stream.Session.Retaining && !_stream.Session.HoldsTop)
            {
                _stream.Dispose();
                _stream = null;
            }

            // Retention requested by an earlier failure does not carry into the new traversal.
            _retainNext = false;
        }
    }

    /// <summary>
    /// Drops the decoded pixels: the streaming pass, any materialized grid and the decoder's
    /// shared cached state.
    /// </summary>
    public void ReleaseDecoded()
    {
        lock (_gate)
        {
            _stream?.Dispose();
            _stream = null;
            _retainNext = false;
        }
        // Runs after the lock is left; ReleaseMaterialized takes _gate itself and releases tiles
        // outside it.
        ReleaseMaterialized();
    }

    private bool SupportsRegion => (_session.Decoder.Capabilities & DecoderCapabilities.Region) != 0;

    private bool SupportsScale => (_session.Decoder.Capabilities & DecoderCapabilities.Scale) != 0;

    private bool SupportsRenderAtSize => _randomAccess && (_session.Decoder.Capabilities & DecoderCapabilities.RenderAtSize) != 0;

    private bool IsFull => _region == FullRegion(_session, _frame, _scale, _targetWidth, _targetHeight);

    private DecodeRequest Request(ImageRect region) => new(region, _scale, _targetWidth, _targetHeight);

    /// <summary>Fused region push (crop-into-decode): allowed while not yet decoded.</summary>
    public DecodeSourceNode? TryPushRegion(ImageRect rect)
    {
        if (!SupportsRegion || Volatile.Read(ref _grid) != null)
        {
            return null;
        }

        // rect is relative to this node's region, so it is shifted into frame coordinates; for a
        // node at (100, 50), the rect (10, 10, 20, 20) becomes (110, 60, 20, 20).
        var sub = rect.Offset(_region.X, _region.Y);
        return new DecodeSourceNode(_session, _frame, _scale, sub, 0, _targetWidth, _targetHeight);
    }

    /// <summary>Fused downscale: a denominator of 2, 4 or 8 folds into a full, not yet decoded
    /// source while the combined scale stays at most 8.</summary>
    public DecodeSourceNode? TryPushScale(int denominator)
    {
        // Example: a source at scale 2 accepts denominator 4 (combined 8) but not 8 (combined 16),
        // and a denominator such as 3 is refused outright.
        int combined = _scale * denominator;
        if (!SupportsScale || !IsFull || Volatile.Read(ref _grid) != null || denominator is not (2 or 4 or 8) ||
            combined > 8)
        {
            return null;
        }

        return new DecodeSourceNode(_session, _frame, combined);
    }

    /// <summary>Fused render size (decode straight at the output dimensions):
    /// allowed for a full, unscaled source that is not yet decoded.</summary>
    public DecodeSourceNode? TryPushRenderSize(int width, int height)
    {
        // Only a full, unscaled frame with no render size yet and a positive target qualifies; the
        // new node's region becomes the full target rectangle.
        if (!SupportsRenderAtSize || !IsFull || _scale != 1 || _targetWidth != 0 ||
            Volatile.Read(ref _grid) != null || width < 1 || height < 1)
        {
            return null;
        }

        return new DecodeSourceNode(_session, _frame, 1,
            FullRegion(_session, _frame, 1, width, height), 0, width, height);
    }

    /// <summary>
    /// Checks that the region decodes completely. Random-access and streaming sources discard the
    /// rows and compare only their count. A materialized source builds and keeps its grid, whose
    /// decode runs the same check.
    /// </summary>
    public void Validate(CancellationToken cancellationToken)
    {
        if (_randomAccess || _streaming)
        {
            // No pixel storage: the decode only counts the rows it delivers.
            using var src = _session.Source.Open();
            var sink = new NullRowSink(Width, Height, Format);
            _session.Decoder.DecodeFrame(src, _session.Info, _frame, Request(RequestRegion()), sink,
                _session.Limits, cancellationToken);
            CheckComplete(sink.RowsWritten, Height);
            return;
        }

        EnsureGrid(cancellationToken);
    }

    public override bool TryReadDirect(Span<byte> destination, PixelFormat destinationFormat, int degree,
                                       CancellationToken cancellationToken) =>
        TryDecodeInto(destination, destinationFormat, null, degree, cancellationToken);

    /// <summary>
    /// Returns true only when this call decoded the whole region into destination, passing each row
    /// through stage when one is given, at the given degree.
    /// </summary>
    public bool TryDecodeInto(Span<byte> destination, PixelFormat destinationFormat, IRowStage? stage,
                              int degree, CancellationToken cancellationToken)
    {
        if (_randomAccess)
        {
            // The random-access direct path cannot apply a row stage.
            return stage == null && TryDecodeRandomAccessInto(destination, destinationFormat, degree, cancellationToken);
        }

        // Once materialized, the grid serves the pixels.
        if (Volatile.Read(ref _grid) != null)
        {
            return false;
        }

        // A non-streaming source decodes straight into a destination only once.
        if (!_streaming && Interlocked.Exchange(ref _directPulled, 1) != 0)
        {
            // Interlocked.Exchange lets exactly one caller, even under concurrency, claim a
            // non-streaming source's one direct decode; later callers get false.
            return false;
        }

        // No conversion kernel is fetched when destination already has the sink's output format:
        // the stage's OutputFormat, or the node's Format when there is no stage.
        var converter = destinationFormat == (stage?.OutputFormat ?? Format)
            ? null : KernelRegistry.Get<ConvertRowKernel>("convert", Backend.Cpu);
        using var src = _session.Source.Open();
        PinnedDestination.Run(destination, 0, (pinned, _) =>
        {
            var sink = new DirectRowSink(pinned, Width, Height, Format, destinationFormat, converter, stage, degree);
            try
            {
                _session.Decoder.DecodeFrame(src, _session.Info, _frame, Request(RequestRegion()), sink, _session.Limits, cancellationToken);
                // Finish runs before the row count is compared, so the sink completes even for a
                // short decode.
                sink.Finish();
            }
            catch
            {
                // Never leave the sink live once the destination's pin scope has ended.
                sink.Abandon();
                throw;
            }

            // A row count other than Height throws here, so true is only returned for a complete
            // image.
            CheckComplete(sink.RowsWritten, Height);
        });
        return true;
    }

    private bool TryDecodeRandomAccessInto(Span<byte> destination, PixelFormat destinationFormat,
                                           int degree, CancellationToken cancellationToken)
    {
        // Only a whole, unscaled frame without a render size uses the decoder's direct path, and
        // destination must hold Width·Height pixels; for example, 100×100 at 4 bytes needs at
        // least 40,000 bytes.
        if (_session.Decoder is not IDirectFrameDecoder direct || !IsFull || _scale != 1 ||
            _targetWidth != 0 || destination.Length < (long)Width * Height * destinationFormat.BytesPerPixel)
        {
            return false;
        }

        var converter = destinationFormat == Format
            ? null : KernelRegistry.Get<ConvertRowKernel>("convert", Backend.Cpu);
        var done = false;
        PinnedDestination.Run(destination, 0,
            (pinned, _) => done = direct.TryDecodeInto(_session.Source.Open, _session.Info, _frame,
                pinned, destinationFormat, converter, degree, _session.Limits, cancellationToken));
        return done;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // Dispatches on the mode fixed at construction: per-tile decode, streaming pass or grid.
        if (_randomAccess)
        {
            return DecodeOneTile(tx, ty, context);
        }

        if (_streaming)
        {
            return StreamTile(tx, ty, context);
        }

        // Materialized sources serve tiles from the grid.
        return GridTile(tx, ty, context.CancellationToken);
    }

    /// <summary>
    /// Scaled, resized or cropped decodes are pipeline-private; only the unscaled full frame is
    /// not.
    /// </summary>
    protected override bool PipelinePrivate => _scale > 1 || _targetWidth > 0 || !IsFull;

    protected override void ReleaseShared()
    {
        // Release the decoder's shared cached state for random-access sources.
        if (_randomAccess && _session.Info.DecoderState is IReleasableDecoderState state)
        {
            state.ReleaseCached();
        }
    }

    protected override void ReleaseMaterialized()
    {
        ReleaseShared();
        TileGrid grid;
        lock (_gate)
        {
            // The grid is detached under the lock, but its tiles are released outside it; GridTile
            // callers then see null and materialize again, and TryRetain rejects leases on
            // released tiles.
            grid = _grid;
            _grid = null;
        }

        if (grid == null)
        {
            return;
        }

        foreach (var tile in grid.Tiles)
        {
            // Release() drops the grid's one holder reference; do not Dispose() first.
            tile?.Release();
        }
    }

    /// <summary>
    /// Materialized-path tile access. A grid dropped meanwhile cannot lease its tiles, so a
    /// rejected lease re-acquires the grid rather than returning a released tile.
    /// </summary>
    private Tile GridTile(int tx, int ty, CancellationToken cancellationToken)
    {
        TileGrid grid;
        do
        {
            // If TryRetain fails because the grid was released meanwhile, the loop asks EnsureGrid
            // again, which decodes a fresh grid once _grid is null. The returned tile carries the
            // reference taken by TryRetain, and the caller owns it.
            grid = EnsureGrid(cancellationToken);
        }
        while (!grid.Tiles[ty * grid.TilesX + tx].TryRetain());

        return grid.Tiles[ty * grid.TilesX + tx];
    }

    private static ImageRect FullRegion(DecodeSession session, int frame, int scale, int targetWidth, int targetHeight)
    {
        if (targetWidth > 0)
        {
            return new ImageRect(0, 0, targetWidth, targetHeight);
        }

        var fi = session.Info.Frames[frame];
        // Ceiling division keeps partial blocks: a frame 1001 pixels wide at scale 4 is (1001 +
        // 3)/4 = 251 wide.
        return new ImageRect(0, 0, (fi.Width + scale - 1) / scale, (fi.Height + scale - 1) / scale);
    }

    /// <summary>
    /// Rejects a decode that did not deliver exactly the expected number of rows, so truncated
    /// data never reads as a valid image.
    /// </summary>
    private static void CheckComplete(int delivered, int expected)
    {
        // Both too few and too many rows are rejected.
        if (delivered != expected)
        {
            throw new ImageFormatException($"Image data ended after {delivered} of {expected} rows.");
        }
    }

    /// <summary>
    /// Without region support, the request covers (0, 0, Width, Height).
    /// </summary>
    private ImageRect RequestRegion() => SupportsRegion ? _region : new ImageRect(0, 0, Width, Height);

    private Tile DecodeOneTile(int tx, int ty, RenderContext context)
    {
        var tileRect = TileRect(tx, ty);
        var tile = Tile.Rent(Tile.ByteSize(Format), false);
        try
        {
            // Each tile opens its own source stream and sends its own decode request, so tiles
            // decode independently.
            using var src = _session.Source.Open();
            var sink = new TileRowSink(tile, tileRect.Width, tileRect.Height, Format);
            // tileRect is relative to this node, so it is offset by the region origin into frame
            // coordinates.
            _session.Decoder.DecodeFrame(src, _session.Info, _frame, Request(tileRect.Offset(_region.X, _region.Y)), sink, _session.Limits, context.CancellationToken);
            CheckComplete(sink.RowsWritten, tileRect.Height);
            return tile;
        }
        catch
        {
            // Any failure, including the row-count check, releases the rented tile; on success the
            // caller owns it.
            tile.Release();
            throw;
        }
    }

    /// <summary>The progressive path: tiles come from a forward streaming pass.</summary>
    private Tile StreamTile(int tx, int ty, RenderContext context)
    {
        while (true)
        {
            // Retention needs the context to allow it, the region to fit RetainLimitBytes, and
            // either no miss counter or one already at 2 or more; with the counter at 1, the pass
            // does not retain.
            bool retain = context.RetainDecode && CanRetain && (context.Misses == null || context.Misses.Count >= 2);
            // Materialized meanwhile: serve from the grid.
            if (Volatile.Read(ref _grid) != null)
            {
                return GridTile(tx, ty, context.CancellationToken);
            }
            // A pass started here begins at row ty.
            var current = CurrentSession(ty, retain);
            if (current == null)
            {
                // A grid was published meanwhile; the check above serves it.
                continue;
            }

            var tile = current.Session.TryGetTile(tx, ty, context.CancellationToken);
            if (tile != null)
            {
                return tile;
            }

            // The pass cannot produce this tile any more: recover and retry.
            Recover(current, retain, context);
        }
    }

    /// <summary>The current pass, starting one at <paramref name="startBand"/> when there is
    /// none; null when a grid has been materialized.</summary>
    private StreamingSessionHandle? CurrentSession(int startBand, bool retain)
    {
        // Fast path without the lock; the locked path re-checks _grid and _stream so only one pass
        // starts.
        var existing = Volatile.Read(ref _stream);
        if (existing != null)
        {
            return existing;
        }

        lock (_gate)
        {
            if (_grid != null)
            {
                return null;
            }

            // A new pass retains only when this caller wants retention and Recover has requested
            // it through _retainNext.
            return _stream ??= StartPass(startBand, retain && _retainNext);
        }
    }

    private StreamingSessionHandle StartPass(int startBand, bool retain) =>
        new(new StreamingSession(_session, _frame, _scale, RequestRegion(), Width, Height, Format, startBand, retain));

    /// <summary>Drops a pass that failed to produce a tile. The next pass retains its tiles,
    /// or the miss is counted, or — after more than <see cref="MaxRestarts"/> restarts — the
    /// source materializes into a grid.</summary>
    private void Recover(StreamingSessionHandle failed, bool retain, RenderContext context)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_stream, failed))
            {
                // Another caller already recovered this pass.
                return;
            }

            // Clearing _stream under the lock makes the next CurrentSession start a fresh pass.
            failed.Dispose();
            _stream = null;
            // Escalation: a retaining caller asks for a retaining pass; otherwise a miss is
            // recorded while the region could be retained; only otherwise does a restart count.
            // With MaxRestarts at 2, the third such restart materializes.
            if (retain)
            {
                _retainNext = true;
            }
            else if (context.Misses != null && CanRetain)
            {
                context.Misses.Add();
            }
            else if (++_restarts > MaxRestarts)
            {
                // Restarts exhausted: materialize now; the next tile read serves from the grid.
                MaterializeLocked(context.CancellationToken);
            }
        }
    }

    private TileGrid EnsureGrid(CancellationToken cancellationToken)
    {
        // Double-checked: a published grid is returned without locking; otherwise
        // MaterializeLocked checks again under _gate.
        var existing = Volatile.Read(ref _grid);
        if (existing != null)
        {
            return existing;
        }

        lock (_gate)
        {
            return MaterializeLocked(cancellationToken);
        }
    }

    /// <summary>Decode the whole region into a fresh grid and publish it only after the
    /// decode delivered every row.</summary>
    private TileGrid MaterializeLocked(CancellationToken cancellationToken)
    {
        // Callers hold _gate; this check lets a caller that waited on the lock reuse the grid the
        // previous holder built.
        if (_grid != null)
        {
            return _grid;
        }

        cancellationToken.ThrowIfCancellationRequested();

        using var src = _session.Source.Open();
        // The grid stays local until the row check passes, so a failed decode leaves _grid null
        // and a later call decodes again.
        var grid = new TileGrid(Width, Height, Format);
        try
        {
            using var sink = new StripToTileBuffer(grid);
            _session.Decoder.DecodeFrame(src, _session.Info, _frame, Request(RequestRegion()), sink, _session.Limits, cancellationToken);
            // A truncated stream fails here, never as a committed grid.
            CheckComplete(sink.RowsWritten, Height);
        }
        catch
        {
            // The unpublished grid's tiles are released before the failure propagates.
            grid.ReleaseAll();
            throw;
        }
        // No streaming pass may trail a complete materialized grid.
        _stream?.Dispose();
        _stream = null;
        // Volatile.Write publishes the fully built grid, so lock-free readers that see it also see
        // its filled tiles.
        Volatile.Write(ref _grid, grid);
        return grid;
    }
}
