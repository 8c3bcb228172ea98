/*
 * Builds the geometry of one tile-component for decoding. It sizes every resolution from the tile
 * bounds, places each sub-band inside its resolution's buffer and sets each sub-band's magnitude
 * bits and step, then lays out code-blocks precinct by precinct. Building runs from the coarsest
 * resolution up, because each band's offset needs the resolution below it. Precincts and
 * code-blocks are charged to the caller's block budget before their arrays are allocated. Tag-tree
 * node slots are counted as well, and the packet reader uses them together with the precinct
 * tables.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// A sub-band keeps its code-blocks grouped by precinct, with precincts in row order;
/// Precincts[i].First is where precinct i's run begins.
/// </summary>
internal sealed class JpxBand
{
    public int Orient;              // 0 LL, 1 HL, 2 LH, 3 HH
    public int X0, Y0, X1, Y1;      // local tile-component coordinates
    /// <summary>
    /// BlockWorker.Run uses this to compute the number of bit-planes a block can code.
    /// </summary>
    public int Mb;                  // magnitude bits: guard + epsilon - 1
    /// <summary>
    /// Step is 1 for reversible components and for quantization style 0; Write multiplies
    /// coefficients by half of it.
    /// </summary>
    public float Step;
    public int OffsetX, OffsetY;    // where the sub-band sits inside the resolution buffer

    /// <summary>
    /// Where each precinct's own blocks start in <see cref="Blocks"/>, and their grid
    /// size. Set once in the builder; the packet reader only reads them.
    /// </summary>
    public JpxPrecinctBand[] Precincts = Array.Empty<JpxPrecinctBand>();

    /// <summary>
    /// Each block starts with FirstChunk -1 until the packet reader links data to it.
    /// </summary>
    public JpxCodeBlock[] Blocks = Array.Empty<JpxCodeBlock>();
}

/// <summary>
/// A resolution's bounds are the tile-component bounds divided by 2^(levels - r), rounded up.
/// </summary>
internal sealed class JpxResolution
{
    public int X0, Y0, X1, Y1;     // local tile-component coordinates
    public int PpX, PpY;            // precinct exponents for this resolution
    /// <summary>
    /// Both counts stay 0 for an empty resolution, which then has no precincts, layer counters or
    /// code-blocks.
    /// </summary>
    public int PrecinctsWide, PrecinctsHigh;
    public JpxBand[] Bands = Array.Empty<JpxBand>();
    /// <summary>Layers already read for each precinct, so packets mark the right ones.</summary>
    public int[] LayersDone = Array.Empty<int>();

    public int Width => X1 - X0;

    public int Height => Y1 - Y0;

    public int PrecinctCount => PrecinctsWide * PrecinctsHigh;
}

/// <summary>
/// Res holds all levels + 1 resolutions even under a reduction, but only the first KeptResolutions
/// are decoded.
/// </summary>
internal sealed class JpxTileComp
{
    public int Index;
    public int X0, Y0, X1, Y1;      // local tile-component coordinates
    public JpxCodParams Cod = null!;
    public JpxQuant Quant = null!;
    /// <summary>
    /// Build turns a negative ROI value into 0, so this is never negative.
    /// </summary>
    public int RoiShift;
    public int Precision;
    public int KeptResolutions;
    public JpxResolution[] Res = Array.Empty<JpxResolution>();

    /// <summary>
    /// Reversible coefficients, rented from a shared pool for the tile's decode.
    /// </summary>
    public int[]? IntCoeffs;
    /// <summary>
    /// Irreversible coefficients; Decode rents exactly one of the two arrays for each component.
    /// </summary>
    public float[]? FloatCoeffs;
    /// <summary>
    /// Decode sets BufferWidth to the width of the finest kept resolution, and Write, the inverse
    /// wavelet and Store all use it as the row stride.
    /// </summary>
    public int BufferWidth;
    public int BufferHeight;
}

internal static class JpxTileBuilder
{
    /// <summary>
    /// This rounds up, and for negative values the arithmetic shift still works: CeilShift(5, 1) =
    /// 3 and CeilShift(-1, 1) = 0.
    /// </summary>
    public static long CeilShift(long v, int shift) => (v + (1L << shift) - 1) >> shift;

    /// <summary>
    /// This expects a positive d; CeilDiv(7, 2) = 4.
    /// </summary>
    public static long CeilDiv(long v, int d) => (v + d - 1) / d;

    /// <summary>
    /// Builds the local geometry for one component: resolutions, sub-bands and the
    /// precinct code-block grids, for every resolution level.
    /// </summary>
    public static JpxTileComp Build(int comp, long tx0, long ty0, long tx1, long ty1, JpxSiz siz, JpxCodParams cod, JpxQuant quant, int roiShift, int reduction, ref long blockBudget, ref long tagNodes)
    {
        int levels = cod.Levels;
        // With a subsampling of 2, tile bounds 0 to 1001 become component bounds 0 to 501 (1001 /
        // 2 rounded up).
        var tc = new JpxTileComp
        {
            Index = comp,
            X0 = (int)CeilDiv(tx0, siz.XR[comp]),
            Y0 = (int)CeilDiv(ty0, siz.YR[comp]),
            X1 = (int)CeilDiv(tx1, siz.XR[comp]),
            Y1 = (int)CeilDiv(ty1, siz.YR[comp]),
            Cod = cod,
            Quant = quant,
            RoiShift = roiShift < 0 ? 0 : roiShift,
            Precision = siz.Precision[comp],
            KeptResolutions = levels - reduction + 1,
            Res = new JpxResolution[levels + 1],
        };

        _ = quant.Guard;

        // The loop runs from coarsest to finest, because band offsets at r read tc.Res[r - 1],
        // which must already be built.
        for (var r = 0; r <= levels; r++)
        {
            // Resolution r is the component scaled down by 2^(levels - r); with 5 levels, r = 0
            // uses a shift of 5.
            var shift = levels - r;
            var res = new JpxResolution
            {
                X0 = (int)CeilShift(tc.X0, shift),
                Y0 = (int)CeilShift(tc.Y0, shift),
                X1 = (int)CeilShift(tc.X1, shift),
                Y1 = (int)CeilShift(tc.Y1, shift),
                PpX = cod.PpX[r],
                PpY = cod.PpY[r],
            };

            // An empty resolution leaves the precinct counts at 0, so no precincts are charged and
            // no blocks are created.
            if (res.X1 > res.X0 && res.Y1 > res.Y0)
            {
                // The count is ceil(X1 / 2^PpX) - floor(X0 / 2^PpX); X0 = 100, X1 = 600 and PpX =
                // 8 give 3 - 0 = 3 precincts across.
                res.PrecinctsWide = (int)(CeilShift(res.X1, res.PpX) - (res.X0 >> res.PpX));
                res.PrecinctsHigh = (int)(CeilShift(res.Y1, res.PpY) - (res.Y0 >> res.PpY));
            }

            var nprec = (long)res.PrecinctsWide * res.PrecinctsHigh;
            // Precincts draw on the same budget as code-blocks, so a tile cannot declare huge
            // empty precinct grids for free.
            blockBudget -= nprec;
            if (blockBudget < 0)
            {
                throw new ImageLimitException("JPEG 2000 tile declares too many precincts.");
            }

            // Layer bookkeeping: one counter per precinct.
            res.LayersDone = new int[nprec];
            // The resolution is stored before its bands are built; this order is not required
            // within the same level.
            tc.Res[r] = res;

            // Resolution 0 is the LL band; finer ones carry HL, LH and HH
            var nbands = r == 0 ? 1 : 3;
            res.Bands = new JpxBand[nbands];
            for (var b = 0; b < nbands; b++)
            {
                var orient = r == 0 ? 0 : b + 1;
                // This is the band's decomposition level: resolution 1 holds the bands of the
                // deepest level, and the finest resolution holds level 1.
                var levNo = r == 0 ? levels : levels - r + 1;
                // HL and HH are high-pass horizontally and LH and HH vertically, which moves them
                // half a step along that axis.
                var xob = orient is 1 or 3 ? 1 : 0;
                var yob = orient is 2 or 3 ? 1 : 0;

                var band = new JpxBand { Orient = orient };

                // The sub-band's position inside the resolution's coefficient buffer,
                // past the next coarser resolution
                if (r > 0)
                {
                    var coarser = tc.Res[r - 1];
                    // High-pass bands sit to the right of, or below, the coarser resolution's area
                    // in the shared buffer.
                    band.OffsetX = xob != 0 ? coarser.Width : 0;
                    band.OffsetY = yob != 0 ? coarser.Height : 0;
                }

                // The LL band of resolution 0 uses the resolution bounds; everything else is
                // placed on the band grid.
                if (r == 0)
                {
                    band.X0 = res.X0;
                    band.Y0 = res.Y0;
                    band.X1 = res.X1;
                    band.Y1 = res.Y1;
                }
                else
                {
                    // Band bounds are ceil((c - 2^(n-1) * offset) / 2^n); with X0 = 0, X1 = 101
                    // and n = 1, HL spans 0 to 50, next to an LL of width 51.
                    var half = 1L << (levNo - 1);
                    band.X0 = (int)CeilShift(tc.X0 - half * xob, levNo);
                    band.X1 = (int)CeilShift(tc.X1 - half * xob, levNo);
                    band.Y0 = (int)CeilShift(tc.Y0 - half * yob, levNo);
                    band.Y1 = (int)CeilShift(tc.Y1 - half * yob, levNo);
                }

                SetQuant(tc, band, r, orient, quant, levels);
                res.Bands[b] = band;

                // CountBlocks draws on the same budget and node count, which carry across all
                // bands and components.
                CountBlocks(res, band, r, cod, ref blockBudget, ref tagNodes);
            }
        }

        return tc;
    }

    /// <summary>Sets this band's magnitude bits and step size from the quantization parameters.</summary>
    private static void SetQuant(JpxTileComp tc, JpxBand band, int r, int orient, JpxQuant q, int nl)
    {
        // Band index 0 is LL, and each finer resolution adds three; r = 1 HL is index 1 and r = 2
        // HH is index 6.
        var index = r == 0 ? 0 : 3 * (r - 1) + orient;
        int exp, mant;
        // With style 1, a single exponent is reduced by one for each resolution above 1; Exp[0] =
        // 10 at r = 3 gives 8.
        if (q.Style == 1)
        {
            // Scalar derived: one value, scaled per sub-band
            exp = q.Exp[0] - (r == 0 ? 0 : r - 1);
            mant = q.Mant[0];
        }
        else
        {
            // Other styles need one entry per band index, so a short list is rejected here rather
            // than read out of range.
            if (index >= q.Exp.Length)
            {
                throw new ImageFormatException("The quantization marker lists too few sub-bands.");
            }

            exp = q.Exp[index];
            mant = q.Mant[index];
        }

        if (exp < 0)
        {
            throw new ImageFormatException("Invalid quantization exponent.");
        }

        // With guard bits 2 and exponent 9, Mb is 10.
        band.Mb = q.Guard + exp - 1;

        // Reversible components keep a step of 1 whatever the marker says.
        if (tc.Cod.Reversible)
        {
            band.Step = 1f;
            return;
        }

        // Style 0 also leaves the step at 1.
        if (q.Style == 0)
        {
            band.Step = 1f;
            return;
        }

        // ISO/IEC 15444-1 E.1: the nominal range adds the sub-band's gain,
        // which is 0 for LL, 1 for LH/HL and 2 for HH.
        int gain = orient switch { 3 => 2, 0 => 0, _ => 1 };
        // Precision 8 in an HH band gives nb = 10; with exponent 9 and mantissa 1024, the step is
        // 2 x 1.5 = 3.
        var nb = tc.Precision + gain;
        band.Step = (float)(Math.Pow(2.0, nb - exp) * (1.0 + (double)mant / 2048.0));
    }

    /// <summary>
    /// Lays out every precinct's code-block grid for one sub-band.
    /// </summary>
    private static void CountBlocks(JpxResolution res, JpxBand band, int r, JpxCodParams cod, ref long blockBudget, ref long tagNodes)
    {
        // Precinct size at this resolution, mapped onto the band: above resolution 0,
        // band coordinates are halved relative to the resolution.
        var ppx = res.PpX;
        var ppy = res.PpY;
        // Above resolution 0, a precinct covers half as many band samples per axis, hence the
        // exponent minus one.
        var shiftX = r == 0 ? ppx : ppx - 1;
        var shiftY = r == 0 ? ppy : ppy - 1;

        // Blocks are never larger than the precinct; XcbExp 6 and shiftX 14 give 64-wide blocks.
        var xcb = Math.Min(cod.XcbExp, shiftX);
        var ycb = Math.Min(cod.YcbExp, shiftY);

        var nx = res.PrecinctsWide;
        var ny = res.PrecinctsHigh;
        // There is one entry per precinct, empty ones included, so the packet reader can index
        // precincts by position.
        var precincts = new JpxPrecinctBand[(long)nx * ny];
        long total = 0;
        long nodes = 0;

        // Count the blocks and tag tree nodes first, so the budget is checked before
        // anything is allocated.
        for (var pj = 0; pj < ny; pj++)
        {
            for (var pi = 0; pi < nx; pi++)
            {
                BlockGrid(res, band, pi, pj, shiftX, shiftY, xcb, ycb, out _, out _, out var gw, out var gh);
                total += (long)gw * gh;
                if (gw > 0 && gh > 0)
                {
                    // Inclusion tree plus zero-bit-plane tree for the precinct
                    nodes += 2L * TagNodeCount(gw, gh);
                }

                // The running total is checked against the remaining budget inside the loop, so an
                // oversized grid fails before Blocks is allocated.
                if (total > blockBudget)
                {
                    throw new ImageLimitException("JPEG 2000 tile declares too many code-blocks.");
                }
            }
        }

        blockBudget -= total;
        // Each band takes the next run of node slots, which the precincts then split up in row
        // order.
        var tagOffset = tagNodes;       // start of this band's node slots
        tagNodes += nodes;

        band.Blocks = new JpxCodeBlock[total];
        int bi = 0;
        for (var pj = 0; pj < ny; pj++)
        {
            for (var pi = 0; pi < nx; pi++)
            {
                BlockGrid(res, band, pi, pj, shiftX, shiftY, xcb, ycb, out var gx0, out var gy0, out var gw, out var gh);

                ref var pb = ref precincts[pj * (long)nx + pi];
                pb.First = bi;
                pb.GridWidth = gw;
                pb.GridHeight = gh;
                // Empty precincts also get a TagOffset; they use no slots, so the next precinct
                // starts at the same one.
                pb.TagOffset = (int)tagOffset;

                if (gw <= 0 || gh <= 0)
                {
                    continue;
                }

                GetPrecinctArea(res, band, pi, pj, shiftX, shiftY, out var px0, out var py0, out var px1, out var py1);
                // This is the nominal block size; the actual blocks are clipped to the precinct
                // area.
                var cbw = 1 << xcb;
                var cbh = 1 << ycb;
                for (var j = 0; j < gh; j++)
                {
                    for (var i = 0; i < gw; i++)
                    {
                        // A precinct from 70 to 200 with 64-wide blocks gives blocks 70 to 128,
                        // 128 to 192 and 192 to 200.
                        var x0 = Math.Max(px0, (long)(gx0 + i) * cbw);
                        var y0 = Math.Max(py0, (long)(gy0 + j) * cbh);
                        var x1 = Math.Min(px1, (long)(gx0 + i + 1) * cbw);
                        var y1 = Math.Min(py1, (long)(gy0 + j + 1) * cbh);
                        band.Blocks[bi++] = new JpxCodeBlock
                        {
                            X0 = (int)x0,
                            Y0 = (int)y0,
                            Width = (int)(x1 - x0),
                            Height = (int)(y1 - y0),
                            Lblock = 3,
                            FirstChunk = -1,
                            LastChunk = -1,
                        };
                    }
                }

                // The offset advances by the inclusion tree and zero-bit-plane tree of this
                // precinct.
                tagOffset += 2L * TagNodeCount(gw, gh);
            }
        }

        band.Precincts = precincts;
    }

    private static void GetPrecinctArea(JpxResolution res, JpxBand band, int pi, int pj, int shiftX, int shiftY,
                                        out long ax0, out long ay0, out long ax1, out long ay1)
    {
        // Precinct origins sit on multiples of the precinct size, mapped onto the band
        // and clipped to it.
        var rx0 = (long)(res.X0 >> res.PpX) + pi << shiftX;
        // Because + binds tighter than <<, rx0 and ry0 are ((res.X0 >> PpX) + pi) << shiftX; the
        // precinct's cell is then clipped to the band.
        var ry0 = (long)(res.Y0 >> res.PpY) + pj << shiftY;
        ax0 = Math.Max(rx0, band.X0);
        ay0 = Math.Max(ry0, band.Y0);
        ax1 = Math.Min(rx0 + (1L << shiftX), band.X1);
        ay1 = Math.Min(ry0 + (1L << shiftY), band.Y1);
    }

    /// <summary>Block-grid origin and size for one precinct, per the spec's alignment.</summary>
    private static void BlockGrid(JpxResolution res, JpxBand band, int pi, int pj, int shiftX, int shiftY,
                                  int xcb, int ycb, out int gx0, out int gy0, out int gw, out int gh)
    {
        GetPrecinctArea(res, band, pi, pj, shiftX, shiftY, out var px0, out var py0, out var px1, out var py1);
        // A precinct that lies outside the band gets an empty grid, which both passes of
        // CountBlocks skip.
        if (px1 <= px0 || py1 <= py0)
        {
            gx0 = gy0 = gw = gh = 0;
            return;
        }

        // The grid runs from floor(px0 / 2^xcb) to ceil(px1 / 2^xcb); px0 = 70, px1 = 200 and xcb
        // = 6 give gx0 = 1 and gw = 3.
        gx0 = (int)(px0 >> xcb);
        gy0 = (int)(py0 >> ycb);
        gw = (int)(CeilShift(px1, xcb) - gx0);
        gh = (int)(CeilShift(py1, ycb) - gy0);
    }

    /// <summary>Nodes a tag tree over a width x height leaf array needs.</summary>
    public static long TagNodeCount(int w, int h)
    {
        // An empty grid needs no nodes.
        if (w <= 0 || h <= 0)
        {
            return 0;
        }

        long nodes = 0;
        while (true)
        {
            // Each level halves both sides, rounding up, until one node is left; 5 x 3 gives 15 +
            // 6 + 2 + 1 = 24.
            nodes += (long)w * h;
            if (w == 1 && h == 1)
            {
                return nodes;
            }

            w = (w + 1) >> 1;
            h = (h + 1) >> 1;
        }
    }
}
