/*
 * Parses a PNG or APNG stream in two stages. ReadInfo walks the chunks, checks the IHDR and chunk
 * checksums against the given limits, and records palette, transparency, colour metadata, frame
 * offsets and the unpack setup in a PngInfo stored as the ImageInfo decoder state. DecodeFrame
 * later takes that state back and passes the pixel work to PngImageReader with a row target.
 * SinkTarget crops rows straight into the caller's sink for a still image, while CompositeTarget
 * draws each APNG frame onto a full-size canvas. The stream must be seekable, because chunk
 * offsets are recorded and revisited.
 */
using System.Buffers.Binary;
using OneImage.Compression;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// All per-image state ends up in the PngInfo returned through ImageInfo.DecoderState, so
/// DecodeFrame only works with info produced by ReadInfo.
/// </summary>
internal sealed class PngDecoder : IImageDecoder
{
    /// <summary>The shared PNG decoder. It has no per-file state, so it is safe to share.</summary>
    public static PngDecoder Instance { get; } = new();

    /// <summary>
    /// Region support means DecodeFrame accepts any sub-rectangle of the image, not only the full
    /// frame.
    /// </summary>
    public DecoderCapabilities Capabilities => DecoderCapabilities.Region;

    /// <summary>
    /// Decode state gathered from chunks that appear before the image data.
    /// </summary>
    private sealed class PngScan
    {
        /// <summary>
        /// The first PLTE chunk seen before image data; later ones are ignored.
        /// </summary>
        public byte[] Plte;
        /// <summary>
        /// The raw tRNS body, read only before image data. Configure interprets it according to the
        /// colour type.
        /// </summary>
        public byte[] Trns;
        public byte[] Icc;
        public byte[] Exif;
        public byte[] Xmp;
        public bool Animation;
        public uint NumFrames;
        public uint NextSequence;
        public uint NumPlays;
        public bool SeenIdat;
        /// <summary>
        /// Offset of the first IDAT chunk header (not its body), or -1 while no IDAT has been seen.
        /// </summary>
        public long FirstIdat = -1;

        /// <summary>
        /// fcTL descriptors in file order. An entry's DataOffset stays -1 until its first IDAT or
        /// fdAT chunk is found.
        /// </summary>
        public readonly List<PngFrameDesc> Frames = new();

        /// <summary>The frame whose fdAT chunks follow, or -1.</summary>
        public int Pending = -1;
    }

    /// <summary>
    /// Reads the signature, IHDR and every chunk up to IEND, then builds the frame list and
    /// metadata. The stream position is left wherever the scan stopped.
    /// </summary>
    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(limits);
        // The length is taken once and used for every bounds check, so each chunk is checked
        // against the same end of file.
        long streamLength = source.Length;

        // Always rewinds, so a stream that has already been read can be passed again.
        source.Position = 0;

        Span<byte> header = stackalloc byte[8];
        // The same 8-byte buffer holds the signature first and then each chunk's length and type.
        if (ContainerIo.ReadUpTo(source, header) < 8 || !header.SequenceEqual(PngChunk.Signature))
            throw new ImageFormatException("Not a PNG file: bad signature.");

        //  The first chunk has to be IHDR. Its fields are widened so that the
        //  computed span cannot overflow.
        if (ContainerIo.ReadUpTo(source, header) < 8
            || BinaryPrimitives.ReadUInt32BigEndian(header) != 13
            || BinaryPrimitives.ReadUInt32BigEndian(header[4..]) != PngChunk.IHDR)
            throw new ImageFormatException("The first chunk is not a valid IHDR.");
        //  body + crc, only read once the bounds have been checked.
        var ihdr = ReadBody(source, 13, PngChunk.IHDR, streamLength, out var crcOk);
        // A bad IHDR checksum is fatal, unlike ancillary chunks, which are dropped silently on a
        // checksum failure.
        if (!crcOk) throw new ImageFormatException("CRC mismatch in IHDR.");

        // Read as long, so a width or height above int.MaxValue reaches CheckFrame instead of
        // turning negative.
        long width = BinaryPrimitives.ReadUInt32BigEndian(ihdr);
        long height = BinaryPrimitives.ReadUInt32BigEndian(ihdr.AsSpan(4));
        int depth = ihdr[8];
        int colorType = ihdr[9];
        byte compression = ihdr[10];
        byte filter = ihdr[11];
        byte interlace = ihdr[12];

