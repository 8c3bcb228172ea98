/*
 * Builds symbol dictionaries and text regions from their own segments and the segments they refer
 * to. Both walk the referred list in order, concatenating the symbols of every referred dictionary
 * and collecting the referred Huffman tables. UserTable then hands those tables out one at a time
 * as flag fields select custom tables, so the order of selection decides which table serves which
 * purpose. A symbol dictionary may take over and keep the arithmetic coding contexts of the last
 * referred dictionary. In Huffman mode a text region first reads a symbol ID code table with
 * ReadSymbolCodes, otherwise it sets up an arithmetic decoder, and in both cases
 * Jbig2TextRegion.Decode draws the symbols.
 */
using OneImage.Codecs.Jbig2;

namespace OneImage.Codecs.Jbig2;

internal sealed partial class Jbig2Session
{
    Jbig2SymbolDictionaryResult SymbolDictionary(Jbig2SegmentHeader h, byte[] buf, int start, int end)
    {
        int p = start;
        // Flags: bit 0 Huffman, bit 1 refinement or aggregate coding, bits 2-3 the height-delta
        // table, 4-5 the width-delta table, 6 the bitmap-size table, 7 the aggregate-count table,
        // 8 and 9 context reuse and retention, 10-11 the template and 12 the refinement template;
        // bits 13-15 must be clear.
        int flags = U16(buf, ref p, end);
        bool huff = (flags & 1) != 0;
        bool refagg = (flags & 2) != 0;
        int huffDh = (flags >> 2) & 3;
        int huffDw = (flags >> 4) & 3;
        int huffBm = (flags >> 6) & 1;
        int huffAg = (flags >> 7) & 1;
        bool bitmapCodingContextUsed = (flags & 256) != 0;
        bool bitmapCodingContextRetained = (flags & 512) != 0;
        int template = (flags >> 10) & 3;
        int refTemplate = (flags >> 12) & 1;
        if ((flags & 0xE000) != 0)
        {
            throw new ImageFormatException("A JBIG2 symbol dictionary has reserved flag bits set.");
        }

        // Adaptive pixels are present only with arithmetic coding: 8 bytes for template 0 and 2
        // otherwise.
        int[] at = new int[8];
        if (!huff)
        {
            int pairs = template == 0 ? 4 : 1;
            for (int i = 0; i < pairs * 2; i++)
            {
                at[i] = (sbyte)U8(buf, ref p, end);
            }
        }

        // Refinement offsets default to -1 and are read only when refinement is used with template
        // 0.
        sbyte[] refAt = new sbyte[] { -1, -1, -1, -1 };
        if (refagg && refTemplate == 0)
        {
            for (int i = 0; i < 4; i++)
            {
                refAt[i] = (sbyte)U8(buf, ref p, end);
            }
        }

        uint exported = U32(buf, ref p, end);
        uint inserted = U32(buf, ref p, end);
        // Both counts must fit in an int, because they are passed on as int values.
        if (exported > int.MaxValue || inserted > int.MaxValue)
        {
            throw new ImageLimitException("A JBIG2 symbol dictionary declares an impossible number of symbols.");
        }

        var input = new List<Jbig2Bitmap>();
        var tables = new List<Jbig2HuffmanTable>();
        Jbig2SymbolDictionaryResult? inheritedContext = null;
        // Referred segments of other kinds are skipped, but a number absent from the table throws.
        foreach (uint number in h.Referred)
        {
            if (!_segments.TryGetValue(number, out object? value))
            {
                throw new ImageFormatException($"A JBIG2 segment refers to segment {number}, which does not exist.");
            }

            if (value is Jbig2SymbolDictionaryResult dict)
            {
                input.AddRange(dict.Symbols);
                // Each dictionary replaces the previous one, so inherited contexts come from the
                // last referred dictionary.
                inheritedContext = dict;
                // The import limit applies to the running total across all referred dictionaries.
                if (input.Count > _work.Jbig2.MaxSymbolsPerDictionary)
                {
                    throw new ImageLimitException("A JBIG2 symbol dictionary imports more symbols than the limit allows.");
                }
            }
            else if (value is Jbig2HuffmanTable table)
            {
                tables.Add(table);
            }
        }

        // Table selector 3 means "use the nth table this segment refers to", in reference
        // list order, with the table segments counted separately from the dictionaries.
        int next = 0;
        Jbig2HuffmanTable? dh = null, dw = null, bms = null, ags = null;
        if (huff)
        {
            // Selector 2 is rejected for both delta tables. For example, with references table A,
            // dictionary D, table B and both delta selectors set to 3, the height table is A and
            // the width table is B.
            dh = huffDh switch
            {
                0 => Jbig2HuffmanTable.Standard(4),
                1 => Jbig2HuffmanTable.Standard(5),
                3 => UserTable(tables, ref next),
                _ => throw new ImageFormatException("A JBIG2 symbol dictionary selects an invalid Huffman table."),
            };
            dw = huffDw switch
            {
                0 => Jbig2HuffmanTable.Standard(2),
                1 => Jbig2HuffmanTable.Standard(3),
                3 => UserTable(tables, ref next),
                _ => throw new ImageFormatException("A JBIG2 symbol dictionary selects an invalid Huffman table."),
            };
            // The bitmap-size and aggregate tables use standard table 1 or the next user table.
            bms = huffBm == 0 ? Jbig2HuffmanTable.Standard(1) : UserTable(tables, ref next);
            ags = huffAg == 0 ? Jbig2HuffmanTable.Standard(1) : UserTable(tables, ref next);
        }

        // Fresh arrays are made each time and inherited contexts are copied into them, so decoding
        // never alters the referred dictionary's arrays.
        byte[] gbCtx = new byte[1 << 16];
        byte[] grCtx = new byte[1 << 13];
        if (bitmapCodingContextUsed)
        {
            // Context reuse needs the last referred dictionary to have kept both arrays.
            if (inheritedContext?.GenericContexts == null || inheritedContext.RefinementContexts == null)
            {
                throw new ImageFormatException("A JBIG2 symbol dictionary reuses the contexts of a dictionary that did not keep them.");
            }

            inheritedContext.GenericContexts.CopyTo(gbCtx, 0);
            inheritedContext.RefinementContexts.CopyTo(grCtx, 0);
        }

        var prm = new Jbig2SymbolDictionaryParameters
        {
            Huffman = huff, RefineAggregate = refagg,
            InputSymbols = input, NewSymbolCount = (int)inserted, ExportCount = (int)exported,
            HuffDh = dh, HuffDw = dw, HuffBitmapSize = bms, HuffAggregateInstances = ags,
            Template = template, At = at, RefinementTemplate = refTemplate, RefinementAt = refAt
        };
        Jbig2Bitmap[] symbols = Jbig2SymbolDictionary.Decode(_work, prm, buf, p, end, gbCtx, grCtx);
        return new Jbig2SymbolDictionaryResult
        {
            Symbols = symbols,
            GenericContexts = bitmapCodingContextRetained ? gbCtx : null,
            RefinementContexts = bitmapCodingContextRetained ? grCtx : null
        };
    }

