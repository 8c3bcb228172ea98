/*
 * Rate estimate of one quantized 4x4 block for the lossy encoder's mode decisions: the block's
 * tokens are walked down the same tree the writer codes and each bit is charged its cost under the
 * default coefficient probabilities, in the 1/256-bit units of VP8Fwd.BitCost.
 */
namespace OneImage.Codecs.WebP;

internal static class VP8Cost
{
    private static readonly byte[] Probs = VP8Tables.DefaultCoeffProbs.ToArray();

    /// <summary>
    /// Cost of coding <paramref name="levels"/> (scan order) as a block of <paramref name="type"/>
    /// from position <paramref name="first"/> under neighbour context <paramref name="ctx"/>;
    /// <paramref name="last"/> is the index the quantizer returned, -1 for an empty block.
    /// </summary>
    public static int BlockCost(ReadOnlySpan<short> levels, int type, int first, int ctx, int last)
    {
        var sink = new CostSink();
        if (last < first)
        {
            // Only the end-of-block bit at the first position is coded.
            sink.Put(0, ((type * 8 + VP8Fwd.Bands[first]) * 3 + ctx) * 11);
            return sink.Bits;
        }
        VP8Tokens.EmitBlock(ref sink, levels, type, first, ctx);
        return sink.Bits;
    }

    private struct CostSink : ITokenSink
    {
        public int Bits;

        public void Put(int bit, int probIndex) => Bits += VP8Fwd.BitCost(bit, Probs[probIndex]);

        public void PutFixed(int bit, int prob) => Bits += VP8Fwd.BitCost(bit, prob);
    }
}
