/*
 * The CCITT fax decoders: Modified Huffman rows (TIFF compression 2), T.4 one- and two-dimensional
 * rows with EOL codes (compression 3) and T.6 rows (compression 4, which JBIG2 calls MMR). Each
 * row is kept as the list of its changing elements, the two-dimensional modes read the row above
 * the same way, and the rows are packed one bit a pixel with the leftmost pixel in bit 7 and
 * black as 1.
 */
namespace OneImage.Codecs.Tiff;

internal static class TiffCcitt
{
    private const string WhiteTerminating =
        "00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 "
        + "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 "
        + "0011000 00000010 00000011 00011010 00011011 00010010 00010011 00010100 00010101 00010110 00010111 "
        + "00101000 00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 00001011 01010010 "
        + "01010011 01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 "
        + "00110010 00110011 00110100";

    private const string WhiteMakeUp =
        "11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 "
        + "011010010 011010011 011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 "
        + "010011000 010011001 010011010 011000 010011011";

    private const string BlackTerminating =
        "0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 "
        + "000011000 0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 "
        + "00000101000 00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 "
        + "000001101001 000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 "
        + "000011010110 000011010111 000001101100 000001101101 000011011010 000011011011 000001010100 "
        + "000001010101 000001010110 000001010111 000001100100 000001100101 000001010010 000001010011 "
        + "000000100100 000000110111 000000111000 000000100111 000000101000 000001011000 000001011001 "
        + "000000101011 000000101100 000001011010 000001100110 000001100111";

    private const string BlackMakeUp =
        "0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 "
        + "0000001101100 0000001101101 0000001001010 0000001001011 0000001001100 0000001001101 0000001110010 "
        + "0000001110011 0000001110100 0000001110101 0000001110110 0000001110111 0000001010010 0000001010011 "
        + "0000001010100 0000001010101 0000001011010 0000001011011 0000001100100 0000001100101";

    /// <summary>Make-up codes for runs of 1792 to 2560, shared by both colours.</summary>
    private const string ExtendedMakeUp =
        "00000001000 00000001100 00000001101 000000010010 000000010011 000000010100 000000010101 "
        + "000000010110 000000010111 000000011100 000000011101 000000011110 000000011111";

    /// <summary>Run lengths by (code length &lt;&lt; 16) | code, one table a colour.</summary>
    private static readonly Dictionary<int, int> s_white = Build(WhiteTerminating, WhiteMakeUp);
    private static readonly Dictionary<int, int> s_black = Build(BlackTerminating, BlackMakeUp);

    private static Dictionary<int, int> Build(string terminating, string makeUp)
    {
        var table = new Dictionary<int, int>();
        void Add(string codes, int first, int step)
        {
            int run = first;
            foreach (string code in codes.Split(' '))
            {
                table.Add((code.Length << 16) | Convert.ToInt32(code, 2), run);
                run += step;
            }
        }

        Add(terminating, 0, 1);
        Add(makeUp, 64, 64);
        Add(ExtendedMakeUp, 1792, 64);
        return table;
    }

    private enum Mode { Pass, Horizontal, Vertical, EndOfLine }

    /// <summary>Decodes a TIFF strip or tile of the given CCITT compression into packed rows.</summary>
    public static void Decode(ReadOnlySpan<byte> input, int width, int rows, TiffCodec codec, int t4Options,
        Span<byte> raw, CancellationToken ct)
    {
        var reader = new BitReader(input);
        int stride = (width + 7) >> 3;
        var reference = new List<int>();
        var current = new List<int>();
        for (int y = 0; y < rows; y++)
        {
            ct.ThrowIfCancellationRequested();
            bool twoDimensional = codec == TiffCodec.CcittG4;
            if (codec == TiffCodec.CcittRle)
            {
                // Modified Huffman rows each start on a byte boundary.
                reader.Align();
            }
            else if (codec == TiffCodec.CcittG3)
            {
                reader.SkipEndOfLine();
                // With two-dimensional coding (option bit 0), a tag bit says how the row is coded.
                if ((t4Options & 1) != 0) twoDimensional = reader.ReadBit() == 0;
            }

            current.Clear();
            if (twoDimensional) DecodeRow2D(ref reader, width, reference, current);
            else DecodeRow1D(ref reader, width, current);
            Pack(current, width, raw.Slice(y * stride, stride));
            (reference, current) = (current, reference);
        }
    }

    /// <summary>
    /// Decodes T.6 rows for JBIG2's MMR regions into dst and returns the bytes used, an end-of-block
    /// code included, rounded up to a whole byte.
    /// </summary>
    public static int DecodeMmr(ReadOnlySpan<byte> data, int width, int height, byte[] dst, CancellationToken ct)
    {
        var reader = new BitReader(data);
        int stride = (width + 7) >> 3;
        var reference = new List<int>();
        var current = new List<int>();
        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            current.Clear();
            DecodeRow2D(ref reader, width, reference, current);
            Pack(current, width, dst.AsSpan(y * stride, stride));
            (reference, current) = (current, reference);
        }

