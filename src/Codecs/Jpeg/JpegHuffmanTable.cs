/*
 * Holds one Huffman decode table built from a DHT segment: 16 per-length code counts (counts[0]
 * for 1-bit codes) and the symbol values in code order. The constructor assigns canonical codes
 * and builds a 9-bit lookup plus per-length limits for longer codes. Two 16-bit flat tables are
 * built only on first use: Look maps the next 16 bits to a code length and symbol, and Skip maps
 * them to the total bits and coefficient positions an AC symbol and its magnitude bits cover, for
 * blocks whose AC data is read but not kept. Entries hold the length in the high byte and the
 * symbol in the low byte; zero marks an invalid code.
 */
namespace OneImage.Codecs.Jpeg;

internal sealed class JpegHuffmanTable
{
    /// <summary>Bits looked up at once by the table built in the constructor.</summary>
    internal const int FastBits = 9;

    /// <summary>Code length in each 1..16 position, in code order.</summary>
    private readonly byte[] _sizes = new byte[256];
    private readonly ushort[] _codes = new ushort[256];
    private readonly byte[] _values = new byte[256];
    private readonly int _count;

    /// <summary>Index by the next FastBits bits; zero means a longer code or an invalid one.</summary>
    internal readonly ushort[] Fast = new ushort[1 << FastBits];

    /// <summary>
    /// The largest code of each length, or -1 when that length has no codes, and the offset that
    /// turns a code of that length into an index into the values.
    /// </summary>
    private readonly int[] _maxCode = new int[17];
    private readonly int[] _valOffset = new int[17];

    private ushort[]? _look;
    private ushort[]? _skip;

    public JpegHuffmanTable(ReadOnlySpan<byte> bits, ReadOnlySpan<byte> huffval)
    {
        var code = 0;
        var k = 0;
        for (var length = 1; length <= 16; length++)
        {
            int n = bits[length - 1];
            _valOffset[length] = k - code;
            for (var i = 0; i < n; i++)
            {
                _sizes[k] = (byte)length;
                _codes[k] = (ushort)code;
                _values[k] = huffval[k];
                k++;
                code++;
            }

            _maxCode[length] = n == 0 ? -1 : code - 1;
            // Canonical codes of one length must all fit in that many bits.
            if (code > 1 << length) throw new ImageFormatException("Invalid JPEG Huffman table.");
            code <<= 1;
        }

        _count = k;
        for (var i = 0; i < _count; i++)
        {
            int length = _sizes[i];
            if (length > FastBits) continue;
            // A code of length l fills every FastBits-bit index that starts with it.
            var first = _codes[i] << (FastBits - length);
            var span = 1 << (FastBits - length);
            var entry = (ushort)((length << 8) | _values[i]);
            Fast.AsSpan(first, span).Fill(entry);
        }
    }

    /// <summary>
    /// The flat 16-bit lookup, built on first read. The decoder uses it once built; until then it
    /// takes the FastBits lookup and the per-length limits.
    /// </summary>
    public ushort[] Look => _look ??= BuildFlat(false);

    /// <summary>The flat lookup if it has been built, otherwise null.</summary>
    internal ushort[]? BuiltLook => _look;

    /// <summary>
    /// The 16-bit skip table, built on first read. An entry's low byte is the code length plus the
    /// magnitude bits that follow, and its high byte the zigzag positions passed: run plus one for
    /// a coefficient, 16 for ZRL and 0 for end of block.
    /// </summary>
    public ushort[] Skip => _skip ??= BuildFlat(true);

    private ushort[] BuildFlat(bool skip)
    {
        var table = new ushort[1 << 16];
        for (var i = 0; i < _count; i++)
        {
            int length = _sizes[i];
            int symbol = _values[i];
            ushort entry;
            if (!skip)
            {
                entry = (ushort)((length << 8) | symbol);
            }
            else
            {
                int r = symbol >> 4, s = symbol & 15;
                // Size 0 is end of block, except run 15, which passes 16 zeros.
                var advance = s != 0 ? r + 1 : r == 15 ? 16 : 0;
                entry = (ushort)((advance << 8) | (length + s));
            }

            table.AsSpan(_codes[i] << (16 - length), 1 << (16 - length)).Fill(entry);
        }

        return table;
    }

    /// <summary>
    /// Decodes a code longer than FastBits from the next 16 bits; returns the length and symbol
    /// packed as in Fast, or zero when no code matches.
    /// </summary>
    internal int DecodeSlow(int peek16)
    {
        for (var length = FastBits + 1; length <= 16; length++)
        {
            var code = peek16 >> (16 - length);
            if (code <= _maxCode[length]) return (length << 8) | _values[_valOffset[length] + code];
        }

        return 0;
    }
}
