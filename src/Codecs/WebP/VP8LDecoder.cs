/*
 * Decodes a WebP lossless (VP8L) bitstream into packed ARGB rows. The stream is read least
 * significant bit first. An image stream holds up to four transforms (predictor, color,
 * subtract-green, color indexing), an optional color cache, an optional meta prefix-code image that
 * picks one group of five prefix codes per tile, the groups themselves, and then the entropy-coded
 * pixels: literals, LZ77 backward references and color cache hits. The pixels are decoded whole,
 * the transforms are undone in reverse order, and the rows go to the sink top to bottom. The
 * static pixel helpers are shared with the predictor kernels.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Lossless bitstream decoder.</summary>
internal sealed class VP8LDecoder : IDisposable
{
    private const int Signature = 0x2F;
    private const int NumLiteralCodes = 256;
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;
    private const int CodeLengthCodes = 19;

    private static readonly byte[] CodeLengthOrder = { 17, 18, 0, 1, 2, 3, 4, 5, 16, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

    // Distance codes 1..120 name a nearby pixel as (dx, dy); the distance is dy * width + dx.
    private static readonly sbyte[] DistanceMap =
    {
        0, 1, 1, 0, 1, 1, -1, 1, 0, 2, 2, 0, 1, 2, -1, 2, 2, 1, -2, 1, 2, 2, -2, 2, 0, 3, 3, 0, 1, 3, -1, 3,
        3, 1, -3, 1, 2, 3, -2, 3, 3, 2, -3, 2, 0, 4, 4, 0, 1, 4, -1, 4, 4, 1, -4, 1, 3, 3, -3, 3, 2, 4,
        -2, 4, 4, 2, -4, 2, 0, 5, 3, 4, -3, 4, 4, 3, -4, 3, 5, 0, 1, 5, -1, 5, 5, 1, -5, 1, 2, 5, -2, 5,
        5, 2, -5, 2, 4, 4, -4, 4, 3, 5, -3, 5, 5, 3, -5, 3, 0, 6, 6, 0, 1, 6, -1, 6, 6, 1, -6, 1, 2, 6,
        -2, 6, 6, 2, -6, 2, 4, 5, -4, 5, 5, 4, -5, 4, 3, 6, -3, 6, 6, 3, -6, 3, 0, 7, 7, 0, 1, 7, -1, 7,
        5, 5, -5, 5, 7, 1, -7, 1, 4, 6, -4, 6, 6, 4, -6, 4, 2, 7, -2, 7, 7, 2, -7, 2, 3, 7, -3, 7, 7, 3,
        -7, 3, 5, 6, -5, 6, 6, 5, -6, 5, 8, 0, 4, 7, -4, 7, 7, 4, -7, 4, 8, 1, 8, 2, 6, 6, -6, 6, 8, 3,
        5, 7, -5, 7, 7, 5, -7, 5, 8, 4, 6, 7, -6, 7, 7, 6, -7, 6, 8, 5, 7, 7, -7, 7, 8, 6, 8, 7,
    };

    private readonly byte[] _data;
    private readonly int _end;
    private readonly ImageLimits _limits;
    private readonly CancellationToken _token;
    private int _pos;
    private ulong _bits;
    private int _bitCount;
    // Prefix-code lookup tables of every group, as built by HuffmanTable.Build.
    private uint[] _arena = new uint[1 << 12];
    private int _arenaUsed;
    private uint[]? _pixels;

    public VP8LDecoder(byte[] data, int offset, int length, ImageLimits limits, CancellationToken token)
    {
        _data = data;
        _pos = offset;
        _end = offset + length;
        _limits = limits;
        _token = token;
    }

    public void Dispose()
    {
        if (_pixels != null)
        {
            Pools<uint>.Pool.Return(_pixels);
            _pixels = null;
        }
    }

    /// <summary>Reads the five-byte header: signature, 14-bit width-1, 14-bit height-1, alpha flag, 3-bit version 0.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> header, out int width, out int height, out bool hasAlpha)
    {
        width = height = 0;
        hasAlpha = false;
        if (header.Length < 5 || header[0] != Signature) return false;
        uint v = (uint)(header[1] | header[2] << 8 | header[3] << 16 | header[4] << 24);
        width = (int)(v & 0x3FFF) + 1;
        height = (int)((v >> 14) & 0x3FFF) + 1;
        hasAlpha = ((v >> 28) & 1) != 0;
        return (v >> 29) == 0;
    }

    /// <summary>Decodes a stream that starts with the VP8L header.</summary>
    public void DecodeWithHeader(IArgbRowSink sink, out int width, out int height)
    {
        if (_end - _pos < 5 || !TryReadHeader(_data.AsSpan(_pos, 5), out width, out height, out _))
            throw new ImageFormatException("Invalid VP8L header.");
        _pos += 5;
        _limits.CheckFrame(width, height);
        DecodeHeaderless(width, height, sink);
    }

    /// <summary>Decodes an image stream without header whose size is known, as in the alpha chunk.</summary>
    public void DecodeHeaderless(int width, int height, IArgbRowSink sink)
    {
        _pixels = Pools<uint>.Pool.Rent(checked(width * height));
        var transforms = new List<Transform>(4);
        int xsize = width;
        // Each transform type may appear once.
        int seen = 0;
        while (ReadBits(1) != 0)
        {
            int type = (int)ReadBits(2);
            if ((seen & (1 << type)) != 0) throw new ImageFormatException("A VP8L transform is repeated.");
            seen |= 1 << type;
            var t = new Transform { Type = type, XSize = xsize };
            switch (type)
            {
                case 0:
                case 1:
                    t.Bits = (int)ReadBits(3) + 2;
                    t.Data = DecodeSubImage(DivRoundUp(xsize, t.Bits), DivRoundUp(height, t.Bits));
                    break;
                case 3:
                    int numColors = (int)ReadBits(8) + 1;
                    t.Bits = numColors > 16 ? 0 : numColors > 4 ? 1 : numColors > 2 ? 2 : 3;
                    var colors = DecodeSubImage(numColors, 1);
                    // The palette is delta coded; indices past it read as transparent black.
                    t.Data = new uint[256];
                    t.Data[0] = colors[0];
                    for (int i = 1; i < numColors; i++) t.Data[i] = AddPixels(colors[i], t.Data[i - 1]);
                    xsize = DivRoundUp(xsize, t.Bits);
                    break;
            }
            transforms.Add(t);
        }

        DecodeImageData(_pixels, xsize, height, true);

        for (int i = transforms.Count - 1; i >= 0; i--)
        {
            var t = transforms[i];
            switch (t.Type)
            {
                case 0: InversePredictor(t, _pixels, height); break;
                case 1: InverseColor(t, _pixels, height); break;
                case 2: AddGreen(_pixels, t.XSize * height); break;
                default: InverseIndexing(t, _pixels, height); break;
            }
        }

        for (int y = 0; y < height; y++)
        {
            _token.ThrowIfCancellationRequested();
            sink.WriteRow(y, _pixels.AsSpan(y * width, width));
        }
    }

    private sealed class Transform
    {
        public int Type;
        public int Bits;
        public int XSize;
        public uint[] Data = Array.Empty<uint>();
    }

    private static int DivRoundUp(int size, int bits) => (size + (1 << bits) - 1) >> bits;

    private uint[] DecodeSubImage(int w, int h)
    {
        var a = new uint[w * h];
        DecodeImageData(a, w, h, false);
        return a;
    }

    /// <summary>Reads color cache, meta codes and groups, then the entropy-coded pixels of a w x h image.</summary>
    private void DecodeImageData(uint[] dst, int w, int h, bool level0)
    {
        int cacheBits = 0;
        if (ReadBits(1) != 0)
        {
            cacheBits = (int)ReadBits(4);
            if (cacheBits < 1 || cacheBits > 11) throw new ImageFormatException("Invalid VP8L color cache size.");
        }

        int metaBits = 0, metaW = 0;
        uint[]? meta = null;
        int numGroups = 1;
        if (level0 && ReadBits(1) != 0)
        {
            metaBits = (int)ReadBits(3) + 2;
            metaW = DivRoundUp(w, metaBits);
            meta = DecodeSubImage(metaW, DivRoundUp(h, metaBits));
            for (int i = 0; i < meta.Length; i++)
            {
                meta[i] = (meta[i] >> 8) & 0xFFFF;
                numGroups = Math.Max(numGroups, (int)meta[i] + 1);
            }
        }

        // Each group holds the table offsets of its green, red, blue, alpha and distance codes.
        int cacheSize = cacheBits > 0 ? 1 << cacheBits : 0;
        int[] alphabet = { NumLiteralCodes + NumLengthCodes + cacheSize, 256, 256, 256, NumDistanceCodes };
        var groups = new int[numGroups * 5];
        int arenaStart = _arenaUsed;
        for (int g = 0; g < numGroups; g++)
        {
            for (int k = 0; k < 5; k++) groups[g * 5 + k] = ReadCode(alphabet[k]);
        }

        var cache = cacheSize > 0 ? new uint[cacheSize] : null;
        int total = w * h;
        int pos = 0, x = 0, y = 0;
        int gb = 0;
        while (pos < total)
        {
            if (meta != null && (x & ((1 << metaBits) - 1)) == 0)
                gb = (int)meta[(y >> metaBits) * metaW + (x >> metaBits)] * 5;
            else if (meta == null) gb = 0;
            int code = ReadSymbol(groups[gb]);
            if (code < NumLiteralCodes)
            {
                uint r = (uint)ReadSymbol(groups[gb + 1]);
                uint b = (uint)ReadSymbol(groups[gb + 2]);
                uint a = (uint)ReadSymbol(groups[gb + 3]);
                uint p = a << 24 | r << 16 | (uint)code << 8 | b;
                dst[pos++] = p;
                if (cache != null) cache[(0x1E35A7BDu * p) >> (32 - cacheBits)] = p;
                if (++x == w) { x = 0; y++; if (level0) _token.ThrowIfCancellationRequested(); }
            }
            else if (code < NumLiteralCodes + NumLengthCodes)
            {
                int length = PrefixValue(code - NumLiteralCodes);
                int distCode = PrefixValue(ReadSymbol(groups[gb + 4]));
                int dist;
                if (distCode > 120)
                {
                    dist = distCode - 120;
                }
                else
                {
                    dist = DistanceMap[(distCode - 1) * 2] + DistanceMap[(distCode - 1) * 2 + 1] * w;
                    if (dist < 1) dist = 1;
                }
                if (dist > pos || length > total - pos) throw new ImageFormatException("Invalid VP8L backward reference.");
                for (int i = 0; i < length; i++)
                {
                    uint p = dst[pos - dist];
                    dst[pos++] = p;
                    if (cache != null) cache[(0x1E35A7BDu * p) >> (32 - cacheBits)] = p;
                }
                x += length;
                while (x >= w) { x -= w; y++; }
                // The group can change inside a copy, so it is looked up again on the next pixel.
                if (meta != null)
                    gb = (int)meta[Math.Min(y >> metaBits, (h - 1) >> metaBits) * metaW + (x >> metaBits)] * 5;
            }
            else
            {
                if (cache == null) throw new ImageFormatException("Invalid VP8L color cache code.");
                uint p = cache[code - NumLiteralCodes - NumLengthCodes];
                dst[pos++] = p;
                if (++x == w) { x = 0; y++; }
            }
        }

        // The tables of this image are no longer needed once its pixels are read.
        _arenaUsed = arenaStart;
    }

    /// <summary>Length and distance prefix codes: symbols 0–3 are the values 1–4, later ones add extra bits.</summary>
    private int PrefixValue(int symbol)
    {
        if (symbol < 4) return symbol + 1;
        int extra = (symbol - 2) >> 1;
        int offset = (2 + (symbol & 1)) << extra;
        return offset + (int)ReadBits(extra) + 1;
    }

    /// <summary>Reads one prefix code of the given alphabet and builds its table; returns the table's offset in the arena.</summary>
    private int ReadCode(int alphabetSize)
    {
        var lengths = new byte[alphabetSize];
        if (ReadBits(1) != 0)
        {
            // Simple code: one or two symbols, the first of 1 or 8 bits, the second of 8 bits.
            int num = (int)ReadBits(1) + 1;
            int s0 = (int)ReadBits(ReadBits(1) == 0 ? 1 : 8);
            if (s0 >= alphabetSize) throw new ImageFormatException("Invalid VP8L prefix code.");
            lengths[s0] = 1;
            if (num == 2)
            {
                int s1 = (int)ReadBits(8);
                if (s1 >= alphabetSize) throw new ImageFormatException("Invalid VP8L prefix code.");
                lengths[s1] = 1;
            }
        }
        else
        {
            var clLengths = new byte[CodeLengthCodes];
            int numCl = (int)ReadBits(4) + 4;
            for (int i = 0; i < numCl; i++) clLengths[CodeLengthOrder[i]] = (byte)ReadBits(3);
            int clTable = BuildTable(clLengths);

            int maxSymbol = alphabetSize;
            if (ReadBits(1) != 0)
            {
                int nbits = 2 + 2 * (int)ReadBits(3);
                maxSymbol = 2 + (int)ReadBits(nbits);
                if (maxSymbol > alphabetSize) throw new ImageFormatException("Invalid VP8L prefix code.");
            }

            int symbol = 0;
            int prev = 8;
            while (symbol < alphabetSize)
            {
                if (maxSymbol-- == 0) break;
                int cl = ReadSymbol(clTable);
                if (cl < 16)
                {
                    lengths[symbol++] = (byte)cl;
                    if (cl != 0) prev = cl;
                    continue;
                }
                int repeat = cl == 16 ? 3 + (int)ReadBits(2) : cl == 17 ? 3 + (int)ReadBits(3) : 11 + (int)ReadBits(7);
                if (symbol + repeat > alphabetSize) throw new ImageFormatException("Invalid VP8L prefix code.");
                byte value = cl == 16 ? (byte)prev : (byte)0;
                for (int i = 0; i < repeat; i++) lengths[symbol++] = value;
            }
            // The code-length table is only needed while the lengths are read.
            _arenaUsed = clTable;
        }

        return BuildTable(lengths);
    }

    private int BuildTable(ReadOnlySpan<byte> lengths)
    {
        int at = _arenaUsed;
        int size = HuffmanTable.Build(lengths, ref _arena, at);
        if (size == 0) throw new ImageFormatException("Invalid VP8L prefix code.");
        _arenaUsed = at + size;
        return at;
    }

    /// <summary>Decodes one symbol through the root table and, for long codes, its subtable.</summary>
    private int ReadSymbol(int table)
    {
        Fill();
        uint v = (uint)_bits;
        int root = table + (int)(v & ((1u << HuffmanTable.RootBits) - 1));
        uint e = _arena[root];
        int n = (int)(e >> 16);
        if (n > HuffmanTable.RootBits)
        {
            Skip(HuffmanTable.RootBits);
            v >>= HuffmanTable.RootBits;
            e = _arena[root + (int)(e & 0xFFFF) + (int)(v & ((1u << (n - HuffmanTable.RootBits)) - 1))];
            n = (int)(e >> 16);
        }
        Skip(n);
        return (int)(e & 0xFFFF);
    }

    private void Fill()
    {
        while (_bitCount <= 56 && _pos < _end)
        {
            _bits |= (ulong)_data[_pos++] << _bitCount;
            _bitCount += 8;
        }
    }

    private void Skip(int n)
    {
        if (n > _bitCount) throw new ImageFormatException("The VP8L stream is truncated.");
        _bits >>= n;
        _bitCount -= n;
    }

    private uint ReadBits(int n)
    {
        if (n == 0) return 0;
        if (_bitCount < n) Fill();
        uint v = (uint)(_bits & ((1UL << n) - 1));
        Skip(n);
        return v;
    }

    private static uint AddPixels(uint a, uint b)
    {
        uint ag = (a & 0xFF00FF00u) + (b & 0xFF00FF00u);
        uint rb = (a & 0x00FF00FFu) + (b & 0x00FF00FFu);
        return (ag & 0xFF00FF00u) | (rb & 0x00FF00FFu);
    }

    private static void AddGreen(uint[] p, int count)
    {
        for (int i = 0; i < count; i++)
        {
            uint g = (p[i] >> 8) & 0xFF;
            uint rb = (p[i] & 0x00FF00FFu) + (g << 16 | g);
            p[i] = (p[i] & 0xFF00FF00u) | (rb & 0x00FF00FFu);
        }
    }

    private static void InversePredictor(Transform t, uint[] p, int height)
    {
        int w = t.XSize;
        int tilesW = DivRoundUp(w, t.Bits);
        // The top-left pixel is predicted by black, the rest of row 0 by L, column 0 by T.
        p[0] = AddPixels(p[0], 0xFF000000u);
        for (int x = 1; x < w; x++) p[x] = AddPixels(p[x], p[x - 1]);
        for (int y = 1; y < height; y++)
        {
            int row = y * w;
            p[row] = AddPixels(p[row], p[row - w]);
            int tileRow = (y >> t.Bits) * tilesW;
            for (int x = 1; x < w; x++)
            {
                int i = row + x;
                int mode = (int)(t.Data[tileRow + (x >> t.Bits)] >> 8) & 0xF;
                // For the last column the top-right pixel is the first of the current row, which
                // sits right after the top pixel in memory.
                p[i] = AddPixels(p[i], Predict(mode, p[i - 1], p[i - w], p[i - w - 1], p[i - w + 1]));
            }
        }
    }

    private static uint Predict(int mode, uint l, uint t, uint tl, uint tr) => Kernels.WebPPredictKernels.Predict(mode, l, t, tl, tr);

    private static void InverseColor(Transform t, uint[] p, int height)
    {
        int w = t.XSize;
        int tilesW = DivRoundUp(w, t.Bits);
        for (int y = 0; y < height; y++)
        {
            int tileRow = (y >> t.Bits) * tilesW;
            for (int x = 0; x < w; x++)
            {
                uint e = t.Data[tileRow + (x >> t.Bits)];
                sbyte g2r = (sbyte)e, g2b = (sbyte)(e >> 8), r2b = (sbyte)(e >> 16);
                int i = y * w + x;
                uint argb = p[i];
                sbyte green = (sbyte)(argb >> 8);
                int red = (int)(argb >> 16) & 0xFF;
                int blue = (int)argb & 0xFF;
                red = (red + ((g2r * green) >> 5)) & 0xFF;
                blue = (blue + ((g2b * green) >> 5)) & 0xFF;
                blue = (blue + ((r2b * (sbyte)red) >> 5)) & 0xFF;
                p[i] = (argb & 0xFF00FF00u) | (uint)red << 16 | (uint)blue;
            }
        }
    }

    /// <summary>Expands packed palette indices, working from the end so the packed rows are not overwritten before they are read.</summary>
    private static void InverseIndexing(Transform t, uint[] p, int height)
    {
        int w = t.XSize;
        int packedW = DivRoundUp(w, t.Bits);
        int bitsPerPixel = 8 >> t.Bits;
        int perPixel = (1 << t.Bits) - 1;
        uint mask = (1u << bitsPerPixel) - 1;
        for (int y = height - 1; y >= 0; y--)
        {
            for (int x = w - 1; x >= 0; x--)
            {
                uint packed = (p[y * packedW + (x >> t.Bits)] >> 8) & 0xFF;
                int index = (int)((packed >> ((x & perPixel) * bitsPerPixel)) & mask);
                p[y * w + x] = t.Data[index];
            }
        }
    }

    /// <summary>Averages two pixels channel by channel, rounding down.</summary>
    public static uint Average2(uint a, uint b) => (((a ^ b) & 0xFEFEFEFEu) >> 1) + (a & b);

    /// <summary>Picks L or T, whichever is nearer in Manhattan distance to the estimate L + T - TL.</summary>
    public static uint Select(uint l, uint t, uint tl)
    {
        // pl is the distance of the estimate from L, summed as |T - TL| over the channels.
        int pl = Sad(t, tl);
        int pt = Sad(l, tl);
        return pl < pt ? l : t;
    }

    private static int Sad(uint a, uint b)
    {
        int s = 0;
        for (int shift = 0; shift < 32; shift += 8)
            s += Math.Abs((int)((a >> shift) & 0xFF) - (int)((b >> shift) & 0xFF));
        return s;
    }

    /// <summary>Per channel, clamps a + b - c to 0..255.</summary>
    public static uint ClampAddSubtractFull(uint a, uint b, uint c)
    {
        uint r = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int v = (int)((a >> shift) & 0xFF) + (int)((b >> shift) & 0xFF) - (int)((c >> shift) & 0xFF);
            r |= (uint)Math.Clamp(v, 0, 255) << shift;
        }
        return r;
    }

    /// <summary>Per channel, clamps a + (a - b) / 2 to 0..255.</summary>
    public static uint ClampAddSubtractHalf(uint a, uint b)
    {
        uint r = 0;
        for (int shift = 0; shift < 32; shift += 8)
        {
            int ca = (int)((a >> shift) & 0xFF);
            int v = ca + (ca - (int)((b >> shift) & 0xFF)) / 2;
            r |= (uint)Math.Clamp(v, 0, 255) << shift;
        }
        return r;
    }
}
