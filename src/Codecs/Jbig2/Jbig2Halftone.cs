/*
 * Rebuilds halftone images from a set of equal-sized patterns and a grid of pattern indices.
 * DecodePatternDictionary decodes one strip image holding all patterns side by side and cuts it
 * into separate patterns. Decode reads the grid's indices as Gray-coded bit planes, turns them
 * into plain indices, and composes the indexed pattern at each grid position into a new region
 * bitmap. Grid positions come from an origin and a step vector held in 1/256-pixel units.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>Parameters of a halftone region and its pattern dictionaries (T.88 §6.6).</summary>
internal sealed class Jbig2HalftoneParameters
{
    public int Width { get; init; }

    public int Height { get; init; }

    public bool Mmr { get; init; }

    public int Template { get; init; }

    public bool EnableSkip { get; init; }

    public Jbig2CombinationOperator CombinationOperator { get; init; }

    public int DefaultPixel { get; init; }

    public int GridWidth { get; init; }

    public int GridHeight { get; init; }

    /// <summary>
    /// Grid origin in 1/256 pixel, since GridPosition shifts the sums right by 8.
    /// </summary>
    public int GridX { get; init; }

    public int GridY { get; init; }

    /// <summary>
    /// Step vector in 1/256 pixel; GridPosition uses it rotated for the row direction.
    /// </summary>
    public int VectorX { get; init; }

    public int VectorY { get; init; }

    public required Jbig2Bitmap[] Patterns { get; init; }
}

/// <summary>Decodes pattern dictionaries and halftone regions (T.88 §6.7), including the
/// decoding of their gray-scale plane images through the Gray-coded bit planes.</summary>
internal static class Jbig2Halftone
{
    /// <summary>
    /// Decodes a pattern dictionary: one wide generic image holding that many patterns side
    /// by side, which is then cut into its cells.
    /// </summary>
    public static Jbig2Bitmap[] DecodePatternDictionary(
        Jbig2Work work,
        bool mmr,
        int template,
        int patternWidth,
        int patternHeight,
        uint grayMax,
        byte[] data,
        int start,
        int end)
    {
        if (patternWidth < 1 || patternHeight < 1)
        {
            throw new ImageFormatException("A JBIG2 pattern dictionary has a pattern of zero size.");
        }

        // Checking before the +1 keeps count inside int: with a limit of 256, a grayMax of 255
        // (256 patterns) passes.
        if (grayMax >= (uint)work.Jbig2.MaxPatterns)
        {
            throw new ImageLimitException("A JBIG2 pattern dictionary has more patterns than the limit allows.");
        }

        int count = (int)grayMax + 1;
        // Computed as long so the product cannot overflow before CheckRegion sees it. For example,
        // grayMax 15 and width 4 give 16 patterns in a 64-pixel strip.
        long wide = (long)count * patternWidth;
        work.CheckRegion(wide, patternHeight);
        // Retained for the dictionary's whole life, unlike the image it is decoded from.
        work.ChargeRetained(((wide + 7) / 8) * patternHeight);
        Jbig2Bitmap collective;
        if (mmr)
        {
            collective = Jbig2Generic.DecodeMmr(work, data, start, end, (int)wide, patternHeight, out _);
        }
        else
        {
            work.CheckDensity(wide, patternHeight, end - start);
            var mq = new Jbig2ArithmeticDecoder(data, start, end);
            // The first adaptive position sits one pattern width to the left.
            int[] at = template == 0
                ? [-patternWidth, 0, -3, -1, 2, -2, -2, -2]
                : [-patternWidth, 0];
            // A fresh context array is used, with typical prediction off and no skip bitmap. The
            // first pair differs from the nominal one, so the explicit neighbour path is taken.
            collective = Jbig2Generic.DecodeArithmetic(work, mq, new byte[1 << 16],
                (int)wide, patternHeight, template, false, null, at);
        }

        var patterns = new Jbig2Bitmap[count];
        for (int i = 0; i < count; i++)
        {
            // Pattern i starts at column i * patternWidth; with a width of 4, pattern 2 covers
            // columns 8 to 11.
            patterns[i] = collective.Extract(i * patternWidth, 0, patternWidth, patternHeight);
        }

        return patterns;
    }

    /// <summary>Decodes a halftone region into the page bitmap being composed.</summary>
    public static Jbig2Bitmap Decode(
        Jbig2Work work,
        Jbig2HalftoneParameters p,
        byte[] data,
        int start,
        int end)
    {
        Jbig2Bitmap[] patterns = p.Patterns;
        if (patterns.Length == 0)
        {
            throw new ImageFormatException("A JBIG2 halftone region refers to an empty pattern dictionary.");
        }

        long cells = (long)p.GridWidth * p.GridHeight;
        // Negative sizes, too many cells, or a side above the image dimension limit are rejected
        // before anything is allocated.
        if (p.GridWidth < 0 || p.GridHeight < 0 || cells > work.Jbig2.MaxHalftoneCells
            || p.GridWidth > work.Limits.MaxDimension || p.GridHeight > work.Limits.MaxDimension)
        {
            throw new ImageLimitException("A JBIG2 halftone grid is larger than the limit allows.");
        }

        // Every cell is treated as having the first pattern's size, both for the skip test and for
        // placement.
        int patternWidth = patterns[0].Width;
        int patternHeight = patterns[0].Height;

        work.ChargePixels(p.Width, p.Height);
        Jbig2Bitmap result = new(p.Width, p.Height);
        if (p.DefaultPixel != 0)
        {
            result.Fill(1);
        }

        // An empty grid yields the region filled with the default pixel, and none of the data is
        // read.
        if (cells == 0)
        {
            return result;
        }

        // Cells whose pattern lies entirely off the region are skipped, and the HSKIP bitmap
        // records those cells.
        Jbig2Bitmap? grayskip = null;
        if (p.EnableSkip)
        {
            work.ChargePixels(p.GridWidth, p.GridHeight);
            grayskip = new Jbig2Bitmap(p.GridWidth, p.GridHeight);
            for (int mg = 0; mg < p.GridHeight; mg++)
            {
                for (int ng = 0; ng < p.GridWidth; ng++)
                {
                    GridPosition(p, mg, ng, out long x, out long y);
                    // For example, a cell at x = -10 with 8-pixel patterns ends at -2, so it is
                    // marked and its gray value is not decoded.
                    if (x + patternWidth <= 0 || x >= p.Width
                        || y + patternHeight <= 0 || y >= p.Height)
                    {
                        grayskip.Set(ng, mg, 1);
                    }
                }
            }
        }

        int bits = Jbig2TextRegion.CeilLog2(patterns.Length);

        // The gray-scale planes are coded most-significant first, each XORed against the
        // one decoded before it, and their bits are gathered into the index of each cell.
        ushort[] grayImage = new ushort[cells];
        // One decoder and one context array serve every plane, so arithmetic state carries from
        // plane to plane. In MMR mode, position chains each plane to the end of the previous one.
        OneImage.Codecs.Jbig2.Jbig2ArithmeticDecoder? mq = null;
        byte[]? cx = null;
        if (!p.Mmr)
        {
            work.CheckDensity((long)p.GridWidth, p.GridHeight, end - start);
            mq = new Jbig2ArithmeticDecoder(data, start, end);
            cx = new byte[1 << 16];
        }

        Jbig2Bitmap? current = null;
        int position = start;
        // Gray decoding, traced with two planes: plane 1 reads 1, giving gray 1. Plane 0 reads 1,
        // which XOR 1 gives 0, so the index is (1 << 1) | 0 = 2.
        for (int plane = bits - 1; plane >= 0; plane--)
        {
            Jbig2Bitmap bitmap = p.Mmr
                ? Jbig2Generic.DecodeMmr(
                    work, data, position, end, p.GridWidth, p.GridHeight, out position)
                : Jbig2Generic.DecodeArithmetic(
                    work, mq!, cx!, p.GridWidth, p.GridHeight, p.Template, false, grayskip,
                    Jbig2Generic.NominalAt(p.Template));
            if (current != null)
            {
                // Both planes have the grid's size, so their packed data line up byte for byte,
                // padding included.
                for (int i = 0; i < bitmap.Data.Length; i++)
                {
                    bitmap.Data[i] ^= current.Data[i];
                }
            }

            for (int mg = 0; mg < p.GridHeight; mg++)
            {
                int row = mg * p.GridWidth;
                for (int ng = 0; ng < p.GridWidth; ng++)
                {
                    grayImage[row + ng] = (ushort)((grayImage[row + ng] << 1) | bitmap.Get(ng, mg));
                }
            }

            current = bitmap;
        }

        for (int mg = 0; mg < p.GridHeight; mg++)
        {
            work.Cancellation.ThrowIfCancellationRequested();
            for (int ng = 0; ng < p.GridWidth; ng++)
            {
                GridPosition(p, mg, ng, out long x, out long y);
                // An index past the last pattern selects the last pattern.
                int index = Math.Min((int)grayImage[mg * p.GridWidth + ng], patterns.Length - 1);
                // Cells are composed row by row, so a later cell is combined over an earlier one
                // through the region's operator.
                result.Compose(patterns[index], x, y, p.CombinationOperator);
            }
        }

        return result;
    }

    private static void GridPosition(Jbig2HalftoneParameters p, int mg, int ng, out long x, out long y)
    {
        // The right shift floors, so -1 >> 8 is -1. With GridX 512, VectorX 1024 and VectorY 0,
        // cell (mg 0, ng 3) gets x = (512 + 3072) >> 8 = 14.
        x = (p.GridX + (long)mg * p.VectorY + (long)ng * p.VectorX) >> 8;
        y = (p.GridY + (long)mg * p.VectorX - (long)ng * p.VectorY) >> 8;
    }
}
