/*
 * Parses the TIFF or BigTIFF header to fix the byte order, the format variant and the first
 * directory offset, then serves bounded random-access reads of directories and entry values. Open
 * is the only way to build an instance, and Rebind copies the parsed header onto another stream.
 * Every read goes through ReadAt, which checks the range against the length captured at
 * construction and then moves the stream position, so code sharing one instance also shares that
 * position. U16, U32 and U64 decode in the byte order from the header. ReadBytes and ReadIntegers
 * take the entries that ReadIfd returns and fetch inline or out-of-line values under caps the
 * caller gives.
 */
using System.Buffers.Binary;

namespace OneImage.Codecs.Tiff;

internal sealed class TiffFile
{
    private readonly Stream _stream;
    private readonly ImageLimits _limits;

    private TiffFile(Stream stream, bool bigEndian, bool bigTiff, long firstIfd, ImageLimits limits)
    {
        // Length is read once here, so ReadAt's bounds follow the stream's size at construction.
        _stream = stream; BigEndian = bigEndian; BigTiff = bigTiff; FirstIfd = firstIfd; Length = stream.Length; _limits = limits;
    }

    /// <summary>
    /// The new instance keeps this header's byte order, variant and first directory offset, but its
    /// Length, and so its bounds checks, come from the new stream.
    /// </summary>
    public TiffFile Rebind(Stream stream) => new(stream, BigEndian, BigTiff, FirstIfd, _limits);

    public bool BigEndian { get; }
    public bool BigTiff { get; }
    public long FirstIfd { get; }
    public long Length { get; }

    public static TiffFile Open(Stream stream, ImageLimits limits)
    {
        // Sixteen bytes cover the BigTIFF header; a classic header uses only the first eight.
        Span<byte> header = stackalloc byte[16];
        stream.Position = 0;
        if (stream.ReadAtLeast(header[..8], 8, throwOnEndOfStream: false) < 8)
            throw new ImageFormatException("The TIFF header is truncated.");

        bool be;
        // Per the TIFF standard, 'II' means little-endian and 'MM' means big-endian.
        if (header[0] == 'I' && header[1] == 'I') be = false;
        else if (header[0] == 'M' && header[1] == 'M') be = true;
        else throw new ImageFormatException("Not a TIFF file: bad byte-order mark.");

        ushort version = be ? BinaryPrimitives.ReadUInt16BigEndian(header[2..]) : BinaryPrimitives.ReadUInt16LittleEndian(header[2..]);
        // Version 42 is classic TIFF, with a 32-bit first directory offset at byte 4.
        if (version == 42)
        {
            uint ifd = be ? BinaryPrimitives.ReadUInt32BigEndian(header[4..]) : BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
            return new TiffFile(stream, be, false, ifd, limits);
        }
        if (version == 43)
        {
            // Version 43 is BigTIFF; the second eight bytes are read from the current position,
            // where the first read left off at byte 8.
            if (stream.ReadAtLeast(header.Slice(8, 8), 8, throwOnEndOfStream: false) < 8)
                throw new ImageFormatException("The BigTIFF header is truncated.");
            // Bytes 4 to 7 hold the offset size, which must be 8, and a pad, which must be zero;
            // the 64-bit first offset follows at byte 8.
            ushort offsetSize = be ? BinaryPrimitives.ReadUInt16BigEndian(header[4..]) : BinaryPrimitives.ReadUInt16LittleEndian(header[4..]);
            int pad = be ? BinaryPrimitives.ReadUInt16BigEndian(header[6..]) : BinaryPrimitives.ReadUInt16LittleEndian(header[6..]);
            if (offsetSize != 8 || pad != 0)
                throw new ImageFormatException("Unsupported BigTIFF offset size.");
            ulong ifd = be ? BinaryPrimitives.ReadUInt64BigEndian(header[8..]) : BinaryPrimitives.ReadUInt64LittleEndian(header[8..]);
            // Offsets are held as long, so values above long.MaxValue are rejected rather than
            // wrapping negative.
            if (ifd > long.MaxValue) throw new ImageFormatException("The first directory offset is out of range.");
            return new TiffFile(stream, be, true, (long)ifd, limits);
        }
        throw new ImageFormatException("Not a TIFF file: bad version number.");
    }

    public ushort U16(ReadOnlySpan<byte> s) => BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(s) : BinaryPrimitives.ReadUInt16LittleEndian(s);
    public uint U32(ReadOnlySpan<byte> s) => BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(s) : BinaryPrimitives.ReadUInt32LittleEndian(s);
    public ulong U64(ReadOnlySpan<byte> s) => BigEndian ? BinaryPrimitives.ReadUInt64BigEndian(s) : BinaryPrimitives.ReadUInt64LittleEndian(s);

    public void ReadAt(long offset, Span<byte> destination)
    {
        // The check is written as a subtraction so offset plus length cannot overflow; for
        // example, a 20-byte read at offset 100 needs a Length of at least 120.
        if (offset < 0 || destination.Length > Length - offset)
            throw new ImageFormatException("A TIFF offset points outside the file.");
        _stream.Position = offset;
        _stream.ReadExactly(destination);
    }

