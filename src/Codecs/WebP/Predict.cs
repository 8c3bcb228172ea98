/*
 * Fills intra-prediction pixels inside a shared working buffer with row stride 32, reading the row
 * above and the column to the left of each block. Block handles whole 16x16 or 8x8 blocks, and
 * only its DC mode adapts to missing edges. SubBlock writes one 4x4 mode in place. AllSubBlocks
 * writes all ten 4x4 predictions into a separate 160-byte span and leaves the buffer as it was.
 * Both 4x4 paths first gather 13 edge pixels with Edges and then share Compute.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Intra prediction builders per RFC 6386 §12: the four 16x16/8x8 "whole" modes
/// (DC, V, H, TM) and the ten 4x4 sub-modes (B_*). Buffers carry one border row/column on
/// top and left of the block, indexed through a shared stride.</summary>
internal static class Predict
{
    /// <summary>
    /// Row stride shared with Idct. A block at off reads its top row at off - Bps and its left
    /// column at off - 1, so off needs one border row and one border column before it.
    /// </summary>
    private const int Bps = 32;

    /// <summary>
    /// TM has no constant: any mode other than 0, 2 and 3 takes the TM branch.
    /// </summary>
    private const int DC_PRED = 0;
    private const int V_PRED = 2;
    private const int H_PRED = 3;

    private const int B_DC_PRED = 0;
    private const int B_TM_PRED = 1;
    private const int B_VE_PRED = 2;
    private const int B_HE_PRED = 3;
    private const int B_LD_PRED = 6;
    private const int B_RD_PRED = 4;
    private const int B_VR_PRED = 5;
    private const int B_VL_PRED = 7;
    private const int B_HD_PRED = 8;
    /// <summary>
    /// B_* modes run from 0 to 9. Mode 9 is B_HU_PRED, reached through the default branch like any
    /// value outside 0..8.
    /// </summary>
    private const int NumBModes = 10;

    /// <summary>Whole-block prediction (DC/V/H/TM). Also the 8x8 chroma path (size 8).</summary>
    public static void Block(byte[] w, int off, int size, int mode, bool hasLeft, bool hasTop)
    {
        // Shift for averaging the top and left edges together: 5 for size 16 (32 pixels) and 4 for
        // size 8. With one edge, the shift is one less.
        int dcShift = size == 16 ? 4 + 1 : 3 + 1;
        switch (mode)
        {
            case DC_PRED:
            {
                int dc = 0;
                // Only DC looks at hasTop and hasLeft. V, H and TM read the border whatever the
                // flags say, so it must hold valid pixels.
                if (hasTop) for (int i = 0; i < size; i++) dc += w[off - Bps + i];
                if (hasLeft) for (int j = 0; j < size; j++) dc += w[off + j * Bps - 1];
                int avg;
                // The averages round. Example: size 8 with both edges and a sum of 1000 gives
                // (1000 + 8) >> 4 = 63. One edge gives (dc + 4) >> 3, and no edge gives 128.
                if (hasTop && hasLeft) avg = (dc + size) >> dcShift;
                else if (hasTop || hasLeft) avg = (dc + (size >> 1)) >> (dcShift - 1);
                else avg = 128;
                for (int j = 0; j < size; j++)
                    w.AsSpan(off + j * Bps, size).Fill((byte)avg);
                break;
            }
            case V_PRED:
                for (int j = 0; j < size; j++)
                    w.AsSpan(off - Bps, size).CopyTo(w.AsSpan(off + j * Bps, size));
                break;
            case H_PRED:
                for (int j = 0; j < size; j++)
                    w.AsSpan(off + j * Bps, size).Fill(w[off + j * Bps - 1]);
                break;
            default: // TM_PRED: left + top - topleft, clamped
            {
                int topLeft = w[off - Bps - 1];
                for (int j = 0; j < size; j++)
                {
                    // left is the row's left pixel minus the top-left, so each output is top +
                    // left - topLeft. Example: top 250, left 20 and top-left 10 give 260, clamped
                    // to 255.
                    int left = w[off + j * Bps - 1] - topLeft;
                    for (int i = 0; i < size; i++)
                    {
                        int v = w[off - Bps + i] + left;
                        w[off + j * Bps + i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Rounded smoothing filters: Avg3(10, 20, 31) = (10 + 40 + 31 + 2) &gt;&gt; 2 = 20, and
    /// Avg2(10, 21) = 16.
    /// </summary>
    private static byte Avg3(int a, int b, int c) => (byte)((a + 2 * b + c + 2) >> 2);
    private static byte Avg2(int a, int b) => (byte)((a + b + 1) >> 1);

    /// <summary>One 4x4 B_* sub-block prediction.</summary>
    public static void SubBlock(byte[] w, int off, int mode)
    {
        Span<int> e = stackalloc int[13]; Edges(w, off, e);
        // Compute writes a packed 4x4 with stride 4 from the copied edges; the rows are then
        // placed at stride Bps.
        Span<byte> dst = stackalloc byte[16]; Compute(e, mode, dst);
        for (int j = 0; j < 4; j++) dst.Slice(j * 4, 4).CopyTo(w.AsSpan(off + j * Bps, 4));
    }

    /// <summary>All ten modes for one 4x4.
    /// <paramref name="dst"/> holds 10 × 16 bytes, one block per mode.</summary>
    public static void AllSubBlocks(byte[] w, int off, Span<byte> dst)
    {
        // Edges are read once and shared by all modes. Mode m's block lands at m * 16 in dst with
        // stride 4.
        Span<int> e = stackalloc int[13]; Edges(w, off, e);
        for (int m = 0; m < NumBModes; m++) Compute(e, m, dst.Slice(m * 16, 16));
    }

    /// <summary>
    /// Reads eight pixels of the row above, four of them past the block's right edge, so those must
    /// exist in w.
    /// </summary>
    private static void Edges(byte[] w, int off, Span<int> e)
    {
        // e[0..3]: left column from bottom to top, e[4]: top-left,
        // e[5..12]: the eight pixels of the top row (including top-right).
        for (int i = 0; i < 8; i++) e[5 + i] = w[off - Bps + i];
        // Storing the left column bottom-up makes e one continuous path from bottom-left around
        // the corner to top-right. Diagonal modes can then take consecutive triples such as e[3],
        // e[4], e[5].
        e[0] = w[off + 3 * Bps - 1];
        e[1] = w[off + 2 * Bps - 1];
        e[2] = w[off + 1 * Bps - 1];
        e[3] = w[off - 1];
        e[4] = w[off - Bps - 1];
    }

    private static void Compute(ReadOnlySpan<int> e, int mode, Span<byte> b)
    {
        // top[i] is e[5 + i]; the output b is row-major, with b[j * 4 + i] at row j and column i.
        var top = e[5..];
        switch (mode)
        {
            case B_DC_PRED:
            {
                // The 4 rounds the sum of four top and four left pixels before dividing by 8.
                // Unlike Block, both edges are always used.
                int s = 4;
                for (int i = 0; i < 4; i++) s += top[i] + e[3 - i];
                b.Fill((byte)(s >> 3));
                break;
            }
            case B_TM_PRED:
                for (int j = 0; j < 4; j++)
                {
                    int left = e[3 - j];
                    for (int i = 0; i < 4; i++)
                    {
                        int v = left + top[i] - e[4];
                        b[j * 4 + i] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    }
                }
                break;
            case B_VE_PRED:
            {
                // Each column takes the smoothed top pixel above it. The top-left and the first
                // top-right pixel serve as the outer neighbours.
                for (int i = 0; i < 4; i++)
                {
                    byte v = Avg3(i == 0 ? e[4] : top[i - 1], top[i], top[i + 1]);
                    b[i] = b[i + 4] = b[i + 8] = b[i + 12] = v;
                }
                break;
            }
            // Each row repeats the smoothed left pixel beside it; the top row uses the top-left
            // pixel as its upper neighbour.
            case B_HE_PRED:
            {
                byte v0 = Avg3(e[1], e[0], e[0]);   // last left row, bottom pixel twice
                byte v1 = Avg3(e[2], e[1], e[0]);
                byte v2 = Avg3(e[3], e[2], e[1]);
                byte v3 = Avg3(e[2], e[3], e[4]);   // left-1, left, top-left
                b[0] = b[1] = b[2] = b[3] = v3;
                b[4] = b[5] = b[6] = b[7] = v2;
                b[8] = b[9] = b[10] = b[11] = v1;
                b[12] = b[13] = b[14] = b[15] = v0;
                break;
            }
            case B_LD_PRED:
            {
                // Pixels with equal i + j share one value, filtered from the top row alone,
                // including its top-right part.
                b[0] = Avg3(top[0], top[1], top[2]);
                b[1] = b[4] = Avg3(top[1], top[2], top[3]);
                b[2] = b[5] = b[8] = Avg3(top[2], top[3], top[4]);
                b[3] = b[6] = b[9] = b[12] = Avg3(top[3], top[4], top[5]);
                b[7] = b[10] = b[13] = Avg3(top[4], top[5], top[6]);
                b[11] = b[14] = Avg3(top[5], top[6], top[7]);
                b[15] = Avg3(top[6], top[7], top[7]);
                break;
            }
            case B_RD_PRED:
            {
                // Pixels with equal i - j share a value from three consecutive edge pixels; the
                // main diagonal centres on the top-left pixel e[4].
                b[12] = Avg3(e[0], e[1], e[2]);   b[13] = b[8] = Avg3(e[1], e[2], e[3]);
                b[14] = b[9] = b[4] = Avg3(e[2], e[3], e[4]);
                b[15] = b[10] = b[5] = b[0] = Avg3(e[3], e[4], e[5]);
                b[11] = b[6] = b[1] = Avg3(e[4], e[5], e[6]);
                b[7] = b[2] = Avg3(e[5], e[6], e[7]);
                b[3] = Avg3(e[6], e[7], e[8]);
                break;
            }
            case B_VR_PRED:
            {
                // Rows 0 and 2 mostly take Avg2 of top pixel pairs and rows 1 and 3 take Avg3,
                // with each pair of rows shifted one column right. The lower left pixels come from
                // the left edge.
                b[12] = Avg3(e[1], e[2], e[3]);   b[8] = Avg3(e[2], e[3], e[4]);
                b[13] = b[4] = Avg3(e[3], e[4], e[5]);
                b[9] = b[0] = Avg2(e[4], e[5]);
                b[14] = b[5] = Avg3(e[4], e[5], e[6]);
                b[10] = b[1] = Avg2(e[5], e[6]);
                b[15] = b[6] = Avg3(e[5], e[6], e[7]);
                b[11] = b[2] = Avg2(e[6], e[7]);
                b[7] = Avg3(e[6], e[7], e[8]);
                b[3] = Avg2(e[7], e[8]);
                break;
            }
            case B_VL_PRED:
            {
                // Uses only the top row: rows 0 and 2 take Avg2 and rows 1 and 3 take Avg3, with
                // each pair of rows shifted one column left. b[11] and b[15] get their own Avg3
                // values.
                b[0] = Avg2(top[0], top[1]);       b[4] = Avg3(top[0], top[1], top[2]);
                b[8] = b[1] = Avg2(top[1], top[2]); b[5] = b[12] = Avg3(top[1], top[2], top[3]);
                b[9] = b[2] = Avg2(top[2], top[3]); b[13] = b[6] = Avg3(top[2], top[3], top[4]);
                b[10] = b[3] = Avg2(top[3], top[4]); b[14] = b[7] = Avg3(top[3], top[4], top[5]);
                b[11] = Avg3(top[4], top[5], top[6]);
                b[15] = Avg3(top[5], top[6], top[7]);
                break;
            }
            case B_HD_PRED:
            {
                // Runs along the left edge: each row alternates Avg2 and Avg3, and the pattern
                // moves two columns right per row downward. The top row's right end filters the
                // top edge.
                b[12] = Avg2(e[0], e[1]);          b[13] = Avg3(e[0], e[1], e[2]);
                b[8] = b[14] = Avg2(e[1], e[2]);   b[9] = b[15] = Avg3(e[1], e[2], e[3]);
                b[10] = b[4] = Avg2(e[2], e[3]);   b[11] = b[5] = Avg3(e[2], e[3], e[4]);
                b[6] = b[0] = Avg2(e[3], e[4]);    b[7] = b[1] = Avg3(e[3], e[4], e[5]);
                b[2] = Avg3(e[4], e[5], e[6]);
                b[3] = Avg3(e[5], e[6], e[7]);
                break;
            }
            default: // B_HU_PRED
            {
                // Walks down the left edge from e[3]. Positions beyond the bottom-left pixel
                // saturate, so the last six pixels are plain copies of e[0].
                b[0] = Avg2(e[3], e[2]);           b[1] = Avg3(e[3], e[2], e[1]);
                b[2] = b[4] = Avg2(e[2], e[1]);    b[3] = b[5] = Avg3(e[2], e[1], e[0]);
                b[6] = b[8] = Avg2(e[1], e[0]);    b[7] = b[9] = Avg3(e[1], e[0], e[0]);
                b[10] = b[11] = b[12] = b[13] = b[14] = b[15] = (byte)e[0];
                break;
            }
        }
    }
}
