/*
 * Pulls the ICC profile, XMP, IPTC and orientation out of a TIFF's first directory, and rebuilds
 * an Exif block as a small classic TIFF. That block holds only the descriptive IFD0 tags and the
 * Exif, GPS and Interoperability sub-directories. Read, ReadBlob and ReadTree draw on one byte
 * budget passed by ref, so each blob read shrinks what later reads may use. ParseBlob turns an
 * existing Exif block back into the same kind of tree, with big-endian values normalised to
 * little-endian. WriteIfd serialises such a tree into a builder, placing long values and
 * sub-directories after the IFD that points to them.
 */
using System.Buffers.Binary;

namespace OneImage.Codecs.Tiff;

internal static class TiffMetadataIo
{
    /* 元データブロブ（Exif / XMP / IPTC / ICC）の取り出し */
    public static ImageMetadata Read(TiffFile file, List<TiffEntry> ifd0, ImageLimits limits)
    {
        // Bytes left for all metadata blobs together; ReadBlob and ReadTree subtract every blob
        // they read from it.
        long budget = limits.MaxMetadataBytes;
        byte[] icc = Array.Empty<byte>(), xmp = Array.Empty<byte>(), iptc = Array.Empty<byte>();
        int orientation = 1;
        foreach (TiffEntry e in ifd0)
        {
            switch (e.Tag)
            {
                case TiffTags.IccProfile: icc = ReadBlob(file, e, ref budget); break;
                case TiffTags.Xmp: xmp = ReadBlob(file, e, ref budget); break;
                case TiffTags.Iptc: iptc = ReadBlob(file, e, ref budget); break;
                case TiffTags.Orientation:
                    // Only a Short value is used, and a value outside 1 to 8 falls back to 1, the
                    // same as a missing tag.
                    if (e.Type == TiffTypes.Short && e.Count >= 1)
                    {
                        long o = file.ReadIntegers(in e, 8)[0];
                        orientation = o is >= 1 and <= 8 ? (int)o : 1;
                    }
                    break;
            }
        }
        // Exif ブロブ: IFD0 のデータ系タグから復元し、拡張 IFD を差し込んで再構成する。
        byte[] exif = BuildExifBlob(file, ifd0, ref budget);
        return new ImageMetadata
        {
            IccProfile = icc, Exif = exif, Xmp = xmp, Iptc = iptc, Orientation = orientation,
        };
    }

    /// <summary>
    /// A type of unknown size yields an empty array, and a declared size over the remaining budget
    /// throws instead of truncating. For example, 3000 Undefined bytes against a budget of 2000
    /// throws. Otherwise the bytes actually read are taken off the budget.
    /// </summary>
    private static byte[] ReadBlob(TiffFile file, TiffEntry e, ref long budget)
    {
        int unit = TiffEntry.TypeSize(e.Type);
        if (unit == 0 || e.Count * unit > budget)
        {
            if (unit != 0 && e.Count * unit > budget)
            {
                throw new ImageLimitException("TIFF metadata exceeds the metadata size limit.");
            }
            return Array.Empty<byte>();
        }
        byte[] blob = file.ReadBytes(in e, budget);
        budget -= blob.Length;
        return blob;
    }

    /// <summary>
    /// Returns an empty array when nothing survives ReadTree, so an image with no relevant tags
    /// carries no Exif block.
    /// </summary>
    private static byte[] BuildExifBlob(TiffFile file, List<TiffEntry> ifd0, ref long budget)
    {
        List<TiffTreeEntry>? tree = ReadTree(file, ifd0, 0, ref budget);
        if (tree == null || tree.Count == 0)
        {
            return Array.Empty<byte>();
        }
        // Exif データも TIFF 形式（常に classic の小さな TIFF に再構成。バイト順は元ファイルに合わせる）
        var builder = new TiffByteBuilder();
        // The 8 header bytes are reserved first, and AlignEven in WriteIfd leaves position 8
        // unchanged, so IFD0 lands exactly at the offset 8 written below.
        builder.AppendZeros(8);
        Span<byte> hdr = builder.At(0, 8);
        // The byte order mark, 42 and the first IFD offset use the source file's byte order,
        // matching the raw values copied from it.
        hdr[0] = hdr[1] = file.BigEndian ? (byte)'M' : (byte)'I';
        PutU16(hdr[2..], 42, file.BigEndian);
        PutU32(hdr[4..], 8, file.BigEndian);
        // absBase 0 makes every offset count from the start of the blob, where the TIFF header
        // sits.
        WriteIfd(builder, 0, tree, false, file.BigEndian, 0);
        return builder.Written.ToArray();
    }

