/*
 * Decodes a text region by reading every number through one helper that picks either the Huffman
 * table or the arithmetic integer context, according to the parameters. Each strip starts with a
 * strip delta and a first-symbol coordinate, and further coordinates follow as deltas until an
 * out-of-band value ends the strip. Every instance picks a bitmap by id, may refine it through the
 * shared refinement contexts, and is composed onto the region at a place set by the reference
 * corner and transposition. Pixel and instance counts are charged to the work object, and
 * cancellation is checked once per strip.
 */
using System.Numerics;

namespace OneImage.Codecs.Jbig2;

#if false // The fuller copy in Jbig2TextParameters.cs is the one built.
/// <summary>Everything a text region needs, parsed from its segment header and optional table.</summary>
internal sealed class Jbig2TextParameters
{
    public bool Huffman { get; init; }
    public bool Refine { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int InstanceCount { get; init; }
    public int LogStrips { get; init; }
    public int DefaultPixel { get; init; }
    public Jbig2CombinationOperator CombinationOperator { get; init; }
    public bool Transposed { get; init; }
    public int ReferenceCorner { get; init; }
    public int DeltaSOffset { get; init; }
    public int RefinementTemplate { get; init; }
    public sbyte[]? RefinementAt { get; init; }
    public IReadOnlyList<Jbig2Bitmap> Symbols { get; init; } = [];
    public int SymbolCodeLength { get; init; }
    public Jbig2HuffmanTable? HuffFs { get; init; }
    public Jbig2HuffmanTable? HuffDs { get; init; }
    public Jbig2HuffmanTable? HuffDt { get; init; }
    public Jbig2HuffmanTable? HuffRdw { get; init; }
    public Jbig2HuffmanTable? HuffRdh { get; init; }
    public Jbig2HuffmanTable? HuffRdx { get; init; }
    public Jbig2HuffmanTable? HuffRdy { get; init; }
    public Jbig2HuffmanTable? HuffRsize { get; init; }
    public Jbig2HuffmanTable? SymbolCodes { get; init; }
}
#endif

/// <summary>
/// The symbol placement loop of JBIG2 text regions and refinement/aggregation. One routine
/// serves arithmetic and Huffman regions and aggregate symbols: every number is read through
/// the selected mechanism.
/// </summary>
internal static class Jbig2TextRegion
{
    /// <summary>
    /// Rounds log2 up through the bit length of n-1. For example, n=5 gives Log2(4)=2 plus 1, so 3,
    /// and n=4 gives Log2(3)=1 plus 1, so 2. An n of 0 or 1 needs no bits and gives 0.
    /// </summary>
    public static int CeilLog2(long n) => n <= 1 ? 0 : (int)ulong.Log2((ulong)(n - 1)) + 1;

