/*
 * Parses an EXIF TIFF block into a read-only summary of orientation, maker, model, software,
 * capture time, pixel size and GPS position. TiffReader copies the bytes, checks the byte-order
 * mark and magic, and serves bounds-checked reads; Entries resolves each directory entry's value
 * offset, and Int, Text and Rationals decode one entry. Read walks IFD0, then the EXIF and GPS
 * directories IFD0 points at, using a visited set so none is read twice. Structural faults throw
 * from Parse, which TryParse turns into false; a field of the wrong type or value only leaves its
 * property null.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OneImage;

/// <summary>What the EXIF TIFF block says about a photograph: the fields a viewer needs to show it upright and to say what it is.</summary>
public sealed class ExifData
{
    // --- Reading ---

    private ExifData() { }

    /// <summary>Parses an EXIF TIFF stream — the six-byte <c>Exif\0\0</c> prefix is optional.</summary>
    /// <exception cref="ImageFormatException">The data is structurally malformed or incomplete.</exception>
    public static ExifData Parse(ReadOnlySpan<byte> exif)
    {
        // The reader's constructor throws on a short or unmarked header, so a bad stream fails
        // before any fields are read.
        TiffReader reader = new(exif);
        ExifData data = new();
        data.Read(reader);
        return data;
    }

    /// <summary>A probe that never throws.</summary>
    public static bool TryParse(ReadOnlySpan<byte> exif, out ExifData? data)
    {
        // Only the format error is caught; any other exception still propagates.
        try { data = Parse(exif); return true; }
        catch (ImageFormatException) { data = null; return false; }
    }

    #region Tag constants

    // --- IFD0 ---

    /// <summary>Metadata tag for orientation (Short).</summary>
    private const ushort TagOrientation = 274;

    /// <summary>Metadata tag for make (Ascii).</summary>
    private const ushort TagMake = 271;

    /// <summary>Metadata tag for model (Ascii).</summary>
    private const ushort TagModel = 272;

    /// <summary>Metadata tag for software (Ascii).</summary>
    private const ushort TagSoftware = 305;

    /// <summary>Metadata tag for date time (Ascii).</summary>
    private const ushort TagDateTime = 306;

    /// <summary>Metadata tag for image width (Short/Long).</summary>
    private const ushort TagImageWidth = 256;

    /// <summary>Metadata tag for image height (Short/Long).</summary>
    private const ushort TagImageHeight = 257;

    /// <summary>Metadata tag for the EXIF IFD pointer (Long).</summary>
    private const ushort TagExifPointer = 34665;

    /// <summary>Metadata tag for the GPS info IFD pointer (Long).</summary>
    private const ushort TagGpsInfo = 34853;

    // --- EXIF IFD ---

    /// <summary>Metadata tag for the original capture time (Ascii).</summary>
    private const ushort TagDateTimeOriginal = 36867;

    /// <summary>Metadata tag for digitized (Ascii).</summary>
    private const ushort TagDateTimeDigitized = 36868;

    /// <summary>Metadata tag for exif image width (Short/Long).</summary>
    private const ushort TagExifImageWidth = 40962;

    /// <summary>Metadata tag for exif image height (Short/Long).</summary>
    private const ushort TagExifImageHeight = 40963;

    // --- GPS IFD ---

    /// <summary>Metadata tag for gps latitude ref (Ascii).</summary>
    private const ushort TagGpsLatitudeRef = 1;

    /// <summary>Metadata tag for gps latitude (Rational).</summary>
    private const ushort TagGpsLatitude = 2;

    /// <summary>Metadata tag for gps longitude ref (Ascii).</summary>
    private const ushort TagGpsLongitudeRef = 3;

    /// <summary>Metadata tag for gps longitude (Rational).</summary>
    private const ushort TagGpsLongitude = 4;

    /// <summary>Metadata tag for gps altitude ref (Byte).</summary>
    private const ushort TagGpsAltitudeRef = 5;

    /// <summary>Metadata tag for gps altitude (Rational).</summary>
    private const ushort TagGpsAltitude = 6;
    #endregion

    /// <value>
    /// The rotation and mirroring declared for display, 1–<c>8</c> (1 = as stored). Cameras
    /// store every photograph at its sensor's scan-out size and describe the rotation here instead of
    /// rearranging pixels. <see langword="null"/> when there is no SHORT orientation or the value is out of range.
    /// </value>
    public int? Orientation { get; private set; }

    /// <value>The camera maker (<c>Make</c>, EXIF IFD0 271). <see langword="null"/> when absent.</value>
    public string? Make { get; private set; }

    /// <value>The camera model (<c>Model</c>, EXIF IFD0 272). <see langword="null"/> when absent.</value>
    public string? Model { get; private set; }

    /// <value>The software that wrote the file (<c>Software</c>, EXIF IFD0 305). <see langword="null"/> when absent.</value>
    public string? Software { get; private set; }

    /// <value>
    /// When the photograph was captured, from <c>DateTimeOriginal</c> (36867), falling back to
    /// <c>Digitized</c> (36868) and then IFD0's own time (306). <see langword="null"/> when none parses.
    /// </value>
    public DateTime? CaptureTime { get; private set; }

    /// <value>Picture width in pixels from the EXIF IFD (40962), falling back to IFD0 (256); short or long type only. <see langword="null"/> for other types or when absent.</value>
    public int? PixelWidth { get; private set; }

    /// <value>Picture height in pixels from the EXIF IFD (40963), falling back to IFD0 (257); short or long type only. <see langword="null"/> for other types or when absent.</value>
    public int? PixelHeight { get; private set; }

    /// <value>
    /// Where the photograph was taken, from the GPS tags (1–6) in <c>GpsInfo</c> (34853). <see langword="null"/>
    /// when those tags are absent or malformed — GPS is optional and many files carry none. South and west refs
    /// negate the coordinates, and the below-sea-level altitude ref negates the altitude.
    /// </value>
    public GpsPosition? Gps { get; private set; }

    /// <summary>Reads IFD0 and the EXIF and GPS directories it points at, each at most once.</summary>
    private void Read(TiffReader t)
    {
        // IFD0 is recorded first so a pointer back to it is skipped instead of re-read.
        HashSet<uint> visited = [];

        uint ifd0 = t.FirstIfd;
        visited.Add(ifd0);

        // Zero stands for an absent or unusable pointer; the directory walks below skip it.
        uint gpsInfo = 0, exifIfd = 0;
        string? ifd0Datetime = null;
        int? width = null, height = null;

        foreach (TiffEntry e in t.Entries(ifd0))
        {
            switch (e.Tag)
            {
                case TagOrientation:
                    // Only a SHORT from 1 to 8 is kept; a LONG orientation or a value such as 0 or
                    // 9 becomes null. With duplicate tags the last entry wins, here and for the
                    // other fields.
                    Orientation = e.Type == 3 && t.Int(e) is { } v and >= 1 and <= 8 ? v : null;
                    break;
                case TagMake: Make = t.Text(e); break;
                case TagModel: Model = t.Text(e); break;
                case TagSoftware: Software = t.Text(e); break;
                case TagDateTime: ifd0Datetime = t.Text(e); break;
                case TagImageWidth: width = IsShortOrLong(e) ? t.Int(e) : null; break;
                case TagImageHeight: height = IsShortOrLong(e) ? t.Int(e) : null; break;
                // Pointers come only from LONG or IFD (13) entries; Int saturates at int.MaxValue,
                // and a missing value becomes zero, meaning no directory.
                case TagExifPointer: exifIfd = e.Type is 4 or 13 ? (uint)(t.Int(e) ?? 0) : 0; break;
                case TagGpsInfo: gpsInfo = e.Type is 4 or 13 ? (uint)(t.Int(e) ?? 0) : 0; break;
            }
        }

        string? originals = null, digitized = null;
        int? exifWidth = null, exifHeight = null;
        // HashSet.Add returns false for an offset already seen, so an EXIF pointer equal to IFD0
        // is ignored.
        if (exifIfd != 0 && visited.Add(exifIfd))
        {
            foreach (TiffEntry e in t.Entries(exifIfd))
            {
                switch (e.Tag)
                {
                    case TagDateTimeOriginal: originals = t.Text(e); break;
                    case TagDateTimeDigitized: digitized = t.Text(e); break;
                    case TagExifImageWidth: exifWidth = IsShortOrLong(e) ? t.Int(e) : null; break;
                    case TagExifImageHeight: exifHeight = IsShortOrLong(e) ? t.Int(e) : null; break;
                }
            }
        }

        // The EXIF directory wins per axis, so a file with only an EXIF width and only an IFD0
        // height mixes the two.
        PixelWidth = exifWidth ?? width;
        PixelHeight = exifHeight ?? height;
        // Each candidate parses on its own, so an unparseable DateTimeOriginal still falls back to
        // Digitized and then to IFD0's time.
        CaptureTime = ParseTime(originals) ?? ParseTime(digitized) ?? ParseTime(ifd0Datetime);

        // The same visited set skips a GPS pointer that repeats IFD0 or the EXIF directory.
        if (gpsInfo != 0 && visited.Add(gpsInfo))
        {
            string? latRef = null, lonRef = null;
            double[]? latDms = null, lonDms = null;
            double? altitude = null;
            bool altitudeBelow = false;

            foreach (TiffEntry e in t.Entries(gpsInfo))
            {
                switch (e.Tag)
                {
                    case TagGpsLatitudeRef: latRef = t.Text(e); break;
                    // A latitude or longitude that is not three usable rationals stays null, which
                    // drops the whole position below.
                    case TagGpsLatitude: latDms = t.Rationals(e, 3); break;
                    case TagGpsLongitudeRef: lonRef = t.Text(e); break;
                    case TagGpsLongitude: lonDms = t.Rationals(e, 3); break;
                    case TagGpsAltitudeRef:
                        // Only a BYTE ref of exactly 1 marks below sea level; any other type or
                        // value leaves the altitude positive.
                        altitudeBelow = e.Type == 1 && t.Int(e) == 1; break;
                    case TagGpsAltitude:
                        // Only the first rational is used; a bad altitude leaves it null while the
                        // coordinates can still be kept.
                        altitude = t.Rationals(e, 1) is { } alt ? alt[0] : null; break;
                }
            }

            if (latDms != null && lonDms != null && latRef is { Length: > 0 } && lonRef is { Length: > 0 })
            {
                // Degrees, minutes and seconds combine as d + m/60 + s/3600; 51, 30, 36 gives 51 +
                // 0.5 + 0.01 = 51.51.
                double latitude = latDms[0] + latDms[1] / 60 + latDms[2] / 3600;
                double longitude = lonDms[0] + lonDms[1] / 60 + lonDms[2] / 3600;
                // Only the first character of each ref is tested, in either case, so anything not
                // starting with S or W counts as north or east.
                if (latRef[0] is 'S' or 's') latitude = -latitude;
                if (lonRef[0] is 'W' or 'w') longitude = -longitude;
                // Out-of-range results drop the position instead of clamping it; 89 degrees and 90
                // minutes gives 90.5 and yields no Gps.
                if (latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180)
                    Gps = new GpsPosition(latitude, longitude,
                        altitude is null ? null : altitudeBelow ? -altitude.Value : altitude.Value);
            }
        }
    }

    /// <summary>Whether the entry is of SHORT or LONG type.</summary>
    private static bool IsShortOrLong(TiffEntry e) => e.Type is 3 or 4;

    /// <summary>Parses EXIF's colon date form, <c>yyyy:MM:dd HH:mm:ss</c>.</summary>
    /// <remarks>The clock is the file's, taken as stated without any time-zone conversion. Anything that is not exactly this form yields <see langword="null"/>.</remarks>
    private static DateTime? ParseTime(string? s) =>
        s is not null && DateTime.TryParseExact(s.Trim(), "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : null;
}

/// <summary>One raw directory entry: the fields of its 12-byte table slot plus where its value lies — inline in that slot when it fits, otherwise named by it.</summary>
/// <param name="EntryOffset">The slot's start within the TIFF data.</param>
internal readonly record struct TiffEntry(ushort Tag, ushort Type, uint Count, int ValueOffset, int EntryOffset);

/// <summary>
/// Reads the TIFF-shaped stream EXIF uses: a byte-order mark, a magic, the first image directory, and
/// entries whose values lie out of line when they are too large. Every offset is bounds-checked and a
/// malformed value raises <see cref="ImageFormatException"/>.
/// </summary>
internal sealed class TiffReader
{
    /// <summary>
    /// A private copy with any Exif prefix removed, so every offset is relative to the byte-order
    /// mark and outlives the caller's span.
    /// </summary>
    private readonly byte[] _bytes;

    public TiffReader(ReadOnlySpan<byte> blob)
    {
        // Only these exact six bytes are stripped; otherwise the data must start at the TIFF
        // header itself.
        int skip = blob.Length >= 6 && blob[..6].SequenceEqual("Exif\0\0"u8) ? 6 : 0;
        _bytes = blob[skip..].ToArray();
        // Eight bytes hold the byte-order mark, magic and first directory offset.
        if (_bytes.Length < 8)
        {
            throw new ImageFormatException("EXIF data is too short for a TIFF header.");
        }

        // LittleEndian must be set before U16 and U32 run below, because they read it; MM leaves
        // it false, meaning big-endian.
        if (_bytes[0] == (byte)'I' && _bytes[1] == (byte)'I')
        {
            LittleEndian = true;
        }
        else if (_bytes[0] != (byte)'M' || _bytes[1] != (byte)'M')
        {
            throw new ImageFormatException("EXIF data has no TIFF byte-order mark.");
        }

        if (U16(2) != 42)
        {
            throw new ImageFormatException("EXIF TIFF header magic is not 42.");
        }

        // This offset is not checked here; Entries checks it when the directory is walked.
        FirstIfd = U32(4);
        HasPrefix = skip != 0;
    }

    public bool HasPrefix { get; }
    public uint FirstIfd { get; }
    public bool LittleEndian { get; }

    /// <summary>The data that reads are served from, for the reader that wants the raw bytes.</summary>
    public byte[] Data => _bytes;

    /// <summary>Each field type's byte width, indexed by TIFF type 0–18; zero marks a type this reader skips.</summary>
    private static readonly int[] s_typeSize = [0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8, 4, 0, 0, 8, 8, 8];

    public ushort U16(int offset)
    {
        // The uint cast turns a negative offset into a huge value, so one comparison rejects
        // negative and past-the-end offsets alike.
        if ((uint)offset > (uint)_bytes.Length || _bytes.Length - offset < 2)
        {
            throw new ImageFormatException("EXIF offset lies outside the data.");
        }

        return LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(_bytes.AsSpan(offset)) : BinaryPrimitives.ReadUInt16BigEndian(_bytes.AsSpan(offset));
    }

    public uint U32(int offset)
    {
        if ((uint)offset > (uint)_bytes.Length || _bytes.Length - offset < 4)
        {
            throw new ImageFormatException("EXIF offset lies outside the data.");
        }

        return LittleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(_bytes.AsSpan(offset)) : BinaryPrimitives.ReadUInt32BigEndian(_bytes.AsSpan(offset));
    }

    /// <summary>
    /// One image directory's entries of known type, whose values are reachable — inline in their own 12-byte
    /// entry when they fit in four bytes, otherwise named by a pointer that must lie within the data.
    /// </summary>
    public List<TiffEntry> Entries(uint offset)
    {
        // Bounding offset by the data length makes the later int casts exact; two bytes are needed
        // for the entry count.
        if (offset > (uint)_bytes.Length || _bytes.Length - (long)offset < 2)
        {
            throw new ImageFormatException("EXIF IFD offset lies outside the data.");
        }

        int count = U16((int)offset);
        // Each entry is 12 bytes after the 2-byte count; with 100 bytes and a directory at offset
        // 8, (100 - 8 - 2) / 12 = 7 entries fit and a count of 8 throws.
        if (count > (_bytes.Length - (int)offset - 2) / 12)
        {
            throw new ImageFormatException("EXIF IFD entry table does not fit in the data.");
        }

        List<TiffEntry> entries = new(count);
        for (int i = 0; i < count; i++)
        {
            int entry = (int)offset + 2 + (i * 12);
            ushort tag = U16(entry);
            ushort type = U16(entry + 2);
            uint size = U32(entry + 4);

            // Types outside 1 to 18 and the zero-width types 14 and 15 are dropped without error,
            // so callers never see them.
            int elem = type is >= 1 and <= 18 ? s_typeSize[type] : 0;
            if (elem == 0)
            {
                continue;
            }

            // Long arithmetic because the count comes from the file; a RATIONAL count of
            // 0xFFFFFFFF needs about 34 GB and fails the bounds check instead of overflowing.
            long total = (long)size * elem;
            int valueOffset;
            if (total <= 4)
            {
                // Values of four bytes or fewer sit in the slot's last four bytes, already proven
                // in range by the table-size check.
                valueOffset = checked(entry + 8);
            }
            else
            {
                uint v = U32(entry + 8);
                // The first test keeps the subtraction non-negative, so an offset plus length
                // running past the end throws instead of wrapping.
                if (v > _bytes.Length || total > _bytes.Length - (long)v)
                {
                    throw new ImageFormatException("EXIF value lies outside the data.");
                }

                valueOffset = (int)v;
            }

            entries.Add(new TiffEntry(tag, type, size, valueOffset, entry));
        }

        return entries;
    }

    /// <summary>One entry's first value when its field holds a whole number: BYTE, UNDEFINED, SHORT, SSHORT, LONG, IFD and SLONG; other types give null. Unsigned LONG values saturate at <see cref="int.MaxValue"/>.</summary>
    public int? Int(TiffEntry e)
    {
        if (e.Count == 0)
        {
            return null;
        }

        switch (e.Type)
        {
            case 1: case 7: return _bytes[e.ValueOffset];
            case 3: return U16(e.ValueOffset);
            // Saturating keeps values above int.MaxValue from turning negative.
            case 4: case 13: return (int)Math.Min(U32(e.ValueOffset), int.MaxValue);
            case 8: return (short)U16(e.ValueOffset);
            // SLONG reinterprets the bits, so 0xFFFFFFFF reads as -1.
            case 9: return unchecked((int)U32(e.ValueOffset));
            default: return null;
        }
    }

    /// <summary>One line of text: a BYTE, ASCII or UNDEFINED entry, cut at its first NUL and decoded as UTF-8.</summary>
    /// <remarks>The text is clamped to the field's declared count, so a short count cannot read into the next field's bytes. Whitespace is trimmed and an empty result is null.</remarks>
    public string? Text(TiffEntry e)
    {
        if (e.Type is not (1 or 7 or 2) || e.Count == 0)
        {
            return null;
        }

        // The length is the smaller of the declared count and the bytes left; a count of 20 at
        // offset 90 in 100 bytes reads 10.
        ReadOnlySpan<byte> field = _bytes.AsSpan(e.ValueOffset, (int)Math.Min(e.Count, _bytes.Length - e.ValueOffset));
        int nul = field.IndexOf((byte)0);
        if (nul >= 0)
        {
            field = field[..nul];
        }

        string text = Encoding.UTF8.GetString(field).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>The first <paramref name="n"/> values of an unsigned RATIONAL entry — degrees-minutes-seconds for GPS — or <see langword="null"/> when the entry is another shape, holds fewer, or has a zero denominator.</summary>
    public double[]? Rationals(TiffEntry e, int n)
    {
        // Only unsigned RATIONAL (type 5) is read; SRATIONAL gives null.
        if (e.Type != 5 || e.Count < n)
        {
            return null;
        }

        double[] values = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Each rational is two LONGs, numerator then denominator, 8 bytes apart, inside the
            // range Entries already checked.
            uint num = U32(e.ValueOffset + (i * 8));
            uint den = U32(e.ValueOffset + (i * 8) + 4);
            if (den == 0)
            {
                return null;
            }

            // Dividing as double keeps the fraction, so 3059/100 gives 30.59.
            values[i] = num / (double)den;
        }

        return values;
    }
}
