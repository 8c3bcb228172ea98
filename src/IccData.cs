/*
 * Parses a binary ICC colour profile and turns it into ordered lists of Stage objects that map
 * device values to the profile connection space (BuildToPcs) or back (BuildFromPcs). Parse checks
 * the size limits, copies the bytes up to the header's declared size, and runs ParseHeader.
 * ParseHeader validates the header fields, indexes the tag table into _tags, reads the description
 * and white point, and rejects profiles with no transform tags. The Build methods prefer a
 * lookup-table tag for the requested rendering intent and otherwise fall back to the matrix/TRC or
 * gray TRC tags. Multi-byte values go through bounds-checked big-endian helpers, and malformed
 * data is reported as ImageFormatException, or ImageLimitException for oversized input.
 */
namespace OneImage;

using OneImage.Kernels;

/// <summary>
/// A parsed ICC profile: the transform to and from the profile connection space,
/// as an ordered stage list. Matrix shapers get their closed form, LUT profiles
/// their A2B/B2A table by rendering intent.
/// </summary>
internal sealed class IccData
{
    /// <summary>Largest profile accepted.</summary>
    public const int MaxProfileBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Upper bound on the tag count; it also caps the entry count of each mft2 input and output
    /// table.
    /// </summary>
    private const int MaxTags = 4096;

    /// <summary>
    /// Private copy of the profile, cut to the header's size field; the tag offsets and every span
    /// handed out index into it.
    /// </summary>
    private readonly byte[] _data;
    /// <summary>
    /// Maps a tag signature to its offset and byte length within _data, filled once by ParseTags;
    /// when a signature repeats, the first entry wins.
    /// </summary>
    private readonly Dictionary<uint, (int Offset, int Size)> _tags = new();

    /// <summary>The profile's human-readable name, from its <c>desc</c> tag; empty when absent.</summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>The media white point from the <c>wtpt</c> tag; D50 when absent.</summary>
    public double[] MediaWhite { get; private set; } = new[] { 0.9642, 1.0, 0.8249 };

    /// <summary>
    /// Only Parse creates instances, and it calls ParseHeader immediately, so every property is
    /// filled before the object is returned.
    /// </summary>
    private IccData(byte[] data)
    {
        _data = data;
    }

    /// <summary>The data color space, decoded from the header.</summary>
    public ColorModel Model { get; private set; }

    /// <summary>
    /// Major version from header byte 8; ParseHeader accepts only 2 through 4.
    /// </summary>
    public int VersionMajor { get; private set; }

    /// <summary>
    /// Upper nibble of header byte 9, so bytes 0x04 0x20 give version 4 and minor 2.
    /// </summary>
    public int VersionMinor { get; private set; }

    /// <summary>The profile class signature ('mntr', 'prtr', ...), as ICC spells it.</summary>
    public uint DeviceClass { get; private set; }

    /// <summary>Lab profile connection space rather than XYZ.</summary>
    public bool PcsIsLab { get; private set; }

    /// <summary>
    /// Exposes the retained profile bytes, already trimmed to the declared size.
    /// </summary>
    public ReadOnlySpan<byte> Bytes => _data;

    /// <summary>
    /// Packs four characters into a big-endian signature with the first character in the top byte,
    /// matching how U32 reads signatures from the data; callers pass four ASCII characters.
    /// </summary>
    public static uint Sig(string s) =>
        ((uint)s[0] << 24) | ((uint)s[1] << 16) | ((uint)s[2] << 8) | s[3];