    /// <summary>Decodes one text region (§6.4). Decoding cost is bounded by the symbol count and width.</summary>
    public static Jbig2Bitmap Decode(Jbig2Work work, Jbig2TextParameters p, Jbig2ArithmeticDecoder? mq,
        Jbig2BitReader? bits, Jbig2IntegerContexts? ints, byte[] grCx)
    {
        // Charged before the bitmap is allocated, so the work object sees the size first.
        work.ChargePixels(p.Width, p.Height);
        var region = new Jbig2Bitmap(p.Width, p.Height);
        if (p.DefaultPixel != 0) region.Fill(1);

        // Strip height is 2^LogStrips, so LogStrips 2 gives strips of 4 rows.
        int strips = 1 << p.LogStrips;
        bool huff = p.Huffman;
        // The first delta-T is negated so that the first strip's own delta lands on the true top.
        // With 3 read here, strips of 4 and a strip delta of 5, stript goes to -12 and then to 8.
        long stript = -(long)Number(p, p.HuffDt, ints?.Dt, mq, bits) * strips;
        long firstS = 0;
        long inst = 0;
        // The reference corner decides how each symbol's coordinates are averaged and shifted.
        bool rightRef = p.ReferenceCorner is 2 or 3;
        bool bottomRef = p.ReferenceCorner is 0 or 2;

        while (inst < p.InstanceCount)
        {
            work.Cancellation.ThrowIfCancellationRequested();
            stript += (long)Number(p, p.HuffDt, ints?.Dt, mq, bits) * strips;
            bool first = true;
            long s = 0;
            while (true)
            {
                if (first)
                {
                    // First-symbol coordinates accumulate across strips, so each strip's first S
                    // is relative to the previous strip's first S, not to zero.
                    firstS += Number(p, p.HuffFs, ints?.Fs, mq, bits);
                    s = firstS;
                    first = false;
                }
                else
                {
                    // An out-of-band delta ends the strip; this is the only way the inner loop
                    // exits without an exception.
                    if (huff ? !p.HuffDs!.Decode(bits!, out int delta) : !ints!.Ds.Decode(mq!, out delta)) break;
                    // At this point s already sits on the previous symbol's far edge, so the delta
                    // plus the offset gives the gap to the next symbol.
                    s += (long)delta + p.DeltaSOffset;
                }
                // More instances than declared end the region with an error, which keeps a
                // stream that never ends its strip from looping forever.
                if (inst >= p.InstanceCount)
                    throw new ImageFormatException("A JBIG2 text region has more symbol instances than it declares.");

                int instControl = 0;
                // Only multi-row strips carry an in-strip T offset: Huffman reads LogStrips raw
                // bits and arithmetic uses the It context. With one-row strips, t is just the
                // strip coordinate.
                if (strips > 1)
                    instControl = huff ? (int)bits!.ReadBits(p.LogStrips) : Number(p, null, ints!.It, mq, bits);
                long t = stript + instControl;

                int id;
                if (huff)
                {
                    // A symbol code table from the region header takes precedence; without one,
                    // ids are fixed-length fields of SymbolCodeLength bits.
                    if (p.SymbolCodes is { } codeTable)
                    {
                        if (!codeTable.Decode(bits!, out id))
                            throw new ImageFormatException("Invalid JBIG2 symbol code.");
                    }
                    else
                    {
                        id = (int)bits!.ReadBits(p.SymbolCodeLength);
                    }
                }
                else
                {
                    id = ints!.Id.Decode(mq!);
                }
                // The unsigned compare rejects negative ids and ids past the end in one test.
                if ((uint)id >= (uint)p.Symbols.Count)
                    throw new ImageFormatException("A JBIG2 text region refers to a symbol that does not exist.");
                Jbig2Bitmap symbol = p.Symbols[id];
                // The refinement flag is read only when the region allows refinement: one raw bit
                // for Huffman, the Ri integer for arithmetic. A refined copy replaces the symbol
                // for this instance only.
                if (p.Refine && (huff ? bits!.ReadBit() : Number(p, null, ints!.Ri, mq, bits)) != 0)
                    symbol = RefineInstance(work, p, mq, bits, ints, grCx, symbol);
                int sw = symbol.Width, sh = symbol.Height;

                // With a right reference corner (bottom when transposed) s moves to the symbol's
                // far edge before the symbol is placed; otherwise it moves there afterwards.
                if (!p.Transposed && rightRef) s += sw - 1;
                else if (p.Transposed && bottomRef) s += sh - 1;
                long x = s;
                // Worked case, not transposed, corner 2: with s of 10 and width 4, s moves to 13
                // before placement, so sx = 13 - 4 + 1 = 10. With t of 20 and height 5, sy = 16.
                // Corner 1 places the top-left at (s, t) and advances s afterwards.
                long sx = p.Transposed ? (rightRef ? t - sw + 1L : t) : (rightRef ? x - sw + 1L : x);
                long sy = p.Transposed ? (bottomRef ? x - sh + 1L : x) : (bottomRef ? t - sh + 1L : t);

                // Coordinates stay 64-bit up to here because s and t are raw sums of stream values
                // and may fall outside the region.
                region.Compose(symbol, sx, sy, p.CombinationOperator);

                // Step to the next instance: the symbol width (height for transposed) becomes
                // the new border coordinate.
                if (!p.Transposed && !rightRef) s += sw - 1;
                else if (p.Transposed && !bottomRef) s += sh - 1;
                inst++;
                // Each placed instance is charged to the same work object, including instances of
                // aggregate regions decoded inside dictionaries.
                work.ChargeInstances(1);
            }
        }
        // The region ends only when the strip holding the last instance closes with an out-of-band
        // delta; any further delta raises the instance-count error instead.
        return region;
    }

