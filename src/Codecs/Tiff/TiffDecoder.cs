/*
 * Reads a TIFF's directory chain once into per-page frame descriptions, then decodes pixel regions
 * from them on later calls. ReadInfo walks the directories from the first offset. It rejects loops
 * and enforces page, pixel and table-memory limits, then stores the open file and the parsed
 * frames in a TiffImageState carried inside the returned ImageInfo. DecodeFrame points that file
 * at the caller's stream and converts a region band by band into a row sink. It takes units from
 * the shared block cache or, for large regions, decodes each unit once per block row and holds it.
 * TryDecodeInto splits a whole frame into units and fills a pinned buffer, each parallel worker
 * opening its own stream, and both decode paths count their work in the state's BlocksDecoded.
 */
using System.Buffers;
using System.Collections.Concurrent;
using OneImage.Kernels;

namespace OneImage.Codecs.Tiff;

/// <summary>
/// TIFF decoder. Opens lazily: the header and IFD chain are read,
/// then block data is decoded on demand against a bounded cache. Parallel region reads take one
/// source per worker (<see cref="TryDecodeInto"/>).
/// </summary>
internal sealed class TiffDecoder(TiffFormat format) : IImageDecoder, IDirectFrameDecoder
{
    /// <summary>Budget for the strip and tile tables kept across all directories; enforced unless the metadata limit is unbounded.</summary>
    private const long MaxRetainedBytes = 128L << 20;

