/*
 * Walks the quantized levels of one 4x4 block, in scan order, down the VP8 coefficient token tree
 * and hands every bit to a token sink: the statistics sinks count the branches per probability, the
 * writer sink codes them. The probability of a branch is found by block type, band of the scan
 * position and context (0 after a zero or at the start with no nonzero neighbour, 1 after a one, 2
 * after a larger value). End of block is coded after the last nonzero level unless that is the
 * sixteenth position, and never right after a zero.
 */
namespace OneImage.Codecs.WebP;

internal static class VP8Tokens
{
    /// <summary>Band of each scan position; the seventeenth entry serves the position past the end.</summary>
    private static readonly byte[] Bands = [0, 1, 2, 3, 6, 4, 5, 6, 6, 6, 6, 6, 6, 6, 6, 7, 0];

    /// <summary>Extra-bit probabilities of the categories 3 to 6, most significant bit first.</summary>
    private static readonly byte[][] Cats =
    [
        [173, 148, 140],
        [176, 155, 140, 135],
        [180, 157, 141, 134, 130],
        [254, 254, 243, 230, 196, 177, 153, 140, 133, 130, 129],
    ];

    /// <summary>Largest magnitude the token tree can code: category 6 base 67 plus 11 extra bits.</summary>
    private const int MaxLevel = 67 + 2047;

    /// <summary>
    /// Emits the tokens of scan positions first..15 of <paramref name="levels"/> and returns the
    /// scan index of the last nonzero level, or -1 when there is none.
    /// </summary>
    public static int EmitBlock<TSink>(ref TSink sink, ReadOnlySpan<short> levels, int type, int first, int ctx)
        where TSink : struct, ITokenSink
    {
        int last = -1;
        for (int i = 15; i >= first; i--)
        {
            if (levels[i] != 0) { last = i; break; }
        }
        int n = first;
        int p = Base(type, n, ctx);
        sink.Put(last >= n ? 1 : 0, p);
        if (last < n) return last;
        while (n < 16)
        {
            int level = levels[n++];
            int v = Math.Min(Math.Abs(level), MaxLevel);
            if (v == 0)
            {
                // A zero moves on in context 0 without an end-of-block check.
                sink.Put(0, p + 1);
                p = Base(type, n, 0);
                continue;
            }
            sink.Put(1, p + 1);
            if (v == 1)
            {
                sink.Put(0, p + 2);
                p = Base(type, n, 1);
            }
            else
            {
                sink.Put(1, p + 2);
                PutLarge(ref sink, v, p);
                p = Base(type, n, 2);
            }
            sink.PutFixed(level < 0 ? 1 : 0, 128);
            if (n == 16) break;
            sink.Put(last >= n ? 1 : 0, p);
            if (last < n) break;
        }
        return last;
    }

    private static int Base(int type, int n, int ctx) => ((type * 8 + Bands[n]) * 3 + ctx) * 11;

    /// <summary>Magnitudes 2 and up: 2, 3-4, 5-6 and 7-10 directly, then categories 3 to 6 with extra bits.</summary>
    private static void PutLarge<TSink>(ref TSink sink, int v, int p) where TSink : struct, ITokenSink
    {
        if (v <= 4)
        {
            sink.Put(0, p + 3);
            sink.Put(v == 2 ? 0 : 1, p + 4);
            if (v > 2) sink.Put(v - 3, p + 5);
            return;
        }
        sink.Put(1, p + 3);
        if (v <= 10)
        {
            sink.Put(0, p + 6);
            if (v <= 6)
            {
                sink.Put(0, p + 7);
                sink.PutFixed(v - 5, 159);
            }
            else
            {
                sink.Put(1, p + 7);
                sink.PutFixed((v - 7) >> 1, 165);
                sink.PutFixed((v - 7) & 1, 145);
            }
            return;
        }
        sink.Put(1, p + 6);
        // Categories start at 3 + (8 << cat): 11, 19, 35 and 67.
        int cat = v < 19 ? 0 : v < 35 ? 1 : v < 67 ? 2 : 3;
        sink.Put(cat >> 1, p + 8);
        sink.Put(cat & 1, p + 9 + (cat >> 1));
        int extra = v - (3 + (8 << cat));
        var tab = Cats[cat];
        for (int i = 0; i < tab.Length; i++)
            sink.PutFixed((extra >> (tab.Length - 1 - i)) & 1, tab[i]);
    }
}

/// <summary>Counts, per coefficient probability, how often a branch is taken and how often it is coded.</summary>
internal struct StatsSink : ITokenSink
{
    public int[] Ones;
    public int[] Total;

    public void Put(int bit, int probIndex)
    {
        Total[probIndex]++;
        Ones[probIndex] += bit;
    }

    public void PutFixed(int bit, int prob) { }
}

/// <summary>
/// Counts every token into one pair of arrays and, when the macroblock is coded (not skipped), into
/// a second pair; the stream writer later picks the pair that matches its skip-flag choice.
/// </summary>
internal struct DualStatsSink : ITokenSink
{
    private readonly int[] _ones, _total, _onesCoded, _totalCoded;
    private readonly bool _coded;

    public DualStatsSink(int[] ones, int[] total, int[] onesCoded, int[] totalCoded, bool coded)
    {
        _ones = ones;
        _total = total;
        _onesCoded = onesCoded;
        _totalCoded = totalCoded;
        _coded = coded;
    }

    public void Put(int bit, int probIndex)
    {
        _total[probIndex]++;
        _ones[probIndex] += bit;
        if (_coded)
        {
            _totalCoded[probIndex]++;
            _onesCoded[probIndex] += bit;
        }
    }

    public void PutFixed(int bit, int prob) { }
}

/// <summary>Codes the tokens into the token partition with the frame's chosen probabilities.</summary>
internal struct WriterSink : ITokenSink
{
    private readonly byte[] _probs;
    private readonly VP8BoolWriter _bw;

    public WriterSink(byte[] probs, VP8BoolWriter bw)
    {
        _probs = probs;
        _bw = bw;
    }

    public void Put(int bit, int probIndex) => _bw.PutBit(bit, _probs[probIndex]);

    public void PutFixed(int bit, int prob) => _bw.PutBit(bit, prob);
}
