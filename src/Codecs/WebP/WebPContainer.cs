/*
 * Walks the RIFF chunk list of a WebP stream once. It records where each frame's compressed
 * bitstream and optional alpha data sit, without reading pixel data, and collects the canvas
 * header, animation settings and the first ICCP, EXIF and XMP payloads. Top-level chunks are
 * handled by Parse, which hands each ANMF chunk's sub-chunks to ParseFrameChunks. Both paths call
 * ReadBitstreamHeader to take a frame's real size and alpha flag from its bitstream. Parse then
 * reconciles canvas and frame sizes and applies frame-count, per-frame and total-pixel limits.
 * Every read sets Position explicitly, so the stream must support seeking and Length.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.WebP;

/// <summary>
/// One frame (or the whole image when non-animated).
/// </summary>
internal sealed class WebPFrameRecord
{
    /// <summary>
    /// Canvas offset in pixels; ANMF stores it halved, so animation frames always start on even
    /// coordinates.
    /// </summary>
    public int X;
    public int Y;
    public int Width;
    public int Height;
    public int DurationMs;
    public bool DisposeToBackground;
    /// <summary>
    /// Stays true for still images; only an ANMF flag byte can turn it off.
    /// </summary>
    public bool Blend = true;
    public bool Lossless;
    public bool HasAlpha;
    /// <summary>
    /// Absolute stream position of the VP8 or VP8L payload, past its 8-byte chunk header.
    /// </summary>
    public long DataOffset;
    public int DataLength;
    public long AlphaOffset;
    /// <summary>
    /// Zero means the frame has no ALPH data.
    /// </summary>
    public int AlphaLength;
}

/// <summary>
/// For a still image, Parse overwrites CanvasWidth and CanvasHeight with the single frame's
/// bitstream size.
/// </summary>
internal sealed class WebPFileInfo
{
    public int CanvasWidth;
    public int CanvasHeight;
    public bool Animated;
    public bool HasAlpha;
    /// <summary>
    /// Comes from ANIM; stays 0 when no ANIM chunk is read.
    /// </summary>
    public int LoopCount;
    public uint BackgroundColor;
    public List<WebPFrameRecord> Frames = new();
    public ImageMetadata Metadata = ImageMetadata.Empty;
}

/// <summary>
/// Parser for the RIFF/WebP container (no dependencies).
/// Returns locations within the stream for each frame and the metadata.
/// </summary>
internal static class WebPContainer
{
    private const uint FourCcRiff = 0x46464952; // "RIFF"
    private const uint FourCcWebp = 0x50424557; // "WEBP"
    private const uint FourCcVp8  = 0x20385056; // "VP8 "
    private const uint FourCcVp8L = 0x4C385056; // "VP8L"
    private const uint FourCcVp8X = 0x58385056; // "VP8X"
    private const uint FourCcAlph = 0x48504C41; // "ALPH"
    private const uint FourCcAnim = 0x4D494E41; // "ANIM"
    private const uint FourCcAnmf = 0x464D4E41; // "ANMF"
    private const uint FourCcIccp = 0x50434349; // "ICCP"
    private const uint FourCcExif = 0x46495845; // "EXIF"
    private const uint FourCcXmp  = 0x20504D58; // "XMP "

    /// <summary>
    /// Needs at least 12 bytes: the RIFF tag at offset 0 and the form type at offset 8; the size
    /// field between them is not checked here.
    /// </summary>
    public static bool Matches(ReadOnlySpan<byte> h)
        => h.Length >= 12
           && BinaryPrimitives.ReadUInt32LittleEndian(h) == FourCcRiff
           && BinaryPrimitives.ReadUInt32LittleEndian(h[8..]) == FourCcWebp;

    public static WebPFileInfo Parse(Stream s, ImageLimits limits)
    {
        long fileLen = s.Length;
        Span<byte> hdr = stackalloc byte[12];
        s.Position = 0;
        ReadExactly(s, hdr);
        if (!Matches(hdr))
            throw new ImageFormatException("Not a WebP file.");
        uint riffSize = BinaryPrimitives.ReadUInt32LittleEndian(hdr[4..]);
        // A size below 12 cannot hold the form tag plus one 8-byte chunk header.
        if (riffSize < 12)
            throw new ImageFormatException("Invalid RIFF size.");
        // riffSize counts bytes after the size field, so riffSize 100 gives end 108; any bytes
        // after end are ignored.
        long end = riffSize + 8L;      // RIFF identifier + size
        if (end > fileLen)
            throw new ImageFormatException("The file is truncated.");

        var info = new WebPFileInfo();
        // Only the first chunk of each metadata kind is kept, while metaTotal sums the sizes of
        // all kept chunks against one shared limit.
        byte[]? iccp = null, exif = null, xmp = null;
        long metaTotal = 0;
        long pos = 12;

        bool canvasSeen = false, animHeaderSeen = false, firstImageSeen = false;
        long alphChunkStart = 0;
        int alphChunkSize = 0;

        long frameCount = 0;
        Span<byte> chunkBuf = stackalloc byte[16];
        // A tail shorter than a chunk header is skipped without error.
        while (pos + 8 <= end)
        {
            ReadChunkHeader(s, pos, out uint id, out uint size);
            long payload = pos + 8;
            // The sum is computed in long, so a size near uint.MaxValue cannot wrap around.
            if (payload + size > end)
                throw new ImageFormatException("A chunk extends past the end of the file.");
            // Example: a 5-byte chunk at pos 12 has its payload at 20, and the next chunk starts
            // at 26 after one pad byte.
            long next = payload + size + (size & 1);    // chunks are padded to an even number of bytes

            switch (id)
            {
                case FourCcVp8X when !canvasSeen:
                {
                    // canvasSeen stays false, so a misplaced VP8X leaves the file treated as a
                    // still image.
                    if (pos != 12)
                        break;      // ignore VP8X if it is not the first chunk
                    if (size < 10)
                        throw new ImageFormatException("Invalid VP8X chunk.");
                    canvasSeen = true;
                    Span<byte> x = chunkBuf[..10];
                    s.Position = payload;
                    ReadExactly(s, x);
                    // Bit 1 of the flags byte is the animation flag and bit 4 is the alpha flag.
                    info.Animated = (x[0] & 2) != 0;
                    info.HasAlpha = (x[0] & 0x10) != 0;
                    // 24-bit little-endian value plus one; bytes FF 00 00 give 256.
                    info.CanvasWidth = 1 + (x[4] | x[5] << 8 | x[6] << 16);
                    info.CanvasHeight = 1 + (x[7] | x[8] << 8 | x[9] << 16);
                    // Checked right away so an oversized canvas is rejected before any frame is
                    // parsed.
                    limits.CheckFrame(info.CanvasWidth, info.CanvasHeight);
                    break;
                }

                // Unknown chunks and repeated metadata match no case and are skipped.
                case FourCcIccp when iccp is null:
                    iccp = ReadMeta(s, payload, size, limits, ref metaTotal);
                    break;
                case FourCcExif when exif is null:
                    exif = ReadMeta(s, payload, size, limits, ref metaTotal);
                    break;
                case FourCcXmp when xmp is null:
                    xmp = ReadMeta(s, payload, size, limits, ref metaTotal);
                    break;

                case FourCcAnim:
                {
                    if (size < 6)
                        throw new ImageFormatException("Invalid ANIM chunk.");
                    // A repeated ANIM chunk overwrites the background color and loop count.
                    animHeaderSeen = true;
                    Span<byte> x = chunkBuf[..6];
                    s.Position = payload;
                    ReadExactly(s, x);
                    info.BackgroundColor = BinaryPrimitives.ReadUInt32LittleEndian(x);
                    info.LoopCount = BinaryPrimitives.ReadUInt16LittleEndian(x[4..]);
                    break;
                }

                // ANMF chunks are skipped unless a first-position VP8X declared animation.
                case FourCcAnmf when canvasSeen && info.Animated:
                {
                    if (size < 16)
                        throw new ImageFormatException("Invalid ANMF chunk.");
                    // Counted before the frame is read, so an excessive frame list stops the walk
                    // early.
                    if (++frameCount > limits.MaxFrames)
                        throw new ImageLimitException($"Frame count exceeds the limit of {limits.MaxFrames}.");
                    Span<byte> x = chunkBuf[..16];
                    s.Position = payload;
                    ReadExactly(s, x);
                    // Offsets are stored halved and sizes minus one; offset bytes 05 00 00 give X
                    // = 10. Flag bit 0 requests disposal, and a set bit 1 turns blending off.
                    var f = new WebPFrameRecord
                    {
                        X = 2 * (x[0] | x[1] << 8 | x[2] << 16),
                        Y = 2 * (x[3] | x[4] << 8 | x[5] << 16),
                        Width = 1 + (x[6] | x[7] << 8 | x[8] << 16),
                        Height = 1 + (x[9] | x[10] << 8 | x[11] << 16),
                        DurationMs = x[12] | x[13] << 8 | x[14] << 16,
                        DisposeToBackground = (x[15] & 1) != 0,
                        Blend = (x[15] & 2) == 0,
                    };
                    // Needs the VP8X canvas size, which the guard above ensures has been read.
                    if (f.X + f.Width > info.CanvasWidth || f.Y + f.Height > info.CanvasHeight)
                        throw new ImageFormatException("An animation frame lies outside the canvas.");
                    // Sub-chunks are confined to this ANMF payload and start after its 16-byte
                    // header.
                    ParseFrameChunks(s, payload + 16, payload + size, f);
                    info.Frames.Add(f);
                    break;
                }

                // For still images, only the first ALPH chunk is kept, and only if it comes before
                // the image chunk.
                case FourCcAlph when alphChunkSize == 0 && !info.Animated && !firstImageSeen:
                    alphChunkStart = payload;
                    alphChunkSize = (int)size;
                    break;

                case FourCcVp8:
                case FourCcVp8L:
                    // For an animated file, image data is read from the ANMF chunk.
                    if (!(info.Animated && canvasSeen) && !firstImageSeen)
                    {
                        // Only the first VP8 or VP8L chunk becomes the frame; top-level bitstreams
                        // are ignored in animated files.
                        firstImageSeen = true;
                        var f = new WebPFrameRecord
                        {
                            Lossless = (id == FourCcVp8L),
                            DataOffset = payload,
                            DataLength = (int)size,
                        };
                        // The alpha location is attached only to lossy frames, because VP8L
                        // carries its own alpha.
                        if (!f.Lossless && alphChunkSize > 0)
                        {
                            f.AlphaOffset = alphChunkStart;
                            f.AlphaLength = alphChunkSize;
                        }

                        // Fills Width, Height and HasAlpha from the bitstream.
                        ReadBitstreamHeader(s, f);
                        info.Frames.Add(f);
                    }
                    break;
            }

            pos = next;
        }
        if (info.Frames.Count == 0)
            throw new ImageFormatException("The WebP file contains no image data.");
        if (info.Animated && canvasSeen && !animHeaderSeen)
            throw new ImageFormatException("The animation flag is set but the file has no ANIM chunk.");

        if (info.Animated && canvasSeen)
        {
            // The VP8X alpha flag is kept and also set if any frame reports alpha.
            foreach (var f in info.Frames)
                info.HasAlpha |= f.HasAlpha;
        }
        else
        {
            // Here Frames holds exactly the one top-level VP8 or VP8L record, since ANMF frames
            // require the animated path.
            var f = info.Frames[0];
            if (canvasSeen && (f.Width != info.CanvasWidth || f.Height != info.CanvasHeight))
                throw new ImageFormatException("The image size does not match the canvas size.");
            // Without VP8X, the bitstream alone defines the canvas size.
            info.CanvasWidth = f.Width;
            info.CanvasHeight = f.Height;
            info.HasAlpha |= f.HasAlpha;
            info.Animated = false;
        }

        // Repeated because a still image without VP8X gets its canvas size only here.
        limits.CheckFrame(info.CanvasWidth, info.CanvasHeight);
        long n = info.Frames.Count;
        if (n > limits.MaxFrames)
            throw new ImageLimitException($"Frame count {n} exceeds the limit of {limits.MaxFrames}.");
        long total = 0;
        foreach (var f in info.Frames)
        {
            limits.CheckFrame(f.Width, f.Height);
            // Each animation frame counts as a full canvas, because each one is decoded to a
            // canvas-sized image; 3 frames on a 100x50 canvas total 15000.
            total += (long)(info.Animated ? info.CanvasWidth : f.Width) * (info.Animated ? info.CanvasHeight : f.Height);
            if (total > limits.MaxTotalPixels)
                throw new ImageLimitException($"Total pixel count exceeds the limit of {limits.MaxTotalPixels}.");
        }

        // Without any metadata chunk, Metadata stays ImageMetadata.Empty.
        if (iccp != null || exif != null || xmp != null)
        {
            var meta = new ImageMetadata
            {
                IccProfile = iccp,
                Exif = exif,
                Xmp = xmp,
            };
            // Apply Exif orientation at the end
            int orientation = 1;
            // Orientation falls back to 1 when Exif is absent or gives no orientation.
            if (meta.TryReadExif(out var ex) && ex?.Orientation is int o)
                orientation = o;
            info.Metadata = meta.WithOrientation(orientation);
        }
        return info;
    }

    /// <summary>
    /// Reads the chunks belonging to an ANMF frame.
    /// ALPH must be located before the image data.
    /// </summary>
    private static void ParseFrameChunks(Stream s, long pos, long end, WebPFrameRecord f)
    {
        bool imageSeen = false;
        while (pos + 8 <= end)
        {
            ReadChunkHeader(s, pos, out uint id, out uint size);
            long payload = pos + 8;
            if (payload + size > end)
                throw new ImageFormatException("A frame chunk extends past the end of its frame.");

            // An ALPH chunk that follows the image data, or a second ALPH chunk, is ignored.
            if (id == FourCcAlph && f.AlphaLength == 0 && !imageSeen)
            {
                f.AlphaOffset = payload;
                f.AlphaLength = (int)size;
            }
            else if ((id == FourCcVp8 || id == FourCcVp8L) && !imageSeen)
            {
                imageSeen = true;
                f.Lossless = (id == FourCcVp8L);
                f.DataOffset = payload;
                f.DataLength = (int)size;
                // A lossless frame drops any earlier ALPH location, because VP8L holds alpha
                // itself.
                if (f.Lossless)
                    f.AlphaLength = 0;

                // The bitstream size must match the width/height declared in the ANMF header.
                int w0 = f.Width, h0 = f.Height;
                ReadBitstreamHeader(s, f);
                if (f.Width != w0 || f.Height != h0)
                    throw new ImageFormatException("The frame size does not match its bitstream.");
            }

            // Skips the pad byte of odd-sized chunks, as in Parse.
            pos = payload + size + (size & 1);
        }
        if (!imageSeen)
            throw new ImageFormatException("An animation frame has no image data.");
    }

    private static void ReadBitstreamHeader(Stream s, WebPFrameRecord f)
    {
        // VP8 key frame: the start code "9D 01 2A" precedes the 14-bit width/height.
        //   byte0 bit0: key frame (0 = yes)
        //   bytes 3..5 : 9D 01 2A start code
        //   byte6..7   : bits 0..13 = width,  bits 14..15 = horizontal scale
        //   byte8..9   : bits 0..13 = height, bits 14..15 = vertical scale
        // VP8L header: 0x2F, 14-bit width-1, 14-bit height-1, 1-bit alpha flag, 3-bit version.
        Span<byte> hd = stackalloc byte[10];
        s.Position = f.DataOffset;
        // Payloads under 10 bytes are read short; VP8 then fails the length test below, and VP8L
        // validation is left to TryReadHeader.
        int read = Math.Min(10, f.DataLength);
        ReadExactly(s, hd[..read]);

        if (f.Lossless)
        {
            if (!VP8LDecoder.TryReadHeader(hd[..read], out int w, out int h, out bool alpha))
                throw new ImageFormatException("Invalid VP8L header.");
            f.Width = w;
            f.Height = h;
            f.HasAlpha = alpha;
        }
        else
        {
            if (read < 10 || (hd[0] & 1) != 0 || hd[3] != 0x9D || hd[4] != 0x01 || hd[5] != 0x2A)
                throw new ImageFormatException("Invalid VP8 frame header.");
            // Masks off the two scale bits; bytes 40 C1 give 0xC140 & 0x3FFF = 320.
            f.Width = (hd[6] | hd[7] << 8) & 0x3FFF;
            f.Height = (hd[8] | hd[9] << 8) & 0x3FFF;
            if (f.Width == 0 || f.Height == 0)
                throw new ImageFormatException("Invalid VP8 frame size.");
            // In a lossy image, alpha comes from the ALPH chunk (if present).
            f.HasAlpha = f.AlphaLength > 0;
        }
    }

    private static byte[] ReadMeta(Stream s, long payload, uint size, ImageLimits limits, ref long total)
    {
        // The total is checked before allocation, so an oversized chunk is rejected without
        // allocating its buffer.
        total += size;
        if (total > limits.MaxMetadataBytes)
            throw new ImageLimitException($"Metadata exceeds the limit of {limits.MaxMetadataBytes} bytes.");
        var data = new byte[(int)size];
        s.Position = payload;
        ReadExactly(s, data);
        return data;
    }

    private static void ReadChunkHeader(Stream s, long pos, out uint fourCc, out uint size)
    {
        Span<byte> hdr = stackalloc byte[8];
        s.Position = pos;
        ReadExactly(s, hdr);
        fourCc = BinaryPrimitives.ReadUInt32LittleEndian(hdr);
        size = BinaryPrimitives.ReadUInt32LittleEndian(hdr[4..]);
    }

    /// <summary>
    /// Turns a short read into a format error; the decoder uses it when re-reading frame data.
    /// </summary>
    internal static void ReadExactly(Stream s, Span<byte> buffer)
    {
        try
        {
            s.ReadExactly(buffer);
        }
        catch (EndOfStreamException e)
        {
            throw new ImageFormatException("The file is truncated.", e);
        }
    }
}
