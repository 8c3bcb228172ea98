/*
 * Turns one parsed directory into the frame description the decoder needs: image size, sample
 * layout, codec and its options, output pixel format, pixel converter, and the strip or tile
 * offsets and byte counts. Parse runs ParseCore, which reads scalar tags through One and Many and
 * checks each combination it accepts, then calls ChooseFormat and finally ParseBlocks. The order
 * matters: the format step uses Bits, Predictor and FloatSamples, and the block step uses Width,
 * Height, Planes and the sample layout. Every setter is private, so a frame does not change once
 * Parse returns.
 */
namespace OneImage.Codecs.Tiff;

/// <summary>One TIFF directory: image geometry plus the strip/tile layout.</summary>
internal sealed class TiffFrame
{
    // A 24:1 compressed layout lets a small file advertise millions of blocks, which then
    // costs memory and file handles to chase for no visible image; this caps it.
    private const int MaxBlocks = 4194304;
    /// <summary>
    /// Caps the uncompressed size of a single strip or tile at 1 GiB; ParseBlocks checks it.
    /// </summary>
    private const long MaxBlockRawBytes = 1u << 30;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int Bits { get; private set; }
    public int SamplesPerPixel { get; private set; }

    public bool Planar { get; private set; }
    public int Predictor { get; private set; }
    public bool FloatSamples { get; private set; }

    public TiffCodec Codec { get; private set; }
    public bool FillOrderReversed { get; private set; }
    public int T4Options { get; private set; }
    public bool Photometric0 { get; private set; }

    public bool Tiled { get; private set; }
    public int BlockWidth { get; private set; }
    public int BlockHeight { get; private set; }
    public int BlocksAcross { get; private set; }
    public int BlocksDown { get; private set; }
    public int Planes { get; private set; }

    public byte[]? JpegTables { get; private set; }
    public bool YCbCr { get; private set; }

    /// <summary>This directory's share of the image metadata that stays resident between reads.</summary>
    public long RetainedBytes
        => (Offsets.Length + Counts.Length) * 8L + (JpegTables?.Length ?? 0) + (Palette?.Length ?? 0);

    /// <summary>
    /// Packed 8-bit RGB triples from ReadPalette, or null when the image has no palette.
    /// </summary>
    private byte[]? Palette { get; set; }

    public PixelFormat Format { get; private set; }
    public bool UnpremultiplyOnRead { get; private set; }
    public TiffPixelConverter Converter { get; private set; }

    /// <summary>
    /// In planar layout each block holds a single sample plane, so a block pixel carries one
    /// sample.
    /// </summary>
    public int SamplesPerBlockPixel => Planar ? 1 : SamplesPerPixel;
    public int BlocksPerPlane => BlocksAcross * BlocksDown;
    /// <summary>
    /// Row size in bytes, rounded up to whole bytes; for example, a 10-pixel row of 1-bit
    /// single-sample data takes (10 + 7) / 8 = 2 bytes.
    /// </summary>
    public long BlockRowBytes => ((long)BlockWidth * SamplesPerBlockPixel * Bits + 7) / 8;

    /// <summary>The rows that a strip actually contains (the last strip is short).</summary>
    public int RowsInBlock(int blockIndexInPlane)
    {
        // Tiles and the single old-style JPEG block always report their full height.
        if (Tiled || Codec == TiffCodec.OldJpeg)
            return BlockHeight;
        // Strips span the full width, so BlocksAcross is 1 and the index is the strip number; for
        // example, Height 100 with 32-row strips gives strip 3 min(32, 100 - 96) = 4 rows.
        int stripIndex = blockIndexInPlane / BlocksAcross;
        return Math.Min(BlockHeight, Height - stripIndex * BlockHeight);
    }

    public static TiffFrame Parse(TiffFile file, List<TiffEntry> entries, ImageLimits limits)
    {
        TiffFrame frame = new();
        frame.ParseCore(file, entries, limits);
        return frame;
    }

    /// <summary>
    /// A linear scan that returns the first entry with the tag; later duplicates are ignored.
    /// </summary>
    private static TiffEntry? Find(List<TiffEntry> entries, int tag)
    {
        foreach (TiffEntry entry in entries)
            if (entry.Tag == tag) return entry;
        return null;
    }

