/*
 * Builds canonical Huffman decoding tables from lists of lines and decodes values from a bit
 * stream with them. A table comes from one of three sources: the fifteen built-in line sets
 * (created on first request through Standard), a plain list of code lengths, or a code-table
 * segment read by Parse. All three go through the private constructor, which assigns codes to
 * lines by prefix length. Decode then reads one bit at a time until the code so far falls inside
 * one length's block of codes, and then reads that line's offset bits.
 */
namespace OneImage.Codecs.Jbig2;

// A JBIG2 canonical Huffman table (Annex B). Lines pair a prefix length with a value range;
// codes are assigned canonically in line order within each prefix length.
internal sealed class Jbig2HuffmanTable
{
    /// <summary>
    /// Normal and upper lines add the offset bits to their low value, the lower line subtracts
    /// them, and the out-of-band line reads no offset and reports out-of-band.
    /// </summary>
    private const int KindNormal = 0, KindLower = 1, KindUpper = 2, KindOob = 3;
    private readonly int[] _kind, _rangeLength;
    private readonly long[] _rangeLow;
    private readonly int _maxLength;
    /// <summary>
    /// _firstCode[L] is the first canonical code of length L, _count[L] is how many lines use
    /// length L, and _firstIndex[L] is where those lines start in _order. Index 0 is never a valid
    /// length.
    /// </summary>
    private readonly ulong[] _firstCode;
    private readonly int[] _count, _firstIndex;
    private readonly int[] _order; // line indices sorted by (length, line index)

    private Jbig2HuffmanTable(List<(int Length, int RangeLength, long RangeLow, int Kind)> lines)
    {
        int n = lines.Count;
        _kind = new int[n];
        _rangeLength = new int[n];
        _rangeLow = new long[n];
        var lengths = new int[n];
        int maxLength = 0;
        for (int i = 0; i < n; i++)
        {
            (lengths[i], _rangeLength[i], _rangeLow[i], _kind[i]) = lines[i];
            maxLength = Math.Max(maxLength, lengths[i]);
            if (_kind[i] == KindOob)
            {
                HasOutOfBand = true;
            }
        }
        _maxLength = maxLength;
        // Sized maxLength + 2 so the loop below can read _count[length - 1] at length 1 and can
        // index every length up to maxLength.
        _firstCode = new ulong[maxLength + 2];
        _count = new int[maxLength + 2];
        _firstIndex = new int[maxLength + 2];
        _order = new int[n];
        for (int i = 0; i < n; i++)
        {
            // Lines with prefix length 0 get no code, so Decode can never return them.
            if (lengths[i] > 0)
            {
                _count[lengths[i]]++;
            }
        }
        int index = 0;
        ulong code = 0;
        for (int length = 1; length <= maxLength; length++)
        {
            // The first code of a length is one past the last code of the previous length, shifted
            // left. Example with lengths 1,2,3,4,5,6,6 (the second standard set): length 1 starts
            // at 0, length 2 at (0+1)<<1 = 2 (binary 10), length 3 at 6 (110), length 4 at 14,
            // length 5 at 30, and the two length-6 lines get 62 and 63.
            code = (code + (ulong)_count[length - 1]) << 1;
            _firstCode[length] = code;
            _firstIndex[length] = index;
            // If the codes of this length would run past the 2^length possible bit patterns, no
            // prefix-free code exists, so the table is rejected. For example, three lines of
            // length 1 give 0 + 3 > 2.
            if (code + (ulong)_count[length] > (1UL << length))
            {
                throw new ImageFormatException("A JBIG2 Huffman table has more codes than its prefix lengths allow.");
            }
            // Lines that share a length get consecutive codes in line order.
            for (int i = 0; i < n; i++)
            {
                if (lengths[i] == length)
                {
                    _order[index++] = i;
                }
            }
        }
    }

    // Whether the table can produce out-of-band codes (needed by the symbol dictionary).
    public bool HasOutOfBand { get; private set; }

