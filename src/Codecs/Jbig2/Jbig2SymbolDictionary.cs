/*
 * Decodes a symbol dictionary into the list of symbols it exports. Counts are checked against the
 * dictionary limit, then height classes are read in turn: a height delta, then width deltas until
 * an out-of-band value closes the class. Each new symbol is appended after the imported ones. It
 * is either decoded directly with the generic or refinement decoders or, in Huffman mode without
 * refinement, cut afterwards from one collective bitmap per class. Aggregates with several
 * instances go through the text-region routine over the symbols so far, sharing this dictionary's
 * decoder and contexts. A run-length export list finally picks from imports and new symbols alike.
 */
using System.Runtime.InteropServices;

namespace OneImage.Codecs.Jbig2;

/// <summary>Everything a symbol dictionary needs, parsed from its segment header and optional table.</summary>
internal sealed class Jbig2SymbolDictionaryParameters
{
    public bool Huffman { get; init; }
    public bool RefineAggregate { get; init; }
    public required IReadOnlyList<Jbig2Bitmap> InputSymbols { get; init; }
    public int NewSymbolCount { get; init; }
    public int ExportCount { get; init; }
    public Jbig2HuffmanTable? HuffDh { get; init; }
    public Jbig2HuffmanTable? HuffDw { get; init; }
    public Jbig2HuffmanTable? HuffBitmapSize { get; init; }
    public Jbig2HuffmanTable? HuffAggregateInstances { get; init; }
    public int Template { get; init; }
    public int RefinementTemplate { get; init; }
    public int[] At { get; init; } = [];
    public sbyte[] RefinementAt { get; init; } = [-1, -1, -1, -1];
}