        //  Only compression method 0 and filter method 0 are defined, and the
        //  combination of bit depth, color type and interlace has to be legal.
        if (compression != 0 || filter != 0 || interlace > 1)
            throw new ImageFormatException("Unsupported compression, filter or interlace method.");
        bool legal = colorType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            2 or 4 or 6 => depth is 8 or 16,
            _ => false,
        };
        if (!legal)
            throw new ImageFormatException($"Invalid color type {colorType} with bit depth {depth}.");

        // The limits are checked before the int casts below; this relies on CheckFrame rejecting
        // sizes that do not fit an int.
        limits.CheckFrame(width, height);

        var pi = new PngInfo
        {
            Width = (int)width,
            Height = (int)height,
            ColorType = colorType,
            BitDepth = depth,
            Channels = colorType switch { 0 or 3 => 1, 2 => 3, 4 => 2, _ => 4 },
            Interlaced = interlace == 1,
        };

        //  --- Pre-IDAT chunks ---

        var scan = new PngScan();

        // Stops at IEND, at end of stream, or at a truncated chunk after image data.
        while (ContainerIo.ReadUpTo(source, header) == 8)
        {
            // The 8-byte header has already been read, so the chunk start is 8 bytes back. IDAT
            // and fdAT offsets point here, at the header.
            long chunkStart = source.Position - 8;
            long bodyStart = source.Position;
            uint len = BinaryPrimitives.ReadUInt32BigEndian(header);
            uint type = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
            if (!PngChunk.IsValidType(type) || len > int.MaxValue)
                throw new ImageFormatException("Invalid chunk header.");
            // The end includes the 4-byte CRC after the body. For example, a 13-byte body at
            // offset 33 ends at 50.
            long end = bodyStart + len + 4;
            if (end > streamLength)
            {
                //  A trailing partial chunk after the image data is tolerated,
                //  one before it is not.
                if (scan.SeenIdat) break;
                throw new ImageFormatException("The file ends inside a chunk before any image data.");
            }

            //  IEND ends the scan.
            if (type == PngChunk.IEND) break;

            ReadChunk(source, pi, scan, type, len, chunkStart, bodyStart, end, streamLength, limits);

            //  Whatever a chunk handler consumed, the next chunk starts at the
            //  end of this one.
            if (source.Position != end) source.Position = end;
        }

        if (!scan.SeenIdat) throw new ImageFormatException("The file has no image data.");
        // Colour type 3 indexes into the palette, so decoding cannot proceed without one.
        if (colorType == 3 && (scan.Plte is null || scan.Plte.Length == 0))
            throw new ImageFormatException("A palette image needs a PLTE chunk.");

        // Runs after the scan, because tRNS and PLTE may appear in either order before IDAT.
        Configure(pi, scan.Plte, scan.Trns, depth, colorType);

        //  --- Animation ---

        PngFrameDesc[] frames;
        // An acTL without any fcTL chunks falls through to the still-image branch and only the
        // default image is decoded.
        if (scan.Animation && scan.Frames.Count > 0)
        {
            if (scan.Frames.Count != scan.NumFrames)
                throw new ImageFormatException("The number of frame control chunks does not match acTL.");
            // Each frame needs the offset of its first data chunk; an fcTL followed by no IDAT or
            // fdAT is rejected here.
            foreach (var f in scan.Frames)
                if (f.DataOffset < 0) throw new ImageFormatException("An APNG frame has no image data.");

            frames = scan.Frames.ToArray();
            pi.IsAnimated = true;
            // Frames are composited as RGBA at 8 or 16 bits per channel, whatever the natural
            // format is.
            pi.CanvasFormat = depth == 16 ? PixelFormat.Rgba16 : PixelFormat.Rgba8;
        }
        else
        {
            // A still image is one full-size frame whose data starts at the first IDAT chunk
            // header.
            frames = new[] { new PngFrameDesc { Width = pi.Width, Height = pi.Height, DataOffset = scan.FirstIdat } };
            // A still image reports a loop count of 0.
            scan.NumPlays = 0;
        }

        pi.Frames = frames;

        var outFrames = new List<FrameInfo>(frames.Length);
        foreach (var f in frames)
        {
            // A denominator of 0 means hundredths of a second. For example, 3/0 gives 30 ms and
            // 3/60 gives 50 ms; still images get 0.
            int delayMs = pi.IsAnimated
                ? f.DelayDen == 0 ? f.DelayNum * 10 : (int)(f.DelayNum * 1000UL / f.DelayDen)
                : 0;
            outFrames.Add(new FrameInfo(pi.Width, pi.Height,
                pi.IsAnimated ? pi.CanvasFormat : pi.Natural, TimeSpan.FromMilliseconds(delayMs)));
        }

        // Null metadata arrays become the default value of the metadata properties.
        var meta = new ImageMetadata
        {
            IccProfile = scan.Icc is null ? default : scan.Icc,
            Exif = scan.Exif is null ? default : scan.Exif,
            Xmp = scan.Xmp is null ? default : scan.Xmp,
        };

        //  PNG stores orientation in the eXIf chunk.
        if (meta.TryReadExif(out var exif) && exif?.Orientation is { } o)
            meta = meta.WithOrientation(o);

        // The acTL play count is clamped into int; 0 is passed through as read.
        return new ImageInfo(PngFormat.Instance, outFrames,
            (int)Math.Min(scan.NumPlays, int.MaxValue), meta, pi);
    }

    /// <summary>
    /// Handles one chunk by type. Handlers may leave the stream anywhere, because the caller seeks
    /// to end afterwards.
    /// </summary>
    private static void ReadChunk(Stream source, PngInfo pi, PngScan scan,
        uint type, uint len, long chunkStart, long bodyStart, long end,
        long streamLength, ImageLimits limits)
    {
        switch (type)
        {
            case PngChunk.PLTE:
                // Palette entries are 3 bytes, up to 256 entries, so the length must be a nonzero
                // multiple of 3 and at most 768.
                if (len % 3 != 0 || len == 0 || len > 768)
                    throw new ImageFormatException("Invalid PLTE chunk length.");
                var plte = ReadBody(source, (int)len, type, streamLength, out var plteOk);
                if (!plteOk) throw new ImageFormatException("CRC mismatch in PLTE.");
                // The body is always read and checked even when it is not kept, so a corrupt
                // duplicate PLTE still throws.
                if (!scan.SeenIdat && scan.Plte is null) scan.Plte = plte;
                break;

            case PngChunk.IDAT:
                // Only the first IDAT is recorded; further IDAT chunks are continuation data of
                // the same stream.
                if (!scan.SeenIdat)
                {
                    scan.SeenIdat = true;
                    scan.FirstIdat = chunkStart;
                    // An fcTL before the first IDAT makes the IDAT data the first animation frame.
                    if (scan.Pending >= 0)
                    {
                        var pending = scan.Frames[scan.Pending];
                        pending.DataOffset = chunkStart;
                        // PngFrameDesc is written back after changing a copy, which assumes it is
                        // a value type; the same pattern appears in the fdAT case.
                        scan.Frames[scan.Pending] = pending;
                        scan.Pending = -1;
                    }
                }
                source.Position = end;
                break;

            // Conditions in a case guard fall to default when false. An oversized or late tRNS is
            // ancillary and is skipped there.
            case PngChunk.tRNS when !scan.SeenIdat && len <= 256:
                if (ReadBodyChecked(source, (int)len, type, streamLength) is { } trns) scan.Trns = trns;
                break;

            case PngChunk.gAMA when len == 4:
                if (ReadBodyChecked(source, 4, type, streamLength) is { } gama)
                    pi.Gamma = BinaryPrimitives.ReadUInt32BigEndian(gama);
                break;

            case PngChunk.cHRM when len == 32:
                if (ReadBodyChecked(source, 32, type, streamLength) is { } chrm)
                {
                    // Eight big-endian values, four chromaticity x,y pairs, stored as read without
                    // scaling.
                    var xy = new int[8];
                    for (int i = 0; i < 8; i++)
                        xy[i] = (int)BinaryPrimitives.ReadUInt32BigEndian(chrm.AsSpan(i * 4));
                    pi.Chromaticities = xy;
                }
                break;

            case PngChunk.sRGB when len == 1:
                if (ReadBodyChecked(source, 1, type, streamLength) is { } srgb)
                    pi.SrgbIntent = srgb[0];
                break;

            case PngChunk.cICP when len == 4:
                if (ReadBodyChecked(source, 4, type, streamLength) is { } cicp)
                    pi.CicP = [cicp[0], cicp[1], cicp[2], cicp[3]];
                break;

            case PngChunk.iCCP when scan.Icc is null && !scan.SeenIdat && len >= 4:
            {
                // The size limit is checked before any allocation for the body.
                CheckMetadataSize(len, limits);
                if (ReadBodyChecked(source, (int)len, type, streamLength) is { } iccp)
                    scan.Icc = ParseIccp(iccp, limits);
                break;
            }

            case PngChunk.eXIf when scan.Exif is null && len >= 8:
            {
                CheckMetadataSize(len, limits);
                if (ReadBodyChecked(source, (int)len, type, streamLength) is { } exif)
                    scan.Exif = exif;
                break;
            }

            // The keyword is peeked first so ordinary text chunks are skipped without reading
            // their bodies. The 22-byte minimum covers the 17-byte keyword plus its separators.
            case PngChunk.iTXt or PngChunk.tEXt when scan.Xmp is null && len >= 22 && HasXmpKeyword(source, bodyStart):
            {
                CheckMetadataSize(len, limits);
                if (ReadBodyChecked(source, (int)len, type, streamLength) is { } chunk)
                    scan.Xmp = ParseXmp(chunk, type == PngChunk.iTXt, limits);
                break;
            }

            // Only the first acTL before image data counts; a later or duplicate one falls to
            // default and is skipped.
            case PngChunk.acTL when !scan.SeenIdat && len == 8 && !scan.Animation:
                if (ReadBodyChecked(source, 8, type, streamLength) is { } actl)
                {
                    scan.NumFrames = BinaryPrimitives.ReadUInt32BigEndian(actl);
                    scan.NumPlays = BinaryPrimitives.ReadUInt32BigEndian(actl.AsSpan(4));
                    // A frame count of 0, or one above int.MaxValue, leaves the file treated as a
                    // still image.
                    scan.Animation = scan.NumFrames > 0 && scan.NumFrames <= int.MaxValue;
                    if (scan.NumFrames > limits.MaxFrames)
                        throw new ImageLimitException(
                            $"Frame count {scan.NumFrames} exceeds the limit of {limits.MaxFrames}.");
                    // Decimal keeps the product exact. For example, 100 frames of 1000x1000 pixels
                    // give 100,000,000 pixels, compared with MaxTotalPixels.
                    if (scan.Animation && (decimal)scan.NumFrames * pi.Width * pi.Height > limits.MaxTotalPixels)
                        throw new ImageLimitException(
                            $"Total pixel count exceeds the limit of {limits.MaxTotalPixels}.");
                }

                break;

            // fcTL chunks before an acTL fall to default and are skipped, since Animation is still
            // false.
            case PngChunk.fcTL when scan.Animation && len == 26:
                if (ReadBodyChecked(source, 26, type, streamLength) is { } fctl)
                {
                    // The first 4 bytes are the sequence number shared by fcTL and fdAT.
                    CheckSequence(scan, BinaryPrimitives.ReadUInt32BigEndian(fctl));
                    if (scan.Frames.Count >= limits.MaxFrames)
                        throw new ImageLimitException($"Frame count exceeds the limit of {limits.MaxFrames}.");

                    var f = new PngFrameDesc
                    {
                        //  The dimensions are clamped instead of cast, the
                        //  check below compares them with the canvas size.
                        Width = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(fctl.AsSpan(4)), int.MaxValue),
                        Height = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(fctl.AsSpan(8)), int.MaxValue),
                        X = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(fctl.AsSpan(12)), int.MaxValue),
                        Y = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(fctl.AsSpan(16)), int.MaxValue),
                        DelayNum = BinaryPrimitives.ReadUInt16BigEndian(fctl.AsSpan(20)),
                        DelayDen = BinaryPrimitives.ReadUInt16BigEndian(fctl.AsSpan(22)),
                        Dispose = fctl[24],
                        Blend = fctl[25],
                        DataOffset = -1,
                        IsFdat = scan.SeenIdat,
                    };
                    // The position test is written as X > canvas - width so that X + width cannot
                    // overflow. For example, on a 100-wide canvas a 40-wide frame may start at X
                    // up to 60.
                    if (f.Width <= 0 || f.Height <= 0 || f.Width > pi.Width || f.Height > pi.Height
                        || f.X > pi.Width - f.Width || f.Y > pi.Height - f.Height
                        || f.Dispose > 2 || f.Blend > 1)
                        throw new ImageFormatException("Invalid APNG frame control chunk.");

                    scan.Frames.Add(f);
                    // The next data chunk attaches its offset to this frame.
                    scan.Pending = scan.Frames.Count - 1;
                }

                break;

            case PngChunk.fdAT:
            {
                //  Sequence number + data. The data itself is read when the
                //  frame is decoded.
                if (scan.Animation && len >= 4)
                {
                    Span<byte> seq = stackalloc byte[4];
                    ContainerIo.ReadFully(source, seq);
                    CheckSequence(scan, BinaryPrimitives.ReadUInt32BigEndian(seq));
                }
                // Only the first fdAT after an fcTL sets the frame's offset; later ones clear
                // nothing, since Pending is already -1.
                if (scan.Pending >= 0 && scan.SeenIdat)
                {
                    var pending = scan.Frames[scan.Pending];
                    pending.DataOffset = chunkStart;
                    scan.Frames[scan.Pending] = pending;
                    scan.Pending = -1;
                }

                source.Position = end;
                break;
            }

            default:
                // Unknown ancillary chunks are skipped, while an unknown critical chunk makes the
                // file undecodable.
                if (PngChunk.IsCritical(type))
                    throw new ImageFormatException(
                        $"Unknown critical chunk {(char)(type >> 24)}{(char)((type >> 16) & 255)}" +
                        $"{(char)((type >> 8) & 255)}{(char)(type & 255)}.");
                source.Position = end;
                break;
        }
    }

    /// <summary>
    /// Compares against a single counter shared by all fcTL and fdAT chunks, which starts at 0.
    /// </summary>
    private static void CheckSequence(PngScan scan, uint sequence)
    {
        //  The sequence numbers of an animation run strictly in lockstep.
        if (sequence != scan.NextSequence)
            throw new ImageFormatException("APNG chunks are out of sequence.");
        scan.NextSequence++;
    }

    /// <summary>
    /// Validates the region, then either composites an animation frame or decodes the still image
    /// straight into the sink.
    /// </summary>
    public void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sink);

        var pi = info.DecoderState as PngInfo
            ?? throw new ImageOperationException("The image info was not produced by the PNG decoder.");
        // The unsigned cast rejects negative indexes in the same comparison.
        if ((uint)frameIndex >= (uint)pi.Frames.Length) throw new ArgumentOutOfRangeException(nameof(frameIndex));

        ImageRect r = request.Region;
        // The region must match the sink exactly and lie inside the image; X + Width is checked
        // against the image width.
        if (r.X < 0 || r.Y < 0 || r.Width != sink.Width || r.Height != sink.Height
            || r.X + r.Width > pi.Width || r.Y + r.Height > pi.Height)
            throw new ArgumentException("The requested region does not match the sink or the image.", nameof(request));

        if (pi.IsAnimated)
        {
            DecodeAnimated(source, pi, frameIndex, r, sink, limits, cancellationToken);
            return;
        }

        // Rows arrive at full image width in the natural format, and SinkTarget cuts out the
        // region.
        var target = new SinkTarget(sink, r, pi.Natural.BytesPerPixel, pi.Width);
        // Decoding stops after the last needed row. For example, a region at Y 10 with height 20
        // decodes 30 rows.
        try { PngImageReader.Decode(source, pi, pi.Frames[0], target, r.Y + r.Height, limits, cancellationToken); }
        finally { target.Dispose(); }
    }

    private static void DecodeAnimated(Stream source, PngInfo st, int index, ImageRect region,
        IRowSink sink, ImageLimits limits, CancellationToken ct)
    {
        // Works in the canvas format, RGBA8 or RGBA16, so bpp is 4 or 8.
        int bpp = st.CanvasFormat.BytesPerPixel;
        int rowBytes = st.Width * bpp;
        long canvasBytes = (long)st.Height * rowBytes;
        if (canvasBytes > Array.MaxLength) throw new ImageLimitException("The animation canvas is too large.");

        //  Frames only compose forward, so a cached canvas is reused as long as
        //  it is not past the requested index.
        ApngWork w = st.Cache.Take();
        // A cached canvas past the requested frame cannot be rewound, so a fresh canvas is
        // started. For example, a canvas at frame 3 serves a request for frame 5 by drawing frames
        // 4 and 5 only.
        if (w is null || w.Index > index)
        {
            if (w is not null) st.Cache.Put(w);
            w = new ApngWork { Canvas = new byte[canvasBytes] };
        }

        // Composites every frame from just after the cached one up to the requested index, in
        // order.
        for (int i = w.Index + 1; i <= index; i++)
        {
            ct.ThrowIfCancellationRequested();

            //  The dispose op of the previous frame happens before the next
            //  frame gets composited.
            if (i > 0)
            {
                var prev = st.Frames[i - 1];
                int op = prev.Dispose;
                // Restore-to-previous with no saved snapshot is treated as clear to transparent.
                if (op == 2 && w.Snapshot is null) op = 1;
                // Dispose only touches the previous frame's rectangle; op 0 leaves the canvas as
                // it is.
                for (int y = prev.Y; y < prev.Y + prev.Height; y++)
                {
                    var dst = w.Canvas.AsSpan(y * rowBytes + prev.X * bpp, prev.Width * bpp);
                    if (op == 1) dst.Clear();
                    else if (op == 2) w.Snapshot.AsSpan(y * rowBytes + prev.X * bpp, prev.Width * bpp).CopyTo(dst);
                }
            }

            var f = st.Frames[i];
            // The snapshot is taken before the frame draws, so restore-to-previous brings back the
            // canvas as it was before this frame.
            if (f.Dispose == 2) w.Canvas.CopyTo(w.Snapshot ??= new byte[canvasBytes], 0);
            else w.Snapshot = null;

            var target = new CompositeTarget(st, f, w.Canvas, rowBytes);
            try
            {
                // The frame is decoded at its own size from its recorded offset; CompositeTarget
                // places it at X and Y.
                PngImageReader.Decode(source, st, f, target, f.Height, limits, ct);
                // The index advances only after a successful decode. On an exception the work is
                // never put back into the cache.
                w.Index = i;
            }
            finally { target?.Dispose(); }
        }

        // The requested region is copied out of the canvas one row at a time.
        int lineBytes = region.Width * bpp;
        for (int y = 0; y < region.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            sink.WriteRows(y, w.Canvas.AsSpan((region.Y + y) * rowBytes + region.X * bpp, lineBytes), 1);
        }
        // The canvas goes back into the cache so a later request for the same or a later frame can
        // continue from it.
        st.Cache.Put(w);
    }

    /// <summary>Copies rows of the decoded frame into a region sink.</summary>
    private sealed class SinkTarget : IPngRowTarget, IDisposable
    {
        private readonly IRowSink _sink;
        private readonly ImageRect _r;
        private readonly int _bpp;
        private readonly int _fullStride;
        /// <summary>
        /// When the region spans whole rows, decoded rows go to the sink without copying.
        /// </summary>
        private readonly bool _full;
        private byte[] _buf;

        public SinkTarget(IRowSink sink, ImageRect r, int bpp, int fullWidth)
        {
            _sink = sink;
            _r = r;
            _bpp = bpp;
            _fullStride = fullWidth * bpp;
            _full = r.X == 0 && r.Width == fullWidth;
        }

        /// <summary>
        /// Receives count full-width rows starting at image row y and forwards only the part inside
        /// the region. For example, rows 8 to 11 with a region at Y 10 and height 20 give from 10,
        /// to 12, and sink rows 0 and 1.
        /// </summary>
        public void Rows(int y, ReadOnlySpan<byte> rows, int count)
        {
            int from = Math.Max(y, _r.Y), to = Math.Min(y + count, _r.Y + _r.Height);
            if (from >= to) return;
            int n = to - from;

            if (_full)
            {
                _sink.WriteRows(from - _r.Y, rows.Slice((from - y) * _fullStride, n * _fullStride), n);
                return;
            }
            int line = _r.Width * _bpp;
            // The first rental is sized for a full batch, with at least 1 byte; it is replaced
            // only if a later batch needs more.
            _buf ??= Pools<byte>.Pool.Rent(Math.Max(line * Math.Min(count, _r.Height), 1));
            if (_buf.Length < n * line)
            {
                ContainerIo.Return(ref _buf);
                _buf = Pools<byte>.Pool.Rent(n * line);
            }

            for (int k = 0; k < n; k++)
                rows.Slice((from - y + k) * _fullStride + _r.X * _bpp, line).CopyTo(_buf.AsSpan(k * line, line));
            _sink.WriteRows(from - _r.Y, _buf.AsSpan(0, n * line), n);
        }

        /// <summary>
        /// Returns any rented buffer; the decode path calls this in a finally block.
        /// </summary>
        public void Dispose() => ContainerIo.Return(ref _buf);
    }

    /// <summary>Composites a decoded frame onto the full-size canvas.</summary>
    private sealed class CompositeTarget : IPngRowTarget, IDisposable
    {
        private readonly PngInfo _st;
        private readonly PngFrameDesc _f;
        private readonly byte[] _canvas;
        private readonly int _stride;
        private byte[] _tmp;

        public CompositeTarget(PngInfo st, PngFrameDesc f, byte[] canvas, int stride)
        {
            _st = st;
            _f = f;
            _canvas = canvas;
            _stride = stride;
        }

        /// <summary>
        /// Rows are numbered within the frame, and each is shifted by the frame's X and Y onto the
        /// canvas.
        /// </summary>
        public void Rows(int y, ReadOnlySpan<byte> rows, int count)
        {
            var canvasFormat = _st.CanvasFormat;
            int cb = canvasFormat.BytesPerPixel;
            int nb = _st.Natural.BytesPerPixel;
            int width = _f.Width;
            // A frame whose natural format differs from the canvas format is converted row by row
            // through a rented buffer.
            bool convert = _st.Natural != canvasFormat;
            if (convert) _tmp ??= Pools<byte>.Pool.Rent(width * cb);

            for (int i = 0; i < count; i++)
            {
                var src = rows.Slice(i * width * nb, width * nb);
                if (convert)
                {
                    ConvertKernel.ConvertRow(src, _st.Natural, _tmp, canvasFormat, width);
                    src = _tmp.AsSpan(0, width * cb);
                }

                var dest = _canvas.AsSpan((_f.Y + y + i) * _stride + _f.X * cb, width * cb);
                // Blend 0 overwrites the frame rectangle; blend 1 composites over it with the
                // 8-bit or 16-bit routine, chosen by canvas bytes per pixel.
                if (_f.Blend == 0) src.CopyTo(dest);
                else if (cb == 4) PngPixels.Over8(src, dest, width);
                else PngPixels.Over16(src, dest, width);
            }
        }

        public void Dispose() => ContainerIo.Return(ref _tmp);
    }

    /// <summary>
    /// Rejects a metadata chunk by its declared length before its body is read.
    /// </summary>
    private static void CheckMetadataSize(long len, ImageLimits limits)
    {
        if (len > limits.MaxMetadataBytes)
            throw new ImageLimitException($"A metadata chunk of {len} bytes exceeds the limit of {limits.MaxMetadataBytes}.");
    }

    /// <summary>
    /// Compares the first 17 bytes of the body with the XMP keyword; callers must ensure the body
    /// is at least that long.
    /// </summary>
    private static bool HasXmpKeyword(Stream source, long bodyStart)
    {
        //  Peeks at the keyword and rewinds to the start of the body.
        Span<byte> keyword = stackalloc byte[17];
        ContainerIo.ReadFully(source, keyword);
        // Rewinds, so the body can still be read from its start afterwards.
        source.Position = bodyStart;
        return keyword.SequenceEqual("XML:com.adobe.xmp"u8);
    }

    /// <summary>
    /// Returns null on a bad checksum, and the optional chunk is simply left unset.
    /// </summary>
    private static byte[] ReadBodyChecked(Stream s, int len, uint type, long streamLength)
    {
        //  A checksum failure drops the chunk, the stream is left at the end
        //  of the chunk which the caller seeks to.
        var body = ReadBody(s, len, type, streamLength, out bool crcOk);
        return crcOk ? body : null;
    }

    /// <summary>Body + CRC32, the CRC only read once the size checks passed.</summary>
    private static byte[] ReadBody(Stream s, int len, uint type, long streamLength, out bool crcOk)
    {
        // The body plus the 4-byte CRC must fit before the end of the stream, so a corrupt length
        // cannot cause a large allocation.
        if (len > streamLength - s.Position - 4)
            throw new ImageFormatException("A chunk runs past the end of the file.");
        var body = new byte[len];
        ContainerIo.ReadFully(s, body);
        Span<byte> tail = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(tail, type);
        ContainerIo.ReadFully(s, tail.Slice(4, 4));
        // The PNG CRC covers the 4 type bytes and then the body, so the type is written into the
        // scratch span ahead of the stored CRC.
        var crc = Crc32.Update(Crc32.Compute(tail[..4]), body);
        crcOk = crc == BinaryPrimitives.ReadUInt32BigEndian(tail[4..]);
        return body;
    }

    /// <summary>
    /// iCCP is a profile name of 1 to 79 bytes, a null, compression method 0, then zlib data; any
    /// other layout or a failed inflate yields null.
    /// </summary>
    private static byte[] ParseIccp(byte[] body, ImageLimits limits)
    {
        int name = Array.IndexOf(body, (byte)0);
        // name + 2 >= Length rejects a chunk with no compressed bytes after the method byte.
        if (name is < 1 or > 79 || name + 2 >= body.Length || body[name + 1] != 0)
            return null;
        try { return InflateBounded(body.AsSpan(name + 2), limits); }
        catch (ImageFormatException) { return null; }
    }

    /// <summary>
    /// Returns the XMP packet as bytes: the rest of a tEXt chunk, or the iTXt text, which is
    /// inflated when flagged as compressed.
    /// </summary>
    private static byte[] ParseXmp(byte[] body, bool itxt, ImageLimits limits)
    {
        //  The keyword is validated in ReadChunk before the body is looked at.
        int key = Array.IndexOf(body, (byte)0);
        if (key < 0) return null;

        if (!itxt) return body.AsSpan(key + 1).ToArray(); //  tEXt
        if (key + 3 > body.Length) return null;
        byte compressed = body[key + 1];
        // Skips the compression flag and method bytes; the loop then skips the null-terminated
        // language tag and translated keyword.
        int p = key + 3;
        for (int skip = 0; skip < 2; skip++)
        {
            int n = body.AsSpan(p).IndexOf((byte)0);
            if (n < 0) return null;
            p += n + 1;
        }
        if (compressed == 0) return body.AsSpan(p).ToArray();
        try { return InflateBounded(body.AsSpan(p), limits); }
        catch (ImageFormatException) { return null; }
    }

    /// <summary>
    /// Inflates a zlib stream into a growing buffer capped by MaxMetadataBytes, with the inflater
    /// also bounded by the expansion ratio.
    /// </summary>
    private static byte[] InflateBounded(ReadOnlySpan<byte> zdata, ImageLimits limits)
    {
        long cap = limits.MaxMetadataBytes;
        using var inf = new Inflater(true, cap, limits.MaxExpansionRatio);

        // The first guess is four times the input, at least 4096 bytes and no more than the cap.
        // For example, 3000 compressed bytes start a 12000-byte buffer.
        var buf = new byte[(int)Math.Min(cap, Math.Max(4096L, zdata.Length * 4L))];
        int have = 0;
        while (true)
        {
            var st = inf.Inflate(zdata, buf.AsSpan(have), out int used, out int written);
            zdata = zdata[used..];
            have += written;
            if (st == InflateStatus.Done) return buf.AsSpan(0, have).ToArray();
            if (st == InflateStatus.NeedInput)
                throw new ImageFormatException("Compressed metadata is truncated.");
            // The buffer doubles only when full, up to the cap; a full buffer at the cap throws.
            if (have == buf.Length)
            {
                if (have >= cap)
                    throw new ImageLimitException("Decompressed metadata exceeds the metadata limit.");
                Array.Resize(ref buf, (int)Math.Min(cap, buf.Length * 2L));
            }
        }
    }

    /// <summary>
    /// Fills the unpack context and the natural pixel format.
    /// </summary>
    private static void Configure(PngInfo st, byte[] plte, byte[] trns, int depth, int colorType)
    {
        // Sets up per-pixel unpacking for the decoder and chooses the natural format, adding alpha
        // when a colour key exists.
        var u = st.Unpack;
        u.BitDepth = depth;

        // The key is masked to the bit depth. For example, depth 4 gives a mask of 15 and depth 16
        // gives 65535.
        int max = (1 << Math.Min(depth, 16)) - 1;
        bool keyed = false;
        // tRNS lengths other than 2 for greyscale or 6 for RGB are ignored, and no key is used.
        if (colorType == 0 && trns is { Length: 2 })
        {
            u.KeyR = BinaryPrimitives.ReadUInt16BigEndian(trns) & max;
            keyed = true;
        }
        else if (colorType == 2 && trns is { Length: 6 })
        {
            u.KeyR = BinaryPrimitives.ReadUInt16BigEndian(trns) & max;
            u.KeyG = BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(2)) & max;
            u.KeyB = BinaryPrimitives.ReadUInt16BigEndian(trns.AsSpan(4)) & max;
            keyed = true;
        }

        switch (colorType)
        {
            case 0 when depth == 16:
                st.Natural = keyed ? PixelFormat.Rgba16 : PixelFormat.Gray16;
                u.Mode = keyed ? PngUnpackMode.Gray16ToRgba : PngUnpackMode.Swap16;
                break;
            case 0:
                st.Natural = keyed ? PixelFormat.GrayAlpha8 : PixelFormat.Gray8;
                u.Mode = PngUnpackMode.LowGray;
                break;
            case 2 when depth == 16:
                st.Natural = keyed ? PixelFormat.Rgba16 : PixelFormat.Rgb16;
                u.Mode = keyed ? PngUnpackMode.Rgb16Key : PngUnpackMode.Swap16;
                break;
            case 2:
                st.Natural = keyed ? PixelFormat.Rgba8 : PixelFormat.Rgb8;
                u.Mode = keyed ? PngUnpackMode.Rgb8Key : PngUnpackMode.Copy;
                break;
            case 3:
            {
                var pal = u.Palette;
                // Every entry starts opaque, so palette entries without a tRNS value stay at alpha
                // 255.
                for (int i = 0; i < 256; i++) pal[i * 4 + 3] = 255;
                int n = plte!.Length / 3;
                for (int i = 0; i < Math.Min(n, 256); i++)
                {
                    pal[i * 4] = plte[i * 3];
                    pal[i * 4 + 1] = plte[i * 3 + 1];
                    pal[i * 4 + 2] = plte[i * 3 + 2];
                }
                if (trns is { Length: > 0 })
                {
                    // tRNS holds alphas for the first entries only. For example, 2 bytes set
                    // entries 0 and 1 and leave the rest opaque.
                    for (int i = 0; i < Math.Min(trns.Length, 256); i++) pal[i * 4 + 3] = trns[i];
                    u.PaletteHasAlpha = true;
                }
                // A palette with any tRNS data decodes as RGBA8, otherwise as RGB8.
                st.Natural = u.PaletteHasAlpha ? PixelFormat.Rgba8 : PixelFormat.Rgb8;
                u.Mode = PngUnpackMode.Palette;
                break;
            }
            case 4 when depth == 16:
                st.Natural = PixelFormat.GrayAlpha16;
                u.Mode = PngUnpackMode.Swap16;
                break;
            case 4:
                st.Natural = PixelFormat.GrayAlpha8;
                u.Mode = PngUnpackMode.Copy;
                break;
            default:
                // Colour type 6 is the only remaining case, since the IHDR check rejects every
                // other type.
                st.Natural = depth == 16 ? PixelFormat.Rgba16 : PixelFormat.Rgba8;
                u.Mode = depth == 16 ? PngUnpackMode.Swap16 : PngUnpackMode.Copy;
                break;
        }
    }
}
