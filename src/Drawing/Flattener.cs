/*
 * Turns a path's verbs and coordinates into a FlatPath, transforming each point in double and
 * replacing each quadratic and cubic curve with evenly spaced samples in its parameter. Run walks
 * the verbs in order and takes points through Read, which advances one shared index, so the
 * coordinates must match what the verbs consume. A curve whose control hull lies well outside the
 * clip becomes its end point alone. FlattenRelative first moves the translate and the path's
 * bounds into the FlatPath's origin, then runs the same walk.
 */
using System.Numerics;

namespace OneImage.Drawing;

// Flattens a path's curves into line segments. The step count comes from the second differences
// of the control points: sqrt(|d| / (4 * tolerance)) for a quad, sqrt(0.75 * |d| / tolerance) for a cubic.
internal static class Flattener
{
    /// <summary>
    /// Upper bound on segments per curve, returned by Steps for any estimate of 4096 or more.
    /// </summary>
    private const int MaxStepsPerCurve = 4096;

    internal const double GridSteps = 4096; // the relative path's grid, 4096ths of a pixel

    /// <summary>
    /// Uses a FlatPath allowing 16777216 points; past that AddPoint throws.
    /// </summary>
    public static FlatPath Flatten(Path path, Matrix3x2 matrix, double tolerance, (double X, double Y, double X1, double Y1)? clip) =>
        Flatten(path, matrix, tolerance, clip, new FlatPath(16777216));

    // Flattens into a caller supplied instance so its arrays can be reused.
    public static FlatPath Flatten(Path path, Matrix3x2 matrix, double tolerance, (double X, double Y, double X1, double Y1)? clip, FlatPath flat) =>
        Run(path, new Xf(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.M31, matrix.M32, matrix.IsIdentity), tolerance, clip, flat);

    // The path relative to its own origin. The transform and the flatten both run in double and
    // the result is stored as float; here the float translate is split into its integer part,
    // which becomes the origin together with the floor of the path's bounds, and a small
    // remainder. The stored points are the transformed coordinates minus that origin, snapped to
    // a 4096th of a pixel, and the clip is moved by the same origin.
    public static FlatPath FlattenRelative(
        Path path, Matrix3x2 matrix, double tolerance, (double X, double Y, double X1, double Y1)? clip, FlatPath flat)
    {
        if (!float.IsFinite(matrix.M31) || !float.IsFinite(matrix.M32))
        {
            throw new ImageOperationException("The transform moves a path coordinate out of the finite range.");
        }

        // The integer part of the float translate; tx and ty keep the remainder in [0, 1), so
        // 1000.75 splits into 1000 and 0.75.
        var ox = Math.Floor(matrix.M31);
        var oy = Math.Floor(matrix.M32);
        var tx = matrix.M31 - ox;
        var ty = matrix.M32 - oy;
        double m11 = matrix.M11, m12 = matrix.M12, m21 = matrix.M21, m22 = matrix.M22;
        var coords = path.Coords;
        var ident = matrix.IsIdentity;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        // Transforms each point with only the fractional translate to find the bounds, which
        // decide how much more of the offset moves into the origin.
        for (var q = 0; q + 1 < coords.Length; q += 2)
        {
            var px = (coords[q] * m11) + (coords[q + 1] * m21) + tx;
            var py = (coords[q] * m12) + (coords[q + 1] * m22) + ty;
            if (!double.IsFinite(px) || !double.IsFinite(py) || (!ident && (Math.Abs(px) > 3e38 || Math.Abs(py) > 3e38)))
            {
                throw new ImageOperationException("The transform moves a path coordinate out of the finite range.");
            }

            minX = Math.Min(minX, px);
            minY = Math.Min(minY, py);
            maxX = Math.Max(maxX, px);
            maxY = Math.Max(maxY, py);
        }

        // An empty path or one spanning nearly the whole double range keeps the translate's
        // origin alone.
        var inf = minX == double.MaxValue || maxX - minX > 1e38 || maxY - minY > 1e38;
        // Example with an identity linear part and M31 = 1000.75: a smallest x of about 3.2 gives
        // px 3.95, dx 3 and origin 1003, and Read later stores 3.2 + 0.75 - 3 = 0.95.
        var dx = inf ? 0 : Math.Floor(minX);
        var dy = inf ? 0 : Math.Floor(minY);
        flat.OriginX = ox + dx;
        flat.OriginY = oy + dy;
        flat.SnapToGrid = true;
        // The clip comes in absolute coordinates, so it is shifted by the same origin as the
        // points before Outside compares them.
        var clipRel = clip is { } c
            ? ((double X, double Y, double X1, double Y1)?)
                (c.X - flat.OriginX, c.Y - flat.OriginY, c.X1 - flat.OriginX, c.Y1 - flat.OriginY)
            : null;
        // The identity flag is passed on only when the whole shift is zero, since Read skips the
        // translate when it is set.
        return Run(path, new Xf(m11, m12, m21, m22, tx - dx, ty - dy, ident && dx == 0 && dy == 0 && tx == 0 && ty == 0), tolerance, clipRel, flat);
    }

