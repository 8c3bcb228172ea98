/*
 * Writes WebP lossless (VP8L) streams through VP8LBitWriter. EncodeArray writes the five-byte header
 * and an image of packed ARGB words; EncodePlane writes the headerless stream of an alpha plane,
 * carried in the green channel. Above effort 0 a colour image goes through the subtract-green and
 * predictor transforms; each 16x16 tile takes the predictor whose residual histograms
 * (WebPPredictKernels.ScoreTile) have the lowest entropy. The pixels are then coded with one group
 * of five canonical prefix codes, as literals or as LZ77 copies of the left pixel's or the upper
 * row's run, without colour cache or meta codes.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.WebP;

internal static class VP8LEncoder
{
    private const int Signature = 0x2F;
    private const int NumLiteralCodes = 256;
    private const int NumLengthCodes = 24;
    private const int NumDistanceCodes = 40;
    private const int MaxCodeBits = 15;
    private const int PredictorBits = 4;
    private const int MinCopy = 3;
    private const int MaxCopy = 4096;
    // Plane codes of the two copy distances: 1 is the pixel above (0, 1), 2 the pixel left (1, 0).
    private const int PlaneCodeUp = 1, PlaneCodeLeft = 2;

    public static byte[] EncodeArray(uint[] argb, int w, int h, bool hasAlpha, VP8LEncodeOptions options, CancellationToken token)
    {
        var bw = new VP8LBitWriter();
        bw.Put(Signature, 8);
        bw.Put((uint)(w - 1), 14);
        bw.Put((uint)(h - 1), 14);
        bw.Put(hasAlpha ? 1u : 0u, 1);
        bw.Put(0, 3);
        var pixels = argb.AsSpan(0, w * h).ToArray();
        if (options.Effort > 0)
        {
            SubtractGreen(pixels);
            bw.Put(1, 1);
            bw.Put(2, 2);
            WritePredictor(bw, pixels, w, h, token);
        }
        bw.Put(0, 1);
        WriteImageData(bw, pixels, w, h, true, token);
        return bw.Finish();
    }

    /// <summary>The headerless stream of a byte plane, each byte in the green channel, as the alpha chunk holds it.</summary>
    public static byte[] EncodePlane(byte[] plane, int w, int h, VP8LEncodeOptions options, CancellationToken token)
    {
        var pixels = new uint[w * h];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = 0xFF000000u | (uint)plane[i] << 8;
        var bw = new VP8LBitWriter();
        bw.Put(0, 1);
        WriteImageData(bw, pixels, w, h, true, token);
        return bw.Finish();
    }

    private static void SubtractGreen(uint[] p)
    {
        for (int i = 0; i < p.Length; i++)
        {
            uint g = (p[i] >> 8) & 0xFF;
            uint rb = (p[i] | 0xFF00FF00u) - (g << 16 | g);
            p[i] = (p[i] & 0xFF00FF00u) | (rb & 0x00FF00FFu);
        }
    }

    /// <summary>Chooses a mode per tile, writes the transform and its mode image, and turns the pixels into residuals.</summary>
    private static void WritePredictor(VP8LBitWriter bw, uint[] p, int w, int h, CancellationToken token)
    {
        int tilesW = (w + (1 << PredictorBits) - 1) >> PredictorBits;
        int tilesH = (h + (1 << PredictorBits) - 1) >> PredictorBits;
        var modes = new uint[tilesW * tilesH];
        var hist = new int[1024];
        for (int ty = 0; ty < tilesH; ty++)
        {
            token.ThrowIfCancellationRequested();
            for (int tx = 0; tx < tilesW; tx++)
            {
                int x0 = tx << PredictorBits, y0 = ty << PredictorBits;
                int x1 = Math.Min(w, x0 + (1 << PredictorBits)), y1 = Math.Min(h, y0 + (1 << PredictorBits));
                int best = 0;
                double bestCost = double.MaxValue;
                for (int mode = 0; mode <= (int)VP8LPredictorMode.HalfGradient; mode++)
                {
                    Array.Clear(hist);
                    WebPPredictKernels.ScoreTile(p, w, h, x0, y0, x1, y1, mode, hist);
                    double cost = Entropy(hist);
                    if (cost < bestCost) { bestCost = cost; best = mode; }
                }
                modes[ty * tilesW + tx] = 0xFF000000u | (uint)best << 8;
            }
        }
        bw.Put(1, 1);
        bw.Put(0, 2);
        bw.Put(PredictorBits - 2, 3);
        WriteImageData(bw, modes, tilesW, tilesH, false, token);

        // Residuals are taken against the untouched pixels, so rows are rewritten bottom up.
        for (int y = h - 1; y >= 0; y--)
        {
            int row = y * w;
            for (int x = w - 1; x >= 0; x--)
            {
                int i = row + x;
                uint pred;
                if (y == 0) pred = x == 0 ? 0xFF000000u : p[i - 1];
                else if (x == 0) pred = p[i - w];
                else
                {
                    int mode = (int)(modes[(y >> PredictorBits) * tilesW + (x >> PredictorBits)] >> 8) & 0xF;
                    // For the last column the top-right pixel is the first of the current row.
                    pred = WebPPredictKernels.Predict(mode, p[i - 1], p[i - w], p[i - w - 1], p[i - w + 1]);
                }
                p[i] = WebPPredictKernels.Residual(p[i], pred);
            }
        }
    }

    /// <summary>Sum over the four channel histograms of count * log2(total / count).</summary>
    private static double Entropy(int[] hist)
    {
        double bits = 0;
        for (int c = 0; c < 4; c++)
        {
            long total = 0;
            for (int i = 0; i < 256; i++) total += hist[c * 256 + i];
            if (total == 0) continue;
            for (int i = 0; i < 256; i++)
            {
                int n = hist[c * 256 + i];
                if (n > 0) bits += n * Math.Log2((double)total / n);
            }
        }
        return bits;
    }

    /// <summary>Codes an image without colour cache; the top-level image also says it has no meta codes.</summary>
    private static void WriteImageData(VP8LBitWriter bw, uint[] p, int w, int h, bool level0, CancellationToken token)
    {
        bw.Put(0, 1); // no colour cache
        if (level0) bw.Put(0, 1); // one group of codes

        // Tokens: a literal pixel, or a copy (length, plane distance code).
        var tokens = new List<(uint value, int length, int dist)>(p.Length / 2 + 1);
        var green = new uint[NumLiteralCodes + NumLengthCodes];
        var red = new uint[256];
        var blue = new uint[256];
        var alpha = new uint[256];
        var dist = new uint[NumDistanceCodes];
        int n = w * h;
        for (int i = 0; i < n;)
        {
            if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            int left = i >= 1 ? Run(p, i, 1) : 0;
            int up = i >= w ? Run(p, i, w) : 0;
            if (Math.Max(left, up) >= MinCopy)
            {
                bool useUp = up >= left;
                int len = useUp ? up : left;
                int code = useUp ? PlaneCodeUp : PlaneCodeLeft;
                tokens.Add((0, len, code));
                green[NumLiteralCodes + PrefixSymbol(len, out _, out _)]++;
                dist[PrefixSymbol(code, out _, out _)]++;
                i += len;
                continue;
            }
            uint v = p[i++];
            tokens.Add((v, 0, 0));
            green[(v >> 8) & 0xFF]++;
            red[(v >> 16) & 0xFF]++;
            blue[v & 0xFF]++;
            alpha[v >> 24]++;
        }

        var codes = new[]
        {
            HuffmanCode.Build(green, MaxCodeBits), HuffmanCode.Build(red, MaxCodeBits),
            HuffmanCode.Build(blue, MaxCodeBits), HuffmanCode.Build(alpha, MaxCodeBits),
            HuffmanCode.Build(dist, MaxCodeBits),
        };
        foreach (var c in codes) c.Store(bw);

        foreach (var (value, length, code) in tokens)
        {
            if (length == 0)
            {
                codes[0].WriteSymbol(bw, (int)(value >> 8) & 0xFF);
                codes[1].WriteSymbol(bw, (int)(value >> 16) & 0xFF);
                codes[2].WriteSymbol(bw, (int)value & 0xFF);
                codes[3].WriteSymbol(bw, (int)(value >> 24));
                continue;
            }
            int ls = PrefixSymbol(length, out int lBits, out int lExtra);
            codes[0].WriteSymbol(bw, NumLiteralCodes + ls);
            if (lBits > 0) bw.Put((uint)lExtra, lBits);
            int ds = PrefixSymbol(code, out int dBits, out int dExtra);
            codes[4].WriteSymbol(bw, ds);
            if (dBits > 0) bw.Put((uint)dExtra, dBits);
        }
    }

    /// <summary>How many pixels from <paramref name="i"/> on repeat the pixels <paramref name="d"/> back, up to the copy limit.</summary>
    private static int Run(uint[] p, int i, int d)
    {
        int max = Math.Min(MaxCopy, p.Length - i);
        int k = 0;
        while (k < max && p[i + k] == p[i + k - d]) k++;
        return k;
    }

    /// <summary>
    /// Prefix symbol of a length or distance code: 1-4 are symbols 0-3; above that the symbol holds
    /// the top two bits of value - 1 and the rest goes into extra bits.
    /// </summary>
    private static int PrefixSymbol(int value, out int extraBits, out int extra)
    {
        if (value <= 4) { extraBits = 0; extra = 0; return value - 1; }
        int x = value - 1;
        int hb = System.Numerics.BitOperations.Log2((uint)x);
        int second = (x >> (hb - 1)) & 1;
        extraBits = hb - 1;
        extra = x & ((1 << extraBits) - 1);
        return 2 * hb + second;
    }
}