    public DecoderCapabilities Capabilities => DecoderCapabilities.RandomAccess;

    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(limits);
        var file = TiffFile.Open(source, limits);
        var frames = new List<TiffFrame>();
        var infos = new List<FrameInfo>();
        // Offsets already read; a next pointer leading back to one of them would otherwise make
        // the walk loop forever.
        var visited = new HashSet<long>();
        ImageMetadata? metadata = null;
        // A next offset of 0 ends the chain; total sums pixels over all pages and retained sums
        // strip and tile table bytes.
        long next = file.FirstIfd, total = 0, retained = 0;
        while (next != 0)
        {
            if (!visited.Add(next)) throw new ImageFormatException("The TIFF directory chain contains a loop.");
            if (frames.Count >= limits.MaxFrames)
                throw new ImageLimitException($"The TIFF has more than {limits.MaxFrames} pages.");
            // Reads the entries at this offset and replaces next with the offset of the following
            // directory.
            var entries = file.ReadIfd(next, out next);
            var frame = TiffFrame.Parse(file, entries, limits);
            // Widened to long before multiplying, since a 65535 × 65535 page is 4,294,836,225
            // pixels, beyond int.
            total += (long)frame.Width * frame.Height;
            if (total > limits.MaxTotalPixels)
                throw new ImageLimitException($"Total pixel count exceeds the limit of {limits.MaxTotalPixels}.");
            retained += frame.RetainedBytes;
            // The 128 MiB table budget is waived only when MaxMetadataBytes is long.MaxValue.
            if (retained > MaxRetainedBytes && limits.MaxMetadataBytes != long.MaxValue)
                throw new ImageLimitException(
                    "The TIFF directories hold more strip tables than the decoder will keep in memory.");
            // Metadata comes from the first directory only; later pages add just their size and
            // format.
            if (frames.Count == 0) metadata = TiffMetadataIo.Read(file, entries, limits);
            frames.Add(frame);
            infos.Add(new FrameInfo(frame.Width, frame.Height, frame.Format, default));
        }
        if (frames.Count == 0) throw new ImageFormatException("The TIFF has no image directory.");
        return new ImageInfo(format, infos, 0, metadata, new TiffImageState(file, [.. frames]));
    }

    /// <summary>Regions of at least this many pixels read through held unit rows instead of the block cache; also the byte budget of one row band.</summary>
    private const long DirectReadPixels = 1L << 20;

    /// <summary>A worker keeps at most this many bytes of decoded unit rows (planes × units across): one small-tile row of a very wide image must not pin tens of megabytes.</summary>
    private const long MaxDirectRowBytes = 64L << 20;

    /// <summary>The largest decoded unit (all planes together) a worker may hold while filling a pinned region.</summary>
    private const long MaxDirectUnitBytes = 16L << 20;

    public void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(limits);
        if (info.DecoderState is not TiffImageState state)
            throw new ArgumentException("The image info was not produced by the TIFF decoder.", nameof(info));
        if ((uint)frameIndex >= (uint)state.Frames.Length)
            throw new ArgumentOutOfRangeException(nameof(frameIndex));
        var f = state.Frames[frameIndex];
        var region = request.Region;
        // Rejects scaling and any region outside the frame, and requires the sink to match the
        // region size and the frame's pixel format exactly, so no format conversion happens here.
        if (request.ScaleDenominator != 1 || region.X < 0 || region.Y < 0 || region.Width < 0 ||
            region.Height < 0 || region.Right > f.Width || region.Bottom > f.Height ||
            sink.Width != region.Width || sink.Height != region.Height || sink.Format != f.Format)
            throw new ArgumentException("The request does not fit the frame or the sink.", nameof(request));
        // An empty region writes nothing and never touches the stream.
        if (region.Width == 0 || region.Height == 0) return;
        var file = state.File.Rebind(source);
        int dstBpp = f.Format.BytesPerPixel;
        int dstRow = checked(region.Width * dstBpp);
        // Rows per batch aim at about 1 MiB of destination: a 4000-pixel Rgba8 row is 16000 bytes,
        // giving 65 rows; a 300-byte row would give 3495, clamped to 128.
        int band = Math.Clamp((int)(DirectReadPixels / Math.Max(dstRow, 1)), 1, 128);
        byte[] rows = Pools<byte>.Pool.Rent(checked(dstRow * Math.Min(band, region.Height)));
        try
        {
            int rowBytes = (int)f.BlockRowBytes;
            // Unit rows and columns the region touches; with BlockHeight 256, region rows 300 to
            // 899 give bandA 1 and bandB 3.
            int bandA = region.Y / f.BlockHeight, bandB = (region.Bottom - 1) / f.BlockHeight;
            int colA = region.X / f.BlockWidth, colB = (region.Right - 1) / f.BlockWidth;
            int held = checked((colB - colA + 1) * f.Planes);
            long heldBytes = (long)held * f.BlockHeight * rowBytes;
            // Direct mode needs a region of at least 1 Mi pixels whose held units (one per touched
            // column and plane, a full unit row each) fit in 64 MiB; otherwise units come from the
            // cache.
            bool direct = (long)region.Width * region.Height >= DirectReadPixels &&
                          heldBytes <= MaxDirectRowBytes;
            var units = direct ? new byte[held][] : [];
            try
            {
                for (int band0 = bandA; band0 <= bandB; band0++)
                {
                    int unitY = band0 * f.BlockHeight;
                    // Clips the band to the region and to the image height, since the last unit
                    // row can extend past Height.
                    int top = Math.Max(region.Y, unitY), bottom = Math.Min(region.Bottom, Math.Min(unitY + f.BlockHeight, f.Height));
                    // ReleaseHeld also nulls every slot, so the ??= below decodes the new band's
                    // units instead of reusing the old ones.
                    if (direct) ReleaseHeld(units); // direct rows are only valid until their band ends
                    int row = top;
                    while (row < bottom)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The last batch of a band may be shorter than band.
                        int n = Math.Min(band, bottom - row);
                        for (int colIndex = colA; colIndex <= colB; colIndex++)
                        {
                            int unitX = colIndex * f.BlockWidth;
                            int left = Math.Max(region.X, unitX), right = Math.Min(region.Right, Math.Min(unitX + f.BlockWidth, f.Width));
                            for (int plane = 0; plane < f.Planes; plane++)
                            {
                                // Units are numbered plane-major, then row, then column: with
                                // BlocksAcross 4 and BlocksPerPlane 12, plane 1, band 2, column 3
                                // is unit 23.
                                int i = plane * f.BlocksPerPlane + band0 * f.BlocksAcross + colIndex;
                                byte[] raw;
                                TiffBlock? block;
                                if (direct)
                                {
                                    int held_ = (colIndex - colA) * f.Planes + plane;
                                    // Each held unit is decoded once per band and reused by every
                                    // later batch of that band.
                                    raw = units[held_] ??= DecodeDirect(state, file, f, i, limits, cancellationToken); block = null;
                                }
                                else { block = GetBlock(state, file, f, frameIndex, i, limits, cancellationToken); raw = block.Data; }
                                try
                                {
                                    for (int j = 0; j < n; j++)
                                    {
                                        // Units store rows at a fixed stride of BlockRowBytes, so
                                        // destination row row + j maps to unit row row + j −
                                        // unitY.
                                        var source_ = raw.AsSpan((row + j - unitY) * rowBytes, rowBytes);
                                        // Offsets into the batch row by this unit's horizontal
                                        // start within the region; every plane converts into the
                                        // same span, with the plane index passed to the converter.
                                        var dest = rows.AsSpan(j * dstRow + (left - region.X) * dstBpp);
                                        f.Converter.ConvertRow(source_, plane, left - unitX, right - left, dest);
                                    }
                                }
                                finally { block?.Release(); }
                            }
                        }
                        // Unpremultiplying runs only after every column and plane of the batch is
                        // converted, because it needs whole pixels.
                        if (f.UnpremultiplyOnRead)
                        {
                            var span = rows.AsSpan(0, n * dstRow);
                            if (f.Format.Sample == SampleType.U16) TiffKernels.Unpremultiply16(span, f.Format.ChannelCount);
                            else TiffKernels.Unpremultiply8(span, f.Format.ChannelCount);
                        }
                        sink.WriteRows(row - region.Y, rows.AsSpan(0, n * dstRow), n);
                        // The last step may pass bottom, which just ends the loop.
                        row += band;
                    }
                }
            }
            finally { ReleaseHeld(units); }
        }
        finally { Pools<byte>.Pool.Return(rows); }
    }

    /// <summary>Fills a caller-pinned pixel region by running the existing per-region read once per unit, each worker on its own source stream and reader; no decoded image is retained.</summary>
    public bool TryDecodeInto(Func<Stream> openSource, ImageInfo info, int frameIndex, PinnedDestination destination,
        PixelFormat destinationFormat, ConvertRowKernel? converter, int degree, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(openSource);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(limits);
        if (info.DecoderState is not TiffImageState state || (uint)frameIndex >= (uint)state.Frames.Length)
            return false;
        var f = state.Frames[frameIndex];
        // Returns false without writing anything for frames under 1 Mi pixels or whose unit, all
        // planes together, exceeds 16 MiB.
        if ((long)f.Width * f.Height < DirectReadPixels ||
            f.BlockRowBytes * f.BlockHeight * f.Planes > MaxDirectUnitBytes) return false;
        int bpp = f.Format.BytesPerPixel, dbpp = destinationFormat.BytesPerPixel, rowBytes = (int)f.BlockRowBytes;
        // Unit positions per plane; every plane of a position is handled inside one Unit call.
        int units = f.BlocksAcross * f.BlocksDown;
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, degree), CancellationToken = cancellationToken };
        // Decodes one unit position across all planes and writes its clipped rectangle; rectangles
        // of different units do not overlap, so workers can run concurrently.
        void Unit(int u, TiffFile file)
        {
            // With BlocksAcross 5, unit 12 is band 2, column 2.
            int band = u / f.BlocksAcross, col = u % f.BlocksAcross;
            int top = band * f.BlockHeight, left = col * f.BlockWidth;
            int rows = Math.Min(f.BlockHeight, f.Height - top), columns = Math.Min(f.Width, left + f.BlockWidth) - left;
            // Decode every plane's unit first (one inflate each), then convert straight into the caller's buffer row by row.
            var raws = new byte[f.Planes][];
            // With a converter, each row is first built in the frame's own format in this scratch
            // row, sized to the clipped width.
            byte[]? row = converter is null ? null : Pools<byte>.Pool.Rent(columns * bpp);
            try
            {
                for (int plane = 0; plane < f.Planes; plane++)
                    raws[plane] = DecodeDirect(state, file, f, plane * f.BlocksPerPlane + u, limits, cancellationToken);
                for (int j = 0; j < rows; j++)
                {
                    // Without a converter the format already matches the destination: convert each plane straight into it.
                    var target = converter is null ? destination.Slice(((top + j) * f.Width + left) * dbpp, columns * dbpp) : row.AsSpan(0, columns * bpp);
                    for (int plane = 0; plane < f.Planes; plane++)
                        f.Converter.ConvertRow(raws[plane].AsSpan(j * rowBytes, rowBytes), plane, 0, columns, target);
                    if (f.UnpremultiplyOnRead)
                    {
                        if (f.Format.Sample == SampleType.U16) TiffKernels.Unpremultiply16(target, f.Format.ChannelCount);
                        else TiffKernels.Unpremultiply8(target, f.Format.ChannelCount);
                    }
                    converter?.Invoke(target, f.Format,
                        destination.Slice(((top + j) * f.Width + left) * dbpp, columns * dbpp), destinationFormat, columns);
                }
            }
            finally
            {
                // Returns the planes decoded so far even when a later decode failed.
                ReleaseHeld(raws);
                if (row is not null) Pools<byte>.Pool.Return(row);
            }
        }
        try
        {
            // One worker or one unit reads sequentially through a single stream.
            if (options.MaxDegreeOfParallelism == 1 || units == 1)
            {
                using var stream = openSource();
                var file = state.File.Rebind(stream);
                for (int u = 0; u < units; u++) { cancellationToken.ThrowIfCancellationRequested(); Unit(u, file); }
            }
            else Parallel.ForEach(Partitioner.Create(0, units, 1), options,
                () => { var s = openSource(); return (s, state.File.Rebind(s)); },
                (range, _, local) => { for (int u = range.Item1; u < range.Item2; u++) Unit(u, local.Item2); return local; },
                local => local.Item1.Dispose());
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
        {
            // Rethrows the first worker exception with its original stack in place of the
            // AggregateException; any further inner exceptions are dropped.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
            throw;
        }
        return true;
    }

    /// <summary>
    /// Returns held buffers to the pool and nulls their slots, so repeated calls, as DecodeFrame
    /// makes per band and in its finally, never return a buffer twice.
    /// </summary>
    private static void ReleaseHeld(byte[][] held)
    {
        for (int i = 0; i < held.Length; i++)
            if (held[i] is { } data) { Pools<byte>.Pool.Return(data); held[i] = null; }
    }

    /// <summary>
    /// Decodes one unit into a pooled buffer the caller must return, bypassing the cache; the
    /// counter is atomic because parallel workers share the state.
    /// </summary>
    private static byte[] DecodeDirect(TiffImageState state, TiffFile file, TiffFrame f, int index,
        ImageLimits limits, CancellationToken ct)
    {
        Interlocked.Increment(ref state.BlocksDecoded);
        return TiffBlockDecoder.DecodePooled(file, f, index, limits, ct);
    }

    private static TiffBlock GetBlock(TiffImageState state, TiffFile file, TiffFrame f,
        int frameIndex, int index, ImageLimits limits, CancellationToken ct)
    {
        // Frame index in the high 32 bits, unit index in the low 32, with the uint cast preventing
        // sign extension: frame 2, unit 5 gives 0x0000000200000005. The cache charges each entry
        // the unit's actual rows times BlockRowBytes, index % BlocksPerPlane mapping a plane's
        // index back to its unit position.
        long key = ((long)frameIndex << 32) | (uint)index;
        // The decode closure touches no iteration state, so the cache's factory lambda is fully static and allocation-free.
        return state.Cache.GetOrCompute(key, (state, file, f, index, limits, ct),
            static s =>
            {
                Interlocked.Increment(ref s.state.BlocksDecoded);
                return TiffBlockDecoder.DecodePooled(s.file, s.f, s.index, s.limits, s.ct);
            },
            static s => s.f.RowsInBlock(s.index % s.f.BlocksPerPlane) * (int)s.f.BlockRowBytes);
    }

    /// <summary>
    /// Explicit interface implementation that forwards to the public method.
    /// </summary>
    void IImageDecoder.DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
        => DecodeFrame(source, info, frameIndex, request, sink, limits, cancellationToken);
}