    /// <summary>Returns the next Huffman table segment the referring segment points at.</summary>
    static Jbig2HuffmanTable UserTable(List<Jbig2HuffmanTable> tables, ref int index)
    {
        // The index advances on each use, so callers must request tables in the order their flag
        // fields are defined.
        return index < tables.Count
            ? tables[index++]
            : throw new ImageFormatException(
                "A JBIG2 segment selects more user-supplied Huffman tables than it refers to.");
    }

    Jbig2Bitmap TextRegion(Jbig2SegmentHeader h, byte[] buf, int start, int end, int width, int height,
        long x, long y, ref int p)
    {
        // Flags: bit 0 Huffman, bit 1 refinement, bits 2-3 log2 of the strip size, 4-5 the
        // reference corner, 6 transposed, 7-8 the combination operator, 9 the default pixel, 10-14
        // the S offset and 15 the refinement template.
        int flags = U16(buf, ref p, end);
        bool huff = (flags & 1) != 0;
        bool refine = (flags & 2) != 0;
        int logStrips = (flags >> 2) & 3;
        int refCorner = (flags >> 4) & 3;
        bool transposed = (flags & 64) != 0;
        int combine = (flags >> 7) & 3;
        int defPixel = (flags >> 9) & 1;
        int sOffset = (flags >> 10) & 0x1F;
        // The S offset is a five-bit two's-complement value, so 31 becomes -1 and the range is -16
        // to 15.
        if (sOffset > 15)
        {
            sOffset -= 32;
        }

        int refTemplate = (flags >> 15) & 1;

        int huffFlags = 0;
        if (huff)
        {
            // The Huffman table selection word is present only in Huffman mode.
            huffFlags = U16(buf, ref p, end);
        }

        sbyte[] refAt = new sbyte[] { -1, -1, -1, -1 };
        if (refine && refTemplate == 0)
        {
            for (int i = 0; i < 4; i++)
            {
                refAt[i] = (sbyte)U8(buf, ref p, end);
            }
        }

        uint instances = U32(buf, ref p, end);
        var symbols = new List<Jbig2Bitmap>();
        var tables = new List<Jbig2HuffmanTable>();
        // As in symbol dictionaries, the symbols of referred dictionaries are concatenated in
        // reference order, which fixes each symbol's ID.
        foreach (uint number in h.Referred)
        {
            if (!_segments.TryGetValue(number, out object? value))
            {
                throw new ImageFormatException($"A JBIG2 segment refers to segment {number}, which does not exist.");
            }

            if (value is Jbig2SymbolDictionaryResult dict)
            {
                symbols.AddRange(dict.Symbols);
                if (symbols.Count > _work.Jbig2.MaxSymbolsPerDictionary)
                {
                    throw new ImageLimitException("A JBIG2 text region uses more symbols than the limit allows.");
                }
            }
            else if (value is Jbig2HuffmanTable table)
            {
                tables.Add(table);
            }
        }

        // The ID width derived from the symbol count sizes the arithmetic ID contexts.
        int symbolBits = Jbig2TextRegion.CeilLog2(symbols.Count);

        Jbig2ArithmeticDecoder? dec = null;
        Jbig2BitReader? bits = null;
        Jbig2IntegerContexts? ic = null;
        Jbig2HuffmanTable? fs = null, ds = null, dt = null, rdw = null, rdh = null,
            rdx = null, rdy = null, rsize = null;
        Jbig2HuffmanTable? symCodes = null;
        int pos = p;
        if (huff)
        {
            int next = 0;
            int sel = huffFlags & 3;
            // First-S selector 2 is invalid, while the delta-S and delta-T selectors take a user
            // table at 3; user tables are consumed in the order FS, DS, DT, RDW, RDH, RDX, RDY,
            // RSIZE.
            fs = sel switch { 0 => Jbig2HuffmanTable.Standard(6), 1 => Jbig2HuffmanTable.Standard(7),
                3 => UserTable(tables, ref next), _ => throw BadTable() };
            sel = (huffFlags >> 2) & 3;
            ds = sel switch { 0 => Jbig2HuffmanTable.Standard(8), 1 => Jbig2HuffmanTable.Standard(9),
                2 => Jbig2HuffmanTable.Standard(10), _ => UserTable(tables, ref next) };
            sel = (huffFlags >> 4) & 3;
            dt = sel switch { 0 => Jbig2HuffmanTable.Standard(11), 1 => Jbig2HuffmanTable.Standard(12),
                2 => Jbig2HuffmanTable.Standard(13), _ => UserTable(tables, ref next) };
            rdw = RefinementTable((huffFlags >> 6) & 3, tables, ref next);
            rdh = RefinementTable((huffFlags >> 8) & 3, tables, ref next);
            rdx = RefinementTable((huffFlags >> 10) & 3, tables, ref next);
            rdy = RefinementTable((huffFlags >> 12) & 3, tables, ref next);
            rsize = ((huffFlags >> 14) & 1) == 0 ? Jbig2HuffmanTable.Standard(1) : UserTable(tables, ref next);
            bits = new Jbig2BitReader(buf, p, end);
            // The symbol ID table follows the region header in the bit stream, and the reader is
            // restarted at its byte-aligned end for the instance data.
            symCodes = ReadSymbolCodes(bits, symbols.Count);
            pos = bits.BytePosition;
            bits = new Jbig2BitReader(buf, pos, end);
        }
        else
        {
            // Arithmetic mode uses a decoder over the rest of the segment and integer contexts
            // sized by the ID width.
            dec = new Jbig2ArithmeticDecoder(buf, p, end);
            ic = new Jbig2IntegerContexts(symbolBits);
        }

        var prm = new Jbig2TextParameters
        {
            Huffman = huff, Refine = refine, Width = width, Height = height,
            InstanceCount = instances, LogStrips = logStrips,
            Symbols = symbols, SymbolCodeLength = symbolBits,
            SymbolCodes = symCodes, DefaultPixel = defPixel, CombinationOperator = (Jbig2CombinationOperator)combine,
            Transposed = transposed, ReferenceCorner = refCorner, DeltaSOffset = sOffset,
            HuffFs = fs, HuffDs = ds, HuffDt = dt, HuffRdw = rdw, HuffRdh = rdh,
            HuffRdx = rdx, HuffRdy = rdy, HuffRsize = rsize,
            RefinementTemplate = refTemplate, RefinementAt = refAt
        };
        // Only the chosen mode's inputs are non-null, dec and ic for arithmetic or bits for
        // Huffman; the array holds 2^13 refinement contexts.
        return Jbig2TextRegion.Decode(_work, prm, dec, bits, ic, new byte[1 << 13]);
    }

