/*
 * Locates the parts of a JPEG 2000 image that later decoding needs. Parse either takes the whole
 * buffer as a bare codestream or walks the top-level boxes with ReadBox, sending each header box
 * to ParseHeaderBox and stopping at the first codestream box. ParseHeaderBox walks the nested
 * boxes with the same ReadBox and passes colour, palette, component-mapping and channel-definition
 * boxes to their parsers, which all write into one JpxFileInfo. The codestream and ICC results are
 * slices of the caller's memory, so that buffer must stay alive and unchanged while they are in
 * use.
 */
using System;
using OneImage;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// The JPEG 2000 file format: a box structure carrying an optional header
/// box (colour specification, palette, channel definitions) and the
/// codestream box.
/// </summary>
internal static class JpxFile
{
    const uint BoxJp2h = 0x6A703268; // 'jp2h'
    const uint BoxJp2c = 0x6A703263; // 'jp2c'
    const uint BoxColr = 0x636F6C72; // 'colr'
    const uint BoxPclr = 0x70636C72; // 'pclr'
    const uint BoxCmap = 0x636D6170; // 'cmap'
    const uint BoxCdef = 0x63646566; // 'cdef'

    /// <summary>
    /// Accepts either a 12-byte signature box (length 12 followed by the signature type bytes) or a
    /// bare codestream that opens with SOC (FF4F) immediately followed by SIZ (FF51); &amp;&amp;
    /// binds tighter than ||, so each alternative is tested as a whole.
    /// </summary>
    public static bool LooksLikeJpx(ReadOnlySpan<byte> d)
    {
        return d.Length >= 12
            && d[0] == 0x00 && d[1] == 0x00 && d[2] == 0x00 && d[3] == 0x0C
            && d[4] == 0x6A && d[5] == 0x50 && d[6] == 0x20 && d[7] == 0x20
            || d.Length >= 4 && d[0] == 0xFF && d[1] == 0x4F
            && d[2] == 0xFF && d[3] == 0x51;
    }

    public static JpxFileInfo Parse(ReadOnlyMemory<byte> data, JpxDecodeOptions options)
    {
        ReadOnlySpan<byte> span = data.Span;
        var info = new JpxFileInfo();
        // A buffer starting with SOC is returned as a bare codestream without any box parsing,
        // leaving IsFile false and no colour information set.
        if (span.Length >= 2 && span[0] == 0xFF && span[1] == 0x4F)
        {
            info.Codestream = data;
            return info;
        }
        if (!LooksLikeJpx(span)) throw new ImageFormatException("Not a JPEG 2000 file.");
        info.IsFile = true;
        int p = 0;
        // Passed by reference into every header box, so only the first usable colour specification
        // is kept, even across several jp2h boxes.
        bool seenColr = false;
        // Fewer than 8 trailing bytes, or a box ReadBox cannot read, ends the walk quietly instead
        // of failing.
        while (p + 8 <= span.Length)
        {
            if (!ReadBox(span, p, span.Length, out uint type, out int body, out int boxEnd)) break;
            if (type == BoxJp2h) ParseHeaderBox(data, body, boxEnd, info, ref seenColr, options);
            else if (type == BoxJp2c)
            {
                info.Codestream = data[body..boxEnd];
                // Anything after the first codestream box is ignored.
                break;
            }
            p = boxEnd;
        }
        // Also reached when a truncated header box stops the walk before any codestream box.
        if (info.Codestream.IsEmpty)
            throw new ImageFormatException("JPEG 2000 file contains no codestream box.");
        return info;
    }

