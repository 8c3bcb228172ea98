/*
 * Paths built for the stroke drawing calls that have no Path factory of their own.
 */
using System.Numerics;

namespace OneImage.Drawing;

internal static class StrokeShapes
{
    /// <summary>
    /// An open figure of cubic Béziers: the first point, then a first control point, a second
    /// control point and an end point for each curve, each curve starting where the last ended.
    /// </summary>
    public static Path Beziers(ReadOnlySpan<Vector2> points)
    {
        if (points.Length == 0 || (points.Length - 1) % 3 != 0)
            throw new ArgumentException("Béziers take a start point and three points per curve.", nameof(points));
        var verbs = new byte[1 + ((points.Length - 1) / 3)];
        var coords = new float[2 * points.Length];
        verbs[0] = (byte)PathVerb.MoveTo;
        for (var v = 1; v < verbs.Length; v++) verbs[v] = (byte)PathVerb.CubicTo;
        for (var i = 0; i < points.Length; i++)
        {
            coords[2 * i] = points[i].X;
            coords[(2 * i) + 1] = points[i].Y;
        }
        return new Path(verbs, coords, false);
    }
}
