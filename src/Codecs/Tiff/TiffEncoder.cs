/*
 * Writes one or more frames as a little-endian classic TIFF or BigTIFF. Encode writes the header
 * and parses any EXIF blob once. It then calls WriteFrame per frame, handing each the end offset
 * returned by the one before. WriteFrame stages the predicted and compressed strips in memory and
 * builds the directory entries. It serializes the directory once to learn its length, rebases the
 * strip offsets past it, and writes the final directory followed by the strip data. Each
 * directory's next pointer is the end of its own data, where the next frame's directory starts,
 * and the last frame's pointer is 0.
 */
using System.Buffers;
using System.Buffers.Binary;
using OneImage.Compression;
using OneImage.Kernels;

namespace OneImage.Codecs.Tiff;

/// <summary>
/// TIFF encoder: 8/16/32-bit RGB/RGBA/Gray/GrayAlpha/CMYK samples,
/// strips with predictors and Deflate/LZW/PackBits codecs, alpha,
/// orientation, ICC, XMP, IPTC, and EXIF preserved from the request's metadata blob, plus
/// classic TIFF and BigTIFF container selection.
/// </summary>
internal sealed class TiffEncoder : IImageEncoder
{
    /// <summary>Soft byte budget for a single strip; rows per strip derive from it.</summary>
    private const int TargetStripBytes = 512 << 10;

    /// <inheritdoc/>
    public IReadOnlyList<PixelFormat> SupportedFormats { get; } =
    [
        PixelFormat.Rgb8, PixelFormat.Rgba8, PixelFormat.Gray8, PixelFormat.GrayAlpha8,
        PixelFormat.Rgb16, PixelFormat.Rgba16, PixelFormat.Gray16, PixelFormat.GrayAlpha16,
        PixelFormat.RgbF32, PixelFormat.RgbaF32, PixelFormat.GrayF32, PixelFormat.Cmyk8, PixelFormat.Cmyk16,
    ];

    /// <inheritdoc/>
    public bool SupportsMultipleFrames => true;