    /// <summary>
    /// Validates in order: at least the 128-byte header plus the 4-byte tag count, no more than
    /// MaxProfileBytes, then the size field at offset 0, which must lie between 132 and the buffer
    /// length. Bytes past the declared size are dropped when copying.
    /// </summary>
    public static IccData Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 132)
        {
            throw new ImageFormatException("ICC profile is shorter than its header.");
        }

        if (bytes.Length > MaxProfileBytes)
        {
            throw new ImageLimitException("ICC profile is larger than the supported maximum.");
        }

        uint size = U32(bytes, 0);
        if (size < 132 || (ulong)size > (uint)bytes.Length)
        {
            throw new ImageFormatException("ICC profile size field is inconsistent with the data.");
        }

        // The copy belongs to the new instance, so the caller's span can be reused once Parse
        // returns.
        var p = new IccData(bytes[..(int)size].ToArray());
        p.ParseHeader();
        return p;
    }

    private void ParseHeader()
    {
        ReadOnlySpan<byte> d = _data;
        // Offset 36 must hold the 'acsp' file signature before any other header field is trusted.
        if (U32(d, 36) != s_acsp)
        {
            throw new ImageFormatException("Not an ICC profile: signature 'acsp' missing.");
        }

        VersionMajor = d[8];
        VersionMinor = d[9] >> 4;
        if (VersionMajor is < 2 or > 4)
        {
            throw new ImageFormatException($"Unsupported ICC version {VersionMajor}.");
        }

        // Class at offset 12; only the input, display, output and colour-space classes pass.
        DeviceClass = U32(d, 12);
        if (DeviceClass != Sig("scnr") && DeviceClass != Sig("mntr")
            && DeviceClass != Sig("prtr") && DeviceClass != Sig("spac"))
        {
            throw new ImageFormatException("Unsupported ICC profile class (only input, display, output and color-space profiles).");
        }

        // Offset 16 gives the data colour space; anything but RGB, gray, CMYK or Lab is rejected.
        uint cs = U32(d, 16);
        Model = cs switch
        {
            _ when cs == Sig("RGB ") => ColorModel.Rgb,
            _ when cs == Sig("GRAY") => ColorModel.Gray,
            _ when cs == Sig("CMYK") => ColorModel.Cmyk,
            _ when cs == Sig("Lab ") => ColorModel.Lab,
            _ => throw new ImageFormatException("Unsupported ICC data color space."),
        };

        // Offset 20 is the connection space; Lab sets PcsIsLab, which later decides how
        // AddPcsDecode scales table values.
        uint pcs = U32(d, 20);
        if (pcs == Sig("Lab "))
        {
            PcsIsLab = true;
        }
        else if (pcs != Sig("XYZ "))
        {
            throw new ImageFormatException("Unsupported ICC profile connection space.");
        }

        // Tags must be indexed before the white point and the usability check below can look them
        // up.
        ParseTags(d);

        // A malformed wtpt tag throws from ReadXyz, so a present but broken white point rejects
        // the profile instead of falling back to D50.
        if (_tags.ContainsKey(Sig("wtpt")))
        {
            MediaWhite = ReadXyz(Sig("wtpt"));
        }

        // Lab data always passes, RGB needs the six matrix/TRC tags, and gray needs kTRC. Any
        // model passes with an A2B0 or A2B1 tag, so CMYK profiles need one of those. Only the
        // device-to-PCS side is checked here; a missing destination transform surfaces when
        // BuildFromPcs runs.
        bool usable = Model == ColorModel.Lab
            || (Model == ColorModel.Rgb && (HasMatrixShaper() || HasTag("A2B0") || HasTag("A2B1"))) // RGB
            || (Model == ColorModel.Gray && (HasTag("kTRC") || HasTag("A2B0") || HasTag("A2B1")))
            || HasTag("A2B0") || HasTag("A2B1");
        if (!usable)
        {
            throw new ImageFormatException("ICC profile has no usable transform tags.");
        }
    }

    private void ParseTags(ReadOnlySpan<byte> d)
    {
        // The tag count follows the 128-byte header, and each entry is 12 bytes (signature,
        // offset, size). The second bound keeps the whole table inside the data: a 1000-byte
        // profile allows at most (1000 - 132) / 12 = 72 entries.
        uint count = U32(d, 128);
        if (count > MaxTags || count > (uint)((d.Length - 132) / 12))
        {
            throw new ImageFormatException("ICC tag table does not fit in the profile.");
        }

        for (int t = 0; t < count; t++)
        {
            int e = 132 + (t * 12);
            uint sig = U32(d, e);
            uint off = U32(d, e + 4);
            uint size = U32(d, e + 8);
            // The offset is checked first so d.Length - off cannot underflow. A size below 8
            // cannot hold the 4-byte type signature and 4 reserved bytes that the tag readers
            // skip.
            if (off > d.Length || size > d.Length - off || size < 8)
            {
                throw new ImageFormatException("ICC tag lies outside the profile.");
            }

            // TryAdd keeps the first entry for a repeated signature instead of throwing.
            _tags.TryAdd(sig, ((int)off, (int)size));
        }

        // Read here so it sees the finished tag table; unrecognised or inconsistent desc data
        // yields an empty string rather than an error.
        Description = ReadDescription();
    }

    public bool HasTag(string sig) => _tags.ContainsKey(Sig(sig));

    /// <summary>
    /// All six tags must exist; their contents are not checked until ReadTrc3 and ReadColorants
    /// parse them.
    /// </summary>
    public bool HasMatrixShaper() =>
        HasTag("rXYZ") && HasTag("gXYZ") && HasTag("bXYZ")
        && HasTag("rTRC") && HasTag("gTRC") && HasTag("bTRC");

    /// <summary>
    /// True when the transform for the given intent and direction comes from the matrix/TRC
    /// (or gray TRC) tags rather than from a lookup table.
    /// </summary>
    public bool IsMatrixShaper(RenderingIntent intent, bool output)
    {
        // A table for the intent and direction takes precedence, the same order BuildToPcs and
        // BuildFromPcs follow; CMYK and Lab never count as matrix shapers.
        return Model switch
        {
            ColorModel.Rgb => HasMatrixShaper() && !HasLut(intent, output),
            ColorModel.Gray => HasTag("kTRC") && !HasLut(intent, output),
            _ => false,
        };
    }

    /// <summary>
    /// Whether this is a matrix/TRC profile whose curves are all identity; false when the
    /// curves cannot be read.
    /// </summary>
    public bool IsLinearMatrixShaper
    {
        get
        {
            try
            {
                // Probes the relative colorimetric, device-to-PCS path; when an A2B1 or A2B0 table
                // exists, the result is false.
                if (IsMatrixShaper(RenderingIntent.RelativeColorimetric, false))
                {
                    // Every curve must report identity; a malformed curve tag throws, and the
                    // catch below turns that into false.
                    return Model == ColorModel.Gray
                        ? ReadCurve(Tag("kTRC"), out _).IsIdentity
                        : ReadTrc3().All(c => c.IsIdentity);
                }
            }
            catch (ImageException)
            {
                return false;
            }

            return false;
        }
    }

    public bool HasLut(RenderingIntent intent, bool output)
    {
        // FindLut returns 0 when neither candidate tag exists.
        return FindLut(intent, output) != 0;
    }

    private uint FindLut(RenderingIntent intent, bool output)
    {
        // The requested intent's table, falling back to Perceptual.
        string prefix = output ? "B2A" : "A2B";
        // Perceptual maps to table 0, Saturation to 2, and both colorimetric intents share 1. With
        // output set and Saturation requested, B2A2 is tried first, then B2A0.
        int primary = intent switch
        {
            RenderingIntent.Perceptual => 0,
            RenderingIntent.Saturation => 2,
            _ => 1,
        };
        // When primary is already 0, the same tag is simply looked up twice.
        foreach (int k in new[] { primary, 0 })
        {
            // '0' + k gives the digit character, so prefix A2B with k = 1 forms A2B1.
            uint sig = Sig(prefix + (char)('0' + k));
            if (_tags.ContainsKey(sig))
            {
                return sig;
            }
        }

        return 0;
    }

    /// <summary>
    /// Throws instead of returning an empty span, so callers can rely on the tag existing; the
    /// slice stays in range because ParseTags checked the offset and size.
    /// </summary>
    private ReadOnlySpan<byte> Tag(uint sig)
    {
        if (!_tags.TryGetValue(sig, out var t))
        {
            throw new ImageFormatException("Required ICC tag is missing.");
        }

        return _data.AsSpan(t.Offset, t.Size);
    }

    private ReadOnlySpan<byte> Tag(string sig) => Tag(Sig(sig));

    /// <summary>XYZTYPE: one XYZ number.</summary>
    private double[] ReadXyz(uint sig)
    {
        ReadOnlySpan<byte> t = Tag(sig);
        // An XYZType tag is the type signature, 4 reserved bytes and three s15Fixed16 values, 20
        // bytes in total.
        if (t.Length < 20 || U32(t, 0) != Sig("XYZ "))
        {
            throw new ImageFormatException("Malformed XYZ tag.");
        }

        // Returns X, Y, Z in that order; 0x0000F6D6 at offset 8 gives X = 63190 / 65536 = 0.9642.
        return new[] { S15(t, 8), S15(t, 12), S15(t, 16) };
    }

    private string ReadDescription()
    {
        if (!_tags.TryGetValue(Sig("desc"), out var tag))
        {
            return string.Empty;
        }

        // ParseTags already bounded this offset and size, so the slice stays within _data.
        ReadOnlySpan<byte> t = _data.AsSpan(tag.Offset, tag.Size);
        uint type = U32(t, 0);
        try
        {
            // Offset 8 holds the record count and offset 12 the record size. Only the first record
            // is used: bytes 20 and 24 hold its string length and its offset from the tag start.
            if (type == Sig("mluc") && t.Length >= 28)
            {
                uint count = U32(t, 8);
                uint recordSize = U32(t, 12);
                if (count >= 1 && recordSize >= 12)
                {
                    uint len = U32(t, 20);
                    uint off = U32(t, 24);
                    if (off <= t.Length && len <= t.Length - off)
                    {
                        // The text is UTF-16 big-endian; clearing the low bit drops an odd
                        // trailing byte so the decoder gets whole code units, so a length of 11
                        // decodes 10 bytes.
                        return System.Text.Encoding.BigEndianUnicode.GetString(t.Slice((int)off, (int)len & ~1));
                    }
                }
            }
            else if (type == Sig("desc") && t.Length >= 12)
            {
                // The older desc type stores an ASCII byte count at offset 8 and the text from
                // offset 12; TrimEnd strips the terminating NUL and any padding.
                uint len = U32(t, 8);
                if (len <= (uint)(t.Length - 12))
                {
                    return System.Text.Encoding.Latin1.GetString(t.Slice(12, (int)len)).TrimEnd('\0');
                }
            }
        }
        catch (ArgumentException)
        {
            // A decoding failure leaves the description empty instead of rejecting the profile.
            return string.Empty;
        }

        return string.Empty;
    }

    // ---------------- stage construction ------------------------------------

    /// <summary>The profile's source transform (device → PCS) as ordered stages.</summary>
    public List<Stage> BuildToPcs(RenderingIntent intent)
    {
        // Each call returns a fresh list whose stages run in order from device values to PCS XYZ;
        // every path below ends in a stage that produces XYZ.
        var stages = new List<Stage>();
        // Lab data needs no tags: a single conversion stage produces XYZ.
        if (Model == ColorModel.Lab)
        {
            stages.Add(new LabToXyzStage());
            return stages;
        }

        // A table for the intent, or the Perceptual fallback, wins over the matrix/TRC tags.
        uint lut = FindLut(intent, false);
        if (lut != 0)
        {
            ReadLut(Tag(lut), toPcs: true, stages);
            return stages;
        }

        if (Model == ColorModel.Gray)
        {
            // Gray: kTRC linearises the value, then GrayToXyzStage produces XYZ.
            stages.Add(new CurveStage(new[] { ReadCurve(Tag("kTRC"), out _) }));
            stages.Add(new GrayToXyzStage());
        }
        else
        {
            // Other models: the three TRCs linearise each channel, then the colorant matrix maps
            // linear RGB to XYZ; Tag throws if any of the six tags is missing.
            stages.Add(new CurveStage(ReadTrc3()));
            stages.Add(new MatrixStage(ReadColorants(), default));
        }

        return stages;
    }

    /// <summary>The profile's destination transform (PCS → device) as ordered stages.</summary>
    public List<Stage> BuildFromPcs(RenderingIntent intent)
    {
        // Mirrors BuildToPcs with each step inverted and applied in reverse order, so PCS XYZ
        // comes out as device values.
        var stages = new List<Stage>();
        if (Model == ColorModel.Lab)
        {
            stages.Add(new XyzToLabStage());
            return stages;
        }

        uint lut = FindLut(intent, true);
        if (lut != 0)
        {
            ReadLut(Tag(lut), toPcs: false, stages);
            return stages;
        }

        if (Model == ColorModel.Gray)
        {
            stages.Add(new XyzToGrayStage());
            // XYZ is reduced to gray first, then the inverted kTRC re-encodes it, the reverse of
            // the to-PCS order.
            stages.Add(new CurveStage(new[] { ReadCurve(Tag("kTRC"), out _).Inverse() }));
        }
        else if (Model == ColorModel.Rgb)
        {
            // The inverted colorant matrix takes XYZ back to linear RGB before the inverted TRCs
            // re-encode it; Invert3 throws for a singular matrix.
            stages.Add(new MatrixStage(Invert3(ReadColorants()), default));
            ToneCurve[] trc = ReadTrc3();
            // ReadTrc3 returns a fresh array, so the curves can be replaced by their inverses in
            // place.
            for (int i = 0; i < 3; i++)
            {
                trc[i] = trc[i].Inverse();
            }

            stages.Add(new CurveStage(trc));
        }
        else
        {
            // CMYK has no matrix/TRC fallback, so without a B2A table it cannot act as a
            // destination.
            throw new ImageFormatException("This profile cannot be used as a destination: it has no PCS to device table.");
        }

        return stages;
    }

    /// <summary>The R, G and B tone curves of a matrix/TRC profile.</summary>
    private ToneCurve[] ReadTrc3() => new[]
    {
        ReadCurve(Tag("rTRC"), out _), ReadCurve(Tag("gTRC"), out _), ReadCurve(Tag("bTRC"), out _),
    };

    /// <summary>The colorant XYZ values as a 3×3 row-major matrix, one column per colorant.</summary>
    public double[] ReadColorants()
    {
        double[] r = ReadXyz(Sig("rXYZ"));
        double[] g = ReadXyz(Sig("gXYZ"));
        double[] b = ReadXyz(Sig("bXYZ"));
        // Columns are the colorants, so multiplying by a column of linear R, G, B gives XYZ: R = 1
        // with G = B = 0 yields rXYZ itself.
        return new[] { r[0], g[0], b[0], r[1], g[1], b[1], r[2], g[2], b[2] };
    }

    /// <summary>Curve segment per ICC: "curv" or "para", returning curve and bytes consumed.</summary>
    private static ToneCurve ReadCurve(ReadOnlySpan<byte> d, out int consumed)
    {
        uint type = U32(d, 0);
        if (type == Sig("curv"))
        {
            uint count = U32(d, 8);
            // Bounding the count by the tag's remaining bytes keeps the table loop inside the
            // span.
            if (count > (uint)((d.Length - 12) / 2))
            {
                throw new ImageFormatException("ICC curve is longer than its tag.");
            }

            // Rounded to four bytes because ReadCurveSet starts the next curve there; three
            // entries take 12 + 6 = 18 bytes, padded to 20.
            consumed = Pad4(12 + ((int)count * 2));
            // An empty table means the identity curve.
            if (count == 0)
            {
                return ToneCurve.Identity;
            }

            if (count == 1)
            {
                // A single entry is a u8Fixed8 gamma: 0x0233 gives 563 / 256 ≈ 2.2.
                return ToneCurve.Gamma(U16(d, 12) / 256d);
            }

            float[] values = new float[count];
            for (int i = 0; i < values.Length; i++)
            {
                // Table entries are normalised to 0..1 over the full 16-bit range.
                values[i] = U16(d, 12 + (i * 2)) / 65535f;
            }

            return ToneCurve.FromTable(values);
        }

        if (type == Sig("para"))
        {
            ushort func = U16(d, 8);
            // The function type fixes how many s15Fixed16 parameters follow: types 0 to 4 take 1,
            // 3, 4, 5 and 7.
            int n = func switch
            {
                0 => 1,
                1 => 3,
                2 => 4,
                3 => 5,
                4 => 7,
                _ => throw new ImageFormatException("Unknown ICC parametric curve type."),
            };

            if (d.Length < 12 + (n * 4))
            {
                throw new ImageFormatException("ICC parametric curve is truncated.");
            }

            // Sized for the largest type; only the first n slots are filled from the tag.
            Span<double> p = stackalloc double[7];
            for (int i = 0; i < n; i++)
            {
                p[i] = S15(d, 12 + (i * 4));
            }

            // Padded like the curv case so a following curve in a set starts on a 4-byte boundary.
            consumed = Pad4(12 + (n * 4));
            return ToneCurve.Parametric(func, p);
        }

        throw new ImageFormatException("Unknown ICC curve element type.");
    }

    private static ToneCurve[] ReadCurveSet(ReadOnlySpan<byte> tag, uint offset, int count)
    {
        // The offset is relative to the start of the lookup-table tag.
        if (offset >= tag.Length)
        {
            throw new ImageFormatException("ICC curve set lies outside its tag.");
        }

        var curves = new ToneCurve[count];
        int pos = (int)offset;
        // Curves are packed one after another, each starting where the padded previous one ended.
        for (int c = 0; c < count; c++)
        {
            if (pos >= tag.Length)
            {
                throw new ImageFormatException("ICC curve set is truncated.");
            }

            curves[c] = ReadCurve(tag[pos..], out int consumed);
            pos += consumed;
        }

        return curves;
    }

    // ---------------- LUTs ----------------------------------------------------

    private void ReadLut(ReadOnlySpan<byte> t, bool toPcs, List<Stage> stages)
    {
        // Legacy mft1/mft2 tables serve either direction, but mAB must be used for device-to-PCS
        // and mBA for PCS-to-device.
        uint type = U32(t, 0);
        if (type == Sig("mft1") || type == Sig("mft2"))
        {
            ReadLutLegacy(t, is16: type == Sig("mft2"), toPcs, stages);
        }
        else if (type == Sig("mAB ") || type == Sig("mBA "))
        {
            if ((type == Sig("mAB ")) != toPcs)
            {
                throw new ImageFormatException("ICC lookup table direction does not match its tag.");
            }

            ReadLutMab(t, toPcs, stages);
        }
        else
        {
            throw new ImageFormatException("Unsupported ICC lookup table type.");
        }
    }

    /// <summary>
    /// Lab and RGB both have three device channels.
    /// </summary>
    private int DeviceChannels => Model switch
    {
        ColorModel.Gray => 1,
        ColorModel.Cmyk => 4,
        _ => 3,
    };

    /// <summary>
    /// The PCS side always has three channels; for CMYK, a to-PCS table must be 4 in and 3 out, and
    /// a from-PCS table 3 in and 4 out.
    /// </summary>
    private void CheckLutShape(int inCh, int outCh, bool toPcs)
    {
        int device = DeviceChannels;
        bool ok = toPcs ? inCh == device && outCh == 3 : inCh == 3 && outCh == device;
        if (!ok)
        {
            throw new ImageFormatException("ICC lookup table channel counts do not match the profile color space.");
        }
    }

    /// <summary>mft1/mft2: uniform input/output curves, a CLUT, 8- or 16-bit data points.</summary>
    private void ReadLutLegacy(ReadOnlySpan<byte> t, bool is16, bool toPcs, List<Stage> stages)
    {
        // 48 bytes cover the type, the channel and grid counts, and the 3×3 matrix at offset 12.
        if (t.Length < 48)
        {
            throw new ImageFormatException("ICC lookup table is truncated.");
        }

        int inCh = t[8];
        int outCh = t[9];
        int gridPoints = t[10];
        CheckLutShape(inCh, outCh, toPcs);
        if (gridPoints < 2)
        {
            throw new ImageFormatException("ICC lookup table grid is too small.");
        }

        // mft1 always has 256-entry tables starting at offset 48; mft2 stores its entry counts at
        // 48 and 50 and its data from 52.
        int inEntries = 256;
        int outEntries = 256;
        int pos = 48;
        if (is16)
        {
            if (t.Length < 52)
            {
                throw new ImageFormatException("ICC lookup table is truncated.");
            }

            inEntries = U16(t, 48);
            outEntries = U16(t, 50);
            pos = 52;
            if (inEntries is < 2 or > MaxTags || outEntries is < 2 or > MaxTags)
            {
                throw new ImageFormatException("ICC lookup table curve size is out of range.");
            }
        }

        int pointSize = is16 ? 2 : 1;
        // The total size is computed in long before any data is read, so the single check below
        // covers input tables, grid and output tables.
        long tableBytes = (long)inCh * inEntries * pointSize;
        long gridEntries = 1;
        for (int i = 0; i < inCh; i++)
        {
            // Grid entries are gridPoints raised to inCh, capped at 4194304; 33 points over 3
            // inputs give 35937.
            gridEntries *= gridPoints;
            if (gridEntries > 4194304)
            {
                throw new ImageLimitException("ICC lookup table is too large.");
            }
        }

        long clutBytes = gridEntries * outCh * pointSize;
        long outTableBytes = (long)outCh * outEntries * pointSize;
        if (pos + tableBytes + clutBytes + outTableBytes > t.Length)
        {
            throw new ImageFormatException("ICC lookup table data is truncated.");
        }

        ToneCurve[] input = ReadTables(t, ref pos, inCh, inEntries, is16);

        var grid = new Grid(inCh, gridPoints, outCh);
        float scale = is16 ? 1f / 65535f : 1f / 255f;
        for (int e = 0; e < grid.Entries; e++)
        {
            for (int c = 0; c < outCh; c++)
            {
                // Each grid entry occupies four slots of grid.Data; only the first outCh are
                // filled, scaled to 0..1.
                grid.Data[(e * 4) + c] = (is16 ? U16(t, pos) : t[pos]) * scale;
                pos += pointSize;
            }
        }

        ToneCurve[] output = ReadTables(t, ref pos, outCh, outEntries, is16);

        // mft2 PCS values use the legacy 16-bit Lab scaling; mft1 uses the plain Lab scaling.
        var encoding = is16 ? PcsEncoding.LegacyLab16 : PcsEncoding.Lab;
        if (toPcs)
        {
            stages.Add(new CurveStage(input));
            stages.Add(new GridStage(grid));
            stages.Add(new CurveStage(output));
            // Device to PCS: input curves, grid, output curves, then decoding to XYZ.
            AddPcsDecode(stages, encoding, toPcs: true);
        }
        else
        {
            // PCS to device: encoding comes first, then the optional matrix, then the same three
            // table stages.
            AddPcsDecode(stages, encoding, toPcs: false);
            if (!PcsIsLab)
            {
                // Legacy LUTs carry a 3×3 matrix applied to XYZ PCS input.
                double[] m = new double[9];
                for (int i = 0; i < 9; i++)
                {
                    m[i] = S15(t, 12 + (i * 4));
                }

                // An identity matrix adds no stage.
                if (!IsIdentity3(m))
                {
                    stages.Add(new MatrixStage(m, default));
                }
            }

            stages.Add(new CurveStage(input));
            stages.Add(new GridStage(grid));
            stages.Add(new CurveStage(output));
        }
    }

    private static bool IsIdentity3(double[] m)
    {
        // Exact comparison works because S15 turns the fixed-point encodings of 1 and 0 into
        // exactly 1.0 and 0.0.
        return m[0] == 1 && m[4] == 1 && m[8] == 1
            && m[1] == 0 && m[2] == 0 && m[3] == 0 && m[5] == 0 && m[6] == 0 && m[7] == 0;
    }

    /// <summary>
    /// Data is channel-major: all entries of channel 0, then channel 1, and so on. pos is advanced
    /// past what was read, so the caller continues from there.
    /// </summary>
    private static ToneCurve[] ReadTables(ReadOnlySpan<byte> t, ref int pos, int channels, int entries, bool is16)
    {
        var curves = new ToneCurve[channels];
        for (int c = 0; c < channels; c++)
        {
            var v = new float[entries];
            for (int e = 0; e < entries; e++)
            {
                if (is16)
                {
                    v[e] = U16(t, pos) / 65535f;
                    pos += 2;
                }
                else
                {
                    v[e] = t[pos++] / 255f;
                }
            }

            curves[c] = ToneCurve.FromTable(v);
        }

        return curves;
    }

    /// <summary>mAB/mBA: B-curves, matrix, M-curves, CLUT, A-curves in their fixed order.</summary>
    private void ReadLutMab(ReadOnlySpan<byte> t, bool toPcs, List<Stage> stages)
    {
        // 32 bytes hold the header and the five element offsets at 12, 16, 20, 24 and 28, each
        // relative to the tag start; zero marks an absent element.
        if (t.Length < 32)
        {
            throw new ImageFormatException("ICC lookup table is truncated.");
        }

        int inCh = t[8];
        int outCh = t[9];
        CheckLutShape(inCh, outCh, toPcs);

        uint offB = U32(t, 12);
        uint offMtx = U32(t, 16);
        uint offM = U32(t, 20);
        uint offClut = U32(t, 24);
        uint offA = U32(t, 28);

        // B and M curves sit on the PCS side and always number three; A curves sit on the device
        // side, so their count follows the device channel count.
        ToneCurve[]? bCurves = offB != 0 ? ReadCurveSet(t, offB, 3) : null;
        ToneCurve[]? mCurves = offM != 0 ? ReadCurveSet(t, offM, 3) : null;
        ToneCurve[]? aCurves = offA != 0 ? ReadCurveSet(t, offA, toPcs ? inCh : outCh) : null;

        MatrixStage? matrix = null;
        if (offMtx != 0)
        {
            // The matrix element is nine s15Fixed16 coefficients followed by three offsets, 48
            // bytes in all.
            if (offMtx > t.Length || t.Length - offMtx < 48)
            {
                throw new ImageFormatException("ICC matrix lies outside its tag.");
            }

            var m = new double[9];
            var off = new double[3];
            for (int i = 0; i < 9; i++)
            {
                m[i] = S15(t, (int)offMtx + (i * 4));
            }

            for (int i = 0; i < 3; i++)
            {
                off[i] = S15(t, (int)offMtx + 36 + (i * 4));
            }

            matrix = new MatrixStage(m, off);
        }

        GridStage? clut = null;
        if (offClut != 0)
        {
            if (offClut > t.Length || t.Length - offClut < 20)
            {
                throw new ImageFormatException("ICC CLUT lies outside its tag.");
            }

            // The CLUT header is one grid-point byte per input channel within 16 slots, a
            // precision byte at 16, and data from 20.
            int clut0 = (int)offClut;
            int[] dims = new int[inCh];
            long entries = 1;
            for (int i = 0; i < inCh; i++)
            {
                dims[i] = t[clut0 + i];
                if (dims[i] < 2)
                {
                    throw new ImageFormatException("ICC CLUT grid is too small.");
                }

                // The same entry cap as the legacy tables; a 17-point grid over 4 inputs gives
                // 83521.
                entries *= dims[i];
                if (entries > 4194304)
                {
                    throw new ImageLimitException("ICC lookup table is too large.");
                }
            }

            int precision = t[clut0 + 16];
            if (precision is not (1 or 2))
            {
                throw new ImageFormatException("ICC CLUT precision must be 1 or 2 bytes.");
            }

            // long arithmetic keeps the size check from overflowing before any data is read.
            if (clut0 + 20 + (entries * outCh * precision) > t.Length)
            {
                throw new ImageFormatException("ICC CLUT data is truncated.");
            }

            var grid = new Grid(inCh, dims, outCh);
            int pos = clut0 + 20;
            float scale = precision == 2 ? 1f / 65535f : 1f / 255f;
            for (int e = 0; e < grid.Entries; e++)
            {
                for (int c = 0; c < outCh; c++)
                {
                    // Same four-slot stride per grid entry as the legacy reader, with 8- or 16-bit
                    // values scaled to 0..1.
                    grid.Data[(e * 4) + c] = (precision == 2 ? U16(t, pos) : t[pos]) * scale;
                    pos += precision;
                }
            }

            clut = new GridStage(grid);
        }
        else if (inCh != outCh)
        {
            // Without a CLUT no element can change the channel count, so input and output counts
            // must match.
            throw new ImageFormatException("ICC lookup table without CLUT must keep the channel count.");
        }

        if (toPcs)
        {
            // A, CLUT, M, matrix, B, then onto the PCS encoding.
            if (aCurves != null)
            {
                stages.Add(new CurveStage(aCurves));
            }

            if (clut != null)
            {
                stages.Add(clut);
            }

            if (mCurves != null)
            {
                stages.Add(new CurveStage(mCurves));
            }

            if (matrix != null)
            {
                stages.Add(matrix);
            }

            if (bCurves != null)
            {
                stages.Add(new CurveStage(bCurves));
            }

            // mAB and mBA data always use the plain Lab scaling.
            AddPcsDecode(stages, PcsEncoding.Lab, toPcs: true);
        }
        else
        {
            // B, matrix, M, CLUT, A from the PCS encoding.
            AddPcsDecode(stages, PcsEncoding.Lab, toPcs: false);
            if (bCurves != null)
            {
                stages.Add(new CurveStage(bCurves));
            }

            if (matrix != null)
            {
                stages.Add(matrix);
            }

            if (mCurves != null)
            {
                stages.Add(new CurveStage(mCurves));
            }

            if (clut != null)
            {
                stages.Add(clut);
            }

            if (aCurves != null)
            {
                stages.Add(new CurveStage(aCurves));
            }
        }
    }

    /// <summary>The PCS encoding a lookup table's normalized values use.</summary>
    private enum PcsEncoding
    {
        /// <summary>ICC Lab encoding: L* over 0..100, a* and b* over -128..127.</summary>
        Lab,

        /// <summary>ICC version 2 16-bit legacy Lab encoding, where 0xFF00 is the top codeword.</summary>
        LegacyLab16,
    }

    /// <summary>
    /// Converts between a table's normalised 0..1 values and PCS XYZ. For a Lab PCS each channel
    /// becomes value × scale + offset, then LabToXyzStage; for example, a normalised a* of 0.5
    /// gives 0.5 × 255 - 128 = -0.5. The reverse runs XyzToLab, then the inverse affine map. An XYZ
    /// PCS gets only a uniform scale, and enc is ignored there.
    /// </summary>
    private void AddPcsDecode(List<Stage> stages, PcsEncoding enc, bool toPcs)
    {
        if (PcsIsLab)
        {
            double[] encScale, encOfs;
            switch (enc)
            {
                case PcsEncoding.LegacyLab16:
                    // Full scale is 65535/65280 of the nominal L* and a*/b* ranges.
                    encScale = new[] { 100.390625, 255.99609375, 255.99609375 };
                    encOfs = new[] { 0.0, -128d, -128d };
                    break;
                default:
                    encScale = new[] { 100.0, 255.0, 255.0 };
                    encOfs = new[] { 0.0, -128.0, -128.0 };
                    break;
            }

            if (toPcs)
            {
                stages.Add(new ScaleStage(encScale, encOfs));
                stages.Add(new LabToXyzStage());
            }
            else
            {
                stages.Add(new XyzToLabStage());

                // Back onto the table's normalized encoding.
                var inv = new double[3];
                var invOff = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    // Undoing value × scale + offset: for a*, the coefficients are 1/255 and
                    // 128/255, so -0.5 maps back to 0.5.
                    inv[i] = 1 / encScale[i];
                    invOff[i] = -encOfs[i] / encScale[i];
                }

                stages.Add(new ScaleStage(inv, invOff));
            }
        }
        else
        {
            // XYZ PCS: the tables' normalized values span 0..1 + 32767/32768.
            const double pcsScale = 1.0 + (32767.0 / 32768.0);
            // The scale is about 1.99997, so a normalised 1.0 becomes an XYZ value just under 2.
            if (toPcs)
            {
                stages.Add(new ScaleStage(new[] { pcsScale, pcsScale, pcsScale }, new[] { 0.0, 0.0, 0.0 }));
            }
            else
            {
                stages.Add(new ScaleStage(
                    new[] { 1 / pcsScale, 1 / pcsScale, 1 / pcsScale },
                    new[] { 0.0, 0.0, 0.0 }));
            }
        }
    }

    // ---------------- primitive readers and matrix algebra ------------------

    public static uint U32(ReadOnlySpan<byte> d, int offset)
    {
        // Casting to uint makes a negative offset look huge, so one comparison rejects both
        // negative and past-end offsets, and the subtraction then cannot underflow.
        if ((uint)offset > (uint)d.Length || d.Length - offset < 4)
        {
            throw new ImageFormatException("ICC data is truncated.");
        }

        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(d[offset..]);
    }

    public static ushort U16(ReadOnlySpan<byte> d, int offset)
    {
        if ((uint)offset > (uint)d.Length || d.Length - offset < 2)
        {
            throw new ImageFormatException("ICC data is truncated.");
        }

        return System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(d[offset..]);
    }

    /// <summary>s15Fixed16Number.</summary>
    public static double S15(ReadOnlySpan<byte> d, int offset) => (int)U32(d, offset) / 65536.0;

    /// <summary>
    /// Rounds up to a multiple of four: 18 gives 20, and 20 stays 20.
    /// </summary>
    private static int Pad4(int n) => (n + 3) & ~3;

    /// <summary>Inverse of a 3×3 row-major matrix.</summary>
    public static double[] Invert3(double[] m)
    {
        // Computes the adjugate divided by the determinant; a determinant below 1e-12 in
        // magnitude, or NaN, is rejected rather than producing huge or NaN entries.
        double a = m[0], b = m[1], c = m[2];
        double d = m[3], e = m[4], f = m[5];
        double g = m[6], h = m[7], i = m[8];
        double det = (a * ((e * i) - (f * h))) - (b * ((d * i) - (f * g))) + (c * ((d * h) - (e * g)));
        if (Math.Abs(det) < 1e-12 || double.IsNaN(det))
        {
            throw new ImageFormatException("ICC colorant matrix is singular.");
        }

        double id = 1.0 / det;
        return new[]
        {
            ((e * i) - (f * h)) * id, ((c * h) - (b * i)) * id, ((b * f) - (c * e)) * id,
            ((f * g) - (d * i)) * id, ((a * i) - (c * g)) * id, ((c * d) - (a * f)) * id,
            ((d * h) - (e * g)) * id, ((b * g) - (a * h)) * id, ((a * e) - (b * d)) * id,
        };
    }

    /// <summary>
    /// Static initialisers run before Parse can create an instance, so ParseHeader always sees this
    /// value set.
    /// </summary>
    private static readonly uint s_acsp = Sig("acsp");
}
