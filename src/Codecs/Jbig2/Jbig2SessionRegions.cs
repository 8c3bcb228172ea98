/*
 * Decodes region segments and pattern dictionaries, using results held in the segment table.
 * Region reads the header common to all regions, checks limits and calls the given decoder. It
 * then either composes the bitmap onto the page or stores it as an intermediate region for a later
 * refinement. GenericRegion, RefinementRegion and HalftoneRegion parse their own flags after that
 * header and pass the coded data to Jbig2Generic or Jbig2Halftone, with Referred fetching and
 * type-checking the segments they depend on.
 */
using OneImage.Codecs.Jbig2;

namespace OneImage.Codecs.Jbig2;

internal sealed partial class Jbig2Session
{
    /// <summary>Decodes a region segment and composes it onto the page it targets.</summary>
    bool Region(Jbig2SegmentHeader h, byte[] buf, int start, int end, RegionDecoder decode)
    {
        // The common header is width, height, x, y and a combination byte; p is left just after it
        // for the decoder.
        int p = start;
        uint width = U32(buf, ref p, end);
        uint height = U32(buf, ref p, end);
        uint x = U32(buf, ref p, end);
        uint y = U32(buf, ref p, end);
        // Only the low three bits are the combination operator, and values above Xnor are
        // rejected.
        int combine = U8(buf, ref p, end) & 0x7;
        if (combine > (int)Jbig2CombinationOperator.Xnor)
        {
            throw new ImageFormatException("A JBIG2 region has an invalid combination operator.");
        }

        if (_page == null)
        {
            throw new ImageFormatException("A JBIG2 region appears before the page information.");
        }

        int width32 = ToInt(width), height32 = ToInt(height);
        _work.CheckRegion(width32, height32);
        Jbig2Bitmap region = decode(h, buf, start, end, width32, height32, (int)x, (int)y, ref p);
        Jbig2CombinationOperator op = (Jbig2CombinationOperator)combine;
        // Bit 1 of the segment type is set for the immediate and immediate-lossless types and
        // clear for the intermediate ones.
        if ((h.Type & 2) != 0)
        {
            // An immediate region is composed onto the page at once.
            if (_heightUnknown)
            {
                // A page of unknown height grows to cover the region's bottom edge, y plus the
                // region height.
                EnsureHeight((int)y + (long)region.Height);
            }

            _page.Compose(region, (int)x, (int)y, op);
        }
        else
        {
            // An intermediate region is kept for a later segment to refer to by number,
            // and charged as retained memory.
            _work.ChargeRetained((long)region.Stride * region.Height);
            _segments[h.Number] = new Jbig2AuxiliaryRegion { Bitmap = region, X = (int)x, Y = (int)y, Operator = op };
        }

        return true;
    }

    /// <summary>
    /// Returns a segment's stored result only when it is of the expected kind; a missing number or
    /// a different kind throws with the given description.
    /// </summary>
    T Referred<T>(uint number, string what) where T : class
        => _segments.TryGetValue(number, out object? value) && value is T typed
            ? typed
            : throw new ImageFormatException($"A JBIG2 segment refers to segment {number}, which is not {what}.");

    // --- Region decoders ---

    Jbig2Bitmap GenericRegion(Jbig2SegmentHeader h, byte[] buf, int start, int end, int width, int height,
        long x, long y, ref int p)
    {
        // Flags: bit 0 is MMR, bits 1-2 the template, bit 3 typical prediction, and the upper four
        // bits must be clear.
        int flags = U8(buf, ref p, end);
        bool mmr = (flags & 1) != 0;
        int template = (flags >> 1) & 3;
        bool tpgdon = (flags & 8) != 0;
        if ((flags & 0xF0) != 0)
        {
            throw new ImageFormatException("A JBIG2 generic region uses a template extension this decoder does not support.");
        }

        // Adaptive pixel offsets are read as signed bytes: template 0 has four x, y pairs, the
        // other templates one pair, and MMR has none.
        int[] at = new int[8];
        if (!mmr)
        {
            int pairs = template == 0 ? 4 : 1;
            for (int i = 0; i < pairs * 2; i++)
            {
                at[i] = (sbyte)U8(buf, ref p, end);
            }
        }

        int dataEnd = end;
        if (h.DataLength < 0)
        {
            // The row count is in the trailing four bytes, not this header.
            uint marked = Math.Min(ReadU32(buf, end - 4), int.MaxValue);
            dataEnd = end - 4;
            // A trailing count above the header height is rejected, while a smaller one shrinks
            // the region; dataEnd drops the row count from the coded data.
            if (marked > height)
            {
                throw new ImageFormatException("A JBIG2 generic region of unknown length has more rows than its header.");
            }

            height = (int)marked;
        }

        if (p > dataEnd)
        {
            throw new ImageFormatException("A JBIG2 generic region has no coded data.");
        }

        if (mmr)
        {
            Jbig2Bitmap m = Jbig2Generic.DecodeMmr(_work, buf, p, dataEnd, width, height, out _);
            return m;
        }

        // Density is checked against the remaining coded bytes on the arithmetic path only.
        _work.CheckDensity(width, height, dataEnd - p);
        var dec = new Jbig2ArithmeticDecoder(buf, p, dataEnd);
        // The context array has 2^16 entries, one for each possible 16-bit context.
        return Jbig2Generic.DecodeArithmetic(_work, dec, new byte[1 << 16], width, height, template,
            tpgdon, null, at);
    }