    /* IFD から、Exif 再構成用に残すべきタグの木を作る。ポインタタグは展開し、
     * 再び書き出すときはポインタを新しい位置に向け直す */
    private static List<TiffTreeEntry>? ReadTree(
        TiffFile file, List<TiffEntry> entries, int depth, ref long budget)
    {
        var list = new List<TiffTreeEntry>();
        foreach (TiffEntry e in entries)
        {
            bool isPointer = e.Tag is TiffTags.ExifIfd or TiffTags.GpsIfd or TiffTags.InteropIfd;
            // Exif・GPS は IFD0 の下に、Interoperability はその下（深さ 1）にぶら下がる（標準構造）
            if (depth != 0 ||
                isPointer ||
                Array.IndexOf(DescriptiveTags, e.Tag) >= 0)
            {
                if (isPointer)
                {
                    // At depth 0 only the Exif and GPS pointers are followed, and at depth 1 only
                    // the Interoperability pointer. Deeper pointers are dropped, so recursion
                    // stops after three levels even if the pointers form a loop. A pointer must
                    // also be a single 32- or 64-bit Long or IFD value.
                    if (!(depth == 0 ? e.Tag != TiffTags.InteropIfd : depth == 1 && e.Tag == TiffTags.InteropIfd) ||
                        e.Count != 1 || !(e.Type is TiffTypes.Long or TiffTypes.Ifd or TiffTypes.Long8 or TiffTypes.Ifd8))
                    {
                        continue;
                    }
                    long offset = file.ReadIntegers(in e, 1)[0];
                    List<TiffTreeEntry>? sub;
                    try
                    {
                        // The sub-directory uses the same budget, so values inside it count
                        // against the same limit.
                        sub = ReadTree(file, file.ReadIfd(offset, out _), depth + 1, ref budget);
                    }
                    catch (ImageFormatException)
                    {
                        continue; // 壊れたポインタは黙って落とす
                    }
                    if (sub != null && sub.Count > 0)
                    {
                        // Kept as a Long placeholder with no value bytes; WriteIfd writes the
                        // sub-directory and fills in its new offset.
                        list.Add(new TiffTreeEntry(e.Tag, TiffTypes.Long, 1, Array.Empty<byte>())
                        { Sub = sub });
                    }
                    continue;
                }
                int unit = TiffEntry.TypeSize(e.Type);
                if (unit == 0 || e.Type > TiffTypes.Ifd)
                {
                    continue; // 64bit 型（BigTIFF 専用）は残さない
                }
                long size = e.Count * unit;
                // A count larger than the whole file cannot be real data and is skipped quietly,
                // while a plausible count that exceeds the budget throws. For example, 5000 Shorts
                // are 10000 bytes: with a budget of 8000 this throws, unless the file is only 4000
                // bytes long.
                if (e.Count > file.Length || size > budget)
                {
                    if (size > budget && e.Count <= file.Length)
                    {
                        throw new ImageLimitException("TIFF metadata exceeds the metadata size limit.");
                    }
                    continue;
                }
                byte[] data = file.ReadBytes(in e, budget);
                budget -= data.Length;
                list.Add(new TiffTreeEntry(e.Tag, e.Type, e.Count, data));
            }
        }
        list.Sort((a, b) => a.Tag.CompareTo(b.Tag)); // IFD タグ順は Exif の規約
        return list;
    }

    /* ---------- Exif ブロブの解読（Squeeze 用） ---------- */

