/*
 * Parses Windows bitmap headers and decodes their pixels into RGB or RGBA rows, for a whole image
 * or a rectangle of it. ReadInfo checks the 14-byte file header and passes the rest to ParseDib.
 * ParseDib validates the info header, the colour masks, the palette and the optional ICC profile,
 * and collects them in a BmpState. DecodeFrame hands that state to DecodeRows. DecodeRows reads
 * uncompressed rows in batches, or expands RLE data to palette indices with DecodeRle.
 * RowConverter then turns each row into output pixels. ParseDib and DecodeRows are internal and
 * take an icon flag and an explicit offset, so a bitmap stored inside an icon file can be decoded
 * the same way.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace OneImage;

/// <summary>Windows bitmaps: uncompressed 1/4/8/16/24/32-bit and RLE 4/8, plus ICO/CUR frames.</summary>
internal sealed class BmpDecoder : IImageDecoder
{
    public static BmpDecoder Instance { get; } = new();
    /// <summary>
    /// Region is advertised because DecodeRows can crop to any rectangle inside the image, and it
    /// checks that rectangle against the sink.
    /// </summary>
    public DecoderCapabilities Capabilities => DecoderCapabilities.Region;

    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(limits);
        // Rewinding makes the signature check work even when the caller has already read from the
        // stream.
        source.Position = 0;
        Span<byte> fheader = stackalloc byte[14];   // BMP file header
        if (ContainerIo.ReadUpTo(source, fheader) < 14 || fheader[0] != (byte)'B' || fheader[1] != (byte)'M')
            throw new ImageFormatException("Not a BMP file: bad signature.");
        // Bytes 10 to 13 of the file header give where the pixel data starts; ParseDib uses this
        // value only for non-icon bitmaps.
        uint dataOffset = BinaryPrimitives.ReadUInt32LittleEndian(fheader[10..]);
        // The parsed BmpState is stored as DecoderState so that DecodeFrame can reuse the parse
        // instead of reading the headers again.
        var st = ParseDib(source, 14, false, dataOffset, limits);
        return new ImageInfo(BmpFormat.Instance, new[] { new FrameInfo(st.Width, st.Height, st.Format) }, 0,
                             new ImageMetadata { IccProfile = st.Icc ?? null }, st);
    }

    public void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request, IRowSink sink,
                            ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sink);
        // DecodeFrame cannot work from an ImageInfo made by another decoder, because it needs the
        // masks, palette and offsets held in BmpState.
        var st = info.DecoderState as BmpState ?? throw new ImageOperationException("The image info was not produced by the BMP decoder.");
        // A BMP holds a single image, so any frame index other than 0 is rejected.
        ArgumentOutOfRangeException.ThrowIfNotEqual(frameIndex, 0);
        DecodeRows(source, st, request.Region, sink, cancellationToken);
    }

    internal static BmpState ParseDib(Stream s, long dibOffset, bool icon, long dataOffset, ImageLimits limits)
    {
        long srcLen = s.Length;
        s.Position = dibOffset;
        // The buffer fits the largest accepted header of 124 bytes, so any smaller accepted header
        // fits as well.
        Span<byte> dib = stackalloc byte[124];   // info header through the ICC pointers
        if (ContainerIo.ReadUpTo(s, dib[..4]) < 4)
            throw new ImageFormatException("The file ends inside the BMP header.");
        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(dib);
        // The accepted sizes are the known header variants, from the 12-byte core header up to the
        // 124-byte V5 header; any other size is rejected before its fields are read.
        if (headerSize is not (12 or 40 or 52 or 56 or 64 or 108 or 124))
            throw new ImageFormatException($"Unsupported BMP header size {headerSize}.");
        if (ContainerIo.ReadUpTo(s, dib.Slice(4, (int)headerSize - 4)) < (int)headerSize - 4)
            throw new ImageFormatException("The file ends inside the BMP header.");

        var st = new BmpState { DibOffset = dibOffset, HeaderSize = (int)headerSize, IsIcon = icon };
        long width, height;
        if (headerSize == 12)
        {
            width = BinaryPrimitives.ReadUInt16LittleEndian(dib[4..]);
            height = BinaryPrimitives.ReadUInt16LittleEndian(dib[6..]);
            st.Bpp = BinaryPrimitives.ReadUInt16LittleEndian(dib[10..]);
        }
        else
        {
            width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
            st.Bpp = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
            // Capping the compression value at 100 keeps huge 32-bit values from turning negative
            // as an int, so unknown codes still reach the "unsupported compression" error.
            st.Compression = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(dib[16..]), 100);
        }
        if (st.Bpp is not (1 or 4 or 8 or 16 or 24 or 32))
            throw new ImageFormatException($"Unsupported BMP bit depth {st.Bpp}.");
        if (width <= 0 || height == 0)
            throw new ImageFormatException($"Invalid BMP size {width}x{height}.");
        // A negative height means the rows are stored top first; for example, -100 gives TopDown
        // true and a height of 100.
        st.TopDown = height < 0;
        height = Math.Abs(height);
        if (icon)                       // the DIB height counts the AND mask too
        {
            // For example, a 32-by-32 icon stores a DIB height of 64: the colour rows followed by
            // the same number of AND mask rows.
            height /= 2;
            if (height == 0) throw new ImageFormatException("Invalid icon bitmap height.");
        }
        // The frame limits are checked while the size is still a long, before it is cast to int.
        limits.CheckFrame(width, height);
        st.Width = (int)width;
        st.Height = (int)height;

        int comp = st.Compression;
        // Compression 3 and 6 both read colour masks; 6 adds a fourth mask, for alpha, when the
        // masks follow the header.
        bool bitfields = comp is 3 or 6;
        if (comp is 4 or 5) throw new ImageFormatException("BMP files with embedded JPEG or PNG data are not supported.");
        // RLE 1 needs 8 bits per pixel, RLE 2 needs 4, and mask-based compression needs 16 or 32;
        // every other pairing is refused.
        if (comp is not (0 or 1 or 2 or 3 or 6) || comp == 1 && st.Bpp != 8 || comp == 2 && st.Bpp != 4
            || bitfields && st.Bpp is not (16 or 32))
            throw new ImageFormatException($"Unsupported BMP compression {comp} for {st.Bpp} bits per pixel.");
        if (icon && comp is 1 or 2) throw new ImageFormatException("Icons cannot use RLE compression.");

        long p = dibOffset + headerSize;        // the color masks, palette and pixels
        if (bitfields)
        {
            if (headerSize >= 52)   // masks live in the header itself
            {
                st.MaskR = BinaryPrimitives.ReadUInt32LittleEndian(dib[40..]);
                st.MaskG = BinaryPrimitives.ReadUInt32LittleEndian(dib[44..]);
                st.MaskB = BinaryPrimitives.ReadUInt32LittleEndian(dib[48..]);
                if (headerSize >= 56) st.MaskA = BinaryPrimitives.ReadUInt32LittleEndian(dib[52..]);
            }
            else   // legacy V1: masks come right after the header
            {
                // A 40-byte header with compression 3 has 12 mask bytes after it (red, green,
                // blue); compression 6 adds alpha for 16.
                int maskLen = comp == 6 ? 16 : 12;
                Span<byte> m = stackalloc byte[16];
                s.Position = p;
                if (ContainerIo.ReadUpTo(s, m[..maskLen]) < maskLen) throw new ImageFormatException("The file ends inside the BMP color masks.");
                st.MaskR = BinaryPrimitives.ReadUInt32LittleEndian(m);
                st.MaskG = BinaryPrimitives.ReadUInt32LittleEndian(m[4..]);
                st.MaskB = BinaryPrimitives.ReadUInt32LittleEndian(m[8..]);
                if (maskLen == 16) st.MaskA = BinaryPrimitives.ReadUInt32LittleEndian(m[12..]);
                p += maskLen;
            }
            // Plain compression 3 with a header shorter than 56 bytes has no alpha mask, so these
            // images are decoded as opaque.
            if (headerSize < 56 && comp == 3) st.MaskA = 0;
        }
        else
        {
            // Without masks, 16-bit pixels are read as 5 bits each of red, green and blue, and
            // 32-bit pixels as 8 bits each; the top byte counts as alpha only in icons.
            if (st.Bpp == 16) { st.MaskR = 0x7C00; st.MaskG = 0x03E0; st.MaskB = 0x001F; }
            else if (st.Bpp == 32) { st.MaskR = 0x00FF0000; st.MaskG = 0x0000FF00; st.MaskB = 0x000000FF; if (icon) st.MaskA = 0xFF000000; }
        }
        if (st.Bpp is 16 or 32)
        {
            // Each non-empty mask must be one unbroken run of bits, and red, green and blue must
            // be present, because RowConverter extracts each channel with a shift and a bit count.
            CheckMask(st.MaskR); CheckMask(st.MaskG); CheckMask(st.MaskB); CheckMask(st.MaskA);
            if (st.MaskR == 0 || st.MaskG == 0 || st.MaskB == 0) throw new ImageFormatException("A BMP color mask is empty.");
            if (st.Bpp == 16 && ((st.MaskR | st.MaskG | st.MaskB | st.MaskA) >> 16) != 0)
                throw new ImageFormatException("A 16-bit BMP color mask is wider than 16 bits.");
        }

        // The output gains an alpha channel exactly when an alpha mask was found; palette images
        // therefore always come out as RGB.
        st.Format = st.MaskA != 0 ? PixelFormat.Rgba8 : PixelFormat.Rgb8;
        long paletteEnd = 0;
        if (st.Bpp <= 8)
        {
            int size = headerSize == 12 ? 3 : 4;
            long claimed = headerSize == 12 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(dib[32..]);
            // The palette has 2^bpp entries unless the header claims fewer. For example, 8 bits
            // per pixel with a claimed count of 16 reads 16 four-byte entries, that is 64 bytes. A
            // claim of 0, or a claim above 256, reads all 256 entries.
            long n = claimed == 0 || claimed > 1 << st.Bpp ? 1 << st.Bpp : claimed;
            paletteEnd = n * size;
            if (p + paletteEnd > srcLen) throw new ImageFormatException("The file ends inside the BMP palette.");
            var raw = new byte[paletteEnd];
            s.Position = p;
            ContainerIo.ReadFully(s, raw);
            st.PaletteCount = (int)n;
            for (int i = 0; i < 256; i++) st.Palette[i * 4 + 3] = 255;
            for (int i = 0; i < n; i++)
            {
                // Palette entries are stored blue, green, red in the file, so they are reversed
                // into red, green, blue order.
                st.Palette[i * 4] = raw[i * size + 2];
                st.Palette[i * 4 + 1] = raw[i * size + 1];
                st.Palette[i * 4 + 2] = raw[i * size];
            }
        }

        // Icon bitmaps have no file header, so their pixels start right after the header, masks
        // and palette; other files use the offset from the file header.
        st.DataOffset = icon ? p + paletteEnd : dataOffset;
        if (st.DataOffset <= 0 || st.DataOffset >= srcLen) throw new ImageFormatException("The BMP pixel data offset is outside the file.");

        // BITMAPV5 may embed an ICC profile.
        if (headerSize == 124 && BinaryPrimitives.ReadUInt32LittleEndian(dib[56..]) == 0x4D424544)
        {
            // The profile offset counts from the start of the info header. A profile that is
            // empty, larger than MaxMetadataBytes or outside the file is skipped without error,
            // and Icc stays unset.
            long ptr = dibOffset + BinaryPrimitives.ReadUInt32LittleEndian(dib[112..]);
            long plen = BinaryPrimitives.ReadUInt32LittleEndian(dib[116..]);
            if (plen > 0 && plen <= limits.MaxMetadataBytes && ptr >= 0 && ptr + plen <= srcLen)
            {
                s.Position = ptr;
                st.Icc = ContainerIo.ReadArray(s, plen);
            }
        }
        return st;
    }

    /// <summary>
    /// Shifting out the trailing zeros leaves a value of the form 2^k-1 only if the bits were
    /// contiguous. For example, 0x07E0 becomes 0x3F, and 0x3F &amp; 0x40 is 0, so it passes; 0x0500
    /// becomes 5, and 5 &amp; 6 is 4, so it throws. A zero mask passes here because an absent alpha
    /// mask is allowed.
    /// </summary>
    private static void CheckMask(uint m)
    {
        if (m == 0) return;
        uint v = m >> BitOperations.TrailingZeroCount(m);
        if ((v & (v + 1)) != 0) throw new ImageFormatException("A BMP color mask is not a contiguous run of bits.");
    }

    /// <summary>
    /// Rows are padded to a multiple of 4 bytes. For example, a width of 3 at 24 bits gives 72
    /// bits; (72 + 31) / 32 * 4 gives 12 bytes.
    /// </summary>
    internal static long Stride(int width, int bpp) => ((long)width * bpp + 31) / 32 * 4;

    // ---------------------------------------------------------------- pixels

    internal static void DecodeRows(Stream s, BmpState st, ImageRect region, IRowSink sink, CancellationToken ct)
    {
        // The region must lie inside the image and match the sink's size exactly, since output
        // rows are indexed from 0 within the region.
        if (region.X < 0 || region.Y < 0 || region.X + region.Width > st.Width || region.Y + region.Height > st.Height
            || region.Width != sink.Width || region.Height != sink.Height)
            throw new ArgumentException("The requested region does not match the sink or the image.", nameof(region));

        var conv = new RowConverter(st);
        int fmt = st.Format.BytesPerPixel;
        // The full-width row buffer holds one converted row before it is cropped to the region's
        // columns.
        var full = Pools<byte>.Pool.Rent(st.Width * fmt);
        var outRow = Pools<byte>.Pool.Rent(region.Width * fmt);
        try
        {
            if (st.Compression is 1 or 2)
            {
                // RLE runs span rows in file order, so decode the whole image first.
                var indices = DecodeRle(s, st, ct);
                for (int y = 0; y < region.Height; y++)
                {
                    ct.ThrowIfCancellationRequested();
                    int iy = region.Y + y;
                    // The decoded RLE indices are stored bottom-up unless TopDown is set, so image
                    // row iy is file row Height-1-iy.
                    int fileRow = st.TopDown ? iy : st.Height - 1 - iy;
                    conv.Indices(indices.AsSpan(fileRow * st.Width, st.Width), full);
                    full.AsSpan(region.X * fmt, region.Width * fmt).CopyTo(outRow);
                    sink.WriteRows(y, outRow.AsSpan(0, region.Width * fmt), 1);
                }
                return;
            }

            long stride = Stride(st.Width, st.Bpp);
            if (st.DataOffset + stride * st.Height > s.Length) throw new ImageFormatException("The BMP pixel data is truncated.");

            // Decode a batch of rows at a time: one bulk read instead of one per row.
            int batch = (int)Math.Max(1L, Math.Min(region.Height, (256L << 10) / stride));
            var mem = s as ReadOnlyMemoryStream;
            var direct = mem?.Data ?? default;
            bool wholeRow = region.X == 0 && region.Width == st.Width;
            // When the stream is a ReadOnlyMemoryStream with non-empty Data, rows are sliced
            // directly from that memory at the same offsets, and no read buffer is rented.
            var read = direct.IsEmpty ? Pools<byte>.Pool.Rent((int)(batch * stride)) : null;
            var outBatch = Pools<byte>.Pool.Rent(batch * region.Width * fmt);
            try
            {
                for (int done = 0; done < region.Height;)
                {
                    ct.ThrowIfCancellationRequested();
                    int rows = Math.Min(batch, region.Height - done);
                    int iy = region.Y + done;                   // first image row of this batch
                    // For bottom-up files, a batch of image rows maps to a contiguous block ending
                    // at file row Height-1-iy. For example, with Height 10, iy 0 and rows 4, the
                    // block is file rows 6 to 9, and image row k is block row 3-k.
                    int start = st.TopDown ? iy : st.Height - iy - rows;   // batches stay within bit order
                    long at = st.DataOffset + start * stride;
                    ReadOnlySpan<byte> bits;
                    if (read is null)
                        bits = direct.Span.Slice((int)at, (int)(rows * stride));
                    else
                    {
                        s.Position = at;
                        ContainerIo.ReadFully(s, read.AsSpan(0, (int)(rows * stride)));
                        bits = read.AsSpan(0, (int)(rows * stride));
                    }
                    for (int k = 0; k < rows; k++)
                    {
                        int row = st.TopDown ? k : rows - 1 - k;            // batches are stored bottom-up
                        var src = bits.Slice((int)(row * stride), (int)stride);
                        if (wholeRow)                             // write straight into the caller's rows
                            conv.Pixels(src, outBatch.AsSpan(k * region.Width * fmt, region.Width * fmt));
                        else
                        {
                            conv.Pixels(src, full);
                            full.AsSpan(region.X * fmt, region.Width * fmt).CopyTo(outBatch.AsSpan(k * region.Width * fmt));
                        }
                    }
                    sink.WriteRows(done, outBatch.AsSpan(0, rows * region.Width * fmt), rows);
                    // The last batch may add more than the rows that were left; that simply ends
                    // the loop.
                    done += batch;
                }
            }
            finally { if (read is not null) Pools<byte>.Pool.Return(read); Pools<byte>.Pool.Return(outBatch); }
        }
        finally
        {
            ContainerIo.Return(ref full);
            ContainerIo.Return(ref outRow);
        }
    }

    /// <summary>Decodes RLE 4/8 to one palette index per pixel, in file row order (bottom-up).</summary>
    private static byte[] DecodeRle(Stream s, BmpState st, CancellationToken ct)
    {
        int w = st.Width, h = st.Height;
        // The index array starts zeroed, so pixels skipped by a delta or an early end-of-line or
        // end-of-bitmap keep palette index 0.
        var pix = new byte[(long)w * h];
        s.Position = st.DataOffset;
        var buf = Pools<byte>.Pool.Rent(64 << 10);
        int pos = 0, len = 0;
        // Next hands out file bytes through a 64 KiB rented buffer, refilling it on demand;
        // running out of data before the bitmap is complete is an error.
        int Next()
        {
            if (pos == len)
            {
                len = s.Read(buf, 0, buf.Length);
                pos = 0;
                if (len <= 0) throw new ImageFormatException("The RLE data ends before the bitmap is complete.");
            }
            return buf[pos++];
        }
        bool four = st.Compression == 2;
        int x = 0, y = 0;
        try
        {
            while (y < h)
            {
                // Cancellation is checked only when x is a multiple of 1024, to keep the check out
                // of the per-byte path.
                if ((x & 1023) == 0) ct.ThrowIfCancellationRequested();
                int count = Next(), val = Next();
                // An encoded run repeats val count times. In 4-bit mode it alternates the high and
                // low nibbles, so count 3 with val 0x12 gives 1, 2, 1. Pixels past the row's end
                // are dropped.
                if (count > 0)
                {
                    for (int i = 0; i < count && x < w; i++, x++)
                        pix[y * w + x] = four ? (byte)(((i & 1) == 0 ? val >> 4 : val & 15)) : (byte)val;
                    if (x > w) x = w;           // a final fill can overshoot the width
                    continue;
                }
                // Escape codes: 0 ends the line, 1 ends the bitmap, 2 moves right and up by the
                // next two bytes, and any larger value starts an absolute run of that many literal
                // pixels.
                switch (val)
                {
                    case 0: x = 0; y++; break;
                    case 1: y = h; break;
                    case 2:
                        int dx = Next(), dy = Next();
                        x += dx; y += dy;
                        // A delta may land exactly on the width or the height; later writes are
                        // guarded by the x < w check and the loop condition.
                        if (x > w || y > h) throw new ImageFormatException("An RLE delta moves outside the bitmap.");
                        break;
                    default:
                        // An absolute run of val pixels takes val bytes in 8-bit mode, or
                        // (val+1)/2 bytes in 4-bit mode. For example, 5 nibbles take 3 bytes, and
                        // since that is odd, one padding byte follows.
                        int n = four ? (val + 1) / 2 : val;
                        int taken = 0;
                        for (int i = 0; i < n; i++)
                        {
                            int b = Next();
                            if (four)
                            {
                                for (int k = 0; k < 2 && taken < val; k++, taken++)
                                    if (x < w) pix[y * w + x++] = (byte)(k == 0 ? b >> 4 : b & 15);
                            }
                            else if (x < w) pix[y * w + x++] = (byte)b;
                        }
                        if ((n & 1) != 0) Next();   // absolute runs are padded to a word
                        break;
                }
            }
        }
        finally { Pools<byte>.Pool.Return(buf); }
        return pix;
    }

    void IImageDecoder.DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request, IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
        => DecodeFrame(source, info, frameIndex, in request, sink, limits, cancellationToken);

    /// <summary>Maps decoded values to RGB(A) rows: palette lookup, bit expansion and channel scaling.</summary>
    private sealed class RowConverter
    {
        private readonly BmpState _st;
        /// <summary>
        /// Per channel, in red, green, blue, alpha order: the mask's shift and bit count, plus an
        /// optional table that scales to 8 bits. An absent mask leaves all three empty.
        /// </summary>
        private readonly byte[][] _lut = new byte[4][];
        private readonly int[] _shift = new int[4], _bits = new int[4];
        public RowConverter(BmpState st)
        {
            _st = st;
            uint[] masks = { st.MaskR, st.MaskG, st.MaskB, st.MaskA };
            for (int i = 0; i < 4; i++)
            {
                if (masks[i] == 0) continue;
                _shift[i] = BitOperations.TrailingZeroCount(masks[i]);
                _bits[i] = BitOperations.PopCount(masks[i]);
                if (_bits[i] <= 16 && _bits[i] != 8)
                {
                    int max = (1 << _bits[i]) - 1;
                    var t = new byte[max + 1];
                    // The table maps channel values 0 to max onto 0 to 255 with rounding. For
                    // example, for 5 bits max is 31, and v = 16 gives (16 × 255 + 15) / 31, which
                    // is 132.
                    for (int v = 0; v <= max; v++) t[v] = (byte)((v * 255L + max / 2) / max);
                    _lut[i] = t;
                }
            }
        }
        private int Scale(int c, uint v)
        {
            if (_bits[c] == 8) return (int)v;
            var lut = _lut[c];
            // Channels exactly 8 bits wide pass through unchanged; channels wider than 16 bits are
            // scaled with the same rounding formula, without a table.
            return lut is not null ? lut[(int)v] : (int)(((long)(v * 255ul) + ((1L << _bits[c]) - 1) / 2) / ((1L << _bits[c]) - 1));
        }

        /// <summary>
        /// Used for RLE output: each index selects 3 palette bytes, so the destination row is RGB.
        /// </summary>
        public void Indices(ReadOnlySpan<byte> idx, Span<byte> dst)
        {
            var pal = _st.Palette;
            for (int i = 0; i < idx.Length; i++)
                pal.AsSpan(idx[i] * 4, 3).CopyTo(dst.Slice(i * 3, 3));
        }

        public void Pixels(ReadOnlySpan<byte> src, Span<byte> dst)
        {
            int width = _st.Width;
            var pal = _st.Palette;
            switch (_st.Bpp)
            {
                case 1 or 4 or 8:
                {
                    int bpp = _st.Bpp, mask = (1 << bpp) - 1;
                    for (int x = 0; x < width; x++)
                    {
                        int bit = x * bpp;
                        // Pixels are packed from the most significant bit down. For 4 bits per
                        // pixel, x = 0 shifts right by 4 (high nibble) and x = 1 by 0 (low
                        // nibble). For 1 bit per pixel, x = 0 takes bit 7.
                        int idx = (src[bit >> 3] >> (8 - bpp - (bit & 7))) & mask;
                        pal.AsSpan(idx * 4, 3).CopyTo(dst.Slice(x * 3, 3));
                    }
                    break;
                }
                case 24:
                    Kernels.BmpPixels.Swap3(src, dst, width);
                    break;
                // The standard 8-8-8 masks, with alpha either absent or in the top byte, skip
                // per-channel extraction and go to a Kernels.BmpPixels routine.
                case 32 when _st.MaskR == 0x00FF0000u && _st.MaskG == 0x0000FF00u && _st.MaskB == 0x000000FFu
                    && (_st.MaskA == 0 || _st.MaskA == 0xFF000000u):   // the common layout
                    if (_st.MaskA == 0) Kernels.BmpPixels.Narrow4(src, dst, width);   // reserved byte, keep opaque
                    else Kernels.BmpPixels.Swap4(src, dst, width);
                    break;
                default:
                {
                    // Generic path: 16-bit words and odd masks.
                    bool word = _st.Bpp == 32;
                    bool alpha = _st.MaskA != 0;
                    int outBpp = alpha ? 4 : 3;
                    for (int x = 0; x < width; x++)
                    {
                        // 32-bit pixels are read as little-endian 4-byte words and 16-bit pixels
                        // as 2-byte words; each channel is masked, shifted down to 0 and scaled to
                        // 0-255.
                        uint v = word ? BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(x * 4, 4))
                                      : BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(x * 2, 2));
                        var o = dst.Slice(x * outBpp, outBpp);
                        o[0] = (byte)Scale(0, (v & _st.MaskR) >> _shift[0]);
                        o[1] = (byte)Scale(1, (v & _st.MaskG) >> _shift[1]);
                        o[2] = (byte)Scale(2, (v & _st.MaskB) >> _shift[2]);
                        if (alpha) o[3] = (byte)Scale(3, (v & _st.MaskA) >> _shift[3]);
                    }
                    break;
                }
            }
        }
    }
}
