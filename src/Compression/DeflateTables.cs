/*
 * Holds the fixed DEFLATE tables and builds the flat decode tables the inflater indexes with the
 * low bits of its bit buffer. DeflateTables supplies length and distance bases with their
 * extra-bit counts. HuffmanTable packs these into one payload per symbol (LitSymbols, DistSymbols,
 * ClenSymbols). Build then joins a symbol's payload with that symbol's code length, filling a root
 * table plus subtables for longer codes. The fixed literal and distance tables are built during
 * static initialization, which runs in textual order, so each static field must stay after the
 * arrays it reads.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Compression;

/// <summary>
/// Fixed DEFLATE tables: length and distance bases with their extra bits, the code length
/// code order, and reverse maps from a length or distance to its code.
/// </summary>
internal static class DeflateTables
{
    /// <summary>Maps a match distance (1 to 32768) to its distance code.</summary>
    public static int DistanceSymbol(int distance)
    {
        var index = distance - 1;
        // Indexes below 256 (distances 1 to 256) have one entry each; above that every distance
        // code covers a multiple of 128 indexes, so index >> 7 picks a shared bucket. Example:
        // distance 1000 gives index 999 and bucket 256 + 7 = 263, which holds code 19 (base 769).
        // Distance 32768 reaches bucket 511, the last entry.
        if (index >= 256)
        {
            return DistSymbol[256 + (index >> 7)];
        }
        return DistSymbol[index];
    }

    /// <summary>
    /// Maps each match length 3 to 258, stored at length minus 3, to its length code 0 to 28; the
    /// literal/length symbol is 257 plus that code. Consecutive bases rise by at least one, so a
    /// single if per length steps the code. Example: length 13 reaches LengthBase[9] = 13 and gets
    /// code 9, while 12 stays on code 8.
    /// </summary>
    private static byte[] BuildLengthSymbol()
    {
        var table = new byte[256];
        var code = 0;
        for (var length = 3; length <= 258; length++)
        {
            if (code < 28 && length >= LengthBase[code + 1])
            {
                code++;
            }
            table[length - 3] = (byte)code;
        }
        // Length 258 has its own code 28 with no extra bits, rather than falling in code 27's
        // range of 227 to 257; this pins the last entry to it.
        table[255] = 28;
        return table;
    }

    /// <summary>
    /// Steps the code whenever the distance (index + 1) reaches the next base, writing the layout
    /// DistanceSymbol reads. Inside one 128-index bucket every index shares a code, so repeated
    /// writes to a bucket agree. Buckets 256 and 257 are never written, because indexes below 256
    /// use the direct part.
    /// </summary>
    private static byte[] BuildDistSymbol()
    {
        var table = new byte[512];
        var code = 0;
        for (var index = 0; index < 32768; index++)
        {
            while (code < 29 && index + 1 >= DistBase[code + 1])
            {
                code++;
            }
            if (index < 256)
            {
                table[index] = (byte)code;
            }
            else
            {
                table[256 + (index >> 7)] = (byte)code;
            }
        }
        return table;
    }

    /// <summary>
    /// Code i covers LengthBase[i] to LengthBase[i] + 2^LengthExtra[i] - 1. Example: code 20 has
    /// base 67 and 4 extra bits, covering 67 to 82.
    /// </summary>
    public static readonly ushort[] LengthBase =
    [
        3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195,
        227, 258
    ];

    public static readonly byte[] LengthExtra =
    [
        0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0
    ];

    /// <summary>
    /// Same scheme for the 30 distance codes: code 29 starts at 24577 and has 13 extra bits, so it
    /// reaches 32768.
    /// </summary>
    public static readonly ushort[] DistBase =
    [
        1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073,
        4097, 6145, 8193, 12289, 16385, 24577
    ];

    public static readonly byte[] DistExtra =
    [
        0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13
    ];

    /// <summary>
    /// Position i of a dynamic header's 3-bit code-length list gives the length of symbol
    /// ClenOrder[i].
    /// </summary>
    public static readonly byte[] ClenOrder = [16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15];

    /// <summary>
    /// These follow LengthBase and DistBase because static initializers run in textual order;
    /// moving them above those arrays would make the builders read null arrays.
    /// </summary>
    public static readonly byte[] LengthSymbol = BuildLengthSymbol();
    public static readonly byte[] DistSymbol = BuildDistSymbol();
}

/// <summary>
/// Canonical Huffman decoding primitives used by the inflater.
///
/// A decode table is a flat array where each entry packs a payload, its extra-bit count, an
/// entry type and the number of bits to consume:
/// <c>(payload &lt;&lt; 16) | (extra &lt;&lt; 12) | type | bits</c>. The type occupies bits 8 to 11 and
/// selects between a literal, a length/distance base, the end of block, a pointer into a
/// subtable, or an invalid code.
/// </summary>
internal static class HuffmanTable
{
    /// <summary>
    /// TypeInvalid is a separate bit inside TypeMask, so a masked invalid entry never equals any of
    /// the other four types and falls through every type test to the decoder's error path.
    /// </summary>
    public const uint TypeLiteral = 0u << 8;
    public const uint TypeBase = 1u << 8;
    public const uint TypeEndOfBlock = 2u << 8;
    public const uint TypeSub = 3u << 8;
    public const uint TypeInvalid = 1u << 10;
    public const uint TypeMask = 0b1111u << 8;

    /// <summary>
    /// Width of the first-level lookup for each table; codes longer than this continue in a
    /// subtable reached through a TypeSub entry.
    /// </summary>
    public const int LitRootBits = 10;
    public const int DistRootBits = 8;
    public const int ClenRootBits = 7;

    public const int LitTableSize = 2342;
    public const int DistTableSize = 600;
    /// <summary>
    /// Code-length codes are at most 7 bits, so this table needs no room for subtables.
    /// </summary>
    public const int ClenTableSize = 1 << ClenRootBits;

    /// <summary>
    /// Builds a table from <paramref name="lengths"/>. <paramref name="symbols"/> holds the
    /// packed payload for each symbol: literal value, or length/distance base plus extra bits.
    /// Returns null when the code is valid (complete, or a lone one-bit code under
    /// <paramref name="allowIncomplete"/>), otherwise a description of the defect.
    /// </summary>
    public static string Build(ReadOnlySpan<byte> lengths, ReadOnlySpan<uint> symbols, int rootBits, uint[] table,
        bool allowIncomplete)
    {
        // Counts codes per length; callers pass lengths 0 to 15.
        Span<int> count = stackalloc int[16];
        int maxLength = 0;
        for (var i = 0; i < lengths.Length; i++)
        {
            var length = lengths[i];
            count[length]++;
            if (length > maxLength)
            {
                maxLength = length;
            }
        }

        // Length zero marks an unused symbol and must not enter the Kraft count or the ordering.
        count[0] = 0;
        var tableSize = 1 << rootBits;
        // Each root slot starts as an invalid entry that consumes one bit, so a slot no code
        // reaches decodes to an error instead of a previous block's entry.
        Array.Fill(table, TypeInvalid | 1u, 0, tableSize);

        // An empty code is accepted only under allowIncomplete; a dynamic distance code with all
        // lengths zero takes this path and leaves every slot invalid.
        if (maxLength == 0)
        {
            return allowIncomplete ? null : "no codes";
        }

        // left counts unused codes: each length doubles the space and subtracts the codes used.
        // Example: lengths {1, 2, 2} give 2 - 1 = 1, then 2 - 2 = 0, complete; {1, 1, 1} gives 2 -
        // 3 < 0, oversubscribed.
        var left = 1;
        for (var length = 1; length <= 15; length++)
        {
            left <<= 1;
            left -= count[length];
            if (left < 0)
            {
                return "oversubscribed code lengths";
            }
        }
        // An incomplete code is accepted only when allowIncomplete is set and the longest length
        // is one, that is, a single one-bit code whose unused half of the table stays invalid.
        if (left > 0 && (!allowIncomplete || maxLength != 1))
        {
            return "incomplete code lengths";
        }

        // Prefix sums give offsets[len] as the first sorted position of the symbols with code
        // length len.
        Span<int> offsets = stackalloc int[17];
        for (var length = 1; length < 16; length++)
        {
            offsets[length + 1] = offsets[length] + count[length];
        }

        // Sorts symbols by length, then by symbol value, the order in which canonical codes are
        // handed out.
        Span<ushort> ordered = stackalloc ushort[lengths.Length];
        for (var symbol = 0; symbol < lengths.Length; symbol++)
        {
            if (lengths[symbol] != 0)
            {
                ordered[offsets[lengths[symbol]]++] = (ushort)symbol;
            }
        }

        // Codes are stored bit-reversed, so decoding consumes them from the least significant
        // bit of the input.
        var index = 0;
        // code is the next canonical code at the current length, level the next free slot past the
        // root and the subtables so far, and subPrefix the root slot the current subtable hangs
        // from.
        var code = 0;
        var level = tableSize;
        var subPrefix = -1;
        var subTableBase = 0;
        var subBits = 0;
        var mask = tableSize - 1;

        for (var length = 1; length <= maxLength; length++)
        {
            for (var remaining = count[length]; remaining > 0; remaining--)
            {
                var symbol = ordered[index++];
                // Example: code 110 of length 3 reverses to 011, so its entry goes in every root
                // slot whose low three bits are 011.
                var reversed = Reverse(code, length);

                if (length <= rootBits)
                {
                    var entry = symbols[symbol] | (uint)length;
                    // The bits above length belong to later symbols, so the entry repeats every
                    // 2^length slots; a 7-bit code in a 10-bit root fills 8 slots.
                    for (var fill = reversed; fill < tableSize; fill += 1 << length)
                    {
                        table[fill] = entry;
                    }
                }
                else
                {
                    // Codes arrive in canonical order, so the long codes sharing a root prefix are
                    // contiguous, and a new prefix means a new subtable.
                    var prefix = reversed & mask;
                    if (prefix != subPrefix)
                    {
                        // Size each subtable to cover every code that shares this root prefix,
                        // shortening past codes that do not extend this deep.
                        subBits = length - rootBits;
                        // left2 counts free slots at the current depth, doubling with each extra
                        // bit; the subtable widens while codes of the next length still need room.
                        // Example with root 10: two 11-bit codes remaining give left2 = 2 - 2 = 0,
                        // so subBits stays 1.
                        var left2 = 1 << subBits;
                        var longest = remaining;
                        while (subBits + rootBits < maxLength)
                        {
                            left2 -= longest;
                            if (left2 <= 0)
                            {
                                break;
                            }
                            subBits++;
                            left2 <<= 1;
                            longest = count[subBits + rootBits];
                        }

                        // Subtables follow the root back to back. The root slot's extra field
                        // holds the subtable width and its payload holds the start index.
                        subTableBase = level;
                        level = subTableBase + (1 << subBits);
                        if (level > table.Length)
                        {
                            return "table overflow";
                        }
                        // Same invalid fill as the root, so unreached subtable slots fail on
                        // decode.
                        Array.Fill(table, TypeInvalid | 1u, subTableBase, 1 << subBits);
                        subPrefix = prefix;
                        table[prefix] = TypeSub | (uint)(subBits << 12) | (uint)(subTableBase << 16);
                    }

                    // The entry records the full code length, so the decoder drops root and
                    // subtable bits in a single shift.
                    var subEntry = symbols[symbol] | (uint)length;
                    var step = 1 << (length - rootBits);
                    // The subtable index is the reversed code's bits above the root, repeated
                    // every 2^(length - rootBits) slots across the subtable's width.
                    for (var fill = reversed >> rootBits; fill < (1 << subBits); fill += step)
                    {
                        table[subTableBase + fill] = subEntry;
                    }
                }

                code++;
            }

            // Appending a zero bit starts the next length at one past the last code of this
            // length, the canonical rule.
            code <<= 1;
        }

        return null;
    }

    /// <summary>
    /// Reverses the low len bits: 0b0011 with len 4 gives 0b1100.
    /// </summary>
    private static int Reverse(int code, int len)
    {
        var result = 0;
        for (var bit = 0; bit < len; bit++)
        {
            result = (result << 1) | (code & 1);
            code >>= 1;
        }
        return result;
    }

    /// <summary>
    /// Code-length symbols decode to their own number; DynLens reads it back from bits 16 and up.
    /// </summary>
    private static uint[] BuildIdentity(int n)
    {
        var table = new uint[n];
        for (var i = 0; i < n; i++)
        {
            table[i] = TypeLiteral | ((uint)i << 16);
        }
        return table;
    }

    /// <summary>
    /// Symbols 0 to 255 are literals and 256 ends the block. Symbols 257 to 285 carry a length base
    /// plus its extra-bit count, e.g. 265 gives base 11 with one extra bit. The fixed code assigns
    /// codes to 286 and 287, so they are marked invalid.
    /// </summary>
    private static uint[] BuildLitSymbols()
    {
        var s = new uint[288];
        for (var i = 0; i < 256; i++)
        {
            s[i] = TypeLiteral | ((uint)i << 16);
        }
        s[256] = TypeEndOfBlock;
        for (var i = 0; i < 29; i++)
        {
            s[257 + i] = TypeBase | ((uint)DeflateTables.LengthExtra[i] << 12) |
                         ((uint)DeflateTables.LengthBase[i] << 16);
        }
        s[286] = TypeInvalid;
        s[287] = TypeInvalid;
        return s;
    }

    /// <summary>
    /// The fixed code assigns codes to distance symbols 30 and 31 as well, so they are marked
    /// invalid.
    /// </summary>
    private static uint[] BuildDistSymbols()
    {
        var s = new uint[32];
        for (var i = 0; i < 30; i++)
        {
            s[i] = TypeBase | ((uint)DeflateTables.DistExtra[i] << 12) | ((uint)DeflateTables.DistBase[i] << 16);
        }
        s[30] = TypeInvalid;
        s[31] = TypeInvalid;
        return s;
    }

    /// <summary>
    /// 144 symbols of 8 bits, 112 of 9, 24 of 7 and 8 of 8 form a complete code, all within the
    /// 10-bit root, so no subtables are built. A Build error here fails type initialization.
    /// </summary>
    private static uint[] BuildFixedLit()
    {
        var lengths = new byte[288];
        for (var i = 0; i < 288; i++)
        {
            lengths[i] = (byte)(i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8);
        }
        var table = new uint[LitTableSize];
        var error = Build(lengths, LitSymbols, LitRootBits, table, allowIncomplete: false);
        if (error is not null)
        {
            throw new InvalidOperationException(error);
        }
        return table;
    }

    /// <summary>
    /// All 32 symbols get 5-bit codes, a complete code; each entry repeats eight times in the 8-bit
    /// root.
    /// </summary>
    private static uint[] BuildFixedDist()
    {
        var lengths = new byte[32];
        Array.Fill(lengths, (byte)5);
        var table = new uint[DistTableSize];
        var error = Build(lengths, DistSymbols, DistRootBits, table, allowIncomplete: false);
        if (error is not null)
        {
            throw new InvalidOperationException(error);
        }
        return table;
    }

    /// <summary>
    /// Must stay above FixedLit and FixedDist, which read these arrays during static
    /// initialization.
    /// </summary>
    public static readonly uint[] LitSymbols = BuildLitSymbols();
    public static readonly uint[] DistSymbols = BuildDistSymbols();
    public static readonly uint[] ClenSymbols = BuildIdentity(19);

    public static readonly uint[] FixedLit = BuildFixedLit();
    public static readonly uint[] FixedDist = BuildFixedDist();
}
