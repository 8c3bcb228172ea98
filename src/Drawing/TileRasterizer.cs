/*
 * Turns a raster's edges into per-pixel coverage for one 128x128 tile. The edges that reach the
 * tile are moved into tile coordinates once; each pixel row then samples the fill rule along
 * horizontal lines: sixteen per row when antialiased, the row's center line otherwise. Along a
 * line the crossings are sorted and walked with a winding count, and every inside interval adds
 * its exact horizontal extent per pixel (antialiased) or covers the pixels whose centers it holds.
 * ApplyClip rasterizes a second raster the same way and multiplies it into the first coverage.
 */
namespace OneImage.Drawing;

/// <summary>Coverage of a <see cref="Raster"/> over one tile, written into a <see cref="RasterScratch"/>.</summary>
internal static class TileRasterizer
{
    private const int Size = 128;
    /// <summary>Sample lines per pixel row when antialiased; a power of two, so 16 weights add up to exactly 1.</summary>
    private const int SubRows = 16;
    private const float SubWeight = 1f / SubRows;

    /// <summary>
    /// Fills SpanStart, SpanEnd and Coverage for the first <paramref name="height"/> rows of the
    /// tile; false when nothing in the tile is covered. A raster marked for union coverage is
    /// covered wherever any of its rings is, whatever the rule.
    /// </summary>
    public static bool Rasterize(Raster raster, int tx, int ty, int width, int height, RasterScratch s,
        bool antialias, IntersectionRule rule) =>
        Run(raster, tx, ty, width, height, s, s.Coverage, s.SpanStart, s.SpanEnd, antialias, rule);

    /// <summary>
    /// Multiplies the coverage already in <paramref name="s"/> by the coverage of
    /// <paramref name="clip"/> and narrows the spans to what is left; false when nothing is.
    /// </summary>
    public static bool ApplyClip(Raster clip, int tx, int ty, int width, int height, RasterScratch s,
        bool antialias, IntersectionRule rule)
    {
        var clipped = Run(clip, tx, ty, width, height, s, s.ClipCoverage, s.ClipStart, s.ClipEnd, antialias, rule);
        var any = false;
        for (var r = 0; r < height; r++)
        {
            int lo = Math.Max(s.SpanStart[r], s.ClipStart[r]), hi = Math.Min(s.SpanEnd[r], s.ClipEnd[r]);
            int first = hi, end = lo;
            if (clipped)
            {
                var cov = s.Coverage.AsSpan(r * Size, Size);
                var mask = s.ClipCoverage.AsSpan(r * Size, Size);
                for (var x = lo; x < hi; x++)
                {
                    var c = cov[x] * mask[x];
                    cov[x] = c;
                    if (c > 0f)
                    {
                        first = Math.Min(first, x);
                        end = x + 1;
                    }
                }
            }

            if (first < end)
            {
                s.SpanStart[r] = first;
                s.SpanEnd[r] = end;
                any = true;
            }
            else
            {
                s.SpanStart[r] = s.SpanEnd[r] = 0;
            }
        }

        return any;
    }

    private static bool Run(Raster raster, int tx, int ty, int width, int height, RasterScratch s,
        float[] coverage, int[] spanStart, int[] spanEnd, bool antialias, IntersectionRule rule)
    {
        var count = raster.MayTouch(tx, ty) ? Gather(raster, tx, ty, width, height, s) : 0;
        var evenOdd = rule == IntersectionRule.EvenOdd && !raster.UnionCoverage;
        var lines = antialias ? SubRows : 1;
        var any = false;
        for (var r = 0; r < height; r++)
        {
            spanStart[r] = spanEnd[r] = 0;
            // The edges reaching this pixel row; the sample lines only test these.
            var active = 0;
            for (var e = 0; e < count; e++)
            {
                if (s.EdgeY0[e] < r + 1 && s.EdgeY1[e] > r)
                {
                    s.RowActive[active++] = e;
                }
            }

            if (active == 0)
            {
                continue;
            }

            if (s.CrossX.Length < active)
            {
                s.CrossX = new double[Math.Max(active, 2 * s.CrossX.Length)];
                s.CrossDir = new int[s.CrossX.Length];
            }

            var cov = coverage.AsSpan(r * Size, width);
            cov.Clear();
            int lo = width, hi = 0;
            for (var k = 0; k < lines; k++)
            {
                var y = r + (antialias ? (k + 0.5) / SubRows : 0.5);
                var n = 0;
                for (var a = 0; a < active; a++)
                {
                    var e = s.RowActive[a];
                    // Half-open in y, so a vertex shared by two edges is crossed once.
                    if (s.EdgeY0[e] <= y && y < s.EdgeY1[e])
                    {
                        s.CrossX[n] = s.EdgeX0[e] + ((y - s.EdgeY0[e]) * (s.EdgeX1[e] - s.EdgeX0[e]) / (s.EdgeY1[e] - s.EdgeY0[e]));
                        s.CrossDir[n++] = s.EdgeDir[e];
                    }
                }

                if (n == 0)
                {
                    continue;
                }

                Array.Sort(s.CrossX, s.CrossDir, 0, n);
                // Edges right of the tile were dropped, so an interval still open after the last
                // crossing runs to the tile's right border.
                var wind = 0;
                var start = 0.0;
                for (var j = 0; j < n; j++)
                {
                    var was = Inside(wind, evenOdd);
                    wind += s.CrossDir[j];
                    var now = Inside(wind, evenOdd);
                    if (!was && now)
                    {
                        start = s.CrossX[j];
                    }
                    else if (was && !now)
                    {
                        Span(cov, start, s.CrossX[j], antialias, ref lo, ref hi);
                    }
                }

                if (Inside(wind, evenOdd))
                {
                    Span(cov, start, width, antialias, ref lo, ref hi);
                }
            }

            if (lo < hi)
            {
                // Abutting fractions of one pixel may add up to a hair above 1.
                for (var x = lo; x < hi; x++)
                {
                    cov[x] = Math.Min(cov[x], 1f);
                }

                spanStart[r] = lo;
                spanEnd[r] = hi;
                any = true;
            }
        }

        return any;
    }

