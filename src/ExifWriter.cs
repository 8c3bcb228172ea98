/*
 * Rewrites the orientation, width and height entries of a TIFF-structured Exif block without
 * moving existing bytes. Patch loads the first directory and, through its tag-34665 entry, the
 * sub-directory, and replaces entries whose bytes differ from the wanted ones. It appends changed
 * directories after the original data, the sub-directory first so the first directory can hold its
 * new offset, and then repoints the header. An input that needs no change comes back as a copy,
 * with the six-byte Exif prefix restored when the input had one.
 */
using System.Buffers.Binary;

namespace OneImage;

/// <summary>
/// Rewrites the orientation and pixel dimensions of an Exif TIFF block.
/// Changed directories are appended to the end of the block and linked in;
/// the original bytes stay where they were.
/// </summary>
internal static class ExifWriter
{
    /// <summary>
    /// One directory held for rewriting. Raw 12-byte entries are keyed by tag, so they enumerate in
    /// ascending tag order when appended. The next-directory offset is carried over unchanged.
    /// </summary>
    private sealed class IfdEdit
    {
        public uint Next { get; set; }

        public SortedDictionary<ushort, byte[]> Entries { get; } = new();
    }

    public static byte[] Patch(ReadOnlySpan<byte> exif, int width, int height, int orientation)
    {
        if (orientation is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(orientation));

        var t = new TiffReader(exif);
        var le = t.LittleEndian;
        var buf = new List<byte>(t.Data.Length + 128);
        buf.AddRange(t.Data);

        var ifd0   = Load(t, t.FirstIfd);
        var dirty0 = false;
        // Entries are compared as whole 12-byte records, so the same orientation stored with
        // another type or count also counts as a change. A missing tag is added only for values
        // other than 1.
        if (ifd0.Entries.TryGetValue(274, out var o))
        {
            var v = Short(274, orientation, le);
            if (!o.AsSpan().SequenceEqual(v))
            {
                ifd0.Entries[274] = v;
                dirty0 = true;
            }
        }
        else if (orientation != 1)
        {
            ifd0.Entries[274] = Short(274, orientation, le);
            dirty0 = true;
        }

        // Only fix what is there.
        foreach (var (tag, value) in new (ushort, int)[] { (256, width), (257, height) })
        {
            if (!ifd0.Entries.TryGetValue(tag, out var raw)) continue;
            // Values up to 65535 are written as SHORT and larger ones as LONG; for example, width
            // 70000 becomes a LONG entry.
            var wanted = value <= ushort.MaxValue ? Short(tag, value, le) : Long(tag, (uint)value, le);
            if (!raw.AsSpan().SequenceEqual(wanted))
            {
                ifd0.Entries[tag] = wanted;
                dirty0 = true;
            }
        }

        // The pointer entry's inline value field at byte 8 holds the sub-directory offset. Without
        // that entry an empty directory is used, so both dimension tags are added and a new
        // sub-directory is appended and linked.
        var exif0 = ifd0.Entries.TryGetValue(34665, out var p)
            ? Load(t, Read32(p, 8, le))
            : new IfdEdit();
        var dirtyX = false;

        foreach (var (tag, value) in new (ushort, int)[] { (40962, width), (40963, height) })
        {
            var wanted = Long(tag, (uint)value, le);
            if (!exif0.Entries.TryGetValue(tag, out var raw) || !raw.AsSpan().SequenceEqual(wanted))
            {
                exif0.Entries[tag] = wanted;
                dirtyX = true;
            }
        }

        if (!dirty0 && !dirtyX)
            return WithPrefix(t, buf.ToArray());

        if (dirtyX)
        {
            var at = Append(buf, exif0, le);
            ifd0.Entries[34665] = Long(34665, at, le);
        }

        var firstIfd = Append(buf, ifd0, le);
        var tiff = buf.ToArray();
        // Byte 4 of the TIFF header holds the first-directory offset. The old first directory
        // stays in place but is no longer reached from the header.
        Write32(tiff, 4, firstIfd, le);

        return WithPrefix(t, tiff);
    }

    private static byte[] WithPrefix(TiffReader t, byte[] tiff)
    {
        if (!t.HasPrefix) return tiff;
        var prefixed = new byte[tiff.Length + 6];
        "Exif\0\0"u8.CopyTo(prefixed);
        tiff.CopyTo(prefixed, 6);
        return prefixed;
    }

    private static IfdEdit Load(TiffReader t, uint offset)
    {
        t.Entries(offset);
        var ifd = new IfdEdit();
        var count = t.U16((int)offset);
        for (var i = 0; i < count; i++)
        {
            var at = (int)offset + 2 + i * 12;
            // Entries are kept verbatim, so out-of-line values still resolve through their old
            // offsets, which stay valid because the original bytes never move. A repeated tag
            // keeps its last entry.
            ifd.Entries[t.U16(at)] = t.Data.AsSpan(at, 12).ToArray();
        }
        var nx = (int)offset + 2 + count * 12;
        // When the four-byte next offset would run past the data, the chain is ended with 0.
        ifd.Next = nx > t.Data.Length - 4 ? 0 : t.U32(nx);
        return ifd;
    }

    private static uint Append(List<byte> buf, IfdEdit ifd, bool le)
    {
        if ((buf.Count & 1) != 0) buf.Add(0); // word-align every IFD
        var at = (uint)buf.Count;
        var count = new byte[2];
        Put16(count, 0, (ushort)ifd.Entries.Count, le);
        buf.AddRange(count);
        foreach (var e in ifd.Entries.Values)
            buf.AddRange(e);
        var next = new byte[4];
        Write32(next, 0, ifd.Next, le);
        buf.AddRange(next);
        return at;
    }

    private static byte[] Short(ushort tag, int value, bool le)
    {
        var e = new byte[12];
        Put16(e, 0, tag, le);
        // Type 3 (SHORT) with count 1 puts the value in the first two bytes of the inline field,
        // and the other two bytes stay zero.
        Put16(e, 2, 3, le);
        Write32(e, 4, 1, le);
        Put16(e, 8, (ushort)value, le);
        return e;
    }

    private static byte[] Long(ushort tag, uint value, bool le)
    {
        var e = new byte[12];
        Put16(e, 0, tag, le);
        Put16(e, 2, 4, le);
        Write32(e, 4, 1, le);
        Write32(e, 8, value, le);
        return e;
    }

    private static void Put16(byte[] b, int o, ushort v, bool le)
    {
        if (le) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), v);
        else BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o), v);
    }

    private static void Write32(byte[] b, int o, uint v, bool le)
    {
        if (le) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), v);
        else BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(o), v);
    }

    private static uint Read32(byte[] b, int o, bool le) =>
        le ? BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
}
