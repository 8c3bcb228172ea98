/*
 * Fills the top, top-left, top-right and left border bytes around one macroblock's luma block and
 * its two chroma blocks in a work buffer with a 32-byte row stride, so prediction can read
 * neighbours at fixed offsets. Both methods fill the top edge first, then the left column, then
 * the top-left corner. Prepare reads all neighbours from whole-picture planes indexed by
 * macroblock row. PrepareFiltered takes the top edge from filtered row buffers and the left column
 * from a ring slot.
 */
namespace OneImage.Codecs.WebP;

using System;

/// <summary>
/// Prepares the prediction border around the current macroblock in the
/// work buffer {@code w} by copying bytes from the just-decoded top and
/// left pixels. Pixels outside the picture take: TOP = 127 and LEFT = 129.
/// </summary>
internal static class VP8Borders
{
    /// <summary>
    /// Fills the border from whole-picture rows {@code py} (Y) and
    /// {@code pu/pv} (U/V).
    /// </summary>
    public static void Prepare(byte[] w,
                               byte[] py, byte[] pu, byte[] pv,
                               int yStride, int uvStride,
                               int mbx, int mby, int mbw)
    {
        if (mby > 0)
        {
            // This is the last Y row of the macroblock row above; for example, mby = 2 gives
            // picture row 31.
            int yTop = (mby * 16 - 1) * yStride;
            py.AsSpan(yTop + mbx * 16, 16).CopyTo(w.AsSpan(8, 16));
            // The four top-right bytes come from the next macroblock's top row. The last column
            // has no next macroblock, so it repeats the final top pixel: with mbw = 4 and mbx = 3,
            // w[24..27] all take column 63.
            if (mbx < mbw - 1)
            {
                py.AsSpan(yTop + mbx * 16 + 16, 4).CopyTo(w.AsSpan(24, 4));
            }
            else
            {
                w.AsSpan(24, 4).Fill(py[yTop + mbx * 16 + 15]);
            }
            // Chroma blocks are 8 wide, so the chroma row above is mby * 8 - 1.
            int uvTop = (mby * 8 - 1) * uvStride;
            pu.AsSpan(uvTop + mbx * 8, 8).CopyTo(w.AsSpan(552, 8));
            pv.AsSpan(uvTop + mbx * 8, 8).CopyTo(w.AsSpan(568, 8));
        }
        else
        {
            // Offset 7 is the top-left corner just before the luma top row at 8. The U and V
            // corners and top rows start at 551 and 567.
            w.AsSpan(7, 21).Fill(127);   // TL + 16 TR + 4 extra
            w.AsSpan(551, 9).Fill(127);  // TL + 8 TR
            w.AsSpan(567, 9).Fill(127);
        }
        if (mbx > 0)
        {
            // Each left byte lands one byte before a luma row start at 40 + y * 32.
            for (int y = 0; y < 16; y++)
            {
                w[40 + y * 32 - 1] = py[(mby * 16 + y) * yStride + mbx * 16 - 1];
            }
            for (int y = 0; y < 8; y++)
            {
                int o = (mby * 8 + y) * uvStride + mbx * 8 - 1;
                w[584 + y * 32 - 1] = pu[o];
                w[600 + y * 32 - 1] = pv[o];
            }
            // The corner is read from the picture only when both the row above and the column to
            // the left exist. In the first row, the 127 fill has already set it.
            if (mby > 0)
            {
                w[7] = py[(mby * 16 - 1) * yStride + mbx * 16 - 1];
                int o = (mby * 8 - 1) * uvStride + mbx * 8 - 1;
                w[551] = pu[o];
                w[567] = pv[o];
            }
        }
        else
        {
            for (int y = 0; y < 16; y++)
            {
                w[40 + y * 32 - 1] = 129;
            }
            for (int y = 0; y < 8; y++)
            {
                w[584 + y * 32 - 1] = 129;
                w[600 + y * 32 - 1] = 129;
            }
            if (mby > 0)
            {
                // Below the first row on the left edge, the corners take the left value 129
                // instead of the top value.
                w[7] = 129;
                w[551] = 129;
                w[567] = 129;
            }
        }
    }

    /// <summary>
    /// Fills the border with the deblocking-filtered top row (unpadded,
    /// per-macroblock-width buffers) and the filtered current
    /// macroblock in its ring slot.
    /// </summary>
    public static void PrepareFiltered(byte[] w,
                                       byte[] py, byte[] pu, byte[] pv,
                                       byte[] topY, byte[] topU, byte[] topV,
                                       int yStride, int uvStride,
                                       int mbx, int mby, int slot, int mbw)
    {
        if (mby > 0)
        {
            // topY holds a single filtered row indexed only by x, so it needs no stride or row
            // offset.
            topY.AsSpan(mbx * 16, 16).CopyTo(w.AsSpan(8, 16));
            if (mbx < mbw - 1)
            {
                topY.AsSpan(mbx * 16 + 16, 4).CopyTo(w.AsSpan(24, 4));
            }
            else
            {
                w.AsSpan(24, 4).Fill(topY[mbx * 16 + 15]);
            }
            topU.AsSpan(mbx * 8, 8).CopyTo(w.AsSpan(552, 8));
            topV.AsSpan(mbx * 8, 8).CopyTo(w.AsSpan(568, 8));
        }
        else
        {
            w.AsSpan(7, 21).Fill(127);   // TL + 16 TR + 4 extra
            w.AsSpan(551, 9).Fill(127);  // TL + 8 TR
            w.AsSpan(567, 9).Fill(127);
        }
        if (mbx > 0)
        {
            for (int y = 0; y < 16; y++)
            {
                // slot selects the current macroblock row inside py, taking the place of mby in
                // Prepare's row index.
                w[40 + y * 32 - 1] = py[(slot * 16 + y) * yStride + mbx * 16 - 1];
            }
            for (int y = 0; y < 8; y++)
            {
                int o = (slot * 8 + y) * uvStride + mbx * 8 - 1;
                w[584 + y * 32 - 1] = pu[o];
                w[600 + y * 32 - 1] = pv[o];
            }
            if (mby > 0)
            {
                // The filtered corner is the byte in the top buffer just left of this macroblock.
                w[7] = topY[mbx * 16 - 1];
                w[551] = topU[mbx * 8 - 1];
                w[567] = topV[mbx * 8 - 1];
            }
        }
        else
        {
            for (int y = 0; y < 16; y++)
            {
                w[40 + y * 32 - 1] = 129;
            }
            for (int y = 0; y < 8; y++)
            {
                w[584 + y * 32 - 1] = 129;
                w[600 + y * 32 - 1] = 129;
            }
            if (mby > 0)
            {
                w[7] = 129;
                w[551] = 129;
                w[567] = 129;
            }
        }
    }
}
