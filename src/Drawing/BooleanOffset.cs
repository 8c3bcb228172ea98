/*
 * Builds the band that lies within distance `d` of a resolved path's outline, as a set of small
 * closed polygons. Each flattened contour is walked vertex by vertex. For the edge from p0 to p1
 * it emits a rectangle of half-width `d` centered on the edge, and at p1 a wedge that fills the
 * gap between the offset edges on the outer side of the bend, shaped by the join style. `Emit`
 * reverses any ring whose shoelace sum is positive, so every piece has the same orientation. It
 * then appends the ring as MoveTo/LineTo/Close verbs with float coordinates, and all pieces end up
 * in one `Path`.
 */
namespace OneImage.Drawing;

/// <summary>
/// The offset band (the parallel curve of the path at the given distance) as a boolean path:
/// a quad around every segment and a join wedge at every bend, each piece wound consistently
/// so it can be combined with the resolved path.
/// </summary>
internal static class BooleanOffset
{
    public static Path Pieces(Path resolved, double d, StrokeJoin join, double miterLimit, float tolerance)
    {
        var verbs = new List<byte>();
        var coords = new List<float>();
        var ring = new List<(double x, double y)>(32);
        foreach (var contour in resolved.Flatten(tolerance))
        {
            var pts = contour.Points;
            int n = pts.Length;
            // A contour with fewer than three points contributes no pieces.
            if (n < 3)
                continue;
            for (int i = 0; i < n; i++)
            {
                var p0 = pts[i];
                // The indices wrap, so the contour is treated as closed: the last edge runs from
                // pts[n-1] back to pts[0], and its wedge is built against the edge that starts at
                // pts[0].
                var p1 = pts[(i + 1) % n];
                var p2 = pts[(i + 2) % n];
                double d1x = p1.X - p0.X, d1y = p1.Y - p0.Y;
                double d2x = p2.X - p1.X, d2y = p2.Y - p1.Y;
                double l1 = Math.Sqrt(d1x * d1x + d1y * d1y), l2 = Math.Sqrt(d2x * d2x + d2y * d2y);
                // A repeated point gives a zero-length edge. A zero-length edge emits no
                // rectangle, and no wedge is built against one; the d2 of such an edge is never used.
                if (l1 == 0)
                    continue;
                d1x /= l1; d1y /= l1; d2x /= l2; d2y /= l2;
                // Each normal is its unit direction rotated a quarter turn, (x, y) to (y, -x). For
                // example, d1 = (1, 0) gives n1 = (0, -1).
                double n1x = d1y, n1y = -d1x;
                double n2x = d2y, n2y = -d2x;
                ring.Clear();
                // The rectangle corners are the edge ends moved by +d and -d along n1, giving a
                // ring `2d` wide and `l1` long.
                ring.Add((p0.X + n1x * d, p0.Y + n1y * d));
                ring.Add((p1.X + n1x * d, p1.Y + n1y * d));
                ring.Add((p1.X - n1x * d, p1.Y - n1y * d));
                ring.Add((p0.X - n1x * d, p0.Y - n1y * d));
                Emit(verbs, coords, ring);
                if (l2 == 0)
                    continue;

                // `turn` picks the outer side of the bend. For example, with d1 = (1, 0) and d2 =
                // (0, 1): n1·d2 = -1, so turn = 1, w = (0, -1) and e = (1, 0). Those are the two
                // sides where the offset edges open a gap.
                double turn = n1x * d2x + n1y * d2y < 0 ? 1d : -1d;
                // No wedge is built when the next edge runs on in the same direction as this one.
                if (Math.Abs(n1x * d2x + n1y * d2y) < 1e-9 && d1x * d2x + d1y * d2y > 0)
                    continue; // straight run: no wedge needed
                double wx = turn * n1x, wy = turn * n1y; // outward directions
                double ex = turn * n2x, ey = turn * n2y;
                ring.Clear();
                ring.Add((p1.X, p1.Y));
                ring.Add((p1.X + wx * d, p1.Y + wy * d));
                double dot = wx * ex + wy * ey;
                switch (join)
                {
                    case StrokeJoin.Round:
                        // `a0` is the angle of w, and `sweep` is the signed angle from w to e,
                        // its size taken from atan2 of their cross and dot products and its sign
                        // from `turn`.
                        double a0 = Math.Atan2(wy, wx), sweep = turn * Math.Abs(Math.Atan2(wx * ey - wy * ex, dot));
                        // A chord spanning angle θ on radius d strays d(1 - cos(θ/2)) from the
                        // arc, so θ = 2·acos(1 - tolerance/d) keeps that gap at the tolerance. The
                        // step has a floor of 0.02 rad, and is a quarter turn when d is at most
                        // the tolerance. For example, d = 10 and tolerance 0.1 give a step of
                        // about 0.283 rad, so a 90° sweep takes 6 steps and 5 interior arc points.
                        double step = d <= tolerance ? Math.PI / 2 : Math.Max(2 * Math.Acos(1 - tolerance / d), 0.02);
                        int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / step));
                        for (int s = 1; s < steps; s++)
                        {
                            double a = a0 + sweep * s / steps;
                            ring.Add((p1.X + Math.Cos(a) * d, p1.Y + Math.Sin(a) * d));
                        }
                        break;
                    case StrokeJoin.Miter:
                        // With w and e as unit vectors, 1 + dot = 2cos²(φ/2), so `len` is the
                        // miter length over d. For example, at a 90° bend dot = 0, so len = √2 and
                        // the tip is p1 + (w + e)·d. Past the limit, or when w is nearly opposite
                        // e, no tip is added and the wedge closes straight from w·d to e·d as a
                        // bevel.
                        double len = Math.Sqrt(2 / (1 + dot));
                        if (1 + dot > 1e-9 && len <= miterLimit)
                        {
                            double k = d / (1 + dot);
                            ring.Add((p1.X + (wx + ex) * k, p1.Y + (wy + ey) * k));
                        }
                        break;
                    case StrokeJoin.Square:
                        // The square join cuts the wedge flat at distance `d` along the unit
                        // bisector b. Each offset edge p1 + w·d + d1·t meets that line where
                        // b·(w·d + d1·t) = d, which gives t1 and likewise t2. For example, at a
                        // 90° bend t1 = d(1 - 0.707)/0.707 ≈ 0.414d.
                        double bx = wx + ex, by = wy + ey;
                        double bl = Math.Sqrt(bx * bx + by * by);
                        if (bl > 1e-9)
                        {
                            bx /= bl;
                            by /= bl;
                            double den1 = bx * d1x + by * d1y, den2 = bx * d2x + by * d2y;
                            if (Math.Abs(den1) > 1e-9 && Math.Abs(den2) > 1e-9)
                            {
                                double t1 = d * (1 - (bx * wx + by * wy)) / den1;
                                double t2 = d * (1 - (bx * ex + by * ey)) / den2;
                                ring.Add((p1.X + wx * d + d1x * t1, p1.Y + wy * d + d1y * t1));
                                ring.Add((p1.X + ex * d + d2x * t2, p1.Y + ey * d + d2y * t2));
                            }
                        }
                        break;
                }
                // Every wedge ends at the outward offset of the next edge, so the ring runs from
                // p1 to w·d, then through any join points, to e·d.
                ring.Add((p1.X + ex * d, p1.Y + ey * d));
                Emit(verbs, coords, ring);
            }
        }
        // When no piece was emitted, the result is `Path.Empty`.
        return verbs.Count == 0 ? Path.Empty : new Path(verbs.ToArray(), coords.ToArray(), false);
    }

    /// <summary>
    /// Writes one ring as a closed subpath. Rings with a positive shoelace sum are written in
    /// reverse, so every emitted ring has a negative signed area and overlapping pieces add up
    /// under NonZero.
    /// </summary>
    private static void Emit(List<byte> verbs, List<float> coords, List<(double x, double y)> pts)
    {
        // Shoelace area's sign is the orientation of the ring.
        double twice = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var (ax, ay) = pts[i];
            var (bx, by) = pts[(i + 1) % pts.Count];
            twice += ax * by - bx * ay;
        }
        // An exactly zero sum, such as a wedge whose points are all collinear, emits nothing.
        if (twice == 0)
            return; // degenerate ring
        verbs.Add((byte)PathVerb.MoveTo);
        for (int i = 0; i < pts.Count; i++)
        {
            var (x, y) = twice < 0 ? pts[i] : pts[pts.Count - 1 - i];
            if (i > 0)
                verbs.Add((byte)PathVerb.LineTo);
            // The points are worked out in double and narrowed to float only here.
            coords.Add((float)x);
            coords.Add((float)y);
        }
        verbs.Add((byte)PathVerb.Close);
    }
}