    private static FlatPath Run(
        Path path, Xf matrix, double tolerance, (double X, double Y, double X1, double Y1)? clip, FlatPath flat)
    {
        var verbs = path.Verbs;
        var coords = path.Coords;
        var ident = matrix.Identity;
        var c = 0;
        // x and y hold the current point, where the next segment starts; startX and startY hold
        // the figure's first point.
        double x = 0, y = 0, startX = 0, startY = 0;
        var inFigure = false;

        for (var v = 0; v < verbs.Length; v++)
        {
            switch ((PathVerb)verbs[v])
            {
                case PathVerb.MoveTo:
                    if (inFigure)
                    {
                        flat.EndFigure(false);
                    }

                    Read(coords, ref c, matrix, ident, out x, out y);
                    startX = x;
                    startY = y;
                    flat.AddPoint(x, y);
                    inFigure = true;
                    break;

                case PathVerb.LineTo:
                    Read(coords, ref c, matrix, ident, out var lx, out var ly);
                    flat.AddPoint(lx, ly);
                    x = lx;
                    y = ly;
                    break;

                case PathVerb.QuadTo:
                    Read(coords, ref c, matrix, ident, out var qx1, out var qy1);
                    Read(coords, ref c, matrix, ident, out var qx2, out var qy2);
                    // Curves start from the current point, which is not read again; only the
                    // control and end points come from coords.
                    Quad(flat, x, y, qx1, qy1, qx2, qy2, tolerance, clip);
                    x = qx2;
                    y = qy2;
                    break;

                case PathVerb.CubicTo:
                    Read(coords, ref c, matrix, ident, out var cx1, out var cy1);
                    Read(coords, ref c, matrix, ident, out var cx2, out var cy2);
                    Read(coords, ref c, matrix, ident, out var cx3, out var cy3);
                    Cubic(flat, x, y, cx1, cy1, cx2, cy2, cx3, cy3, tolerance, clip);
                    x = cx3;
                    y = cy3;
                    break;

                // Any other verb value closes the figure without reading coordinates and moves the
                // current point back to its start, so a following segment begins there.
                default:
                    flat.EndFigure(true);
                    inFigure = false;
                    x = startX;
                    y = startY;
                    break;
            }
        }

        if (inFigure)
        {
            flat.EndFigure(false);
        }

        return flat;
    }