    /// <summary>Reads a box: 4-byte length, 4-byte type, optional 64-bit
    /// length. Returns the body start and the box end (clamped to limit).</summary>
    static bool ReadBox(ReadOnlySpan<byte> s, int pos, int limit, out uint type,
        out int bodyStart, out int boxEnd)
    {
        type = 0;
        bodyStart = boxEnd = 0;
        // The basic header needs 8 bytes; a length field of 1 means a 64-bit length follows, so 16
        // bytes are needed.
        if (limit - pos < 8) return false;
        uint len = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s[pos..]);
        type = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(s[(pos + 4)..]);
        long extended;
        int header = 8;
        if (len == 1)
        {
            if (limit - pos < 16) return false;
            ulong xl = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(s[(pos + 8)..]);
            // The 64-bit length is clamped to int.MaxValue so the later int conversion cannot
            // overflow.
            extended = xl > int.MaxValue ? int.MaxValue : (long)xl;
            header = 16;
        }
        else if (len == 0)
        {
            extended = limit - pos; // to the end
        }
        else extended = len;
        // Lengths 2 to 7, or an extended length below 16, would end the box inside its own header,
        // so they throw instead of being skipped.
        if (extended < header)
            throw new ImageFormatException("Invalid JPEG 2000 box length.");
        // This is computed in long, so pos plus a large length cannot wrap. For example, pos 100,
        // length 30 and limit 120 give a body start of 108 and a box end of 120, so an overlong
        // box is cut to its container.
        long end = Math.Min(pos + extended, limit);
        bodyStart = pos + header;
        boxEnd = (int)end;
        return bodyStart <= boxEnd;
    }

    /// <summary>
    /// Nested boxes are read against the enclosing box's end, so a child cannot reach past its
    /// parent; unrecognised types are skipped.
    /// </summary>
    static void ParseHeaderBox(ReadOnlyMemory<byte> data, int start, int end,
        JpxFileInfo info, ref bool haveColr, JpxDecodeOptions options)
    {
        var span = data.Span;
        int p = start;
        while (p + 8 <= end)
        {
            if (!ReadBox(span, p, end, out uint type, out int body, out int boxEnd)) break;
            ReadOnlySpan<byte> b = span[body..boxEnd];
            switch (type)
            {
                case BoxColr:
                    // When ParseColr rejects a box, haveColr stays false, so a later colr box
                    // still gets a chance.
                    if (!haveColr)
                        haveColr = ParseColr(data, body, b, info, options);
                    break;
                case BoxPclr:
                    ParsePclr(b, info);
                    break;
                case BoxCmap:
                    ParseCmap(b, info);
                    break;
                case BoxCdef:
                    ParseCdef(b, info);
                    break;
            }
            p = boxEnd;
        }
    }

    static bool ParseColr(ReadOnlyMemory<byte> data, int bodyStart, ReadOnlySpan<byte> body,
        JpxFileInfo info, JpxDecodeOptions options)
    {
        // For method 1, the 4-byte enumerated value sits at offset 3, so 7 bytes are needed.
        if (body.Length < 3) return false;
        int method = body[0];
        if (method == 1 && body.Length >= 7)
        {
            uint ecs = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(body[3..]);
            info.ColorSpace = ecs switch
            {
                16 => JpxColorSpace.Srgb,
                17 => JpxColorSpace.Gray,
                18 => JpxColorSpace.Sycc,
                12 => JpxColorSpace.Cmyk,
                14 => JpxColorSpace.CieLab,
                20 => JpxColorSpace.ESrgb,
                21 => JpxColorSpace.RommRgb,
                _ => JpxColorSpace.Unspecified,
            };
            // An enumerated value outside the table sets Unspecified and returns false, so a later
            // box may still supply a colour space.
            return info.ColorSpace != JpxColorSpace.Unspecified;
        }
        // For ICC methods, the bytes after the 3-byte prefix are the profile; a body of 131 bytes
        // or fewer is ignored without error.
        if ((method == 2 || method == 3) && body.Length > 131)
        {
            if (body.Length - 3 > options.Limits.MaxMetadataBytes)
                throw new ImageLimitException(
                    "The embedded ICC profile is larger than the metadata limit.");
            info.ColorSpace = JpxColorSpace.Icc;
            // bodyStart is relative to the whole buffer, so the profile is sliced from data rather
            // than taken from the span.
            info.Icc = data.Slice(bodyStart + 3, body.Length - 3);
            return true;
        }
        return false;
    }

    static void ParsePclr(ReadOnlySpan<byte> body, JpxFileInfo info)
    {
        var cur = new JpxCursor(body);
        int entries = cur.U16();
        int columns = cur.U8();
        // Up to 1024 entries and 255 columns bound the allocation; a body that is too short throws
        // from the cursor.
        if (entries < 1 || entries > 1024 || columns < 1)
            throw new ImageFormatException("Invalid palette box.");
        var depth = new (int bits, bool signed)[columns];
        for (int c = 0; c < columns; c++)
        {
            int b = cur.U8();
            // The low 7 bits hold the depth minus one, and the top bit marks a signed column.
            depth[c] = ((b & 0x7F) + 1, (b & 0x80) != 0);
            if (depth[c].bits > 16)
                throw new ImageFormatException(
                    "Palette entries deeper than 16 bits are not supported.");
        }
        // Values are stored column-major, with one array per column indexed by palette entry.
        var columnsValues = new ushort[columns][];
        for (int c = 0; c < columns; c++) columnsValues[c] = new ushort[entries];
        for (int e = 0; e < entries; e++)
        for (int c = 0; c < columns; c++)
        {
            // Each value fills whole bytes, big-endian: a 12-bit column reads 2 bytes and keeps
            // the low 12 bits.
            int bytes = (depth[c].bits + 7) / 8;
            int v = 0;
            for (int i = 0; i < bytes; i++) v = (v << 8) | cur.U8();
            int mask = (1 << depth[c].bits) - 1;
            v &= mask;
            // Signed values are moved by half the range into unsigned form: at 8 bits, -1 (0xFF)
            // becomes 127 and 0 becomes 128.
            if (depth[c].signed) v = (v + (1 << (depth[c].bits - 1))) & mask;
            columnsValues[c][e] = (ushort)v;
        }
        info.HasPalette = true;
        info.PaletteColumns = depth;
        info.PaletteValues = columnsValues;
    }

    static void ParseCmap(ReadOnlySpan<byte> body, JpxFileInfo info)
    {
        // Each 4-byte record is a 16-bit component index followed by two single bytes, kept in
        // that order; at most 1024 records are allowed.
        if (body.Length % 4 != 0 || body.Length == 0 || body.Length / 4 > 1024)
            throw new ImageFormatException("Invalid component mapping box.");
        var map = new (int, int, int)[body.Length / 4];
        for (int i = 0; i < map.Length; i++)
            map[i] = (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(body[(i * 4)..]),
                      body[i * 4 + 2], body[i * 4 + 3]);
        info.ComponentMap = map;
    }

    static void ParseCdef(ReadOnlySpan<byte> body, JpxFileInfo info)
    {
        var cur = new JpxCursor(body);
        int n = cur.U16();
        // The check covers the count plus n records of three 16-bit values; any bytes past them
        // are ignored.
        if (n < 1 || n > 1024 || body.Length < 2 + n * 6)
            throw new ImageFormatException("Invalid channel definition box.");
        var defs = new (int, int, int)[n];
        for (int i = 0; i < n; i++) defs[i] = (cur.U16(), cur.U16(), cur.U16());
        info.ChannelDefinitions = defs;
    }
}
