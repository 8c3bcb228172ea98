/*
 * Turns symbol counts into code lengths capped at a maximum depth, assigns canonical codes
 * bit-reversed for the LSB-first VP8LBitWriter, and serializes the code as VP8L reads it. Build
 * records the first two used symbols and skips length computation when at most one symbol occurs;
 * otherwise it runs ComputeLengths and then AssignCodes. Store picks the short header when one or
 * two symbols below 256 are used. Otherwise StoreFull run-length codes the lengths with tokens 16,
 * 17 and 18, builds a second HuffmanCode over those 19 tokens with depth 7, and writes that code's
 * lengths in a fixed order followed by the tokens.
 */
using System.Numerics;

namespace OneImage.Codecs.WebP;

/// <summary>Canonical Huffman: depth-limited code lengths plus canonical code assignment, and
/// bit-stream storage as VP8L expects (RLE tokens then simple/full code-lengths header).</summary>
internal sealed class HuffmanCode
{
    /// <summary>
    /// Per-symbol code length: 0 for unused symbols, and 0 for every symbol when at most one is
    /// used.
    /// </summary>
    public byte[] Lengths { get; }
    /// <summary>
    /// Stored already bit-reversed, so WriteSymbol hands them to the LSB-first writer unchanged.
    /// </summary>
    public ushort[] Codes { get; }
    public int SymbolCount { get; set; }
    public int Symbol0 { get; set; } = -1; // set when SymbolCount >= 1
    public int Symbol1 { get; set; } = -1; // set when SymbolCount >= 2

    public HuffmanCode(int size) { Lengths = new byte[size]; Codes = new ushort[size]; }

    public static HuffmanCode Build(ReadOnlySpan<uint> counts, int maxBits)
    {
        var code = new HuffmanCode(counts.Length);
        // Records the first two used symbols in index order; Store's short header is built from
        // them.
        int n = 0;
        for (int i = 0; i < counts.Length; i++)
            if (counts[i] != 0)
            {
                if (n == 0) code.Symbol0 = i;
                else if (n == 1) code.Symbol1 = i;
                n++;
            }
        code.SymbolCount = n;
        // With no used symbol or a single one, lengths stay 0 and no codes are assigned, so
        // WriteSymbol writes nothing for these codes.
        if (n == 0) return code;
        if (n == 1) return code; // lengths all 0; store as "simple, 1 symbol"
        ComputeLengths(counts, maxBits, code.Lengths);
        AssignCodes(code.Lengths, code.Codes);
        return code;
    }

    /// <summary>Builds a Huffman tree from the counts; while it is deeper than
    /// <c>maxBits</c>, raises the minimum count and tries again.</summary>
    private static void ComputeLengths(ReadOnlySpan<uint> counts, int maxBits, byte[] lengths)
    {
        int numSymbols = 0;
        foreach (var v in counts) if (v != 0) numSymbols++;
        // Counts below mask are raised to mask, and each retry doubles it, flattening the tree
        // until it fits. Example with maxBits 3: counts 1,1,2,4,8 give depths 4,4,3,2,1. With mask
        // 2 they become 2,2,2,4,8 and give depths 3,3,3,3,1.
        uint mask = 1;
        var huffTree = new long[2 * numSymbols];
        var huffTreeIndex = new int[2 * numSymbols];
        var symbols = new int[numSymbols];
        var depth = new byte[numSymbols];
        var nodeIndex = new int[2 * numSymbols];
        while (true)
        {
            int p = 0;
            var pairs = new (long count, int index)[numSymbols];
            for (int i = 0; i < counts.Length; i++)
                if (counts[i] != 0) pairs[p++] = (Math.Max(counts[i], mask), i);
            // Breaking ties by symbol index makes equal counts produce the same lengths every
            // time.
            Array.Sort(pairs, (a, b) => a.count != b.count ? a.count.CompareTo(b.count) : a.index.CompareTo(b.index));
            for (int i = 0; i < numSymbols; i++) { huffTree[i] = pairs[i].count; symbols[i] = pairs[i].index; }

            // This is a two-queue merge. Leaves sit sorted in huffTree[0..numSymbols), and each
            // new internal node is appended after them. Merged weights never decrease, so the
            // internal queue stays sorted too, and PickSmallest only compares the two heads.
            int pre = 0, lenLeaves = numSymbols, insPtr = numSymbols, numNodes = numSymbols;
            for (int i = 0; i < numSymbols - 1; i++)
            {
                int min1 = PickSmallest(huffTree, ref pre, numSymbols, ref insPtr, numNodes);
                int min2 = PickSmallest(huffTree, ref pre, numSymbols, ref insPtr, numNodes);
                huffTree[lenLeaves] = huffTree[min1] + huffTree[min2];
                // huffTreeIndex maps each node to its parent, and a parent always sits at a higher
                // index than its children.
                huffTreeIndex[min1] = lenLeaves;
                huffTreeIndex[min2] = lenLeaves;
                lenLeaves++;
                numNodes = lenLeaves;
            }
            int rootIndex = lenLeaves - 1;
            huffTreeIndex[rootIndex] = -1;

            int maxDepth = 0;
            nodeIndex[rootIndex] = 0;
            // Walking down from the root by index sets each parent's depth before any child reads
            // it; for a leaf, that depth is its code length.
            for (int i = rootIndex - 1; i >= 0; i--) nodeIndex[i] = nodeIndex[huffTreeIndex[i]] + 1;
            for (int i = 0; i < numSymbols; i++)
            {
                maxDepth = Math.Max(maxDepth, nodeIndex[i]);
                depth[i] = (byte)Math.Min(nodeIndex[i], 255);
            }
            if (maxDepth <= maxBits)
            {
                for (int i = 0; i < numSymbols; i++) lengths[symbols[i]] = depth[i];
                return;
            }
            mask <<= 1; // smooth out the counts and retry
        }
    }