    Jbig2Bitmap RefinementRegion(Jbig2SegmentHeader h, byte[] buf, int start, int end, int width, int height,
        long x, long y, ref int p)
    {
        // Flags: bit 0 is the template and bit 1 typical prediction; template 0 carries two
        // adaptive pixel pairs.
        int flags = U8(buf, ref p, end);
        int template = flags & 1;
        bool tpgron = (flags & 2) != 0;
        sbyte[] at = new sbyte[4];
        if (template == 0)
        {
            for (int i = 0; i < 4; i++)
            {
                at[i] = (sbyte)U8(buf, ref p, end);
            }
        }

        Jbig2Bitmap reference;
        // Without a referred segment, the reference is the page area under the region, so the
        // refinement works on what is already drawn there.
        if (h.Referred.Length != 0)
        {
            Jbig2AuxiliaryRegion aux = Referred<Jbig2AuxiliaryRegion>(h.Referred[0], "an intermediate region");
            // The referred intermediate region is used up by this refinement, so it is dropped
            // from the segment table; the local reference keeps its bitmap for this decode.
            _segments.Remove(h.Referred[0]);
            reference = aux.Bitmap;
        }
        else
        {
            reference = _page!.Extract((int)x, (int)y, width, height);
        }

        var dec = new Jbig2ArithmeticDecoder(buf, p, end);
        // Reference offsets are zero because the reference has the same position as the region;
        // the array holds 2^13 refinement contexts.
        return Jbig2Generic.DecodeRefinement(_work, dec, new byte[1 << 13], width, height, template, reference,
            0, 0, tpgron, at);
    }

    Jbig2Bitmap[] PatternDictionary(byte[] buf, int start, int end)
    {
        int p = start;
        // Reads the flags, pattern width and height, and the largest pattern index; flag bit 0
        // selects MMR and bits 1-2 the template.
        int flags = U8(buf, ref p, end);
        int patternWidth = U8(buf, ref p, end);
        int patternHeight = U8(buf, ref p, end);
        uint maxPattern = U32(buf, ref p, end);
        return Jbig2Halftone.DecodePatternDictionary(_work, (flags & 1) != 0,
            (flags >> 1) & 3, patternWidth, patternHeight, maxPattern, buf, p, end);
    }

    Jbig2Bitmap HalftoneRegion(Jbig2SegmentHeader h, byte[] buf, int start, int end, int width, int height,
        long x, long y, ref int p)
    {
        // Flags: bit 0 is MMR, bits 1-2 the template, bit 3 skipping, bits 4-6 the operator used
        // to place patterns, and bit 7 the default pixel.
        int flags = U8(buf, ref p, end);
        uint gridW = U32(buf, ref p, end);
        uint gridH = U32(buf, ref p, end);
        // The grid origin fields are reinterpreted as signed, so 0xFFFFFFFF becomes -1, while the
        // vector steps stay unsigned 16-bit values.
        int gridX = (int)U32(buf, ref p, end);
        int gridY = (int)U32(buf, ref p, end);
        int vectorX = U16(buf, ref p, end);
        int vectorY = U16(buf, ref p, end);
        if (h.Referred.Length != 1)
        {
            throw new ImageFormatException("A JBIG2 halftone region must refer to exactly one pattern dictionary.");
        }

        Jbig2Bitmap[] patterns = Referred<Jbig2Bitmap[]>(h.Referred[0], "a pattern dictionary");
        // This operator combines patterns inside the halftone region and is separate from the
        // region header's operator, which applies to the page.
        int combine = (flags >> 4) & 7;
        if (combine > (int)Jbig2CombinationOperator.Xnor)
        {
            throw new ImageFormatException("A JBIG2 halftone region has an invalid combination operator.");
        }

        var prm = new Jbig2HalftoneParameters
        {
            Width = width, Height = height,
            Mmr = (flags & 1) != 0, Template = (flags >> 1) & 3,
            EnableSkip = (flags & 8) != 0,
            CombinationOperator = (Jbig2CombinationOperator)combine,
            DefaultPixel = (flags >> 7) & 1,
            GridWidth = ToInt(gridW), GridHeight = ToInt(gridH),
            GridX = gridX, GridY = gridY,
            VectorX = vectorX, VectorY = vectorY,
            Patterns = patterns
        };
        return Jbig2Halftone.Decode(_work, prm, buf, p, end);
    }
}
