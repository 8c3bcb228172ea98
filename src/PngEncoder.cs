/*
 * Writes PNG files: Encode sends a single frame to EncodeStill and any other frame count to
 * EncodeAnimated. EncodeStill picks a color type from the pixel format and may swap in a palette
 * from an exact color scan or a quantizer. It then writes the signature, IHDR, metadata chunks,
 * IDAT data and IEND. Image data flows row by row from a PngRowReader through packing, filtering
 * and a Deflater into a PngChunkWriter that cuts it into chunks. ReadFrame, DiffBounds and
 * EncodeDelay serve frame handling: full-frame reading with conversion, changed-region bounds and
 * delay fractions.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using OneImage.Compression;
using OneImage.Kernels;

namespace OneImage;

/// <summary>PNG writer and APNG assembler.</summary>
internal sealed partial class PngEncoder : IImageEncoder {
    /// <summary>Shared instance.</summary>
    public static PngEncoder Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<PixelFormat> SupportedFormats { get; } = [
        PixelFormat.Rgba8, PixelFormat.Rgb8, PixelFormat.Gray8, PixelFormat.GrayAlpha8, PixelFormat.Rgba16, PixelFormat.Rgb16, PixelFormat.Gray16, PixelFormat.GrayAlpha16
    ];

    /// <inheritdoc />
    public bool SupportsMultipleFrames => true;

    /// <inheritdoc />
    public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destination);
        // Options of any other type, or none, fall back to the defaults.
        PngEncoderOptions options = request.Options as PngEncoderOptions ?? new PngEncoderOptions();
        // Exactly one frame takes the still path; every other count, zero included, goes to
        // EncodeAnimated together with the loop count.
        if (request.Frames.Count == 1) {
            ImageFrameReader frame = request.Frames[0];
            EncodeStill(destination, frame.ReadRows, frame.Width, frame.Height, frame.Format, request.Metadata, options, cancellationToken);
            return;
        }

        EncodeAnimated(destination, request.Frames, request.LoopCount, request.Metadata, options, cancellationToken);
    }

    /// <summary>Writes a still PNG. Output is RGBA/RGB/gray at 8/16-bit, or indexed when the palette path is allowed.</summary>
    internal static void EncodeStill(
        Stream dest, PngRowReader rows, int width, int height, PixelFormat format, ImageMetadata meta, PngEncoderOptions options, CancellationToken ct) {
        (int colorType, int depth) = Layout(format);
        PngPalette palette = null;
        // A palette is tried only for 8-bit RGB and RGBA when ColorMode is not Truecolor, and the
        // exact scan comes first. In Indexed mode an image with more than 256 colors is quantized
        // instead, and if that yields nothing the call throws. In other modes a failed scan keeps
        // the truecolor layout.
        if (options.ColorMode != PngColorMode.Truecolor && (format == PixelFormat.Rgb8 || format == PixelFormat.Rgba8)) {
            palette = ScanPalette(rows, width, height, format, ct);
            if (palette == null && options.ColorMode == PngColorMode.Indexed) palette = PngQuantizerHook.TryQuantize(rows, width, height, format) ?? throw new ImageOperationException("The image has more than 256 colors and no palette quantizer is available.");
        }

        int paletteBits = 0;
        if (palette != null) {
            int count = palette.Colors.Length;
            // Smallest palette depth that holds every index, e.g. 3 colors → 2 bits, 10 colors → 4
            // bits, 17 or more → 8 bits.
            paletteBits = count <= 2 ? 1 : count <= 4 ? 2 : count <= 16 ? 4 : 8;
            colorType = 3;
            depth = paletteBits;
        }

        // Chunks go out in a fixed order: signature, IHDR, then iCCP, PLTE, tRNS, eXIf and iTXt as
        // present, then IDAT data, then IEND.
        dest.Write(PngChunk.Signature);
        WriteHeader(dest, width, height, depth, colorType);
        WriteMetadata(dest, meta, palette);
        WriteCompressed(dest, PngChunk.IDAT, null, rows, width, height, format, palette, paletteBits, options, ct);

        // IEND carries no data, so its CRC covers only the type.
        WriteChunk(dest, PngChunk.IEND, ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// Deflates the filtered rows into chunks of the given type (IDAT, or fdAT with the shared
    /// sequence counter).
    /// </summary>
    private static void WriteCompressed(
        Stream dest, uint type, int[] sequence, PngRowReader rows, int width, int height, PixelFormat format, PngPalette palette, int paletteBits, PngEncoderOptions options, CancellationToken ct) {
        using PngChunkWriter chunks = new(dest, type, sequence);
        using Deflater deflater = new(chunks, options.CompressionLevel);
        // The filtered strategy is enabled only when rows will actually carry filters,
        // matching the fallback to filter 0 that WriteImageData applies to adaptive mode on
        // palettes under 8 bits.
        deflater.FilteredStrategy = UsesFilters(options.Filter, palette is { } p && paletteBits < 8);
        WriteImageData(rows, width, height, format, palette, paletteBits, deflater, options.Filter, ct);
        // Finish drains the deflater into the chunk writer, and the explicit Flush emits the
        // last partial chunk, since disposing the chunk writer only returns its buffer.
        deflater.Finish();
        chunks.Flush();
    }

    /// <summary>
    /// Fills buffer with the whole frame in the target layout at stride bytes per row, so buffer
    /// must hold Height × stride bytes. Matching formats read straight into place in bands of about
    /// 1 MiB (stride 4000 → 262 rows). Otherwise each band goes into a pooled scratch buffer and
    /// ConvertKernel.ConvertRow converts it row by row. Cancellation is checked once per band.
    /// </summary>
    private static void ReadFrame(ImageFrameReader f, PixelFormat target, byte[] buffer, int stride, CancellationToken ct) {
        int h = f.Height;
        if (f.Format == target) {
            int band = Math.Max(1, (1 << 20) / Math.Max(1, stride));
            for (int y = 0; y < h; y += band) {
                ct.ThrowIfCancellationRequested();
                int n = Math.Min(band, h - y);
                f.ReadRows(y, n, buffer.AsSpan(y * stride, n * stride));
            }

            return;
        }

        int srcStride = f.Width * f.Format.BytesPerPixel, bandRows = Math.Max(1, (1 << 20) / Math.Max(1, srcStride));
        byte[] row = Pools<byte>.Pool.Rent(bandRows * srcStride);
        try {
            for (int y = 0; y < h; y += bandRows) {
                ct.ThrowIfCancellationRequested();
                int n = Math.Min(bandRows, h - y);
                f.ReadRows(y, n, row);
                for (int i = 0; i < n; i++) ConvertKernel.ConvertRow(row.AsSpan(i * srcStride, srcStride), f.Format, buffer.AsSpan((y + i) * stride, stride), target, f.Width);
            }
        } finally { Pools<byte>.Pool.Return(row); }
    }

    /// <summary>
    /// Computes the smallest pixel rectangle covering every difference between two equally sized
    /// frames with the same bpp. A changed row extends top and bottom. Its common prefix length
    /// divided by bpp gives the first changed pixel (9 equal bytes at bpp 4 → pixel 2), and
    /// scanning back from the row's end gives the last.
    /// </summary>
    private static void DiffBounds(byte[] a, byte[] b, int width, int height, int bpp, out int x, out int y, out int w, out int h) {
        int stride = width * bpp, top = -1, bottom = -1, left = width, right = -1;
        for (int i = 0; i < height; i++) {
            ReadOnlySpan<byte> ra = a.AsSpan(i * stride, stride), rb = b.AsSpan(i * stride, stride);
            if (ra.SequenceEqual(rb)) continue;
            if (top < 0) top = i;
            bottom = i;
            int p = ra.CommonPrefixLength(rb) / bpp;
            left = Math.Min(left, p);
            // The backward scan stops in range because this row is known to differ somewhere.
            int k = stride - 1;
            while (ra[k] == rb[k]) k--;
            right = Math.Max(right, k / bpp);
        }

        // Identical frames still yield a 1×1 region at the origin rather than an empty one.
        if (top < 0) { x = 0; y = 0; w = 1; h = 1; return; }
        x = left;
        y = top;
        w = right - left + 1;
        h = bottom - top + 1;
    }

    /// <summary>
    /// False for mode None, and for Adaptive on a palette below 8 bits, where WriteImageData writes
    /// unfiltered rows.
    /// </summary>
    private static bool UsesFilters(PngFilterMode mode, bool lowBitDepth) => mode != PngFilterMode.None && (!lowBitDepth || mode != PngFilterMode.Adaptive);

    /// <summary>
    /// Converts a delay to a numerator/denominator pair in seconds. Ticks round to the nearest
    /// millisecond and negative delays clamp to zero. Up to 65535 ms the pair is ms/1000 (1.5 s →
    /// 1500/1000); beyond that it is whole seconds over 1, rounded and capped at 65535 (100 s →
    /// 100/1).
    /// </summary>
    private static (ushort Num, ushort Den) EncodeDelay(TimeSpan delay) {
        long ms = Math.Max(0, (delay.Ticks + 5_000) / 10_000);
        if (ms <= ushort.MaxValue) return ((ushort)ms, 1000);
        return ((ushort)Math.Min(ushort.MaxValue, (ms + 500) / 1000), 1);
    }

    /// <summary>
    /// Maps each supported format to a PNG color type and bit depth: 0 gray, 2 RGB, 4 gray with
    /// alpha, 6 RGBA. EncodeStill sets palette type 3 separately.
    /// </summary>
    private static (int ColorType, int Depth) Layout(PixelFormat f) {
        if (f == PixelFormat.Gray8) return (0, 8);
        if (f == PixelFormat.GrayAlpha8) return (4, 8);
        if (f == PixelFormat.Gray16) return (0, 16);
        if (f == PixelFormat.GrayAlpha16) return (4, 16);
        if (f == PixelFormat.Rgb8) return (2, 8);
        if (f == PixelFormat.Rgba8) return (6, 8);
        if (f == PixelFormat.Rgb16) return (2, 16);
        if (f == PixelFormat.Rgba16) return (6, 16);
        throw new ImageOperationException($"PNG cannot store pixel format {f}.");
    }

    /// <summary>
    /// Writes one complete chunk: big-endian length, the four-byte type, the data, then a CRC over
    /// type and data but not the length.
    /// </summary>
    private static void WriteChunk(Stream s, uint type, ReadOnlySpan<byte> data) {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(head, (uint)data.Length);
        BinaryPrimitives.WriteUInt32BigEndian(head[4..], type);
        uint crc = Crc32.Update(Crc32.Compute(head[4..]), data);
        s.Write(head);
        s.Write(data);
        Span<byte> tail = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    /// <summary>
    /// IHDR is always 13 bytes; the last three select compression method 0, filter method 0 and no
    /// interlacing.
    /// </summary>
    private static void WriteHeader(Stream s, int width, int height, int depth, int colorType) {
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr[4..], (uint)height);
        ihdr[8] = (byte)depth;
        ihdr[9] = (byte)colorType;
        ihdr[10] = 0;
        ihdr[11] = 0;
        ihdr[12] = 0;
        WriteChunk(s, PngChunk.IHDR, ihdr);
    }

    /// <summary>
    /// All metadata chunks precede IDAT, and PLTE must come before tRNS, so the palette and its
    /// alpha are emitted together here.
    /// </summary>
    private static void WriteMetadata(Stream s, ImageMetadata meta, PngPalette palette) {
        if (meta.IccProfile.Length > 0) {
            // iCCP layout: profile name "ICC", a null terminator, compression method 0, then the
            // deflated profile.
            byte[] z = Deflater.Compress(meta.IccProfile.Span);
            byte[] data = new byte[5 + z.Length];
            "ICC"u8.CopyTo(data);
            data[3] = 0;
            data[4] = 0;
            z.CopyTo(data, 5);
            WriteChunk(s, PngChunk.iCCP, data);
        }

        if (palette != null) {
            // Palette words hold R in the low byte, then G, B, and alpha in the top byte. PLTE
            // gets RGB for every entry, while tRNS gets alpha only up to the last non-opaque
            // entry. That stays short because both palette builders list non-opaque colors first,
            // and tRNS is skipped when every entry is opaque.
            uint[] c = palette.Colors;
            byte[] rgb = new byte[c.Length * 3];
            int last = -1;
            for (int i = 0; i < c.Length; i++) {
                rgb[i * 3] = (byte)c[i];
                rgb[i * 3 + 1] = (byte)(c[i] >> 8);
                rgb[i * 3 + 2] = (byte)(c[i] >> 16);
                if (c[i] >> 24 != 255) last = i;
            }

            WriteChunk(s, PngChunk.PLTE, rgb);
            if (last >= 0) {
                byte[] alpha = new byte[last + 1];
                for (int i = 0; i <= last; i++) alpha[i] = (byte)(c[i] >> 24);
                WriteChunk(s, PngChunk.tRNS, alpha);
            }
        }

        if (meta.Exif.Length > 0) {
            ReadOnlySpan<byte> e = meta.Exif.Span;
            // A leading Exif\0\0 marker is dropped so the chunk starts at the TIFF header, and
            // payloads shorter than that 8-byte header are not written.
            if (e.StartsWith("Exif\0\0"u8)) e = e[6..];
            if (e.Length >= 8) WriteChunk(s, PngChunk.eXIf, e);
        }

        // iTXt layout: keyword, then five zero bytes from the fresh array (keyword terminator,
        // uncompressed flag, compression method, empty language tag, empty translated keyword),
        // then the XMP text as is.
        if (meta.Xmp.Length > 0) {
            ReadOnlySpan<byte> key = "XML:com.adobe.xmp"u8;
            byte[] data = new byte[key.Length + 5 + meta.Xmp.Length];
            key.CopyTo(data);
            meta.Xmp.Span.CopyTo(data.AsSpan(key.Length + 5));
            WriteChunk(s, PngChunk.iTXt, data);
        }
    }

    /// <summary>First pass: count distinct colors, keyed on the RGBA word. Returns null once more than 256 appear.</summary>
    private static PngPalette ScanPalette(PngRowReader rows, int width, int height, PixelFormat format, CancellationToken ct) {
        // Rows are read in bands of about 256 KiB, at least one row and never more than the image
        // height; e.g. stride 3000 → 87 rows.
        int bpp = format.BytesPerPixel, stride = width * bpp, band = Math.Max(1, Math.Min(height, 262_144 / stride));
        // The open-addressed table has 1024 slots for at most 256 colors, so probing always finds
        // a free slot. Bit 32 marks a slot as used so color 0 can be stored.
        ulong[] slots = new ulong[1024];
        uint[] colors = new uint[257];
        int distinct = 0;
        byte[] buffer = Pools<byte>.Pool.Rent(band * stride);
        try {
            for (int y = 0; y < height; y += band) {
                ct.ThrowIfCancellationRequested();
                int n = Math.Min(band, height - y);
                rows(y, n, buffer);
                ReadOnlySpan<byte> b = buffer.AsSpan(0, n * stride);
                uint last = 0;
                bool have = false;
                for (int i = 0; i < n * width; i++) {
                    // RGB pixels get alpha 255 so both layouts key on the same RGBA word that
                    // PngPalette.Lookup expects.
                    uint c = bpp == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(i * 4, 4)) : (uint)(b[i * 3] | (b[i * 3 + 1] << 8) | (b[i * 3 + 2] << 16) | unchecked((int)0xFF000000));
                    // Runs of one color skip the hash probe; the remembered color resets at each
                    // band.
                    if (have && c == last) continue;
                    last = c;
                    have = true;
                    uint h = (c * 0x9E3779B1u) >> 22;
                    while (true) {
                        ulong e = slots[h];
                        if (e == 0) {
                            // A 257th distinct color ends the scan with null, letting the caller
                            // keep truecolor or quantize.
                            if (distinct == 256) return null;
                            slots[h] = (1UL << 32) | c;
                            colors[distinct++] = c;
                            break;
                        }

                        if ((uint)e == c) break;
                        h = (h + 1) & 1023;
                    }
                }
            }
        } finally { Pools<byte>.Pool.Return(buffer); }

        uint[] ordered = new uint[distinct];
        int p = 0;
        // Non-opaque colors move to the front, keeping first-seen order within each group, so tRNS
        // need only cover that prefix. No index map is built; PackIndices looks each pixel up
        // instead.
        for (int i = 0; i < distinct; i++) if (colors[i] >> 24 != 255) ordered[p++] = colors[i];
        for (int i = 0; i < distinct; i++) if (colors[i] >> 24 == 255) ordered[p++] = colors[i];
        return new PngPalette(ordered, null);
    }

    /// <summary>Second pass: pack each row, pick its filter and feed the filtered row to the deflater.</summary>
    private static void WriteImageData(
        PngRowReader rows, int width, int height, PixelFormat srcFormat, PngPalette palette, int paletteBits, Deflater deflater, PngFilterMode mode, CancellationToken ct) {
        int srcBpp = srcFormat.BytesPerPixel, stride = width * srcBpp;
        // Palette output filters with a byte distance of 1, and its rows shrink to packed bits:
        // width 10 at 4 bits → (40 + 7) / 8 = 5 bytes.
        int outBpp = palette != null ? 1 : srcBpp;
        int rowBytes = palette != null ? (width * paletteBits + 7) / 8 : stride;
        // Truecolor 16-bit samples go through PngPixels.Swap16, as PNG stores samples big-endian.
        bool swap = palette == null && srcFormat.Sample == SampleType.U16;
        PngFilterMode sel = mode;
        // Palettes under 8 bits skip adaptive filtering and write every row with filter 0.
        if (palette != null && paletteBits < 8 && mode == PngFilterMode.Adaptive) sel = PngFilterMode.None;
        int band = Math.Max(1, Math.Min(height, 262_144 / Math.Max(1, stride)));
        byte[] buffer = Pools<byte>.Pool.Rent(band * stride), packed = Pools<byte>.Pool.Rent(rowBytes), prev = Pools<byte>.Pool.Rent(rowBytes);
        // One scratch row per filter type 0–4, each with room for the leading filter-type byte.
        byte[][] candidates = new byte[5][];
        try {
            for (int i = 0; i < 5; i++) candidates[i] = Pools<byte>.Pool.Rent(rowBytes + 1);
            // The row above the first row counts as all zeros.
            Array.Clear(prev, 0, rowBytes);
            byte[] map = palette?.Indices;
            for (int y = 0; y < height; y += band) {
                ct.ThrowIfCancellationRequested();
                int n = Math.Min(band, height - y);
                // With quantized indices the pixel rows are not read at all; only the index map
                // feeds PackIndices.
                if (map == null) rows(y, n, buffer);
                for (int r = 0; r < n; r++) {
                    Span<byte> raw = packed.AsSpan(0, rowBytes);
                    ReadOnlySpan<byte> src = buffer.AsSpan(r * stride, stride);
                    if (palette != null) PackIndices(palette, map == null ? ReadOnlySpan<byte>.Empty : map.AsSpan((y + r) * width, width), src, srcBpp, width, paletteBits, raw);
                    else if (swap) PngPixels.Swap16(src, raw);
                    else src.CopyTo(raw);
                    ReadOnlySpan<byte> before = prev.AsSpan(0, rowBytes);
                    // Filters compare against the previous row's unfiltered bytes, not its
                    // filtered output. After the write, swapping packed and prev makes this row
                    // the next one's row above without copying.
                    byte[] best = ChooseFilter(sel, raw, before, outBpp, candidates);
                    deflater.Write(best.AsSpan(0, rowBytes + 1));
                    (prev, packed) = (packed, prev);
                }
            }
        } finally {
            Pools<byte>.Pool.Return(buffer);
            Pools<byte>.Pool.Return(packed);
            Pools<byte>.Pool.Return(prev);
            foreach (byte[] c in candidates) if (c != null) Pools<byte>.Pool.Return(c);
        }
    }

    /// <summary>
    /// Returns a candidate buffer whose first byte is the filter type, followed by raw.Length
    /// filtered bytes. Fixed modes map Sub, Up and Average to 1–3 and any other value to 4.
    /// Adaptive tries all five and keeps the lowest PngFilter.SumAbs score. Ties keep the lower
    /// type, since only a strictly smaller score wins.
    /// </summary>
    private static byte[] ChooseFilter(PngFilterMode mode, ReadOnlySpan<byte> raw, ReadOnlySpan<byte> above, int bpp, byte[][] cand) {
        int len = raw.Length;
        if (mode == PngFilterMode.None) { cand[0][0] = 0; raw.CopyTo(cand[0].AsSpan(1)); return cand[0]; }
        if (mode != PngFilterMode.Adaptive) {
            int f = mode switch { PngFilterMode.Sub => 1, PngFilterMode.Up => 2, PngFilterMode.Average => 3, _ => 4 };
            cand[f][0] = (byte)f;
            PngFilter.Apply(f, raw, above, cand[f].AsSpan(1, len), bpp);
            return cand[f];
        }

        cand[0][0] = 0;
        raw.CopyTo(cand[0].AsSpan(1));
        long best = PngFilter.SumAbs(raw);
        int bestF = 0;
        for (int f = 1; f <= 4; f++) {
            cand[f][0] = (byte)f;
            Span<byte> r = cand[f].AsSpan(1, len);
            PngFilter.Apply(f, raw, above, r, bpp);
            long s = PngFilter.SumAbs(r);
            if (s < best) { best = s; bestF = f; }
        }

        return cand[bestF];
    }

    /// <summary>
    /// Writes one row of palette indices into dest, from the given index map when present.
    /// Otherwise it looks up each pixel's RGBA word, reusing the last lookup for a repeated color.
    /// Colors missing from the palette come back as index 0.
    /// </summary>
    private static void PackIndices(PngPalette palette, ReadOnlySpan<byte> given, ReadOnlySpan<byte> src, int srcBpp, int width, int bits, Span<byte> dest) {
        // Indices narrower than a byte are OR-ed in, so the row must start zeroed.
        dest.Clear();
        uint last = 0;
        int lastIndex = -1;
        for (int x = 0; x < width; x++) {
            int index;
            if (!given.IsEmpty) index = given[x];
            else {
                uint c = srcBpp == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(x * 4, 4)) : (uint)(src[x * 3] | (src[x * 3 + 1] << 8) | (src[x * 3 + 2] << 16) | unchecked((int)0xFF000000));
                if (lastIndex >= 0 && c == last) index = lastIndex;
                else { index = palette.Lookup(c); last = c; lastIndex = index; }
            }

            if (bits == 8) dest[x] = (byte)index;
            else {
                // Indices fill each byte from the high bits down; e.g. 2 bits at x = 5 → bit
                // offset 10 & 7 = 2 → shift 4 in byte 1.
                int shift = 8 - bits - ((x * bits) & 7);
                dest[(x * bits) >> 3] |= (byte)(index << shift);
            }
        }
    }
}
