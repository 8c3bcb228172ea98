/*
 * Parses a JPEG 2000 codestream held in memory. It checks for SOC and SIZ at the start, then reads
 * main-header marker segments into one shared marker set until the first SOT. Unless only the
 * header is wanted, it then joins the PPM segments into one buffer and walks the tile-parts,
 * recording where each one's data and PPM packet headers lie. BuildPpm must run before
 * IndexTileParts, because indexing cuts per-tile-part runs out of PpmData. Running out of bytes
 * inside a tile-part sets Truncated and stops indexing instead of throwing.
 */
namespace OneImage.Codecs.Jpx;

/// <summary>
/// The codestream of a JP2 file (or a raw codestream): the main header parsed, the tile-part
/// list indexed, the PPM run concatenated.
/// </summary>
internal sealed class JpxCodestream
{
    /// <summary>
    /// The only constructor is private, so instances come from Parse. Tiles gets one slot per tile
    /// from SIZ; each slot stays null until a tile-part with that index is indexed, and tiles that
    /// have no tile-part keep a null slot.
    /// </summary>
    private JpxCodestream(ReadOnlyMemory<byte> data, JpxSiz siz, JpxMarkerSet main)
    {
        Data = data;
        Siz = siz;
        Main = main;
        Tiles = new JpxTileEntry[siz.TileCount];
    }

    /// <summary>
    /// Tile-part data offsets and the payload offsets handed to ParseSegment are positions within
    /// this buffer, counted from the SOC marker.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    public JpxSiz Siz { get; }

    public JpxMarkerSet Main { get; }

    public JpxTileEntry[] Tiles { get; }

    /// <summary>The concatenated PPM packet-header run (empty if the codestream has no PPM markers).</summary>
    public byte[] PpmData { get; private set; } = [];

    /// <summary>True if some tile data was truncated.</summary>
    public bool Truncated { get; private set; }

    /// <summary>
    /// Parses a codestream (which starts at the SOC marker): main header and, when
    /// <paramref name="headerOnly"/> is false, the index of all tile-parts.
    /// </summary>
    public static JpxCodestream Parse(ReadOnlyMemory<byte> data, JpxDecodeOptions options, bool headerOnly)
    {
        var s = data.Span;
        // SOC is the two bytes 0xFF 0x4F; at least four bytes are needed before a following marker
        // can be examined.
        if (s.Length < 4 || s[0] != 0xFF || s[1] != 0x4F)
        {
            throw new ImageFormatException("Not a JPEG 2000 codestream (no SOC marker).");
        }

        int pos = 2;
        if (s.Length < pos + 4 || s[pos] != 0xFF || s[pos + 1] != 0x51)
        {
            throw new ImageFormatException("JPEG 2000 codestream does not start with a SIZ marker segment.");
        }
        // The segment length counts its own two bytes but not the marker, so the payload starts at
        // pos + 4 and is length - 2 bytes long.
        int sizLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(pos + 2));
        // 41 equals 38 + 3 × 1, the size for a single component; the exact check against Csiz
        // waits until ParseSiz has read Csiz.
        if (sizLength < 41 || pos + 2 + sizLength > s.Length)
        {
            throw new ImageFormatException("JPEG 2000 SIZ marker segment is truncated.");
        }
        var siz = JpxHeaderParser.ParseSiz(s.Slice(pos + 4, sizLength - 2), options);
        // Each component adds three bytes, so three components need a length of exactly 47.
        if (sizLength != 38 + (3 * siz.Csiz))
        {
            throw new ImageFormatException("JPEG 2000 SIZ marker segment has the wrong length.");
        }
        pos += 2 + sizLength;

        var main = new JpxMarkerSet(siz.Csiz);
        var codestream = new JpxCodestream(data, siz, main);