    private static long One(TiffFile file, List<TiffEntry> entries, int tag, long fallback)
    {
        TiffEntry? entry = Find(entries, tag);
        // An absent tag, or one with zero values, yields the fallback; otherwise only the first of
        // at most 4096 values is used.
        return entry is { Count: >= 1 } e ? file.ReadIntegers(e, 4096)[0] : fallback;
    }

    private static long[]? Many(TiffFile file, List<TiffEntry> entries, int tag, long maxCount = 4096)
    {
        TiffEntry? entry = Find(entries, tag);
        // Returns null only when the tag is absent, so a missing tag can be told apart from an
        // empty one.
        return entry is { } e ? file.ReadIntegers(e, maxCount) : null;
    }

    private void ParseCore(TiffFile file, List<TiffEntry> entries, ImageLimits limits)
    {
        // Tags 256 and 257 are ImageWidth and ImageLength; both default to 0 and go through the
        // frame limit check before being narrowed to int.
        long width = One(file, entries, TiffTags.ImageWidth, 0);
        long height = One(file, entries, TiffTags.ImageLength, 0);
        limits.CheckFrame(width, height);
        Width = (int)width;
        Height = (int)height;

        long spp = One(file, entries, TiffTags.SamplesPerPixel, 1);
        if (spp is < 1 or > 32)
            throw new ImageFormatException($"Unsupported TIFF samples per pixel: {spp}.");
        SamplesPerPixel = (int)spp;

        // BitsPerSample (258) and SampleFormat (339) may list one value per sample, but all of
        // them must match; a missing tag gives 1, which for SampleFormat means unsigned integer.
        Bits = SingleValued(Many(file, entries, TiffTags.BitsPerSample), 1, "bits per sample");
        int sampleFormat = SingleValued(Many(file, entries, TiffTags.SampleFormat), 1, "sample format");
        FloatSamples = sampleFormat == 3;
        // Format 3 is float, and 2, 5 and 6 are signed or complex; any other value goes on as
        // unsigned integer.
        if (sampleFormat is 2 or 5 or 6)
            throw new ImageFormatException("Signed integer and complex TIFF samples are not supported.");
        // Integer samples must be 1 to 16 bits: subtracting one and casting to uint turns 0 into a
        // huge value, so one comparison rejects both ends.
        if (FloatSamples ? Bits != 32 : (uint)(Bits - 1) > 15)
            throw new ImageFormatException(
                $"Unsupported TIFF sample size: {Bits} bits{(FloatSamples ? " (float)" : "")}.");

        // Without tag 262, one sample is read as black-is-zero gray and more samples as RGB.
        int photometric = (int)One(file, entries, TiffTags.Photometric, spp == 1 ? 1 : 2);
        long compression = One(file, entries, TiffTags.Compression, 1);
        // Codes 8 and 32946 both map to Deflate; any code not listed stops parsing.
        Codec = compression switch
        {
            1 => TiffCodec.None,
            2 => TiffCodec.CcittRle,
            3 => TiffCodec.CcittG3,
            4 => TiffCodec.CcittG4,
            5 => TiffCodec.Lzw,
            6 => TiffCodec.OldJpeg,
            7 => TiffCodec.Jpeg,
            8 or 32946 => TiffCodec.Deflate,
            32773 => TiffCodec.PackBits,
            _ => throw new ImageFormatException($"Unsupported TIFF compression {compression}."),
        };

        long planarConfig = One(file, entries, TiffTags.PlanarConfiguration, 1);
        if (planarConfig is not (1 or 2))
            throw new ImageFormatException($"Invalid TIFF planar configuration {planarConfig}.");
        // PlanarConfiguration 2 with a single sample is the same as contiguous, so it is not
        // treated as planar; Planes then counts the separate sample planes.
        Planar = planarConfig == 2 && SamplesPerPixel > 1;
        Planes = Planar ? SamplesPerPixel : 1;

        Predictor = (int)One(file, entries, TiffTags.Predictor, 1);

        // FillOrder 2 marks bits stored lowest-order first within each byte; T4Options defaults to
        // 0.
        FillOrderReversed = One(file, entries, 266, 1) == 2;
        T4Options = (int)One(file, entries, 292, 0);

        bool isCcitt = Codec is TiffCodec.CcittRle or TiffCodec.CcittG3 or TiffCodec.CcittG4;
        bool isJpeg = Codec is TiffCodec.OldJpeg or TiffCodec.Jpeg;
        if (isCcitt)
        {
            if (Bits != 1 || SamplesPerPixel != 1)
                throw new ImageFormatException("CCITT compression needs 1-bit single-sample data.");
        }
        // Bit 1 (0x2) of T4Options allows uncompressed mode, which is refused.
        if (Codec == TiffCodec.CcittG3 && (T4Options & 0x2) != 0)
            throw new ImageFormatException("CCITT uncompressed mode is not supported.");
        if (isJpeg)
        {
            if (Bits != 8 || Planar)
                throw new ImageFormatException("JPEG-compressed TIFF needs contiguous 8-bit samples.");
        }
        // The predictor checks run most specific first, so a bad bit depth for predictor 2 is
        // reported before the general unknown-predictor error.
        if (Predictor == 2 && Bits is not (8 or 16))
            throw new ImageFormatException("The horizontal predictor needs 8 or 16 bits per sample.");
        if (Predictor == 3 && !FloatSamples)
            throw new ImageFormatException("The floating point predictor needs float samples.");
        if (Predictor is not (1 or 2 or 3))
            throw new ImageFormatException($"Unsupported TIFF predictor {Predictor}.");

        ChooseFormat(file, entries, photometric, isJpeg);
        ParseBlocks(file, entries, limits);
    }