    /// <summary>
    /// Callers throw the returned exception from their switch arms.
    /// </summary>
    static ImageFormatException BadTable()
        => new("A JBIG2 text region selects an invalid Huffman table.");

    /// <summary>
    /// Resolves one of the refinement size and offset tables: standard B.14, B.15,
    /// or the next user table the region segment refers to (selection 3).
    /// </summary>
    static Jbig2HuffmanTable RefinementTable(int selection, List<Jbig2HuffmanTable> tables, ref int index)
        => selection switch
        {
            0 => Jbig2HuffmanTable.Standard(14),
            1 => Jbig2HuffmanTable.Standard(15),
            3 => UserTable(tables, ref index),
            _ => throw BadTable(),
        };

    /// <summary>
    /// Decodes the symbol ID Huffman table: 35 four-bit run code lengths, then run-coded
    /// lengths for the actual symbol IDs.
    /// </summary>
    Jbig2HuffmanTable ReadSymbolCodes(Jbig2BitReader bits, int symbolCount)
    {
        // Code lengths for 35 run codes: 0 to 31 are literal code lengths, 32 repeats the previous
        // length, and 33 and 34 give runs of zeros.
        int[] codeLengths = new int[35];
        for (int i = 0; i < 35; i++)
        {
            codeLengths[i] = (int)bits.ReadBits(4);
        }

        Jbig2HuffmanTable rl = Jbig2HuffmanTable.FromCodeLengths(codeLengths);
        int[] run = new int[symbolCount];
        int at = 0;
        while (at < symbolCount)
        {
            _work.Cancellation.ThrowIfCancellationRequested();
            if (!rl.Decode(bits, out int op))
            {
                throw new ImageFormatException("Invalid JBIG2 symbol ID run code.");
            }

            if (op < 32)
            {
                run[at++] = op;
                continue;
            }

            int length;
            int value = 0;
            if (op == 32)
            {
                if (at == 0)
                {
                    throw new ImageFormatException("A JBIG2 symbol ID table repeats a length before giving one.");
                }

                // Repeat count of 3 to 6 from two bits, so bits 01 copy the previous length four
                // times.
                length = (int)bits.ReadBits(2) + 3;
                value = run[at - 1];
            }
            else if (op == 33)
            {
                // A zero run of 3 to 10 from three bits.
                length = (int)bits.ReadBits(3) + 3;
            }
            else
            {
                // A zero run of 11 to 138 from seven bits.
                length = (int)bits.ReadBits(7) + 11;
            }

            // A run may not extend past the symbol count.
            if (at + length > symbolCount)
            {
                throw new ImageFormatException("A JBIG2 symbol ID table has more lengths than symbols.");
            }

            for (int i = 0; i < length; i++)
            {
                run[at++] = value;
            }
        }

        // The table ends on a byte boundary, which TextRegion relies on when it restarts its
        // reader.
        bits.Align();
        // Lengths are indexed by symbol ID in the concatenated symbol order.
        return Jbig2HuffmanTable.FromCodeLengths(run);
    }
}