/// <summary>
/// The symbol dictionary segment (§6.5): height classes of symbol bitmaps, each class either
/// one generic-coded bitmap sliced into symbols (Huffman), a series of independently coded
/// symbols (arithmetic, Huffman with refinement), and finally the export list that selects
/// which of input plus new symbols the dictionary hands on.
/// </summary>
internal static class Jbig2SymbolDictionary
{
    public static Jbig2Bitmap[] Decode(Jbig2Work work, Jbig2SymbolDictionaryParameters p,
        byte[] data, int start, int end, byte[] gbCx, byte[] grCx)
    {
        Jbig2Limits limits = work.Jbig2;
        // Each count is checked alone before their sum, and the sum is taken in 64 bits, so two
        // large counts cannot wrap around below the limit.
        if (p.NewSymbolCount > limits.MaxSymbolsPerDictionary || p.ExportCount > limits.MaxSymbolsPerDictionary)
            throw new ImageLimitException("A JBIG2 symbol dictionary declares more symbols than the limit allows.");
        long total = (long)p.InputSymbols.Count + p.NewSymbolCount;
        if (total > limits.MaxSymbolsPerDictionary)
            throw new ImageLimitException("A JBIG2 symbol dictionary with its imports holds more symbols than the limit allows.");

        bool huff = p.Huffman;
        bool refine = p.RefineAggregate;
        // Symbol ID code length: ceil(log2(input+new)), at least 1 bit for Huffman coding.
        int symbolCodeLength = Jbig2TextRegion.CeilLog2(total);
        if (huff) symbolCodeLength = Math.Max(symbolCodeLength, 1);

        Jbig2ArithmeticDecoder? arith = null;
        Jbig2BitReader? reader = null;
        Jbig2IntegerContexts? ints = null;
        // Huffman mode reads bits over the segment bytes. Arithmetic mode keeps one decoder and
        // one set of integer contexts, built for this code length, for the whole dictionary.
        if (huff) reader = new Jbig2BitReader(data, start, end);
        else { arith = new Jbig2ArithmeticDecoder(data, start, end); ints = new Jbig2IntegerContexts(symbolCodeLength); }

        // Capacity is capped so that a large declared count does not allocate everything up front.
        var all = new List<Jbig2Bitmap>(Math.Min((int)total, 16384));
        all.AddRange(p.InputSymbols);
        var widths = new List<int>();  // widths of the new symbols, in order, for collective bitmaps
        long hcHeight = 0;
        int newIndex = 0;
        int emptyClasses = 0;
        while (newIndex < p.NewSymbolCount)
        {
            // A height-class delta of 0 with no symbols is legal (some encoders do it); an
            // unbounded run of them would spin forever without consuming the stream.
            if (emptyClasses > 65536)
                throw new ImageFormatException("A JBIG2 symbol dictionary has too many empty height classes.");
            int classStart = newIndex;
            work.Cancellation.ThrowIfCancellationRequested();
            int dh = DecodeNumber(huff, p.HuffDh, ints?.Dh, arith, reader);
            // Heights accumulate across classes. A negative delta may lower the height, but never
            // below zero or above the dimension limit.
            hcHeight += dh;
            if (hcHeight < 0 || hcHeight > work.Limits.MaxDimension)
                throw new ImageFormatException("A JBIG2 symbol dictionary has a height class of invalid height.");
            long symWidth = 0;
            long totalWidth = 0;
            int hcClassStart = newIndex;

            while (true)
            {
                // Decode returning false is the out-of-band value that closes the class. It can
                // come right away, leaving an empty class.
                bool gotWidth = huff ? p.HuffDw!.Decode(reader!, out int dw) : ints!.Dw.Decode(arith!, out dw);
                if (!gotWidth) break;
                if (newIndex >= p.NewSymbolCount)
                    throw new ImageFormatException("A JBIG2 symbol dictionary defines more symbols than it declares.");
                // Widths accumulate within a class: deltas 3, 2 and -1 give widths 3, 5 and 4, and
                // a collective width of 12.
                symWidth += dw;
                totalWidth += symWidth;
                // Each symbol's size goes to the work object before any pixel of it is decoded.
                work.CheckSymbol(symWidth, hcHeight);

                // Arithmetic dictionaries, and Huffman ones with refinement, decode each symbol as
                // it comes, so later refinements in the same dictionary can refer to it.
                if (!huff || refine)
                {
                    Jbig2Bitmap symbol = refine
                        ? DecodeRefinedSymbol(work, p, arith, reader, ints, grCx, all, (int)symWidth, (int)hcHeight, symbolCodeLength)
                        : Jbig2Generic.DecodeArithmetic(work, arith!, gbCx, (int)symWidth, (int)hcHeight,
                            p.Template, false, null, p.At);
                    // Retained bytes are stride times height, charged as each symbol joins the
                    // list.
                    work.ChargeRetained((long)symbol.Stride * symbol.Height);
                    all.Add(symbol);
                }
                else
                {
                    widths.Add((int)symWidth);
                }
                newIndex++;
            }

            // The empty-class counter resets whenever a class adds a symbol, so only consecutive
            // empty classes reach the guard.
            emptyClasses = newIndex == classStart ? emptyClasses + 1 : 0;
            if (huff && !refine)
            {
                // The collective bitmap holds the whole class side by side, so its width is
                // bounded separately at sixteen times the dimension limit.
                if (totalWidth > work.Limits.MaxDimension * 16L)
                    throw new ImageLimitException("A JBIG2 height class collective bitmap is too wide.");
                work.CheckRegion(totalWidth, hcHeight);
                // The collective bitmap starts on a byte boundary after its size; a size of zero
                // means the bytes are stored uncompressed.
                int size = Next(p.HuffBitmapSize!, reader!);
                reader!.Align();
                int bmpStart = reader.BytePosition;
                Jbig2Bitmap collective;
                if (size == 0)
                {
                    // Uncompressed rows are stride times height bytes, copied straight into the
                    // bitmap after the reader has been advanced past them.
                    work.ChargePixels(totalWidth, hcHeight);
                    collective = new Jbig2Bitmap((int)totalWidth, (int)hcHeight);
                    int bytes = collective.Stride * (int)hcHeight;
                    reader.SkipBytes(bytes);
                    Array.Copy(data, bmpStart, collective.Data, 0, bytes);
                }
                else
                {
                    reader.SkipBytes(size);
                    // A non-zero size is the length of an MMR-coded block; the reader skips it and
                    // MMR decodes only that span.
                    collective = Jbig2Generic.DecodeMmr(work, data, bmpStart, bmpStart + size, (int)totalWidth, (int)hcHeight, out _);
                }
                int x = 0;
                // Slices go left to right in width order, so widths 3, 5 and 4 start at x 0, 3 and
                // 8. The widths list is indexed by new-symbol number, which lines up because every
                // new symbol in this mode adds exactly one width.
                for (int k = hcClassStart; k < newIndex; k++)
                {
                    int wdt = widths[k];
                    Jbig2Bitmap sym = collective.Extract(x, 0, wdt, (int)hcHeight);
                    work.ChargeRetained((long)sym.Stride * sym.Height);
                    all.Add(sym);
                    x += wdt;
                }
            }
        }

        // Export list: zero-length alternating runs starting with not-exported (§6.5.10).
        var exported = new List<Jbig2Bitmap>();
        // Runs alternate, starting with not-exported: with 5 symbols, runs of 2 and 3 export
        // symbols 2, 3 and 4. A zero run only flips the flag.
        long index = 0;
        int flag = 0;
        long listGuard = 0;
        while (index < total)
        {
            // Zero runs do not advance the index, so the loop is capped at 2·total+4 reads to stop
            // a list that only flips.
            if (++listGuard > 2 * total + 4)
                throw new ImageFormatException("A JBIG2 symbol dictionary has an export list that does not end.");
            // Huffman export runs use standard table 1; arithmetic ones use the Ex context.
            int runLength = DecodeNumber(huff, Jbig2HuffmanTable.Standard(1), ints?.Ex, arith, reader);
            if (runLength < 0 || index + runLength > total)
                throw new ImageFormatException("A JBIG2 symbol dictionary export run is out of range.");
            // Exported symbols keep their order in the combined list, with imports before new
            // ones.
            if (flag == 1)
                for (long i = index; i < index + runLength; i++) exported.Add(all[(int)i]);
            index += runLength;
            flag ^= 1;
        }
        return exported.ToArray();
    }