    private static int SingleValued(long[]? values, int fallback, string what)
    {
        // A missing or empty list gives the fallback; the result is clamped to 0 through 2^20 so
        // the int cast cannot wrap.
        if (values == null || values.Length == 0) return fallback;
        for (int i = 1; i < values.Length; i++)
            if (values[i] != values[0])
                throw new ImageFormatException($"TIFF samples with different {what} are not supported.");
        return (int)Math.Clamp(values[0], 0, 1 << 20);
    }

    private void ChooseFormat(TiffFile file, List<TiffEntry> entries, int photometric, bool isJpeg)
    {
        int spp = SamplesPerPixel;
        int alpha = 0;
        byte[]? palette = null;

        ColorModel model;
        int baseSamples;
        switch (photometric)
        {
            case 0:  // white is zero
            case 1:  // black is zero
                model = ColorModel.Gray;
                baseSamples = 1;
                Photometric0 = photometric == 0;
                break;
            case 2:  // RGB
                model = ColorModel.Rgb;
                baseSamples = 3;
                break;
            case 3:  // palette
                model = ColorModel.Rgb;
                baseSamples = 1;
                palette = ReadPalette(file, entries);
                break;
            case 5:  // separated
                // Tag 332 is InkSet, and only ink set 1, CMYK, is accepted.
                if (One(file, entries, 332, 1) != 1)
                    throw new ImageFormatException("Only CMYK ink sets are supported for separated TIFF.");
                model = ColorModel.Cmyk;
                baseSamples = 4;
                break;
            // YCbCr is accepted only with JPEG compression, and its output model is RGB.
            case 6 when isJpeg:  // YCbCr, decoded as RGB by the JPEG decoder
                model = ColorModel.Rgb;
                baseSamples = 3;
                YCbCr = true;
                break;
            default:
                throw new ImageFormatException($"Unsupported TIFF photometric interpretation {photometric}.");
        }
        // Samples beyond the model's base count are extras; for example, RGB with 4 samples has
        // one extra, and gray with 3 samples has two.
        int extra = spp - baseSamples;
        if (extra < 0)
            throw new ImageFormatException("Too few samples per pixel for the TIFF photometric interpretation.");

        bool hasAlpha = false;
        // Alpha is only looked for on gray and on direct RGB, so extra samples on palette and CMYK
        // images get no alpha; only the first ExtraSamples value (tag 338) is read, and a missing
        // tag counts as 0.
        if (extra > 0 && (model is ColorModel.Gray || (model == ColorModel.Rgb && palette == null)))
        {
            long[] extras = Many(file, entries, TiffTags.ExtraSamples) ?? [];
            long kind = extras.Length > 0 ? extras[0] : 0;
            // Kinds 0 (unspecified), 1 (associated) and 2 (unassociated) all count as alpha, with
            // 0 handled like 2 as straight alpha; any other kind leaves the extra sample without
            // alpha.
            if (kind is >= 0 and <= 2)
            {
                hasAlpha = true;
                alpha = kind == 1 ? 1 : 2;            // associated (premultiplied) or straight
            }
        }
        if (isJpeg && extra > 0)
            throw new ImageFormatException("JPEG-compressed TIFF with extra samples is not supported.");

        AlphaMode mode = AlphaMode.None;
        // Integer depths above 8 give 16-bit output, and 1 to 8 bits give 8-bit output.
        bool sixteen = Bits > 8;
        if (FloatSamples)
        {
            if (model == ColorModel.Cmyk || palette != null)
                throw new ImageFormatException("Float CMYK and palette TIFF are not supported.");
            if (model == ColorModel.Gray && hasAlpha)
                throw new ImageFormatException("Float gray+alpha TIFF is not supported.");
            mode = hasAlpha
                ? (alpha == 1 ? AlphaMode.Premultiplied : AlphaMode.Straight)
                : AlphaMode.None;
            Format = new PixelFormat(model, SampleType.F32, mode);
        }
        else if (model == ColorModel.Cmyk)
        {
            if (Bits is not (8 or 16))
                throw new ImageFormatException("CMYK TIFF needs 8 or 16 bits per sample.");
            Format = sixteen ? PixelFormat.Cmyk16 : PixelFormat.Cmyk8;
        }
        else if (palette != null)
            Format = PixelFormat.Rgb8;
        else if (sixteen)
        {
            // 16-bit alpha output is always straight; associated input is flagged to be
            // unpremultiplied during the read.
            if (hasAlpha) { UnpremultiplyOnRead = alpha == 1; mode = AlphaMode.Straight; }
            Format = new PixelFormat(model, SampleType.U16, mode);
        }
        else
        {
            if (hasAlpha)
            {
                // At 8 bits only gray is unpremultiplied; RGB keeps its premultiplied mode in the
                // output format.
                if (model == ColorModel.Gray)
                { UnpremultiplyOnRead = alpha == 1; mode = AlphaMode.Straight; }
                else
                    mode = alpha == 1 ? AlphaMode.Premultiplied : AlphaMode.Straight;
            }
            Format = new PixelFormat(model, SampleType.U8, mode);
        }

        Palette = palette;
        Converter = TiffPixelConverter.Create(this, file.BigEndian && Predictor != 3, Format, palette, hasAlpha, isJpeg);
    }