    /// <summary>
    /// Takes the lighter head of the leaf and internal queues and advances that queue; on equal
    /// weights the leaf wins.
    /// </summary>
    private static int PickSmallest(long[] w, ref int leafPos, int leafEnd, ref int intPos, int intEnd)
        => leafPos < leafEnd && (intPos >= intEnd || w[leafPos] <= w[intPos])
            ? leafPos++ : intPos++;

    /// <summary>Canonical codes assigned directly from length groups (no sort needed),
    /// bit-reversed for LSB-first writing.</summary>
    private static void AssignCodes(byte[] lengths, ushort[] codes)
    {
        // blCount has 16 slots, so lengths must be at most 15, which holds when Build gets a
        // maxBits of 15 or less.
        Span<int> blCount = stackalloc int[16];
        foreach (var l in lengths) blCount[l]++;
        // Unused symbols (length 0) must not shift the first code.
        blCount[0] = 0;
        var nextCode = new int[16];
        int code = 0;
        for (int bits = 1; bits < 16; bits++)
        {
            // The first code of each length follows the last code of the previous length, doubled.
            // Example: lengths A=1, B=2, C=2 give nextCode[1]=0 and nextCode[2]=2, so A=0, B=10
            // and C=11.
            code = (code + blCount[bits - 1]) << 1;
            nextCode[bits] = code;
        }
        for (int i = 0; i < lengths.Length; i++)
        {
            int l = lengths[i];
            if (l > 0)
            {
                // Symbols of equal length get consecutive codes in index order.
                int c = nextCode[l]++;
                ushort rev = 0; // bit-reverse
                // Bit b of c moves to position l-1-b, so the code's leading bit is written first.
                // For example, B=10 becomes 01 and C=11 stays 11.
                for (int b = 0; b < l; b++) rev = (ushort)((rev << 1) | ((c >> b) & 1));
                codes[i] = rev;
            }
        }
    }

    public void WriteSymbol(VP8LBitWriter bw, int symbol)
    {
        int len = Lengths[symbol];
        if (len > 0) bw.Put(Codes[symbol], len);
    }

    /// <summary>Every symbol's length times its count — an estimate of the stored size in bits.</summary>
    public long Cost(ReadOnlySpan<uint> counts)
    {
        long bits = 0;
        // Zero-length symbols add nothing, so a code with a single symbol costs 0 here.
        for (int s = 0; s < counts.Length; s++) bits += (long)counts[s] * Lengths[s];
        return bits;
    }

    /// <summary>Stores the code (header + optional code-lengths meta-code) as VP8L expects.</summary>
    public void Store(VP8LBitWriter bw)
    {
        // An empty histogram still needs a header. Read lowest bit first, the 4 bits give the
        // simple form, one symbol, the 1-bit symbol field and symbol 0.
        if (SymbolCount == 0)
        {
            bw.Put(1, 4); // simple, 1 symbol (value won't be read)
            return;
        }
        // The short form stores each symbol in at most 8 bits, so both symbols must be below 256.
        // Otherwise even one or two symbols go through the full form.
        if (SymbolCount <= 2 && Symbol0 < 256 && (SymbolCount == 1 || Symbol1 < 256))
        {
            bw.Put(1, 1); // simple
            bw.Put((uint)(SymbolCount - 1), 1);
            // A first symbol of 0 or 1 uses the 1-bit form, flagged by a 0 bit; larger ones use
            // the 8-bit form. The second symbol always takes 8 bits.
            if (Symbol0 <= 1) { bw.Put(0, 1); bw.Put((uint)Symbol0, 1); }
            else { bw.Put(1, 1); bw.Put((uint)Symbol0, 8); }
            if (SymbolCount == 2) bw.Put((uint)Symbol1, 8);
            return;
        }
        StoreFull(bw);
    }