    public static List<TiffTreeEntry>? ParseBlob(ReadOnlyMemory<byte> blob, ImageLimits limits)
    {
        // 先頭に "Exif\0\0" が付くことがある（Web の作法）
        if (blob.Span is [(byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, ..])
        {
            blob = blob[6..];
        }
        // Fewer than 8 bytes cannot hold the TIFF header's byte order mark, 42 and first IFD
        // offset.
        if (blob.Length < 8)
        {
            return null;
        }
        try
        {
            // Wraps a non-writable copy of the blob in a stream so the regular TIFF reader can
            // parse it.
            using var ms = new MemoryStream(blob.ToArray(), false);
            TiffFile file = TiffFile.Open(ms, limits);
            if (file.BigTiff)
            {
                return null;
            }
            List<TiffEntry> ifd0 = file.ReadIfd(file.FirstIfd, out _);
            // The blob gets the full metadata budget of its own.
            long budget = limits.MaxMetadataBytes;
            List<TiffTreeEntry>? tree = ReadTree(file, ifd0, 0, ref budget);
            if (tree != null && file.BigEndian)
            {
                SwapTree(tree); // 内部表現をリトルに統一する
            }
            return tree;
        }
        catch (ImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reverses each element of every leaf value in place and recurses into sub-directories. A
    /// Rational is handled as two 4-byte halves swapped separately. Types treated as size 1 are
    /// left alone, and a trailing fragment shorter than one element is not touched.
    /// </summary>
    private static void SwapTree(List<TiffTreeEntry> tree)
    {
        foreach (TiffTreeEntry e in tree)
        {
            if (e.Sub != null)
            {
                SwapTree(e.Sub);
                continue;
            }
            int size = e.Type switch { TiffTypes.Short or TiffTypes.SShort => 2,
                TiffTypes.Long or TiffTypes.Rational or TiffTypes.SLong or TiffTypes.SRational
                    or TiffTypes.Float or TiffTypes.Ifd => 4,
                TiffTypes.Double => 8, _ => 1 };
            if (size > 1)
            {
                for (int k = 0; k + size <= e.Value.Length; k += size)
                {
                    Array.Reverse(e.Value, k, size);
                }
            }
        }
    }

    /* ---------- Exif/木の TIFF バイト列としての書き出し ---------- */

    /* IFD を書き、オフセット値が収まらない場合は束の末尾に置いて差し向ける。
     * 次 IFD・束内オフセットは、値の絶対位置 = absBase + 束内位置。 */
    public static long WriteIfd(
        TiffByteBuilder b, long absBase, List<TiffTreeEntry> entries,
        bool bigTiff, bool bigEndian, long next)
    {
        // IFDs and out-of-line values start at even positions.
        b.AlignEven();
        int ifdPos = b.Length;
        int countSize = bigTiff ? 8 : 2;
        int entrySize = bigTiff ? 20 : 12;
        int inline = bigTiff ? 8 : 4;
        // Reserves the count, all entries and the next pointer as zeros; 3 classic entries take 2
        // + 3 × 12 + 4 = 42 bytes. Values shorter than the inline field stay padded with these
        // zeros.
        b.AppendZeros(countSize + entries.Count * entrySize + inline);
        if (bigTiff)
        {
            PutU64(b.At(ifdPos, 8), (ulong)entries.Count, bigEndian);
        }
        else
        {
            PutU16(b.At(ifdPos, 2), (ushort)entries.Count, bigEndian);
        }
        for (int k = 0; k < entries.Count; k++)
        {
            TiffTreeEntry e = entries[k];
            int at = ifdPos + countSize + k * entrySize;
            byte[] value = e.Value;
            int type = e.Type;
            long count = e.Count;
            if (e.Sub != null)
            {
                // 拡張 IFD: ポインタ値として格納（Long / Long8）
                long sub = WriteIfd(b, absBase, e.Sub, bigTiff, bigEndian, 0);
                value = new byte[inline];
                if (bigTiff) PutU64(value, (ulong)sub, bigEndian);
                else PutU32(value, checked((uint)sub), bigEndian);
                type = bigTiff ? TiffTypes.Long8 : TiffTypes.Long;
                count = 1;
            }
            else if (value.Length > inline)
            {
                // A value too long for the inline field goes to the end of the builder at an even
                // position, and the field holds its absolute offset instead. For example, one
                // Rational is 8 bytes, more than the 4-byte classic field.
                b.AlignEven();
                long abs = absBase + b.Length;
                b.Append(value);
                var hole = new byte[inline];
                if (bigTiff) PutU64(hole, (ulong)abs, bigEndian);
                else
                {
                    // Classic offsets are 32-bit, so a position beyond uint.MaxValue cannot be
                    // stored.
                    if (abs > uint.MaxValue)
                    {
                        throw new ImageLimitException("The TIFF is too large for classic offsets; use BigTIFF.");
                    }
                    PutU32(hole, (uint)abs, bigEndian);
                }
                value = hole;
            }
            Span<byte> ent = b.At(at, entrySize);
            PutU16(ent, (ushort)e.Tag, bigEndian);
            PutU16(ent[2..], (ushort)type, bigEndian);
            if (bigTiff)
            {
                PutU64(ent[4..], (ulong)count, bigEndian);
                value.CopyTo(ent[12..]);
            }
            else
            {
                PutU32(ent[4..], (uint)count, bigEndian);
                // Inline values start at the beginning of the field, and count stays the element
                // count, not the byte length.
                value.CopyTo(ent[8..]);
            }
        }
        // The next pointer follows the last entry; 0 ends the chain.
        Span<byte> nx = b.At(ifdPos + countSize + entries.Count * entrySize, inline);
        if (bigTiff) PutU64(nx, (ulong)next, bigEndian);
        else PutU32(nx, (uint)next, bigEndian);
        // The returned absolute position is what a parent entry stores as its pointer.
        return absBase + ifdPos;
    }

    /// <summary>
    /// Apart from the three pointer tags, these are the only IFD0 tags carried into the rebuilt
    /// Exif block; sub-directories keep every tag.
    /// </summary>
    private static readonly int[] DescriptiveTags =
    [
        TiffTags.ImageDescription, TiffTags.Make, TiffTags.Model, TiffTags.Software,
        TiffTags.DateTime, TiffTags.Artist, TiffTags.Copyright,
    ];

    public static void PutU16(Span<byte> d, ushort v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt16BigEndian(d, v);
        else BinaryPrimitives.WriteUInt16LittleEndian(d, v);
    }

    public static void PutU32(Span<byte> d, uint v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt32BigEndian(d, v);
        else BinaryPrimitives.WriteUInt32LittleEndian(d, v);
    }

    public static void PutU64(Span<byte> d, ulong v, bool be)
    {
        if (be) BinaryPrimitives.WriteUInt64BigEndian(d, v);
        else BinaryPrimitives.WriteUInt64LittleEndian(d, v);
    }
}