        // The end-of-facsimile-block is two EOL codes.
        if (reader.Peek(24) == 0x001001) reader.Skip(24);
        return (reader.Position + 7) >> 3;
    }

    private static void DecodeRow1D(ref BitReader reader, int width, List<int> changes)
    {
        int a0 = 0;
        bool white = true;
        while (a0 < width)
        {
            a0 += ReadRun(ref reader, white);
            changes.Add(Math.Min(a0, width));
            white = !white;
        }
    }

    private static void DecodeRow2D(ref BitReader reader, int width, List<int> reference, List<int> changes)
    {
        int a0 = -1;
        bool white = true;
        while (a0 < width)
        {
            // b1 is the first change of the row above right of a0 to the colour opposite a0's;
            // changes at even indexes turn to black.
            int i = 0;
            while (i < reference.Count && (reference[i] <= a0 || (i & 1) != (white ? 0 : 1))) i++;
            int b1 = i < reference.Count ? reference[i] : width;
            int b2 = i + 1 < reference.Count ? reference[i + 1] : width;
            switch (ReadMode(ref reader, out int delta))
            {
                case Mode.Pass:
                    a0 = b2;
                    break;
                case Mode.Horizontal:
                    int start = Math.Max(a0, 0);
                    int a1 = start + ReadRun(ref reader, white);
                    int a2 = a1 + ReadRun(ref reader, !white);
                    changes.Add(Math.Min(a1, width));
                    changes.Add(Math.Min(a2, width));
                    a0 = a2;
                    break;
                case Mode.Vertical:
                    int a = b1 + delta;
                    if (a < Math.Max(a0, 0) || a > width)
                    {
                        throw new ImageFormatException("A CCITT vertical code points outside the row.");
                    }

                    changes.Add(a);
                    a0 = a;
                    white = !white;
                    break;
                default:
                    throw new ImageFormatException("A CCITT row ends before its last pixel.");
            }
        }
    }

    private static Mode ReadMode(ref BitReader reader, out int delta)
    {
        delta = 0;
        if (reader.ReadBit() == 1) return Mode.Vertical;
        int bits = reader.ReadBits(2);
        if (bits != 0)
        {
            // 011 and 010 are one to the right and left, 001 is horizontal.
            if (bits == 1) return Mode.Horizontal;
            delta = bits == 3 ? 1 : -1;
            return Mode.Vertical;
        }

        if (reader.ReadBit() == 1) return Mode.Pass;
        for (int shift = 2; shift <= 3; shift++)
        {
            if (reader.ReadBit() == 1)
            {
                // 000011 and 000010, then 0000011 and 0000010.
                delta = reader.ReadBit() == 1 ? shift : -shift;
                return Mode.Vertical;
            }
        }

        return Mode.EndOfLine;
    }

    private static int ReadRun(ref BitReader reader, bool white)
    {
        Dictionary<int, int> table = white ? s_white : s_black;
        int total = 0;
        while (true)
        {
            int code = 0, run = -1;
            for (int length = 1; length <= 13; length++)
            {
                code = (code << 1) | reader.ReadBit();
                if (table.TryGetValue((length << 16) | code, out run)) break;
                run = -1;
            }

            if (run < 0) throw new ImageFormatException("The CCITT data holds an invalid run code.");
            total += run;
            // A make-up code is followed by more codes, a terminating one ends the run.
            if (run < 64) return total;
        }
    }

    /// <summary>Writes the black spans between each pair of changes.</summary>
    private static void Pack(List<int> changes, int width, Span<byte> row)
    {
        row.Clear();
        for (int i = 0; i < changes.Count; i += 2)
        {
            int end = i + 1 < changes.Count ? changes[i + 1] : width;
            for (int x = changes[i]; x < end; x++) row[x >> 3] |= (byte)(0x80 >> (x & 7));
        }
    }

    private ref struct BitReader(ReadOnlySpan<byte> data)
    {
        private readonly ReadOnlySpan<byte> _data = data;

        public int Position { get; private set; }

        public int ReadBit()
        {
            if (Position >= _data.Length * 8) throw new ImageFormatException("The CCITT data is truncated.");
            int bit = (_data[Position >> 3] >> (7 - (Position & 7))) & 1;
            Position++;
            return bit;
        }

        public int ReadBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 1) | ReadBit();
            return value;
        }

        /// <summary>The next bits without reading them; bits past the end are 0.</summary>
        public readonly int Peek(int count)
        {
            int value = 0;
            for (int i = 0, p = Position; i < count; i++, p++)
            {
                value = (value << 1) | (p < _data.Length * 8 ? (_data[p >> 3] >> (7 - (p & 7))) & 1 : 0);
            }

            return value;
        }

        public void Skip(int count) => Position += count;

        public void Align() => Position = (Position + 7) & ~7;

        /// <summary>Skips an EOL code and the fill zeros before it, when the row starts with one.</summary>
        public void SkipEndOfLine()
        {
            int zeros = 0;
            while (Position + zeros < _data.Length * 8 && Peek(zeros + 1) == 0) zeros++;
            if (zeros >= 11 && Position + zeros < _data.Length * 8) Position += zeros + 1;
        }
    }
}