    /// <summary>
    /// A Huffman-only read that treats an out-of-band value as an error.
    /// </summary>
    private static int Next(Jbig2HuffmanTable table, Jbig2BitReader bits)
        => table.Decode(bits, out int v) ? v : throw new ImageFormatException("An out-of-band value appears where a JBIG2 symbol dictionary needs a number.");

    /// <summary>
    /// Reads one number through the table in Huffman mode or the integer context otherwise; an
    /// out-of-band value throws in either mode.
    /// </summary>
    private static int DecodeNumber(bool huff, Jbig2HuffmanTable? table, Jbig2IntegerDecoder? dec,
        Jbig2ArithmeticDecoder? mq, Jbig2BitReader? bits)
    {
        if (huff) return table!.Decode(bits!, out int hv) ? hv : throw new ImageFormatException("An out-of-band value appears where a JBIG2 symbol dictionary needs a number.");
        return dec!.Decode(mq!, out int value) ? value : throw new ImageFormatException("An out-of-band value appears where a JBIG2 symbol dictionary needs a number.");
    }

    /// <summary>
    /// One refined or aggregate symbol: several instances decode as an embedded text region
    /// over this dictionary's symbols so far; a single instance refines one existing symbol
    /// at a decoded offset.
    /// </summary>
    private static Jbig2Bitmap DecodeRefinedSymbol(Jbig2Work work, Jbig2SymbolDictionaryParameters p,
        Jbig2ArithmeticDecoder? mq, Jbig2BitReader? bits, Jbig2IntegerContexts? ints,
        byte[] grCx, List<Jbig2Bitmap> all, int width, int height, int codeLength)
    {
        bool huff = p.Huffman;
        // Every refined symbol starts with its instance count. Counts below 1 are rejected, and
        // the count is charged as instances before decoding.
        int instances = DecodeNumber(huff, p.HuffAggregateInstances, ints?.Ai, mq, bits);
        if (instances < 1) throw new ImageFormatException("A JBIG2 symbol aggregation has no symbol instances.");
        work.ChargeInstances(instances);

        if (instances > 1)
        {
            // The aggregate is a text region of the symbol's size with one-row strips, OR
            // combination, a top-left reference corner and standard Huffman tables. It reads over
            // the same list object that collects this dictionary's symbols, and reuses this
            // dictionary's decoder, contexts and refinement settings.
            var par = new Jbig2TextParameters
            {
                Huffman = huff, Refine = true, Width = width, Height = height, InstanceCount = instances,
                LogStrips = 0, Symbols = all, SymbolCodeLength = codeLength,
                CombinationOperator = Jbig2CombinationOperator.Or, ReferenceCorner = 1,
                HuffFs = huff ? Jbig2HuffmanTable.Standard(6) : null,
                HuffDs = huff ? Jbig2HuffmanTable.Standard(8) : null,
                HuffDt = huff ? Jbig2HuffmanTable.Standard(11) : null,
                HuffRdw = huff ? Jbig2HuffmanTable.Standard(15) : null,
                HuffRdh = huff ? Jbig2HuffmanTable.Standard(15) : null,
                HuffRdx = huff ? Jbig2HuffmanTable.Standard(15) : null,
                HuffRdy = huff ? Jbig2HuffmanTable.Standard(15) : null,
                HuffRsize = huff ? Jbig2HuffmanTable.Standard(1) : null,
                RefinementTemplate = p.RefinementTemplate, RefinementAt = p.RefinementAt
            };
            return Jbig2TextRegion.Decode(work, par, mq, bits, ints, grCx);
        }

        // A single instance names one earlier symbol, by raw id bits or by the Id context. It is
        // refined by offsets used as read, without the half-size term that the text region adds.
        int id = huff ? (int)bits!.ReadBits(codeLength) : ints!.Id.Decode(mq!);
        if ((uint)id >= (uint)all.Count)
            throw new ImageFormatException("A JBIG2 symbol refinement refers to a symbol that does not exist yet.");
        int rdx = DecodeNumber(huff, huff ? Jbig2HuffmanTable.Standard(15) : null, ints?.Rdx, mq, bits);
        int rdy = DecodeNumber(huff, huff ? Jbig2HuffmanTable.Standard(15) : null, ints?.Rdy, mq, bits);

        Jbig2ArithmeticDecoder decoder;
        // Huffman mode carries the refinement as a byte-aligned arithmetic block after its size;
        // arithmetic mode continues on the dictionary's own decoder.
        if (huff)
        {
            int size = Next(Jbig2HuffmanTable.Standard(1), bits!);
            bits!.Align();
            int rsSpan = bits.BytePosition;
            bits.SkipBytes(size);
            decoder = new Jbig2ArithmeticDecoder(bits.Data, rsSpan, rsSpan + size);
        }
        else
        {
            decoder = mq!;
        }
        // The result takes the class height and decoded width, whatever the reference symbol's
        // size.
        return Jbig2Generic.DecodeRefinement(work, decoder, grCx, width, height,
            p.RefinementTemplate, all[id], rdx, rdy, false, p.RefinementAt!);
    }
}