    /// <summary>
    /// number is 1-based, so Standard(1) returns entry 0, and a number outside 1 to 15 indexes past
    /// the array. Each Lazy builds its table on first use and then returns the same instance.
    /// </summary>
    public static Jbig2HuffmanTable Standard(int number)
    {
        return s_standard[number - 1].Value;
    }

    // A custom table built from the code lengths of a grid of values.
    public static Jbig2HuffmanTable FromCodeLengths(ReadOnlySpan<int> lengths)
    {
        // Line i decodes to i itself, because its range length is 0 and its low value is i.
        var lines = new List<(int, int, long, int)>(lengths.Length);
        for (int i = 0; i < lengths.Length; i++)
        {
            lines.Add((lengths[i], 0, i, KindNormal));
        }
        return new Jbig2HuffmanTable(lines);
    }

    public static Jbig2HuffmanTable Parse(byte[] data, int start, int end, int maxLines)
    {
        var r = new Jbig2BitReader(data, start, end);
        // In the flags byte, bit 0 means an out-of-band line follows, bits 1–3 hold the prefix
        // field width minus one, bits 4–6 hold the range field width minus one, and bit 7 must be
        // clear. Example: 0x35 gives out-of-band, 3-bit prefix fields and 4-bit range fields.
        uint flags = r.ReadBits(8);
        bool hasOutOfBand = (flags & 1) != 0;
        int preLength = (int)(((flags >> 1) & 7) + 1);
        int rangeLength = (int)(((flags >> 4) & 7) + 1);
        if ((flags & 0x80) != 0)
        {
            throw new ImageFormatException("A JBIG2 code table has reserved flag bits set.");
        }
        // The bounds are read as signed 32-bit values and then widened to long, so a bound whose
        // top bit is set becomes negative.
        long lowest = unchecked((int)r.ReadBits(32));
        long highest = unchecked((int)r.ReadBits(32));
        var lines = new List<(int, int, long, int)>();
        long value = lowest;
        // Each line covers 2^range values, starting where the previous line ended, and lines are
        // read until the span reaches highest. Example: with lowest 0, highest 10 and every range
        // 2, lines start at 0, 4 and 8, and the loop stops once value reaches 12. If lowest is not
        // below highest, no normal lines are read.
        while (value < highest)
        {
            int length = (int)r.ReadBits(preLength);
            int range = (int)r.ReadBits(rangeLength);
            // A range field can be up to 8 bits wide, so ranges above 32 are refused. This keeps
            // each offset within 32 bits and limits each step of value to 2^32.
            if (range > 32)
            {
                throw new ImageFormatException("A JBIG2 code table line has an offset longer than 32 bits.");
            }
            if (lines.Count >= maxLines)
            {
                throw new ImageLimitException("A JBIG2 code table has more lines than the limit allows.");
            }
            lines.Add((length, range, value, KindNormal));
            value += 1L << range;
        }
        // The lower and upper lines read only a prefix length and always take a 32-bit offset. The
        // lower line's low value is lowest - 1, and Decode subtracts the offset from it, so this
        // line covers values below lowest. The upper line starts at highest.
        lines.Add(((int)r.ReadBits(preLength), 32, lowest - 1, KindLower));
        lines.Add(((int)r.ReadBits(preLength), 32, highest, KindUpper));
        if (hasOutOfBand)
        {
            lines.Add(((int)r.ReadBits(preLength), 0, 0, KindOob));
        }
        return new Jbig2HuffmanTable(lines);
    }