    private static byte[] ReadPalette(TiffFile file, List<TiffEntry> entries)
    {
        TiffEntry? entry = Find(entries, 320);
        if (entry == null) throw new ImageFormatException("Palette TIFF without a color map.");
        // ColorMap (tag 320) holds three equal runs, all reds, then all greens, then all blues; up
        // to 3 × 65536 values are read.
        long[] map = file.ReadIntegers(entry.Value, 3 * 65536);
        if (map.Length == 0 || map.Length % 3 != 0)
            throw new ImageFormatException("Invalid TIFF color map size.");

        int entries8 = map.Length / 3;
        // If no value reaches 256, the map is taken as already 8-bit; otherwise each 16-bit value
        // keeps its high byte, so 0xFFFF becomes 0xFF.
        bool widened = true;
        foreach (long value in map)
            if (value >= 256) { widened = false; break; }
        byte[] rgb = new byte[entries8 * 3];
        for (int i = 0; i < entries8; i++)
            for (int s = 0; s < 3; s++)
            {
                // For example, a 768-value map has 256 entries, and entry 5 takes map[5], map[261]
                // and map[517].
                long v = map[s * entries8 + i];
                rgb[i * 3 + s] = (byte)(widened ? v : v >> 8);
            }
        return rgb;
    }

    private void ParseBlocks(TiffFile file, List<TiffEntry> entries, ImageLimits limits)
    {
        if (Codec == TiffCodec.OldJpeg)
        {
            // Old-style JPEG is read as one block: tag 513 gives where the interchange stream
            // starts, and tag 514's length defaults to the rest of the file and is clamped to it.
            long offset = One(file, entries, 513, 0);
            if (offset <= 0 || offset >= file.Length)
                throw new ImageFormatException("Old-style JPEG TIFF without an interchange-format stream is not supported.");
            long length = One(file, entries, 514, file.Length - offset);
            length = Math.Min(length, file.Length - offset);
            BlockWidth = Width;
            BlockHeight = Height;
            BlocksAcross = BlocksDown = 1;
            Offsets = [offset];
            Counts = [length];
            return;
        }

        TiffEntry? tileW = Find(entries, 322);
        TiffEntry? tileH = Find(entries, 323);
        // Tiles are used only when both TileWidth (322) and TileLength (323) are present;
        // otherwise strips are assumed.
        Tiled = tileW != null && tileH != null;
        if (Tiled)
        {
            long tw = One(file, entries, 322, 0);
            long th = One(file, entries, 323, 0);
            if (tw is < 1 or > 1 << 24 || th is < 1 or > 1 << 24)
                throw new ImageFormatException("Invalid TIFF tile size.");
            BlockWidth = (int)tw;
            BlockHeight = (int)th;
        }
        else
        {
            long rowsPerStrip = One(file, entries, TiffTags.RowsPerStrip, Height);
            // A missing, zero or too-large RowsPerStrip (278) makes the whole image one strip.
            if (rowsPerStrip < 1 || rowsPerStrip > Height) rowsPerStrip = Height;
            BlockWidth = Width;
            BlockHeight = (int)rowsPerStrip;
        }
        // Ceiling division counts partial blocks; for example, Width 1000 with 256-pixel tiles
        // gives 4 blocks across.
        BlocksAcross = (int)(((long)Width + BlockWidth - 1) / BlockWidth);
        BlocksDown = (int)(((long)Height + BlockHeight - 1) / BlockHeight);

        // The total counts every block in every plane, so planar RGB with 10 strips needs 30
        // offsets.
        long total = (long)BlocksAcross * BlocksDown * Planes;
        if (total > MaxBlocks)
            throw new ImageLimitException($"The TIFF has {total} strips or tiles, more than the {MaxBlocks} allowed.");
        long rowBytes = BlockRowBytes;
        // One decoded block is capped at 1 GiB, and a single row is also capped just under 2^30
        // bytes.
        if (rowBytes * BlockHeight > MaxBlockRawBytes || rowBytes > (1 << 30) - 1)
            throw new ImageLimitException("A TIFF strip or tile is too large to decode.");

        TiffEntry? offsetEntry = Find(entries, Tiled ? 324 : 273);
        if (offsetEntry is not { } offsets)
            throw new ImageFormatException("The TIFF has no strip or tile offsets.");
        // Offsets beyond the total are allowed and kept; having fewer is an error.
        if (offsets.Count < total)
            throw new ImageFormatException("The TIFF has fewer strip or tile offsets than its size requires.");
        Offsets = file.ReadIntegers(offsets, MaxBlocks);

        TiffEntry? countEntry = Find(entries, Tiled ? 325 : 279);
        if (countEntry is { } counts)
        {
            if (counts.Count < total)
                throw new ImageFormatException("The TIFF has fewer strip or tile byte counts than its size requires.");
            Counts = file.ReadIntegers(counts, MaxBlocks);
        }
        else if (Codec is TiffCodec.None)
        {
            // Without byte counts, only uncompressed data can be sized: each block gets rowBytes
            // times its real row count, and i % BlocksPerPlane maps a planar block back to its
            // index within its plane; entries past the total stay 0.
            Counts = new long[Offsets.Length];
            for (int i = 0; i < Counts.Length && i < total; i++)
                Counts[i] = rowBytes * RowsInBlock(i % BlocksPerPlane);
        }
        else
            throw new ImageFormatException("The TIFF has no strip or tile byte counts.");

        if (Codec is TiffCodec.Jpeg)
        {
            TiffEntry? tables = Find(entries, 347);
            // JPEGTables (tag 347), when present, is read up to 1 MiB and kept for the whole
            // frame.
            if (tables is { } t) JpegTables = file.ReadBytes(t, 1 << 20);
        }
    }

    /// <summary>Where each strip or tile starts.</summary>
    public long[] Offsets { get; private set; } = [];

    /// <summary>How many bytes each strip or tile is compressed into.</summary>
    public long[] Counts { get; private set; } = [];
}