    /// <summary>
    /// Reads one number that must not be out-of-band. Huffman mode uses the given table and
    /// arithmetic mode uses the given integer context; an out-of-band result throws. Callers pass
    /// null for whichever side the current mode never reads.
    /// </summary>
    private static int Number(Jbig2TextParameters p, Jbig2HuffmanTable? table, Jbig2IntegerDecoder? dec,
        Jbig2ArithmeticDecoder? mq, Jbig2BitReader? bits)
    {
        if (p.Huffman)
        {
            if (!table!.Decode(bits!, out int v)) throw new ImageFormatException("An out-of-band value appears where a JBIG2 text region needs a number.");
            return v;
        }
        if (!dec!.Decode(mq!, out int value)) throw new ImageFormatException("An out-of-band value appears where a JBIG2 text region needs a number.");
        return value;
    }

    /// <summary>Refinement of one instance: the original joins the refinement template context (§6.3.5.6).</summary>
    private static Jbig2Bitmap RefineInstance(Jbig2Work work, Jbig2TextParameters p, Jbig2ArithmeticDecoder? mq,
        Jbig2BitReader? bits, Jbig2IntegerContexts? ints, byte[] grCx, Jbig2Bitmap original)
    {
        // The four refinement deltas are read in this fixed order (width, height, x, y) from the
        // same stream as the region.
        int rdw = Number(p, p.HuffRdw, ints?.Rdw, mq, bits);
        int rdh = Number(p, p.HuffRdh, ints?.Rdh, mq, bits);
        int rdx = Number(p, p.HuffRdx, ints?.Rdx, mq, bits);
        int rdy = Number(p, p.HuffRdy, ints?.Rdy, mq, bits);
        // 64-bit sums: the operands come raw from the stream, so the int widening is not
        // guaranteed to bound the result.
        long nw = (long)original.Width + rdw, nh = (long)original.Height + rdh;
        work.CheckSymbol(nw, nh);
        // The reference offset centres the size change. The arithmetic shift floors, so rdw 5 with
        // rdx 1 gives 3, and rdw -3 contributes -2 before rdx is added.
        int shift = (rdw >> 1) + rdx, voffset = (rdh >> 1) + rdy;
        // Arithmetic regions refine from the same decoder and context array as the region itself.
        if (!p.Huffman)
            return Jbig2Generic.DecodeRefinement(work, mq!, grCx, (int)nw, (int)nh, p.RefinementTemplate,
                original, shift, voffset, false, p.RefinementAt!);

        // Huffman regions store the refinement as a byte-aligned arithmetic block of size bytes.
        // The bit reader skips past it so the Huffman stream resumes afterwards, while a separate
        // decoder reads just that block.
        int size = Number(p, p.HuffRsize, null, mq, bits);
        bits!.Align();
        int rsSpan = bits.BytePosition;
        bits.SkipBytes(size);
        var rs = new Jbig2ArithmeticDecoder(bits.Data, rsSpan, rsSpan + size);
        return Jbig2Generic.DecodeRefinement(work, rs, grCx, (int)nw, (int)nh, p.RefinementTemplate,
            original, shift, voffset, false, p.RefinementAt!);
    }
}
