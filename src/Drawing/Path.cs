/*
 * An immutable path: one verb byte per step and the x/y floats the verbs consume (a move or line
 * one point, a quadratic two, a cubic three, a close none). The factories build rectangles,
 * polylines, polygons and ellipses; Flatten turns the path into polylines, and ToSvg prints it
 * as SVG path data.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace OneImage.Drawing;

/// <summary>Step kinds of a path, stored as one byte each in <see cref="Path"/>.</summary>
internal enum PathVerb : byte
{
    MoveTo,
    LineTo,
    QuadTo,
    CubicTo,
    Close,
}

/// <summary>A shape of straight and curved figures, open or closed, to fill, stroke or clip with.</summary>
public sealed class Path
{
    /// <summary>Control arm of a quarter-circle cubic, relative to the radius: 4/3·tan(π/8).</summary>
    private const float Kappa = 0.55228475f;

    internal Path(byte[] verbs, float[] coords, bool unionCoverage)
    {
        Verbs = verbs;
        Coords = coords;
        UnionCoverage = unionCoverage;
    }

    /// <summary>A path with no figures.</summary>
    public static Path Empty { get; } = new([], [], false);

    internal byte[] Verbs { get; }
    internal float[] Coords { get; }

    /// <summary>
    /// Set on stroke outlines whose rings overlap and were left unresolved: the rasterizer covers
    /// their union rather than applying a fill rule to them.
    /// </summary>
    internal bool UnionCoverage { get; }

    /// <summary>True when the path has no verbs.</summary>
    public bool IsEmpty => Verbs.Length == 0;

    /// <summary>A closed rectangle with its top-left corner at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static Path Rectangle(float x, float y, float width, float height) =>
        Polygon([new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)]);

    /// <summary>Open figure through <paramref name="points"/> in order.</summary>
    public static Path Polyline(ReadOnlySpan<Vector2> points) => Lines(points, false);

    /// <summary>Closed figure through <paramref name="points"/> in order.</summary>
    public static Path Polygon(ReadOnlySpan<Vector2> points) => Lines(points, true);

    /// <summary>Closed ellipse centered at (<paramref name="cx"/>, <paramref name="cy"/>), as four cubic arcs.</summary>
    public static Path Ellipse(float cx, float cy, float rx, float ry)
    {
        float kx = rx * Kappa, ky = ry * Kappa;
        byte[] verbs =
        [
            (byte)PathVerb.MoveTo, (byte)PathVerb.CubicTo, (byte)PathVerb.CubicTo,
            (byte)PathVerb.CubicTo, (byte)PathVerb.CubicTo, (byte)PathVerb.Close,
        ];
        float[] coords =
        [
            cx + rx, cy,
            cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry,
            cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy,
            cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry,
            cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy,
        ];
        return new Path(verbs, coords, false);
    }

    /// <summary>
    /// The figures as polylines, curves replaced by segments no farther than
    /// <paramref name="tolerance"/> from them.
    /// </summary>
    public IEnumerable<Contour> Flatten(float tolerance)
    {
        var flat = Flattener.Flatten(this, Matrix3x2.Identity, tolerance, null);
        var contours = new List<Contour>(flat.FigureCount);
        var start = 0;
        for (var f = 0; f < flat.FigureCount; f++)
        {
            var end = flat.Ends[f];
            var points = new Vector2[end - start];
            for (var i = start; i < end; i++)
            {
                points[i - start] = new Vector2(flat.Xy[2 * i], flat.Xy[(2 * i) + 1]);
            }

            contours.Add(new Contour(points, flat.Closed[f]));
            start = end;
        }

        return contours;
    }

    /// <summary>The path as SVG path data, such as <c>M0 0 L10 0 L10 5 Z</c>.</summary>
    public string ToSvg()
    {
        var sb = new StringBuilder();
        var c = 0;
        foreach (var verb in Verbs)
        {
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            var (letter, points) = (PathVerb)verb switch
            {
                PathVerb.MoveTo => ('M', 1),
                PathVerb.LineTo => ('L', 1),
                PathVerb.QuadTo => ('Q', 2),
                PathVerb.CubicTo => ('C', 3),
                _ => ('Z', 0),
            };
            sb.Append(letter);
            for (var p = 0; p < points; p++, c += 2)
            {
                if (p > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(Coords[c].ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(Coords[c + 1].ToString(CultureInfo.InvariantCulture));
            }
        }

        return sb.ToString();
    }

    private static Path Lines(ReadOnlySpan<Vector2> points, bool closed)
    {
        if (points.Length == 0)
        {
            return Empty;
        }

        var verbs = new byte[points.Length + (closed ? 1 : 0)];
        var coords = new float[2 * points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            verbs[i] = (byte)(i == 0 ? PathVerb.MoveTo : PathVerb.LineTo);
            coords[2 * i] = points[i].X;
            coords[(2 * i) + 1] = points[i].Y;
        }

        if (closed)
        {
            verbs[^1] = (byte)PathVerb.Close;
        }

        return new Path(verbs, coords, false);
    }
}