    /// <inheritdoc/>
    public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destination);
        // Null options mean defaults; any other options type is rejected.
        var options = request.Options as TiffEncoderOptions ??
                      (request.Options is null ? new TiffEncoderOptions() :
                          throw new ArgumentException("TIFF encoding needs TiffEncoderOptions.", nameof(request)));
        bool big = options.BigTiff;
        // Header length, which is also where the first directory starts: 8 bytes classic, 16
        // BigTIFF.
        long pos = big ? 16 : 8;
        Span<byte> header = stackalloc byte[16];
        header.Clear();
        // "II" marks little-endian byte order.
        header[0] = header[1] = (byte)'I';
        if (big)
        {
            // BigTIFF header: version 43, offset size 8, two zero bytes, then the first directory
            // offset 16.
            TiffMetadataIo.PutU16(header[2..], 43, false);
            TiffMetadataIo.PutU16(header[4..], 8, false);
            TiffMetadataIo.PutU64(header[8..], 16, false);
        }
        else
        {
            // Classic header: version 42, then the first directory offset 8.
            TiffMetadataIo.PutU16(header[2..], 42, false);
            TiffMetadataIo.PutU32(header[4..], 8, false);
        }
        destination.Write(header[..(int)pos]);
        // EXIF is parsed once into entries; BuildEntries adds them to the first frame's directory
        // only.
        var exif = request.Metadata.Exif.IsEmpty ? null : TiffMetadataIo.ParseBlob(request.Metadata.Exif, request.Limits);
        int frameCount = request.Frames.Count;
        for (int index = 0; index < frameCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each frame's directory starts where the previous frame ended.
            pos = WriteFrame(request, options, request.Frames[index], index, frameCount, index == 0,
                exif, destination, pos, cancellationToken);
        }
    }

    /// <summary>Writes one frame: its directory at <paramref name="pos"/>, then its even-aligned strip data, whose offsets are fixed up once the directory's length is known.</summary>
    private static long WriteFrame(ImageEncodeRequest request, TiffEncoderOptions options,
        ImageFrameReader frame, int index, int count, bool first, List<TiffTreeEntry>? exif,
        Stream destination, long pos, CancellationToken ct)
    {
        var fmt = frame.Format;
        bool big = options.BigTiff;
        // TIFF photometric codes: 1 gray with black as zero, 2 RGB, 5 separated (CMYK).
        int photometric = fmt.Model switch
        {
            ColorModel.Gray => 1,
            ColorModel.Rgb => 2,
            ColorModel.Cmyk => 5,
            _ => throw new ImageOperationException("The pixel format cannot be written as TIFF."),
        };
        int spp = fmt.ChannelCount;
        int bits = fmt.BytesPerSample * 8;
        bool isFloat = fmt.Sample == SampleType.F32;
        int rowBytes = checked(frame.Width * fmt.BytesPerPixel);
        // Without an explicit value, strips aim at 512 KiB: a 4000-pixel Rgb8 row is 12000 bytes,
        // so 524288 / 12000 gives 43 rows.
        int rowsPerStrip = options.RowsPerStrip > 0 ? options.RowsPerStrip
            : Math.Max(1, TargetStripBytes / Math.Max(rowBytes, 1));
        rowsPerStrip = Math.Min(rowsPerStrip, frame.Height);
        var compression = options.Compression;
        int predictor = 1;
        // Predictors are written only with LZW or Deflate: 3 (floating point) for F32 samples, 2
        // (horizontal differencing) otherwise.
        if (options.UsePredictor && compression is TiffCompression.Lzw or TiffCompression.Deflate)
            predictor = isFloat ? 3 : 2;

        // Strip data is staged in memory because its file offsets depend on the directory length,
        // known only later.
        using var chunks = new TiffChunkSink();
        // Ceiling division: 100 rows at 43 per strip gives 3 strips.
        int strips = (frame.Height + rowsPerStrip - 1) / rowsPerStrip;
        var offsets = new long[strips];
        var counts = new long[strips];
        var line = Pools<byte>.Pool.Rent(checked(rowBytes * rowsPerStrip));
        var work = predictor == 3 ? Pools<byte>.Pool.Rent(rowBytes) : [];
        // PackBits worst case is about one header byte per 128 literal bytes, plus slack: a
        // 300-byte row needs 304 bytes.
        var packed = compression == TiffCompression.PackBits ? Pools<byte>.Pool.Rent(rowBytes + rowBytes / 128 + 2) : [];
        try
        {
            for (int strip = 0; strip < strips; strip++)
            {
                ct.ThrowIfCancellationRequested();
                int first_ = strip * rowsPerStrip;
                int rows = Math.Min(rowsPerStrip, frame.Height - first_);
                var span = line.AsSpan(0, rows * rowBytes);
                // Rows land in the reused buffer and the predictor then rewrites them in place
                // before compression.
                frame.ReadRows(first_, rows, span);
                if (predictor == 2)
                    TiffKernels.ApplyHorizontal(span, rowBytes, spp, bits);
                else if (predictor == 3)
                    TiffKernels.ApplyFloat(span, rowBytes, spp, work);

                // Offsets stay relative to the staged data until they are rebased once the
                // directory is sized.
                long start = chunks.WrittenCount;
                switch (compression)
                {
                    case TiffCompression.None:
                        chunks.Write(span);
                        break;
                    case TiffCompression.Lzw:
                        // Each strip gets its own encoder pass ending in Finish, so every strip
                        // decodes on its own.
                        var contents = CodecCache.RentTiffLzwEncoder(chunks);
                        contents.Write(span);
                        contents.Finish();
                        CodecCache.Return(contents);
                        break;
                    case TiffCompression.Deflate:
                        var deflater = CodecCache.RentDeflater(chunks, options.DeflateLevel, zlibWrapper: true);
                        deflater.Write(span);
                        deflater.Finish();
                        CodecCache.Return(deflater);
                        break;
                    case TiffCompression.PackBits:
                        // PackBits codes each row on its own.
                        for (int row = 0; row < rows; row++)
                        {
                            int n = TiffKernels.PackBitsEncode(span.Slice(row * rowBytes, rowBytes), packed);
                            chunks.Write(packed.AsSpan(0, n));
                        }
                        break;
                }

                offsets[strip] = start;
                counts[strip] = chunks.WrittenCount - start;
                // Pads odd lengths so the next strip starts even; the byte count, taken just
                // before, excludes the pad.
                if ((chunks.WrittenCount & 1) != 0) { chunks.GetSpan(1)[0] = 0; chunks.Advance(1); }
            }
        }
        finally
        {
            Pools<byte>.Pool.Return(line);
            if (work.Length != 0) Pools<byte>.Pool.Return(work);
            if (packed.Length != 0) Pools<byte>.Pool.Return(packed);
        }

        // The first pass builds the directory with placeholder strip offsets to learn its (content-independent) length,
        // so the real data position is known before the final serialization.
        var entries = BuildEntries(request, options, frame, index, count, first, exif,
            compression, predictor, rowsPerStrip, spp, bits, isFloat, photometric, fmt);
        var stripOffsets = entries.Find(e => e.Tag == TiffTags.StripOffsets)!;
        var byteCounts = entries.Find(e => e.Tag == TiffTags.StripByteCounts)!;
        // Filling the real arrays before the probe gives it the final directory length, since only
        // the values change afterwards, not their count or width.
        SetArray(stripOffsets, offsets, big);
        SetArray(byteCounts, counts, big);
        var probe = new TiffByteBuilder();
        TiffMetadataIo.WriteIfd(probe, pos, entries, big, false, 0);
        // Rounds the directory length up to even: (301 + 1) & ~1 is 302.
        long dataAt = pos + (probe.Length + 1 & ~1L);
        long end = dataAt + chunks.WrittenCount;
        // Classic offsets are 32-bit, so data ending past 4 GiB cannot be addressed.
        if (!big && end > uint.MaxValue)
            throw new ImageLimitException("The TIFF is larger than 4 GiB; set TiffEncoderOptions.BigTiff.");
        for (int i = 0; i < strips; i++) offsets[i] += dataAt;
        SetArray(stripOffsets, offsets, big);
        var builder = new TiffByteBuilder();
        // The next-directory pointer is end for all but the last frame, which gets 0.
        TiffMetadataIo.WriteIfd(builder, pos, entries, big, false, index + 1 < count ? end : 0);
        // The pad makes the written directory exactly dataAt − pos bytes, so the strips land at
        // their recorded offsets.
        builder.AlignEven();
        destination.Write(builder.Written);
        chunks.WriteTo(destination);
        // end is even, because dataAt and the padded staged data both are.
        return end;
    }

    /// <summary>Serializes 4- or 8-byte unsigned values for an offsets or byte-counts tag in place.</summary>
    private static void SetArray(TiffTreeEntry e, long[] values, bool big)
    {
        // Classic files narrow each value to uint; offsets never exceed end, which the 4 GiB check
        // bounds.
        int width = big ? 8 : 4;
        var data = new byte[values.Length * width];
        for (int i = 0; i < values.Length; i++)
            if (big) TiffMetadataIo.PutU64(data.AsSpan(i * 8), (ulong)values[i], false);
            else TiffMetadataIo.PutU32(data.AsSpan(i * 4), (uint)values[i], false);
        e.Value = data;
        // The type matches the element width.
        e.Type = big ? TiffTypes.Long8 : TiffTypes.Long;
        e.Count = values.Length;
    }

    /// <summary>Builds a short-valued entry with its bytes inline.</summary>
    private static TiffTreeEntry Shorts(int tag, params int[] values)
    {
        var data = new byte[values.Length * 2];
        // Each value is truncated to 16 bits.
        for (int i = 0; i < values.Length; i++) TiffMetadataIo.PutU16(data.AsSpan(i * 2), (ushort)values[i], false);
        return new TiffTreeEntry(tag, TiffTypes.Short, values.Length, data);
    }

    /// <summary>Builds a scalar unsigned entry.</summary>
    private static TiffTreeEntry Long(int tag, long value, bool big)
    {
        var data = new byte[big ? 8 : 4];
        if (big) TiffMetadataIo.PutU64(data, (ulong)value, false);
        else TiffMetadataIo.PutU32(data, (uint)value, false);
        return new TiffTreeEntry(tag, big ? TiffTypes.Long8 : TiffTypes.Long, 1, data);
    }

    /// <summary>
    /// Collects one frame's directory entries sorted by tag; strip offsets and byte counts start as
    /// one-element placeholders for WriteFrame to fill.
    /// </summary>
    private static List<TiffTreeEntry> BuildEntries(ImageEncodeRequest request, TiffEncoderOptions options,
        ImageFrameReader frame, int index, int count, bool first, List<TiffTreeEntry>? exif,
        TiffCompression comp, int predictor, int rps, int spp, int bits, bool isFloat, int photometric, PixelFormat fmt)
    {
        // Compression codes: 1 none, 5 LZW, 8 Deflate, and 32773 (PackBits) for any other value.
        int compCode = comp switch { TiffCompression.None => 1, TiffCompression.Lzw => 5, TiffCompression.Deflate => 8, _ => 32773 };
        var list = new List<TiffTreeEntry>
        {
            Long(TiffTags.ImageWidth, frame.Width, false),
            Long(TiffTags.ImageLength, frame.Height, false),
            Shorts(TiffTags.BitsPerSample, [.. Enumerable.Repeat(bits, spp)]),
            Shorts(TiffTags.Compression, compCode),
            Shorts(TiffTags.Photometric, photometric),
            // Placeholder; SetArray replaces it with the real strip offsets.
            new TiffTreeEntry(TiffTags.StripOffsets, TiffTypes.Long, 1, new byte[4]),
            Shorts(TiffTags.SamplesPerPixel, spp),
            Long(TiffTags.RowsPerStrip, rps, false),
            new TiffTreeEntry(TiffTags.StripByteCounts, TiffTypes.Long, 1, new byte[4]),
            Shorts(TiffTags.PlanarConfiguration, 1),
        };
        if (predictor != 1) list.Add(Shorts(TiffTags.Predictor, predictor));
        // ExtraSamples 1 marks associated (premultiplied) alpha, 2 unassociated.
        if (fmt.HasAlpha) list.Add(Shorts(TiffTags.ExtraSamples, fmt.Alpha == AlphaMode.Premultiplied ? 1 : 2));
        // SampleFormat 3 marks IEEE floating-point samples, one value per sample.
        if (isFloat) list.Add(Shorts(TiffTags.SampleFormat, [.. Enumerable.Repeat(3, spp)]));
        // PageNumber holds the zero-based page index and the page count.
        if (count > 1) list.Add(Shorts(TiffTags.PageNumber, index, count));
        // Orientation, ICC profile, XMP, IPTC and EXIF go into the first directory only.
        if (first)
        {
            var meta = request.Metadata;
            // Orientation 1 is the default and is omitted; only 2 through 8 are written.
            if (meta.Orientation is > 1 and <= 8) list.Add(Shorts(TiffTags.Orientation, meta.Orientation));
            if (!meta.IccProfile.IsEmpty)
                list.Add(new TiffTreeEntry(TiffTags.IccProfile, TiffTypes.Undefined, meta.IccProfile.Length, meta.IccProfile.ToArray()));
            if (!meta.Xmp.IsEmpty)
                list.Add(new TiffTreeEntry(TiffTags.Xmp, TiffTypes.Byte, meta.Xmp.Length, meta.Xmp.ToArray()));
            if (!meta.Iptc.IsEmpty)
            {
                // Stored as LONG values when the length allows, otherwise as BYTE values.
                var bytes = meta.Iptc.ToArray();
                // A length divisible by 4 is stored as LONG with a count in 4-byte units: 100
                // bytes become 25 LONGs.
                bool quad = bytes.Length % 4 == 0;
                list.Add(new TiffTreeEntry(TiffTags.Iptc, quad ? TiffTypes.Long : TiffTypes.Byte,
                    quad ? bytes.Length / 4 : bytes.Length, bytes));
            }
            if (exif is not null) list.AddRange(exif);
        }
        // Restores ascending tag order, which TIFF directories require, after the optional entries
        // and EXIF are appended.
        list.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        return list;
    }
}