    private static bool Inside(int wind, bool evenOdd) => evenOdd ? (wind & 1) != 0 : wind != 0;

    /// <summary>
    /// Adds the interval [a, b) of one sample line: antialiased, each pixel gets the part of the
    /// interval inside it times the line's weight; otherwise the pixels whose centers lie in the
    /// interval are covered.
    /// </summary>
    private static void Span(Span<float> cov, double a, double b, bool antialias, ref int lo, ref int hi)
    {
        a = Math.Max(a, 0);
        b = Math.Min(b, cov.Length);
        if (!(b > a))
        {
            return;
        }

        if (!antialias)
        {
            var p0 = (int)Math.Ceiling(a - 0.5);
            var p1 = Math.Min((int)Math.Ceiling(b - 0.5), cov.Length);
            if (p0 >= p1)
            {
                return;
            }

            cov[p0..p1].Fill(1f);
            lo = Math.Min(lo, p0);
            hi = Math.Max(hi, p1);
            return;
        }

        int ia = (int)a, ib = (int)b;
        if (ia == ib)
        {
            cov[ia] += (float)(b - a) * SubWeight;
            ib++;
        }
        else
        {
            cov[ia] += (float)(ia + 1 - a) * SubWeight;
            for (var p = ia + 1; p < ib; p++)
            {
                cov[p] += SubWeight;
            }

            if (b > ib)
            {
                cov[ib] += (float)(b - ib) * SubWeight;
                ib++;
            }
        }

        lo = Math.Min(lo, ia);
        hi = Math.Max(hi, ib);
    }

    /// <summary>
    /// Moves the edges of the tile row that reach this tile into tile coordinates, top end
    /// first; edges wholly right of the tile cannot change the winding inside it and are left out.
    /// </summary>
    private static int Gather(Raster raster, int tx, int ty, int width, int height, RasterScratch s)
    {
        var offX = raster.OriginX - ((double)tx * Size);
        var offY = raster.OriginY - ((double)ty * Size);
        var edges = raster.Edges;
        var n = 0;
        foreach (var i in raster.RowEdges(ty))
        {
            var e = edges[i];
            double x0 = e.X0 + offX, y0 = e.Y0 + offY, x1 = e.X1 + offX, y1 = e.Y1 + offY;
            var dir = 1;
            if (y0 > y1)
            {
                (x0, y0, x1, y1) = (x1, y1, x0, y0);
                dir = -1;
            }

            if (y1 <= 0 || y0 >= height || Math.Min(x0, x1) >= width)
            {
                continue;
            }

            if (n == s.EdgeDir.Length)
            {
                var grown = 2 * n;
                Array.Resize(ref s.EdgeX0, grown);
                Array.Resize(ref s.EdgeY0, grown);
                Array.Resize(ref s.EdgeX1, grown);
                Array.Resize(ref s.EdgeY1, grown);
                Array.Resize(ref s.EdgeDir, grown);
                s.RowActive = new int[grown];
            }

            s.EdgeX0[n] = x0;
            s.EdgeY0[n] = y0;
            s.EdgeX1[n] = x1;
            s.EdgeY1[n] = y1;
            s.EdgeDir[n++] = dir;
        }

        return n;
    }
}
