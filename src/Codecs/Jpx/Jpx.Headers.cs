/*
 * Decodes the marker segments of a JPEG 2000 codestream header into plain parameter objects.
 * ParseSiz must run first, because its component count sizes the per-component arrays of
 * JpxMarkerSet and decides whether component indices in COC, QCC, RGN and POC take one byte or
 * two. Each later segment body goes through ParseSegment, which overwrites the shared set's COD or
 * QCD values, fills per-component slots, or appends POC records and PPM/PPT locations. All reads
 * go through JpxCursor, so a truncated body throws instead of reading past its end.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using OneImage;

namespace OneImage.Codecs.Jpx;

/// <summary>Big-endian cursor with overrun checking.</summary>
internal ref struct JpxCursor
{
    readonly ReadOnlySpan<byte> _data;
    int _pos;

    /// <summary>
    /// pos lets a parser start partway into a body, as ParseQuant does for QCC.
    /// </summary>
    public JpxCursor(ReadOnlySpan<byte> data, int pos = 0) { _data = data; _pos = pos; }

    public int Position => _pos;
    public int Remaining => _data.Length - _pos;

    public int U8()
    {
        if (_pos >= _data.Length) throw Truncated();
        return _data[_pos++];
    }

    public int U16()
    {
        if (_data.Length - _pos < 2) throw Truncated();
        ushort v = BinaryPrimitives.ReadUInt16BigEndian(_data[_pos..]);
        _pos += 2;
        return v;
    }

    public uint U32()
    {
        if (_data.Length - _pos < 4) throw Truncated();
        uint v = BinaryPrimitives.ReadUInt32BigEndian(_data[_pos..]);
        _pos += 4;
        return v;
    }

    public void Skip(int count)
    {
        // Negative counts are rejected along with overruns, so the position never moves backwards.
        if (count < 0 || _data.Length - _pos < count) throw Truncated();
        _pos += count;
    }

    static ImageFormatException Truncated() => new("JPEG 2000 header is truncated.");
}

/// <summary>The SIZ (image and tile size) marker segment.</summary>
internal sealed class JpxSiz
{
    public int Xsiz, Ysiz;                 // reference grid size
    public int XOsiz, YOsiz;               // image origin
    public int XTsiz, YTsiz;               // tile size
    public int XTOsiz, YTOsiz;             // tile origin
    public int Csiz;                       // component count
    public int[] Precision = Array.Empty<int>();
    public bool[] Signed = Array.Empty<bool>();
    public int[] XR = Array.Empty<int>();
    public int[] YR = Array.Empty<int>();
    public int TilesX { get; set; }
    public int TilesY { get; set; }
    /// <summary>
    /// For values set by ParseSiz this stays at or below 65535.
    /// </summary>
    public int TileCount => TilesX * TilesY;
    public int Width => Xsiz - XOsiz;
    public int Height => Ysiz - YOsiz;
}

/// <summary>A coding-style (COD/COC) parameter set.</summary>
internal sealed class JpxCodParams
{
    public int Levels;                     // decomposition levels
    public int XcbExp, YcbExp;             // code-block exponents
    public int Style;
    public bool Reversible;
    public int[] PpX = Array.Empty<int>(); // per-resolution precinct exponents
    public int[] PpY = Array.Empty<int>();

    /// <summary>
    /// These flags test bits 0 to 5 of the code-block style byte; ParseSp rejects any higher bit.
    /// </summary>
    public bool Bypass => (Style & 0x01) != 0;
    public bool ResetContexts => (Style & 0x02) != 0;
    public bool TerminateAll => (Style & 0x04) != 0;
    public bool VerticallyCausal => (Style & 0x08) != 0;
    public bool PredictableTermination => (Style & 0x10) != 0;
    public bool SegmentationSymbols => (Style & 0x20) != 0;
}

/// <summary>A quantization (QCD/QCC) parameter set.</summary>
internal sealed class JpxQuant
{
    public int Style;                      // 0 none, 1 scalar derived, 2 scalar expounded
    public int Guard;
    public int[] Exp = Array.Empty<int>(); // 5-bit step exponents
    public int[] Mant = Array.Empty<int>();// 11-bit step mantissas
}

/// <summary>One progression order change (POC) record.</summary>
internal readonly record struct JpxPoc(int ResStart, int CompStart, int LayerEnd,
    int ResEnd, int CompEnd, int Order);

/// <summary>Everything collected from the main and tile-part headers.</summary>
internal sealed class JpxMarkerSet
{
    /// <summary>
    /// Set by ParseCod; Order, Layers and Mct keep their defaults until a COD is parsed.
    /// </summary>
    public bool HasCod;
    public int Layers = 1;
    public int Order;
    public int Mct;
    public bool Sop;
    public bool Eph;
    public JpxCodParams? Cod;
    /// <summary>
    /// Each slot stays null until a COC or QCC naming that component is parsed.
    /// </summary>
    public JpxCodParams?[] Coc;
    public JpxQuant? Qcd;
    public JpxQuant?[] Qcc;
    public int[] Rgn;                       // -1 or ROI shift
    public List<JpxPoc> Poc = new();
    /// <summary>
    /// Each record holds the index byte, the offset of the data after it (relative to the
    /// bodyOffset the caller passed) and the data length; the data itself is not read here.
    /// </summary>
    public List<(int index, int offset, int length)> Ppt = new();
    public List<(int index, int offset, int length)> Ppm = new();

    public JpxMarkerSet(int components)
    {
        Coc = new JpxCodParams?[components];
        Qcc = new JpxQuant?[components];
        Rgn = new int[components];
        Array.Fill(Rgn, -1);
    }
}

/// <summary>Parsing of the main and tile-part header marker segments.</summary>
internal static class JpxHeaderParser
{
    public const int Soc = 0xFF4F, SizM = 0xFF51, CodM = 0xFF52, CocM = 0xFF53;
    public const int RgnM = 0xFF5E, QcdM = 0xFF5C, QccM = 0xFF5D, PocM = 0xFF5F;
    public const int Ppm = 0xFF60, Ppt = 0xFF61;
    public const int Sot = 0xFF90, Sod = 0xFF93, Eoc = 0xFFD9;

    public static JpxSiz ParseSiz(ReadOnlySpan<byte> body, JpxDecodeOptions options)
    {
        var cur = new JpxCursor(body);
        cur.U16(); // capabilities
        // The 32-bit fields are widened to long so the range checks and sums below cannot overflow
        // before they are tested.
        long xsiz = cur.U32(), ysiz = cur.U32();
        long xosiz = cur.U32(), yosiz = cur.U32();
        long xtsiz = cur.U32(), ytsiz = cur.U32();
        long xtosiz = cur.U32(), ytosiz = cur.U32();
        int csiz = cur.U16();
        // The component count must be 1 to 16384 and also within the caller's MaxComponents.
        if (csiz < 1 || csiz > 16384)
            throw new ImageFormatException("Invalid component count in JPEG 2000 header.");
        if (csiz > options.MaxComponents)
            throw new ImageLimitException(
                $"JPEG 2000 declares {csiz} components, over the limit of {options.MaxComponents}.");
        // The image origin must lie inside the grid, and the tile origin at or before the image
        // origin.
        if (xsiz == 0 || ysiz == 0 || xsiz > int.MaxValue || ysiz > int.MaxValue
            || xosiz >= xsiz || yosiz >= ysiz || xtsiz == 0 || ytsiz == 0
            || xtsiz > int.MaxValue || ytsiz > int.MaxValue
            || xtosiz > xosiz || ytosiz > yosiz)
            throw new ImageFormatException("Invalid image or tile geometry in JPEG 2000 header.");
        // The first tile must reach past the image origin: XTOsiz 0, XTsiz 64 and XOsiz 100 give
        // 64 <= 100, so the header is rejected.
        if (xtosiz + xtsiz <= xosiz || ytosiz + ytsiz <= yosiz)
            throw new ImageFormatException("The first JPEG 2000 tile does not cover the image origin.");
        long w = xsiz - xosiz, h = ysiz - yosiz;
        // The frame limit checks the image area, not the full reference grid.
        options.Limits.CheckFrame(w, h);
        // Tile counts round up: Xsiz 1000, XTOsiz 0 and XTsiz 256 give (1000 + 255) / 256 = 4
        // columns.
        long tilesX = (xsiz - xtosiz + xtsiz - 1) / xtsiz;
        long tilesY = (ysiz - ytosiz + ytsiz - 1) / ytsiz;
        // Checked in long before the int casts below.
        if (tilesX * tilesY > 65535)
            throw new ImageFormatException("JPEG 2000 declares more than 65535 tiles.");
        var siz = new JpxSiz
        {
            Xsiz = (int)xsiz, Ysiz = (int)ysiz, XOsiz = (int)xosiz, YOsiz = (int)yosiz,
            XTsiz = (int)xtsiz, YTsiz = (int)ytsiz, XTOsiz = (int)xtosiz, YTOsiz = (int)ytosiz,
            Csiz = csiz, Precision = new int[csiz], Signed = new bool[csiz],
            XR = new int[csiz], YR = new int[csiz],
            TilesX = (int)tilesX, TilesY = (int)tilesY,
        };
        for (int i = 0; i < csiz; i++)
        {
            int ssiz = cur.U8();
            siz.Signed[i] = (ssiz & 0x80) != 0;
            // The low 7 bits plus one allow precisions of 1 to 128 to be declared; only values up
            // to 16 pass the check below.
            siz.Precision[i] = (ssiz & 0x7F) + 1;
            siz.XR[i] = cur.U8();
            siz.YR[i] = cur.U8();
            if (siz.XR[i] == 0 || siz.YR[i] == 0)
                throw new ImageFormatException("Invalid component sub-sampling in JPEG 2000 header.");
            if (siz.Precision[i] > 16)
                throw new ImageFormatException(
                    $"JPEG 2000 sample depth {siz.Precision[i]} is not supported " +
                    "(the limit is 16 bits).");
        }
        return siz;
    }

    /// <summary>Parses one marker segment payload (length-checked by the
    /// caller). PPM/PPT only record their locations.</summary>
    public static void ParseSegment(int marker, ReadOnlySpan<byte> body, int bodyOffset,
        JpxMarkerSet set, JpxSiz siz)
    {
        // Markers not listed here are ignored.
        switch (marker)
        {
            case CodM:
                ParseCod(body, set);
                break;
            case CocM:
                ParseCoc(body, set, siz);
                break;
            case QcdM:
                set.Qcd = ParseQuant(body, 0, body.Length);
                break;
            case QccM:
                ParseQcc(body, set, siz);
                break;
            case RgnM:
                ParseRgn(body, set, siz);
                break;
            case PocM:
                ParsePoc(body, set, siz);
                break;
            case Ppm:
            case Ppt:
            {
                if (body.Length < 1) throw new ImageFormatException("Empty PPM/PPT segment.");
                // The first byte is the segment index; the recorded offset skips it so that it
                // points at the packed data.
                int index = body[0];
                (marker == Ppm ? set.Ppm : set.Ppt).Add((index, bodyOffset + 1, body.Length - 1));
                break;
            }
        }
    }

    static void ParseCod(ReadOnlySpan<byte> body, JpxMarkerSet set)
    {
        var cur = new JpxCursor(body);
        // In Scod, bit 0 selects explicit precinct sizes, bit 1 SOP markers and bit 2 EPH markers.
        int scod = cur.U8();
        int sg = cur.U8();
        int layers = cur.U16();
        int mct = cur.U8();
        // The progression order must be 0 to 4, there must be at least one layer, and the
        // multiple-component transform flag must be 0 or 1.
        if (sg > 4 || layers < 1 || mct > 1)
            throw new ImageFormatException("Invalid COD marker segment.");
        // ParseSp runs before any field is stored, so a malformed segment that throws leaves the
        // set's earlier COD values in place.
        set.Cod = ParseSp(ref cur, (scod & 0x01) != 0);
        set.HasCod = true;
        set.Order = sg;
        set.Layers = layers;
        set.Mct = mct;
        set.Sop = (scod & 0x02) != 0;
        set.Eph = (scod & 0x04) != 0;
    }

    static void ParseCoc(ReadOnlySpan<byte> body, JpxMarkerSet set, JpxSiz siz)
    {
        var cur = new JpxCursor(body);
        // Images with 257 or more components use a 16-bit component index and smaller ones an
        // 8-bit index; QCC, RGN and POC follow the same rule.
        int comp = siz.Csiz < 257 ? cur.U8() : cur.U16();
        if (comp >= siz.Csiz) throw new ImageFormatException("COC names a component that does not exist.");
        int scoc = cur.U8();
        set.Coc[comp] = ParseSp(ref cur, (scoc & 0x01) != 0);
    }

    static JpxCodParams ParseSp(ref JpxCursor cur, bool precincts)
    {
        int levels = cur.U8();
        // Code-block exponents are stored minus 2: bytes 4 and 4 give 6 and 6, a 64 by 64 block,
        // and their sum of 12 is the largest accepted.
        int xcb = cur.U8() + 2;
        int ycb = cur.U8() + 2;
        int style = cur.U8();
        int transform = cur.U8();
        if (levels > 32 || xcb > 10 || ycb > 10 || xcb + ycb > 12 || style > 0x3F || transform > 1)
            throw new ImageFormatException("Invalid JPEG 2000 coding style parameters.");
        var sp = new JpxCodParams
        {
            Levels = levels, XcbExp = xcb, YcbExp = ycb, Style = style,
            Reversible = transform == 1,
            PpX = new int[levels + 1], PpY = new int[levels + 1],
        };
        // There is one precinct entry per resolution, levels + 1 in all.
        for (int r = 0; r <= levels; r++)
        {
            if (precincts)
            {
                int b = cur.U8();
                // The low nibble is the horizontal exponent and the high nibble the vertical;
                // without explicit precincts both are 15.
                sp.PpX[r] = b & 0x0F;
                sp.PpY[r] = b >> 4;
                if (r > 0 && (sp.PpX[r] == 0 || sp.PpY[r] == 0))
                    throw new ImageFormatException(
                        "A precinct smaller than 2x2 is only valid at the lowest resolution.");
            }
            else sp.PpX[r] = sp.PpY[r] = 15;
        }
        return sp;
    }

    static JpxQuant ParseQuant(ReadOnlySpan<byte> body, int offset, int end)
    {
        var cur = new JpxCursor(body, offset);
        int sqcd = cur.U8();
        // The low 5 bits give the style and the top 3 bits the guard-bit count.
        int style = sqcd & 0x1F;
        var q = new JpxQuant { Style = style, Guard = sqcd >> 5 };
        if (style > 2) throw new ImageFormatException("Invalid quantization style.");
        // Everything from the cursor to end belongs to the step-size list.
        int bytes = end - cur.Position;
        if (style == 0)
        {
            if (bytes < 1 || bytes > 97) throw new ImageFormatException("Invalid QCD/QCC length.");
            q.Exp = new int[bytes];
            q.Mant = new int[bytes];
            // Style 0 has one byte per entry, with the exponent in its top 5 bits; Mant stays
            // zero.
            for (int i = 0; i < bytes; i++) q.Exp[i] = cur.U8() >> 3;
        }
        else
        {
            // Style 1 carries exactly one 16-bit value; style 2 carries one per entry, so its byte
            // count must be even.
            int entries = style == 1 ? 1 : bytes / 2;
            if (bytes < 2 || (style == 1 && bytes != 2) || (style == 2 && (bytes % 2 != 0 || entries > 97)))
                throw new ImageFormatException("Invalid QCD/QCC length.");
            q.Exp = new int[entries];
            q.Mant = new int[entries];
            for (int i = 0; i < entries; i++)
            {
                int v = cur.U16();
                // Each 16-bit value splits into a 5-bit exponent and an 11-bit mantissa: 0x4800
                // gives exponent 9 and mantissa 0.
                q.Exp[i] = v >> 11;
                q.Mant[i] = v & 0x7FF;
            }
        }
        return q;
    }

    static void ParseQcc(ReadOnlySpan<byte> body, JpxMarkerSet set, JpxSiz siz)
    {
        var cur = new JpxCursor(body);
        int comp = siz.Csiz < 257 ? cur.U8() : cur.U16();
        if (comp >= siz.Csiz) throw new ImageFormatException("QCC names a component that does not exist.");
        int end = body.Length;
        // Reuse the QCD parser on the remainder.
        set.Qcc[comp] = ParseQuant(body, cur.Position, end);
    }

    static void ParseRgn(ReadOnlySpan<byte> body, JpxMarkerSet set, JpxSiz siz)
    {
        var cur = new JpxCursor(body);
        int comp = siz.Csiz < 257 ? cur.U8() : cur.U16();
        int type = cur.U8();
        int shift = cur.U8();
        // All three fields are read before validation, so a short body throws as truncated first;
        // only type 0 with a shift of at most 37 is accepted.
        if (comp >= siz.Csiz || type != 0 || shift > 37) // implicit ROI only
            throw new ImageFormatException("Invalid RGN marker segment.");
        set.Rgn[comp] = shift;
    }

    static void ParsePoc(ReadOnlySpan<byte> body, JpxMarkerSet set, JpxSiz siz)
    {
        bool wide = siz.Csiz >= 257;
        // Each record is one byte each for resolution start, resolution end and order, a 16-bit
        // layer end, and two component fields of 1 or 2 bytes, for 7 or 9 bytes in total.
        int entry = wide ? 9 : 7;
        if (body.Length % entry != 0)
            throw new ImageFormatException("Invalid POC marker segment.");
        var cur = new JpxCursor(body);
        while (cur.Remaining > 0)
        {
            int rs = cur.U8();
            int cs = wide ? cur.U16() : cur.U8();
            int le = cur.U16();
            int re = cur.U8();
            int ce = wide ? cur.U16() : cur.U8();
            int order = cur.U8();
            // A component end of 0 becomes 256 with one-byte fields or 16384 with two-byte fields,
            // and is then clamped to Csiz when stored: with Csiz 3, 0 becomes 256 and then 3.
            if (ce == 0) ce = wide ? 0x4000 : 0x100;
            if (order > 4 || rs >= re || cs >= ce)
                throw new ImageFormatException("Invalid progression order change.");
            // The cap counts records across every POC segment added to this set.
            if (set.Poc.Count >= 1024)
                throw new ImageLimitException("Too many progression order changes.");
            set.Poc.Add(new JpxPoc(rs, cs, le, re, Math.Min(ce, siz.Csiz), order));
        }
    }
}
