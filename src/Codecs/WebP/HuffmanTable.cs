/*
 * Builds the two-level lookup tables that decode VP8L prefix codes from a list of code lengths,
 * one per symbol, into a shared arena that it may enlarge. The lengths are counted and checked for
 * a complete code, and the symbols are sorted by length, then index. Codes up to RootBits long are
 * replicated across the root table in bit-reversed order; longer ones go into subtables placed
 * after it, each linked from a root entry. A return of 0 means the lengths were rejected.
 */
namespace OneImage.Codecs.WebP;

// VP8L prefix codes: a root lookup of RootBits with second-level tables for
// codes longer than that. Each entry packs (bits << 16) | value; a subtable
// entry keeps the root index in its low bits. Entries are 32-bit; the arena
// grows geometrically up to a hard cap, so a header declaring pathological
// lengths fails with an exception instead of materializing its worst case.
// Returns the number of entries written to the arena starting at `baseOffset`.

internal static class HuffmanTable
{
    public const int RootBits = 8;
    public const int MaxCodeLength = 15;            // WebP's hard cap

    public const int MaxArenaEntries = 1 << 24;     // 64 MB, beyond any legitimate table

    public static int Build(ReadOnlySpan<byte> lengths, ref uint[] arena, int baseOffset)
    {
        // count[l] is the number of symbols of length l; offs becomes the start of each length's
        // run in sorted.
        Span<int> count = stackalloc int[MaxCodeLength + 1];
        Span<int> offs = stackalloc int[MaxCodeLength + 2];
        foreach (byte l in lengths)
        {
            // A single length over 15 rejects the whole code.
            if (l > MaxCodeLength) return 0;
            count[l]++;
        }
        int num = lengths.Length - count[0];
        if (num == 0) return 0;
        EnsureCapacity(ref arena, baseOffset + (1 << RootBits));

        if (num == 1)
        {
            // A single symbol consumes zero bits: the root table covers every
            // window, holds the symbol, and reads nothing.
            int sym = 0;
            while (lengths[sym] == 0) sym++;
            var root = arena.AsSpan(baseOffset, 1 << RootBits);
            root.Fill((uint)sym);
            return 1 << RootBits;
        }

        // left counts the unused codes at each length: going negative means too many codes, ending
        // nonzero means an incomplete code. Lengths {1, 2, 2} give 2 - 1 = 1, then 2 - 2 = 0.
        int left = 1;
        for (int l = 1; l <= MaxCodeLength; l++)
        {
            left <<= 1; left -= count[l];
            if (left < 0) return 0;
        }
        if (left != 0) return 0;

        offs[1] = 0;
        // Counting sort by length with ties in symbol order, which is canonical code order.
        for (int l = 1; l <= MaxCodeLength; l++) offs[l + 1] = offs[l] + count[l];
        int bucketCount = offs[MaxCodeLength + 1];
        var sorted = new ushort[bucketCount];
        for (int i = 0; i < lengths.Length; i++)
            if (lengths[i] > 0) sorted[offs[lengths[i]]++] = (ushort)i;

        int key = 0, sortedIdx = 0;
        int step = 2;
        uint[] table = arena;
        // key is the current code bit-reversed; an entry of length len repeats every 2^len root
        // slots, so a 2-bit code at key 1 fills slots 1, 5, 9 and onward.
        for (int len = 1; len <= RootBits; ++len, step <<= 1)
        {
            int listSize = count[len];
            while (listSize-- > 0)
            {
                uint code = (uint)((len << 16) | sorted[sortedIdx++]);
                Replicate(table, baseOffset + key, step, 1 << RootBits, code);
                key = NextKey(key, len);
            }
        }

        // A new subtable starts whenever the low RootBits bits of key change; rootSlot holds the root
        // slot of the current one.
        int rootMask = (1 << RootBits) - 1;
        int rootSlot = -1;
        int currentTable = baseOffset;
        int tableSize = 1 << RootBits;
        int total = 1 << RootBits;
        step = 2;
        for (int len = RootBits + 1; len <= MaxCodeLength; ++len, step <<= 1)
        {
            // count[len] is used up here, so NextTableBitSize sees only codes not yet placed.
            for (; count[len] > 0; count[len]--)
            {
                if ((key & rootMask) != rootSlot)
                {
                    // Subtables are laid out one after another after the root.
                    currentTable += tableSize;
                    int tableBits = NextTableBitSize(count, len);
                    tableSize = 1 << tableBits;
                    total += tableSize;
                    rootSlot = key & rootMask;
                    // EnsureCapacity may replace the array, so table is fetched again.
                    EnsureCapacity(ref arena, currentTable + tableSize);
                    table = arena;
                    // The root entry's bit count is RootBits plus the subtable's bits; its value
                    // plus the root slot gives the subtable's offset from baseOffset.
                    table[baseOffset + rootSlot] = (uint)((tableBits + RootBits) << 16 | (currentTable - baseOffset - rootSlot));
                }
                // Subtable entries hold only the bits beyond the root and are indexed by the key's
                // upper bits.
                uint code = (uint)(((len - RootBits) << 16) | sorted[sortedIdx++]);
                Replicate(table, currentTable + (key >> RootBits), step, tableSize, code);
                key = NextKey(key, len);
            }
        }
        // Root size plus every subtable.
        return total;
    }

    // Geometric growth with a hard cap on the whole arena rather than each table.
    static void EnsureCapacity(ref uint[] arena, int needed)
    {
        if (needed <= arena.Length) return;
        // Needing more than 1 << 24 entries throws rather than returning 0.
        if (needed > MaxArenaEntries)
            throw new ImageLimitException("The image declares more prefix-code table memory than the decoder allows.");
        Array.Resize(ref arena, Math.Min(MaxArenaEntries, Math.Max(needed, arena.Length * 2)));
    }

    static void Replicate(uint[] table, int start, int step, int end, uint code)
    { do { end -= step; table[start + end] = code; } while (end > 0); }

    static int NextKey(int key, int len)
    {
        // Adds one to a len-bit code held bit-reversed by clearing the top run of ones and setting
        // the next zero bit; for len 3, 0 goes to 4, 4 to 2, and 2 to 6. An all-ones key comes
        // back unchanged.
        int step = 1 << (len - 1);
        while ((key & step) != 0) step >>= 1;
        return step > 0 ? (key & (step - 1)) + step : key;
    }

    static int NextTableBitSize(ReadOnlySpan<int> count, int len)
    {
        // Grows the subtable until the remaining codes fill it. With one 9-bit code and two 10-bit
        // codes left, left goes 2 - 1 = 1, then 2 - 2 = 0, giving 2 bits.
        int left = 1 << (len - RootBits);
        while (len < MaxCodeLength)
        {
            left -= count[len];
            if (left <= 0) break;
            len++; left <<= 1;
        }
        return len - RootBits;
    }
}