        // The main header: marker segments until SOT (the first tile-part).
        while (true)
        {
            if (pos + 2 > s.Length)
            {
                throw new ImageFormatException("JPEG 2000 main header is truncated.");
            }
            if (s[pos] != 0xFF)
            {
                throw new ImageFormatException("Invalid marker in the JPEG 2000 main header.");
            }
            // Marker codes are formed as 0xFF00 plus the second byte, so they can be compared as
            // 16-bit values.
            int marker = 0xFF00 | s[pos + 1];
            // SOT ends the main header; pos is left on it so IndexTileParts starts at the first
            // tile-part.
            if (marker == JpxHeaderParser.Sot)
            {
                break;
            }
            // EOC or SOD before any SOT means the codestream has no tile-part at all.
            if (marker == JpxHeaderParser.Eoc || marker == JpxHeaderParser.Sod)
            {
                throw new ImageFormatException("JPEG 2000 codestream has no tile data.");
            }
            // Markers in 0xFF30 to 0xFF3F have no length field, so only their two marker bytes are
            // skipped.
            if (marker is >= 0xFF30 and <= 0xFF3F)
            {
                pos += 2;
                continue;
            }
            if (pos + 4 > s.Length)
            {
                throw new ImageFormatException("JPEG 2000 main header is truncated.");
            }
            int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(pos + 2));
            // A length below 2 would not even cover the length field itself, and the whole segment
            // must fit in the data.
            if (length < 2 || pos + 2 + length > s.Length)
            {
                throw new ImageFormatException("JPEG 2000 marker segment overruns the data.");
            }
            JpxHeaderParser.ParseSegment(marker, s.Slice(pos + 4, length - 2), pos + 4, main, siz);
            pos += 2 + length;
        }

        // Both a COD and a QCD must be present in the main header, whatever else it contains.
        if (!main.HasCod || main.Qcd is null)
        {
            throw new ImageFormatException("JPEG 2000 main header lacks a COD or QCD marker segment.");
        }

        // A header-only parse leaves PpmData empty and every Tiles slot null.
        if (headerOnly)
        {
            return codestream;
        }

        // The PPM run, concatenated.
        codestream.BuildPpm(s, options);

        codestream.IndexTileParts(s, pos);
        return codestream;
    }

    private void BuildPpm(ReadOnlySpan<byte> s, JpxDecodeOptions options)
    {
        if (Main.Ppm.Count == 0)
        {
            return;
        }
        // The total is summed as a long and bounded by the input size before a buffer of that size
        // is allocated.
        long total = 0;
        foreach (var (_, _, length) in Main.Ppm)
        {
            total += length;
        }
        if (total > s.Length)
        {
            throw new ImageFormatException("PPM marker segments are larger than the file.");
        }
        // Segments are joined in the order of the tuple's first field, not the order they were
        // met; OrderBy is stable, so equal keys keep their original order.
        var ordered = Main.Ppm.OrderBy(p => p.Item1).ToList();
        var data = new byte[total];
        int at = 0;
        foreach (var (_, offset, length) in ordered)
        {
            s.Slice(offset, length).CopyTo(data.AsSpan(at));
            at += length;
        }
        PpmData = data;
    }

    private void IndexTileParts(ReadOnlySpan<byte> s, int pos)
    {
        // ppmAt is a cursor into PpmData that advances once per tile-part in codestream order, so
        // the Nth tile-part takes the Nth length-prefixed run.
        int ppmAt = 0;
        int tilePartCount = 0;
        // Indexing continues only while a whole 12-byte SOT segment starts at pos; anything else,
        // such as EOC, ends it without setting Truncated.
        while (pos + 12 <= s.Length && s[pos] == 0xFF && s[pos + 1] == 0x90)
        {
            int sotStart = pos;
            ushort lSot = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(pos + 2));
            int tIndex = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(pos + 4));
            uint psot = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s.Slice(pos + 6));
            // Lsot must be exactly 10, and the tile index must lie within SIZ's tile count.
            if (lSot != 10 || tIndex >= Siz.TileCount)
            {
                throw new ImageFormatException("Invalid SOT marker segment.");
            }
            pos += 12;

            // The tile-part header: marker segments until SOD.
            var tile = Tiles[tIndex] ?? (Tiles[tIndex] = new JpxTileEntry(Siz.Csiz));
            // All tile-parts of one tile parse into the same tile.Set, so PptStart and PptEnd
            // bracket the PPT entries that this tile-part's header added.
            var part = new JpxTilePart { PptStart = tile.Set.Ppt.Count };
            while (true)
            {
                if (pos + 2 > s.Length)
                {
                    Truncated = true;
                    return;
                }
                if (s[pos] != 0xFF)
                {
                    throw new ImageFormatException("Invalid marker in a JPEG 2000 tile-part header.");
                }
                int marker = 0xFF00 | s[pos + 1];
                // SOD ends the tile-part header, and the tile-part's data begins right after its
                // two bytes.
                if (marker == JpxHeaderParser.Sod)
                {
                    pos += 2;
                    break;
                }
                if (marker is >= 0xFF30 and <= 0xFF3F)
                {
                    pos += 2;
                    continue;
                }
                if (pos + 4 > s.Length)
                {
                    Truncated = true;
                    return;
                }
                int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(s.Slice(pos + 2));
                if (length < 2 || pos + 2 + length > s.Length)
                {
                    Truncated = true;
                    return;
                }
                JpxHeaderParser.ParseSegment(marker, s.Slice(pos + 4, length - 2), pos + 4, tile.Set, Siz);
                pos += 2 + length;
            }
            part.PptEnd = tile.Set.Ppt.Count;

            // The tile-part data.
            long end;
            if (psot == 0)
            {
                // To the last tile of the codestream (and usually EOC).
                end = s.Length;
                // A trailing EOC is excluded from the data only when its two bytes lie at or after
                // the start of the data.
                if (end - 2 >= pos && s[(int)end - 2] == 0xFF && s[(int)end - 1] == 0xD9)
                {
                    end -= 2;
                }
            }
            else
            {
                // Psot counts from the first byte of the SOT marker; for example, SOT at 100 with
                // Psot 500 makes the data end at 600.
                end = sotStart + (long)psot;
                if (end < pos)
                {
                    throw new ImageFormatException("Tile-part length is shorter than its header.");
                }
                // An overlong Psot is clamped to the input, and the partial data is kept and
                // flagged.
                if (end > s.Length)
                {
                    end = s.Length;
                    Truncated = true;
                }
            }
            part.DataOffset = pos;
            part.DataLength = (int)(end - pos);

            // The PPM segment for this tile-part: a 32-bit length, then that many bytes.
            if (PpmData.Length != 0)
            {
                if (ppmAt + 4 <= PpmData.Length)
                {
                    // Each tile-part's run starts with a 4-byte big-endian length. For example,
                    // with 20 PPM bytes and ppmAt 0, a length of 10 gives PpmOffset 4, and the
                    // next run is read at 14.
                    uint ppmLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(System.MemoryExtensions.AsSpan(PpmData, ppmAt));
                    ppmAt += 4;
                    if (ppmLength > PpmData.Length - ppmAt)
                    {
                        throw new ImageFormatException("PPM packet header run is longer than the PPM data.");
                    }
                    part.PpmOffset = ppmAt;
                    part.PpmLength = (int)ppmLength;
                    ppmAt += (int)ppmLength;
                }
                else
                {
                    // Once the PPM runs are used up, later tile-parts get an empty run.
                    part.PpmOffset = 0;
                    part.PpmLength = 0;
                }
            }

            tile.Parts.Add(part);
            tilePartCount++;
            if (tilePartCount > 1_000_000)
            {
                throw new ImageLimitException("Too many tile-parts.");
            }
            // The next SOT is expected where this tile-part ends; when Psot is 0 this is the end
            // of the input or the EOC, so the loop stops there.
            pos = (int)end;
        }
    }
}