    /// <summary>Reads one IFD and returns its entries; <paramref name="nextIfd"/> is the next IFD offset.</summary>
    public List<TiffEntry> ReadIfd(long offset, out long nextIfd)
    {
        // Classic directories start with a 2-byte entry count and use 12-byte entries; BigTIFF
        // uses an 8-byte count and 20-byte entries.
        int countSize = BigTiff ? 8 : 2;
        Span<byte> head = stackalloc byte[8];
        ReadAt(offset, head[..countSize]);
        long count = BigTiff ? (long)Pos(U64(head)) : U16(head);
        int entrySize = BigTiff ? 20 : 12;
        // The count is bounded by the bytes left after the count field, so a forged count cannot
        // drive a huge allocation; for example, a classic directory at offset 8 in a 200-byte file
        // allows (200 - 8 - 2) / 12 = 15 entries.
        if (count < 0 || count > (Length - offset - countSize) / entrySize)
            throw new ImageFormatException("A TIFF directory extends past the end of the file.");

        // The trailing 4 or 8 bytes hold the next directory offset, and ReadAt rejects the read if
        // they run past the end.
        byte[] dir = new byte[count * entrySize + (BigTiff ? 8 : 4)];
        ReadAt(offset + countSize, dir);
        List<TiffEntry> entries = new((int)count);
        int fieldInEntry = BigTiff ? 8 : 4;
        for (int i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> e = dir.AsSpan(i * entrySize, entrySize);
            int tag = U16(e);
            int type = U16(e[2..]);
            long n = BigTiff ? (long)Pos(U64(e[4..])) : U32(e[4..]);
            // The value field is 4 bytes at entry byte 8, or 8 bytes at byte 12 in BigTIFF;
            // ToArray copies it, so each entry stays usable after dir is dropped.
            entries.Add(new TiffEntry(tag, type, n, e.Slice(BigTiff ? 12 : 8, fieldInEntry).ToArray()));
        }
        ReadOnlySpan<byte> tail = dir.AsSpan((int)(count * entrySize));
        long next = BigTiff ? (long)Pos(U64(tail)) : U32(tail);
        // The next offset is not compared with the file length here; callers decide how to treat
        // zero or an offset they have already visited.
        nextIfd = next;
        return entries;
    }

    private static long Pos(ulong v) => v <= long.MaxValue
        ? (long)v
        : throw new ImageFormatException("A TIFF offset or count is out of range.");

    public long ValueOffset(in TiffEntry e) => BigTiff
        ? Pos(U64(e.ValueField))
        : U32(e.ValueField);

    /// <summary>The value of an entry as raw bytes.</summary>
    public byte[] ReadBytes(in TiffEntry e, long maxBytes)
    {
        int size = TiffEntry.TypeSize(e.Type);
        // A zero type size or a negative count is rejected before any multiplication.
        if (size is 0 || e.Count < 0)
            throw new ImageFormatException("A TIFF entry has an unknown type.");
        // This coarse bound keeps Count * size from overflowing, because a value cannot need more
        // bytes than the file holds, give or take one value.
        if (e.Count > (Length / size) + 1)
            throw new ImageFormatException("A TIFF entry is larger than the file.");
        long total = e.Count * size;
        if (total > maxBytes)
            throw new ImageLimitException($"A TIFF entry of {total} bytes exceeds the allowed size.");

        int inline = BigTiff ? 8 : 4;
        // Values that fit the entry's own field are stored there rather than at an offset; in
        // classic TIFF, for example, two SHORTs (4 bytes) are inline and three (6 bytes) are read
        // from ValueOffset.
        if (total <= inline)
            return e.ValueField.AsSpan(0, (int)total).ToArray();
        byte[] data = new byte[total];
        ReadAt(ValueOffset(e), data);
        return data;
    }

    /// <summary>The value of an entry as unsigned integers (SHORT, LONG or LONG8).</summary>
    public long[] ReadIntegers(in TiffEntry e, long maxCount = 1L << 22)
    {
        if (e.Count > maxCount)
            throw new ImageLimitException($"A TIFF entry has {e.Count} values, more than the {maxCount} allowed.");
        // Eight bytes per value covers the widest accepted type, so the byte cap matches the value
        // cap.
        byte[] data = ReadBytes(e, maxCount * 8);
        long[] values = new long[e.Count];
        // Each value is widened to long in the file's byte order; types not listed, such as ASCII
        // or RATIONAL, are rejected.
        switch (e.Type)
        {
            case TiffTypes.Byte or TiffTypes.Undefined:
                for (int i = 0; i < values.Length; i++) values[i] = data[i];
                break;
            case TiffTypes.Short:
                for (int i = 0; i < values.Length; i++) values[i] = U16(data.AsSpan(i * 2));
                break;
            case TiffTypes.Long or TiffTypes.Ifd:
                for (int i = 0; i < values.Length; i++) values[i] = U32(data.AsSpan(i * 4));
                break;
            case TiffTypes.Long8 or TiffTypes.Ifd8:
                for (int i = 0; i < values.Length; i++)
                {
                    ulong v = U64(data.AsSpan(i * 8));
                    if (v > long.MaxValue) throw new ImageFormatException("A TIFF value is out of range.");
                    values[i] = (long)v;
                }
                break;
            default:
                throw new ImageFormatException($"TIFF tag {e.Tag} has an unexpected value type {e.Type}.");
        }
        return values;
    }

    /// <summary>
    /// Exposes the metadata byte cap from the limits given to Open.
    /// </summary>
    public long BlobLimit => _limits.MaxMetadataBytes;
}