    // Decodes one value. Returns false for the out-of-band value.
    public bool Decode(Jbig2BitReader r, out int value)
    {
        ulong code = 0;
        for (int length = 1; length <= _maxLength; length++)
        {
            // The code is built most significant bit first. Because the codes are prefix-free, the
            // first length whose block holds the code is the only possible match.
            code = (code << 1) | (uint)r.ReadBit();
            int count = _count[length];
            if (count > 0 && code >= _firstCode[length] && code - _firstCode[length] < (ulong)count)
            {
                int line = _order[_firstIndex[length] + (int)(code - _firstCode[length])];
                int kind = _kind[line];
                if (kind == KindOob)
                {
                    value = 0;
                    return false;
                }
                // Lower and upper lines read 32 offset bits, normal lines read their own range
                // length, and a range of 0 reads nothing. Example: the upper line of the second
                // standard set has low value 75, so offset 5 gives 80. A lower line with low value
                // -257 and offset 3 gives -260.
                long extra = _rangeLength[line] == 0 ? 0 : r.ReadBits(_rangeLength[line]);
                long result = kind switch
                {
                    KindLower => _rangeLow[line] - extra,
                    KindUpper => _rangeLow[line] + extra,
                    _ => _rangeLow[line] + extra,
                };
                // A 32-bit offset added to or subtracted from the low value can leave the int
                // range. That case is reported as a format error rather than wrapping.
                if (result is > int.MaxValue or < int.MinValue)
                {
                    throw new ImageFormatException("A JBIG2 Huffman value is outside the 32-bit range.");
                }
                value = (int)result;
                return true;
            }
        }
        // Reached when no code up to the longest length matches, which includes a table where
        // every line has length 0.
        throw new ImageFormatException("Invalid JBIG2 Huffman code.");
    }

