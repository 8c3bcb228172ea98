/*
 * Decodes generic and refinement regions into Jbig2Bitmap images, from an arithmetic decoder with
 * a caller-owned context array or from Group 4 data through the TIFF CCITT decoder.
 * DecodeArithmetic checks the adaptive pixels and then picks a path. DecodeFast handles nominal
 * positions and builds each context from sliding windows over three byte-per-pixel line buffers.
 * DecodeGeneral handles other positions and reads every neighbour from the bitmap. Both paths
 * place the neighbours in the same bit order, row y-2 first and leftmost most significant.
 * DecodeRefinement builds its contexts from the region being decoded plus a reference bitmap.
 * Every decoder checks cancellation once per row. With typical prediction on, each row starts with
 * one bit decoded in a fixed context.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>
/// Decodes generic regions (ITU-T T.88 §6.2), which the arithmetic text, halftone and
/// refinement layers also use as their building block.
/// </summary>
/// <remarks>
/// With the nominal adaptive template positions, each context is assembled as one word kept
/// in three line buffers rather than bit by bit. Other adaptive positions fall back to an
/// explicit neighbour list.
/// </remarks>
internal static class Jbig2Generic
{
    /// <summary>
    /// Template 0 uses all four pairs of its row; templates 1 to 3 use only the first pair, and the
    /// zeros after it are never compared.
    /// </summary>
    public static System.ReadOnlySpan<int> NominalAt(int template)
        => s_nominalAt[template];

    /// <summary>
    /// Neighbour offsets for each template in context bit order: row y-2 left to right, then row
    /// y-1, then the current row left of x. Templates 0 to 3 have 16, 13, 10 and 10 entries.
    /// </summary>
    private static readonly sbyte[][] s_templateX =
    [
        [-2, -1, 0, 1, 2, -3, -2, -1, 0, 1, 2, 3, -4, -3, -2, -1],
        [-1, 0, 1, 2, -2, -1, 0, 1, 2, 3, -3, -2, -1],
        [-1, 0, 1, -2, -1, 0, 1, 2, -2, -1],
        [-3, -2, -1, 0, 1, 2, -4, -3, -2, -1],
    ];

    private static readonly sbyte[][] s_templateY =
    [
        [-2, -2, -2, -2, -2, -1, -1, -1, -1, -1, -1, -1, 0, 0, 0, 0],
        [-2, -2, -2, -2, -1, -1, -1, -1, -1, -1, 0, 0, 0],
        [-2, -2, -2, -1, -1, -1, -1, -1, 0, 0],
        [-1, -1, -1, -1, -1, -1, 0, 0, 0, 0],
    ];

    // Which adaptive template slot each context position uses, or -1.
    private static readonly sbyte[][] s_atSlot =
    [
        [3, -1, -1, -1, 2, 1, -1, -1, -1, -1, -1, 0, -1, -1, -1, -1],
        [-1, -1, -1, -1, -1, -1, -1, -1, -1, 0, -1, -1, -1],
        [-1, -1, -1, -1, -1, -1, -1, 0, -1, -1],
        [-1, -1, -1, -1, -1, 0, -1, -1, -1, -1],
    ];

    /// <summary>
    /// One fixed context per template, used only to decode the per-row SLTP bit.
    /// </summary>
    private static readonly int[] s_sltpContext = [0x9B25, 0x0795, 0x00E5, 0x0195];
    /// <summary>
    /// Width of the fast path's window on each row; template 0 keeps 5 + 7 + 4 = 16 bits, which
    /// matches its 16-entry neighbour list. Template 3 keeps 0 bits for row y-2, so it reads only
    /// two rows.
    /// </summary>
    private static readonly int[] s_rowTwoBits = [5, 4, 3, 0];
    /// <summary>
    /// How many pixels right of x each window reaches. Template 0 spans x-2..x+2 on row y-2 and
    /// x-3..x+3 on row y-1, so the nominal adaptive pixels, such as (3,-1), fall inside the
    /// windows.
    /// </summary>
    private static readonly int[] s_rowTwoAhead = [2, 2, 1, 0];
    private static readonly int[] s_rowOneBits = [7, 6, 5, 6];
    private static readonly int[] s_rowOneAhead = [3, 3, 2, 2];
    private static readonly int[] s_rowZeroBits = [4, 3, 2, 4];

    /// <summary>The nominal AT coordinates of each template (T.88 Figure 8), as x,y pairs.</summary>
    private static readonly int[][] s_nominalAt =
    [
        [3, -1, -3, -1, 2, -2, -2, -2],
        [3, -1, 0, 0, 0, 0, 0, 0],
        [2, -1, 0, 0, 0, 0, 0, 0],
        [2, -1, 0, 0, 0, 0, 0, 0],
    ];

    /// <summary>
    /// Decodes an arithmetic generic region. <paramref name="at"/> holds the adaptive
    /// template pixel pairs; ordinary regions use the nominal positions, refinement
    /// templates decoded inside other layers pass explicit ones.
    /// </summary>
    public static Jbig2Bitmap DecodeArithmetic(
        Jbig2Work work,
        Jbig2ArithmeticDecoder mq,
        byte[] cx,
        int width,
        int height,
        int template,
        bool typicalPrediction,
        Jbig2Bitmap? skip,
        System.ReadOnlySpan<int> at)
    {
        // Template 0 has four adaptive pixels and the others have one; at holds x,y pairs, so it
        // needs twice that many entries.
        int adaptive = template == 0 ? 4 : 1;
        if (at.Length < adaptive * 2)
        {
            throw new ImageFormatException("A JBIG2 region is missing its adaptive template pixels.");
        }

        for (int i = 0; i < adaptive; i++)
        {
            // Each adaptive pixel must lie strictly before the pixel being decoded.
            int atY = at[2 * i + 1];
            // Only pixels already decoded may be used: (-1,0) and (5,-1) pass, while (0,0) and
            // (2,0) are rejected.
            if (atY > 0 || (atY == 0 && at[2 * i] >= 0))
            {
                throw new ImageFormatException(
                    "A JBIG2 adaptive template pixel lies on or after the pixel being decoded.");
            }
        }

        work.ChargePixels(width, height);
        Jbig2Bitmap bitmap = new(width, height);
        // An empty region returns before the arithmetic decoder is touched, so no coded data is
        // consumed.
        if (width == 0 || height == 0)
        {
            return bitmap;
        }

        bool nominal = true;
        // Only the pairs the template uses are compared. For example, template 1 with (3,-1) takes
        // the fast path whatever follows in at.
        for (int i = 0; i < adaptive * 2; i++)
        {
            nominal &= at[i] == s_nominalAt[template][i];
        }

        if (nominal)
        {
            DecodeFast(work, mq, cx, bitmap, template, typicalPrediction, skip);
        }
        else
        {
            DecodeGeneral(work, mq, cx, bitmap, template, typicalPrediction, skip, at);
        }

        return bitmap;
    }

    /// <summary>
    /// The template decoding procedure of T.88 §6.2.5.7 for the nominal adaptive positions:
    /// each of the three lines the template spans keeps a running context word that is
    /// shifted by one pixel at a time, and the decoded pixel is shifted into the current
    /// line's word so the next one sees it.
    /// </summary>
    private static void DecodeFast(
        Jbig2Work work,
        Jbig2ArithmeticDecoder mq,
        byte[] cx,
        Jbig2Bitmap bitmap,
        int template,
        bool typicalPrediction,
        Jbig2Bitmap? skip)
    {
        int width = bitmap.Width;
        int height = bitmap.Height;
        int bitsTwo = s_rowTwoBits[template];
        int aheadTwo = s_rowTwoAhead[template];
        int bitsOne = s_rowOneBits[template];
        int aheadOne = s_rowOneAhead[template];
        int bitsZero = s_rowZeroBits[template];
        // The masks drop the pixel that leaves each window on the left as the window slides one
        // pixel right.
        int maskTwo = (1 << bitsTwo) - 1;
        int maskOne = (1 << bitsOne) - 1;
        int maskZero = (1 << bitsZero) - 1;
        // The context is row y-2's bits, then row y-1's, then the current row's; for template 0
        // that is two << 11, one << 4, then zero.
        int shiftOne = bitsOne + bitsZero;
        int contextTypicalPrediction = s_sltpContext[template];

        // Each line buffer is offset 8 bytes so its left edge is guard zeros, and has 16
        // bytes more than the row so reads ahead of the last pixel stay inside it.
        byte[] lineTwo = new byte[width + 16];
        byte[] lineOne = new byte[width + 16];
        byte[] current = new byte[width + 16];
        const int start = 8;
        // ltp carries over from row to row and flips each time the decoded SLTP bit is 1.
        int ltp = 0;
        for (int y = 0; y < height; y++)
        {
            work.Cancellation.ThrowIfCancellationRequested();
            if (typicalPrediction)
            {
                // SLTP is coded once per row with a fixed context.
                ltp ^= mq.Decode(cx, contextTypicalPrediction);
            }

            if (ltp != 0)
            {
                // A typical row is a copy of the row above, guard bytes included, and codes no
                // pixels. On the first row lineOne is still all zeros, so the row is blank.
                System.Array.Copy(lineOne, current, current.Length);
            }
            else
            {
                // Each row restarts its windows; zero starts empty, so pixels left of column 0
                // count as 0.
                int two = 0;
                int one = 0;
                int zero = 0;
                if (bitsTwo > 0)
                {
                    // Preloads pixels 0 through ahead of the row above, and the window's left part
                    // stays 0. For template 2, the row y-1 window at x = 0 holds 0, 0, p0, p1, p2.
                    for (int i = 0; i <= aheadTwo; i++)
                    {
                        two = (two << 1) | lineTwo[start + i];
                    }
                }

                for (int i = 0; i <= aheadOne; i++)
                {
                    one = (one << 1) | lineOne[start + i];
                }

                // At column x, reading index aheadOfOne + x yields pixel x + ahead + 1, which
                // becomes the new rightmost pixel of the window for x + 1.
                int aheadOfTwo = start + aheadTwo + 1;
                int aheadOfOne = start + aheadOne + 1;
                for (int x = 0; x < width; x++)
                {
                    int pixel = 0;
                    // Pixels under a set skip bit are absent from this region.
                    if (skip == null || skip.Get(x, y) == 0)
                    {
                        pixel = mq.Decode(cx, (two << shiftOne) | (one << bitsZero) | zero);
                    }

                    // A skipped pixel is stored as 0 and still enters the current-row window as 0.
                    current[start + x] = (byte)pixel;
                    // Bytes past the row's end are never written, so pixels right of the edge read
                    // as 0. The furthest read is index width + 11, which lies inside width + 16.
                    two = ((two << 1) | lineTwo[aheadOfTwo + x]) & maskTwo;
                    one = ((one << 1) | lineOne[aheadOfOne + x]) & maskOne;
                    zero = ((zero << 1) | pixel) & maskZero;
                }
            }

            // The row is packed before the buffers rotate, because this buffer is reused two rows
            // later.
            PackRow(current, start, bitmap, y);
            // Rotate: the row just built becomes the one above, and the oldest buffer is
            // reused for the next row.
            (lineTwo, lineOne, current) = (lineOne, current, lineTwo);
        }
    }

    /// <summary>Packs one decoded byte-per-pixel row into the bit mask, eight pixels at a time.</summary>
    private static void PackRow(byte[] row, int offset, Jbig2Bitmap bitmap, int y)
    {
        int width = bitmap.Width;
        int dest = y * bitmap.Stride;
        byte[] dst = bitmap.Data;
        int x = 0;
        // The leftmost pixel goes into bit 7. For example, a width of 10 gives one full byte, then
        // a byte whose bits 7 and 6 hold pixels 8 and 9 and whose low bits are 0.
        for (; x + 8 <= width; x += 8)
        {
            int source = offset + x;
            dst[dest++] = (byte)((row[source] << 7) | (row[source + 1] << 6) | (row[source + 2] << 5)
                | (row[source + 3] << 4) | (row[source + 4] << 3) | (row[source + 5] << 2)
                | (row[source + 6] << 1) | row[source + 7]);
        }

        if (x < width)
        {
            int value = 0;
            for (int i = 0; i < width - x; i++)
            {
                value |= row[offset + x + i] << (7 - i);
            }

            dst[dest] = (byte)value;
        }
    }

    /// <summary>
    /// The explicit neighbour loop of T.88 §6.2.5.7, used for adaptive positions other than
    /// the nominal ones.
    /// </summary>
    private static void DecodeGeneral(
        Jbig2Work work,
        Jbig2ArithmeticDecoder mq,
        byte[] cx,
        Jbig2Bitmap bitmap,
        int template,
        bool typicalPrediction,
        Jbig2Bitmap? skip,
        System.ReadOnlySpan<int> at)
    {
        sbyte[] templX = s_templateX[template];
        sbyte[] templY = s_templateY[template];
        sbyte[] slot = s_atSlot[template];
        int n = templX.Length;
        var posX = new int[n];
        var posY = new int[n];
        for (int i = 0; i < n; i++)
        {
            // Entries that have an adaptive slot take the caller's pair. With the nominal pairs
            // this reproduces the template table, since each slot sits at its nominal position.
            posX[i] = slot[i] >= 0 ? at[2 * slot[i]] : templX[i];
            posY[i] = slot[i] >= 0 ? at[2 * slot[i] + 1] : templY[i];
        }

        int width = bitmap.Width;
        int height = bitmap.Height;
        int contextTypicalPrediction = s_sltpContext[template];
        int ltp = 0;

        for (int y = 0; y < height; y++)
        {
            work.Cancellation.ThrowIfCancellationRequested();
            if (typicalPrediction)
            {
                ltp ^= mq.Decode(cx, contextTypicalPrediction);
            }

            if (ltp != 0)
            {
                // A typical row duplicates the packed row above; on row 0 nothing is copied.
                if (y > 0)
                {
                    System.Array.Copy(
                        bitmap.Data, (y - 1) * bitmap.Stride, bitmap.Data, y * bitmap.Stride, bitmap.Stride);
                }

                continue;
            }

            for (int x = 0; x < width; x++)
            {
                if (skip != null && skip.Get(x, y) != 0)
                {
                    // A skipped pixel is left as the new bitmap holds it, and no bit is decoded
                    // for it.
                    continue;
                }

                int context = 0;
                for (int i = 0; i < n; i++)
                {
                    // Every neighbour lies above or to the left of (x, y), so it has already been
                    // decoded into this bitmap.
                    context = (context << 1) | bitmap.Get(x + posX[i], y + posY[i]);
                }

                if (mq.Decode(cx, context) != 0)
                {
                    bitmap.Set(x, y, 1);
                }
            }
        }
    }

    /// <summary>Decodes an MMR generic region (the CCITT Group 4 profile), reporting its end.</summary>
    public static Jbig2Bitmap DecodeMmr(
        Jbig2Work work, byte[] data, int start, int end, int width, int height, out int end2)
    {
        // The byte count is checked against the region size before any Group 4 data is decoded.
        work.CheckDensity(width, height, end - start);
        work.ChargePixels(width, height);
        Jbig2Bitmap bitmap = new(width, height);
        end2 = start;
        if (width == 0 || height == 0)
        {
            return bitmap;
        }

        int consumed = OneImage.Codecs.Tiff.TiffCcitt.DecodeMmr(
            data.AsSpan(start, end - start), width, height, bitmap.Data, work.Cancellation);
        // end2 is where the Group 4 data stopped, which lets a caller start the next image there;
        // an empty region leaves it at start.
        end2 = start + consumed;
        return bitmap;
    }

    /// <summary>
    /// Decodes an arithmetic refinement region (T.88 §6.3): a refined page area or glyph,
    /// coded against a reference in which it lands at the given offset.
    /// </summary>
    public static Jbig2Bitmap DecodeRefinement(
        Jbig2Work work,
        Jbig2ArithmeticDecoder mq,
        byte[] cx,
        int width,
        int height,
        int template,
        Jbig2Bitmap reference,
        int referenceDx,
        int referenceDy,
        bool typicalPrediction,
        System.ReadOnlySpan<sbyte> at)
    {
        // The template data — current-line and reference-line pixels as dx/dy pairs — is
        // indexed once so the per-pixel work below never re-reads a rule.
        int[] atX;
        int[] atY;
        int[] tX;
        int[] tY;
        int contextTypicalPrediction;
        // Template 0 has 4 neighbours in the region and 9 in the reference, giving a 13-bit
        // context. Template 1 has 4 and 6, giving 10 bits. The first adaptive pair is a region
        // pixel and the second is a reference pixel.
        if (template == 0)
        {
            if (at.Length < 4)
            {
                throw new ImageFormatException("A JBIG2 refinement region is missing its adaptive template pixels.");
            }

            // The adaptive pixel in the region being decoded must lie strictly before the
            // pixel being decoded.
            if (at[1] > 0 || (at[1] == 0 && at[0] >= 0))
            {
                throw new ImageFormatException(
                    "A JBIG2 adaptive template pixel lies on or after the pixel being decoded.");
            }

            // Only the region's adaptive pair is checked, because the reference is fully known;
            // its pair may point at or after the current position.
            atX = [at[0], 0, 1, -1];
            atY = [at[1], -1, -1, 0];
            tX = [at[2], 0, 1, -1, 0, 1, -1, 0, 1];
            tY = [at[3], -1, -1, 0, 0, 0, 1, 1, 1];
            contextTypicalPrediction = 0x0010;
        }
        else
        {
            atX = [-1, 0, 1, -1];
            atY = [-1, -1, -1, 0];
            tX = [0, -1, 0, 1, 0, 1];
            tY = [-1, 0, 0, 0, 1, 1];
            contextTypicalPrediction = 0x008;
        }

        work.ChargePixels(width, height);
        Jbig2Bitmap bitmap = new(width, height);
        int ltp = 0;
        for (int y = 0; y < height; y++)
        {
            work.Cancellation.ThrowIfCancellationRequested();
            if (typicalPrediction)
            {
                ltp ^= mq.Decode(cx, contextTypicalPrediction);
            }

            // The reference is read shifted by the offsets. With referenceDx = 2 and referenceDy =
            // -1, pixel (5, 3) is compared with reference pixel (3, 4).
            int referenceY = y - referenceDy;
            for (int x = 0; x < width; x++)
            {
                int referenceX = x - referenceDx;
                if (ltp != 0)
                {
                    // A typical prediction region: if the reference is uniform around
                    // this pixel, the output is that uniform value and nothing is coded.
                    int center = reference.Get(referenceX, referenceY);
                    bool uniform = true;
                    for (int dy = -1; dy <= 1 && uniform; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if (reference.Get(referenceX + dx, referenceY + dy) != center)
                            {
                                uniform = false;
                                break;
                            }
                        }
                    }

                    // When the 3x3 reference block is not uniform, the pixel falls through to
                    // ordinary coded decoding even in a typical row.
                    if (uniform)
                    {
                        if (center != 0)
                        {
                            bitmap.Set(x, y, 1);
                        }

                        continue;
                    }
                }

                // The context is the region bits, most significant first, then the reference bits.
                int context = 0;
                for (int i = 0; i < atX.Length; i++)
                {
                    context = (context << 1) | bitmap.Get(x + atX[i], y + atY[i]);
                }

                for (int i = 0; i < tX.Length; i++)
                {
                    context = (context << 1) | reference.Get(referenceX + tX[i], referenceY + tY[i]);
                }

                if (mq.Decode(cx, context) != 0)
                {
                    bitmap.Set(x, y, 1);
                }
            }
        }

        return bitmap;
    }
}