    private void StoreFull(VP8LBitWriter bw)
    {
        var lengths = Lengths;
        if (SymbolCount == 1)
        {
            // Single symbol can't be described in a full code; give it a 1-bit length so
            // every pixel costs one bit rather than nothing.
            lengths = (byte[])Lengths.Clone();
            lengths[Symbol0] = 1;
        }
        // RLE-encode the code lengths with the 16/17/18 codes.
        var tokens = new List<(byte sym, byte extra)>();
        // prev starts at 8, so a leading run of length 8 opens with code 16 instead of a literal.
        // Zero runs skip the update of prev, so 16 always repeats the last non-zero length.
        int prev = 8, i = 0;
        while (i < lengths.Length)
        {
            int len = lengths[i];
            int j = i + 1;
            while (j < lengths.Length && lengths[j] == len) j++;
            int run = j - i;
            i = j;
            if (len == 0)
            {
                // Fewer than 3 zeros are written as literals, 3 to 10 as code 17 with run-3, and
                // 11 to 138 as code 18 with run-11. Longer runs are split into pieces of 138.
                // Example: 150 zeros become 18/127 (138 zeros), then 18/1 (12 zeros).
                for (; run >= 1; run -= 138)
                {
                    if (run < 3) { for (int k = 0; k < run; k++) tokens.Add((0, 0)); break; }
                    if (run < 3 + 8) { tokens.Add((17, (byte)(run - 3))); break; }
                    if (run < 3 + 8 + 128) { tokens.Add((18, (byte)(run - 11))); break; }
                    tokens.Add((18, (byte)127));
                }
                continue;
            }
            // A changed length is written once as a literal, and the rest of the run repeats it
            // with code 16 in steps of 3 to 6. Example: eight 5s after another length become 5,
            // then 16/3 (six), then a literal 5.
            if (len != prev) { tokens.Add(((byte)len, 0)); run--; }
            for (; run >= 1;)
            {
                if (run < 3) { for (int k = 0; k < run; k++) tokens.Add(((byte)len, 0)); break; }
                if (run < 3 + 4) { tokens.Add((16, (byte)(run - 3))); break; }
                tokens.Add((16, (byte)3));
                run -= 6;
            }
            prev = len;
        }
        var freqs = new uint[19];
        foreach (var t in tokens) freqs[t.sym]++;
        // Token-code lengths are written in 3 bits, hence the depth limit of 7.
        var languageCode = Build(freqs, 7);
        // Trailing zero-length tokens can be trimmed, if it actually saves enough bits.
        int numTokens = tokens.Count, trailingZeros = 0;
        // Sums what the trailing 0, 17 and 18 tokens would cost: the code length plus their 3 or 7
        // extra bits.
        for (int k = tokens.Count - 1; k >= 0; k--)
        {
            int t = tokens[k].sym;
            if (t is 0 or 17 or 18) { numTokens--; trailingZeros += languageCode.Lengths[t]; if (t == 17) trailingZeros += 3; else if (t == 18) trailingZeros += 7; }
            else break;
        }
        // Trimming needs its own count field, so it is used only when more than 12 bits are saved
        // and at least two tokens remain.
        bool trim = numTokens > 1 && trailingZeros > 12;
        int writeTokens = trim ? numTokens : tokens.Count;

        bw.Put(0, 1); // not simple
        int nCodeLength = 19;
        while (nCodeLength > 4 && languageCode.Lengths[storageOrder[nCodeLength - 1]] == 0
               && !(languageCode.SymbolCount == 1 && storageOrder[nCodeLength - 1] == languageCode.Symbol0)) nCodeLength--;
        bw.Put((uint)(nCodeLength - 4), 4);
        for (int j = 0; j < nCodeLength; j++)
        {
            int l = languageCode.Lengths[storageOrder[j]];
            // Build leaves a one-symbol token code with all lengths 0. Here its entry is written
            // as 1 when it is among the entries written, and WriteSymbol emits no bits for its
            // tokens.
            if (languageCode.SymbolCount == 1 && storageOrder[j] == languageCode.Symbol0) l = 1;
            bw.Put((uint)l, 3);
        }
        bw.Put(trim ? 1u : 0u, 1);
        if (trim)
        {
            // The token count minus 2 is stored in an even number of bits. Example: 40 tokens give
            // 38 and Log2 of 5, so numBitsEncoded is 3; 2 goes in 3 bits and 38 in 6 bits.
            int extraBits = writeTokens == 2 ? 0 : BitOperations.Log2((uint)(writeTokens - 2));
            int numBitsEncoded = (extraBits / 2) + 1;
            bw.Put((uint)(numBitsEncoded - 1), 3);
            bw.Put((uint)(writeTokens - 2), numBitsEncoded * 2);
        }
        for (int j = 0; j < writeTokens; j++)
        {
            var (sym, extra) = tokens[j];
            languageCode.WriteSymbol(bw, sym);
            // Extra-bit widths match the run ranges above: 2 bits for 16, 3 for 17 and 7 for 18.
            if (sym == 16) bw.Put(extra, 2);
            else if (sym == 17) bw.Put(extra, 3);
            else if (sym == 18) bw.Put(extra, 7);
        }
    }

    /// <summary>
    /// Fixed order in which the 19 token-code lengths are written.
    /// </summary>
    private static readonly byte[] storageOrder =
        { 17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
}