    private static Lazy<Jbig2HuffmanTable>[] BuildStandard()
    {
        // Entry k holds standard table k + 1. Each Std call lists the normal lines, then the lower
        // prefix, lower low value, upper prefix, upper low value and out-of-band prefix.
        var tables = new Lazy<Jbig2HuffmanTable>[15];
        // The fifteen standard tables as (prefix, range, low) lines.
        tables[0] = Std(new (int L, int R, long V)[]
        {
            (1, 4, 0), (2, 8, 16), (3, 16, 272),
        }, 0, 0, 3, 65808, 0);
        tables[1] = Std(new (int L, int R, long V)[]
        {
            (1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 3, 3), (5, 6, 11),
        }, 0, 0, 6, 75, 6);
        // The normal line of length 8 and the lower line of length 8 share a length. The normal
        // line gets the smaller code because the lower line is appended after it.
        tables[2] = Std(new (int L, int R, long V)[]
        {
            (8, 8, -256), (1, 0, 0), (2, 0, 1), (3, 0, 2), (4, 3, 3), (5, 6, 11),
        }, 8, -257, 7, 75, 6);
        tables[3] = Std(new (int L, int R, long V)[]
        {
            (1, 0, 1), (2, 0, 2), (3, 0, 3), (4, 3, 4), (5, 6, 12),
        }, 0, 0, 5, 76, 0);
        tables[4] = Std(new (int L, int R, long V)[]
        {
            (7, 8, -255), (1, 0, 1), (2, 0, 2), (3, 0, 3), (4, 3, 4), (5, 6, 12),
        }, 7, -256, 6, 76, 0);
        tables[5] = Std(new (int L, int R, long V)[]
        {
            (5, 10, -2048), (4, 9, -1024), (4, 8, -512), (4, 7, -256), (5, 6, -128), (5, 5, -64),
            (4, 5, -32), (2, 7, 0), (3, 7, 128), (3, 8, 256), (4, 9, 512), (4, 10, 1024),
        }, 6, -2049, 6, 2048, 0);
        tables[6] = Std(new (int L, int R, long V)[]
        {
            (4, 9, -1024), (3, 8, -512), (4, 7, -256), (5, 6, -128), (5, 5, -64), (4, 5, -32),
            (4, 5, 0), (5, 5, 32), (5, 6, 64), (4, 7, 128), (3, 8, 256), (3, 9, 512), (3, 10, 1024),
        }, 5, -1025, 5, 2048, 0);
        tables[7] = Std(new (int L, int R, long V)[]
        {
            (8, 3, -15), (9, 1, -7), (8, 1, -5), (9, 0, -3), (7, 0, -2), (4, 0, -1), (2, 1, 0),
            (5, 0, 2), (6, 0, 3), (3, 4, 4), (6, 1, 20), (4, 4, 22), (4, 5, 38), (5, 6, 70),
            (5, 7, 134), (6, 7, 262), (7, 8, 390), (6, 10, 646),
        }, 9, -16, 9, 1670, 2);
        tables[8] = Std(new (int L, int R, long V)[]
        {
            (8, 4, -31), (9, 2, -15), (8, 2, -11), (9, 1, -7), (7, 1, -5), (4, 1, -3), (3, 1, -1),
            (3, 1, 1), (5, 1, 3), (6, 1, 5), (3, 5, 7), (6, 2, 39), (4, 5, 43), (4, 6, 75),
            (5, 7, 139), (5, 8, 267), (6, 8, 523), (7, 9, 779), (6, 11, 1291),
        }, 9, -32, 9, 3339, 2);
        tables[9] = Std(new (int L, int R, long V)[]
        {
            (7, 4, -21), (8, 0, -5), (7, 0, -4), (5, 0, -3), (2, 2, -2), (5, 0, 2), (6, 0, 3),
            (7, 0, 4), (8, 0, 5), (2, 6, 6), (5, 5, 70), (6, 5, 102), (6, 6, 134), (6, 7, 198),
            (6, 8, 326), (6, 9, 582), (6, 10, 1094), (7, 11, 2118),
        }, 8, -22, 8, 4166, 2);
        tables[10] = Std(new (int L, int R, long V)[]
        {
            (1, 0, 1), (2, 1, 2), (4, 0, 4), (4, 1, 5), (5, 1, 7), (5, 2, 9), (6, 2, 13),
            (7, 2, 17), (7, 3, 21), (7, 4, 29), (7, 5, 45), (7, 6, 77),
        }, 0, 0, 7, 141, 0);
        tables[11] = Std(new (int L, int R, long V)[]
        {
            (1, 0, 1), (2, 0, 2), (3, 1, 3), (5, 0, 5), (5, 1, 6), (6, 1, 8), (7, 0, 10),
            (7, 1, 11), (7, 2, 13), (7, 3, 17), (7, 4, 25), (8, 5, 41),
        }, 0, 0, 8, 73, 0);
        tables[12] = Std(new (int L, int R, long V)[]
        {
            (1, 0, 1), (3, 0, 2), (4, 0, 3), (5, 0, 4), (4, 1, 5), (3, 3, 7), (6, 1, 15),
            (6, 2, 17), (6, 3, 21), (6, 4, 29), (6, 5, 45), (7, 6, 77),
        }, 0, 0, 7, 141, 0);
        // All five trailing arguments are 0, so this set has no lower, upper or out-of-band line
        // and decodes only -2 to 2.
        tables[13] = Std(new (int L, int R, long V)[]
        {
            (3, 0, -2), (3, 0, -1), (1, 0, 0), (3, 0, 1), (3, 0, 2),
        }, 0, 0, 0, 0, 0);
        tables[14] = Std(new (int L, int R, long V)[]
        {
            (7, 4, -24), (6, 2, -8), (5, 1, -4), (4, 0, -2), (3, 0, -1), (1, 0, 0), (3, 0, 1),
            (4, 0, 2), (5, 1, 3), (6, 2, 5), (7, 4, 9),
        }, 7, -25, 7, 25, 0);
        return tables;
    }

    /// <summary>
    /// A prefix of 0 leaves that line out. Lines are appended in the order normal, lower, upper,
    /// out-of-band, and this order decides which of two equal-length lines gets the smaller code.
    /// </summary>
    private static Lazy<Jbig2HuffmanTable> Std(
        (int L, int R, long V)[] normal,
        int lowerPrefix, int lowerValue, int upperPrefix, int upperValue, int oobPrefix)
    {
        return new(() =>
        {
            var lines = new List<(int, int, long, int)>();
            foreach (var line in normal)
            {
                lines.Add((line.L, line.R, line.V, KindNormal));
            }
            if (lowerPrefix > 0)
            {
                lines.Add((lowerPrefix, 32, lowerValue, KindLower));
            }
            if (upperPrefix > 0)
            {
                lines.Add((upperPrefix, 32, upperValue, KindUpper));
            }
            if (oobPrefix > 0)
            {
                lines.Add((oobPrefix, 0, 0, KindOob));
            }
            return new Jbig2HuffmanTable(lines);
        });
    }

    private static readonly Lazy<Jbig2HuffmanTable>[] s_standard = BuildStandard();
}