    private static void Read(
        float[] coords, ref int c, in Xf m, bool ident, out double x, out double y)
    {
        var rx = coords[c];
        var ry = coords[c + 1];
        c += 2;
        if (ident)
        {
            x = rx;
            y = ry;
            return;
        }

        x = (rx * m.M11) + (ry * m.M21) + m.Tx;
        y = (rx * m.M12) + (ry * m.M22) + m.Ty;

        // An extreme transform can map a value past the float range or to infinity.
        if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 3e38 || Math.Abs(y) > 3e38)
        {
            throw new ImageOperationException("The transform moves a path coordinate out of the finite range.");
        }
    }

    /// <summary>
    /// True only when a clip is given and the box lies more than one unit beyond one of its sides;
    /// with no clip nothing is skipped.
    /// </summary>
    private static bool Outside(
        double minX, double minY, double maxX, double maxY, (double X, double Y, double X1, double Y1)? clip) =>
        clip is { } c &&
        (maxX < c.X - 1 || minX > c.X1 + 1 || maxY < c.Y - 1 || minY > c.Y1 + 1);

    private static void Quad(
        FlatPath flat, double x0, double y0, double x1, double y1, double x2, double y2,
        double tol, (double X, double Y, double X1, double Y1)? clip)
    {
        // One pixel margin keeps a stroke expansion reaching in from past the edge from losing a
        // curve whose control hull stops just short of the clip.
        if (Outside(
            Math.Min(x0, Math.Min(x1, x2)), Math.Min(y0, Math.Min(y1, y2)),
            Math.Max(x0, Math.Max(x1, x2)), Math.Max(y0, Math.Max(y1, y2)), clip))
        {
            flat.AddPoint(x2, y2);
            return;
        }
        // Second difference of the control points; its length measures how far the curve bends
        // away from its chord.
        var ux = x0 - (2 * x1) + x2;
        var uy = y0 - (2 * y1) + y2;
        // With a difference of length 100 and tolerance 0.25, sqrt(100 / 1) gives 10 steps: nine
        // interior samples at t = 0.1 to 0.9, then the end point.
        var steps = Steps(Math.Sqrt(Math.Sqrt((ux * ux) + (uy * uy)) / (4 * tol)));
        for (var step = 1; step < steps; step++)
        {
            var t = (double)step / steps;
            var u = 1 - t;
            flat.AddPoint(
                (u * u * x0) + (2 * u * t * x1) + (t * t * x2),
                (u * u * y0) + (2 * u * t * y1) + (t * t * y2));
        }

        // The end point is added from its coordinates rather than evaluated at t = 1, so the next
        // segment starts from exactly that value.
        flat.AddPoint(x2, y2);
    }

    private static void Cubic(
        FlatPath flat, double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3,
        double tol, (double X, double Y, double X1, double Y1)? clip)
    {
        var minX = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
        var maxX = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
        var minY = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
        var maxY = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
        if (Outside(minX, minY, maxX, maxY, clip))
        {
            flat.AddPoint(x3, y3);
            return;
        }
        var u1x = x0 - (2 * x1) + x2;
        var u1y = y0 - (2 * y1) + y2;
        var u2x = x1 - (2 * x2) + x3;
        var u2y = y1 - (2 * y2) + y3;
        // The larger of the two second differences sets the step count for the whole curve.
        var u = Math.Max(Math.Sqrt((u1x * u1x) + (u1y * u1y)), Math.Sqrt((u2x * u2x) + (u2y * u2y)));
        // With u = 100 and tolerance 0.25, sqrt(300) is about 17.3, which rounds up to 18 steps.
        var steps = Steps(Math.Sqrt(0.75 * u / tol));
        for (var step = 1; step < steps; step++)
        {
            var t = (double)step / steps;
            var v = 1 - t;
            var b1 = v * v * v;
            var b2 = 3 * v * v * t;
            var b3 = 3 * v * t * t;
            var b4 = t * t * t;
            flat.AddPoint(
                (b1 * x0) + (b2 * x1) + (b3 * x2) + (b4 * x3),
                (b1 * y0) + (b2 * y1) + (b3 * y2) + (b4 * y3));
        }

        flat.AddPoint(x3, y3);
    }

    private static int Steps(double s)
    {
        // A NaN count falls to the single step below; a huge or infinite one is capped.
        if (!(s >= GridSteps))
        {
            // Rounds up so a fractional estimate still meets the tolerance, and never returns
            // fewer than one step, which adds just the end point.
            return Math.Max(1, (int)Math.Ceiling(s));
        }

        return MaxStepsPerCurve;
    }

    /// <summary>
    /// Transform held in double, with a flag that lets Read pass coordinates through unchanged.
    /// </summary>
    private readonly record struct Xf(double M11, double M12, double M21, double M22, double Tx, double Ty, bool Identity);
}
