/*
 * Three brushes, each writing four floats a pixel into a row. The first blends corner colors with
 * a center color over a fan of triangles around a polygon's center. The second paints a tiled bit
 * grid in two colors, optionally mapping each pixel back through an inverse transform. The third
 * paints a target color whose alpha depends on how near the backdrop is to a source color. Each
 * converts its byte colors to 0..1 vectors once and keeps the bytes for Describe. Linearized
 * returns a twin that shares all geometry and changes only the working colors through the given
 * map.
 */
using System.Numerics;
using System.Text;

namespace OneImage.Drawing;

// The brushes that need more than a lookup and a product: three or more colors arranged around a
// point, a pattern that repeats, and a recolor that reads what is beneath it. Each goes through the
// context's color map like every other brush, so it arrives in the space a picture is in.

// A gradient between three or more colors, interpolated over a triangle fan around a center. Each
// pixel finds the first triangle containing it, records its barycentric position, and blends the
// corner colors with that position and the color at the center.
/// <summary>A gradient over a closed polygon, one color at each point and one in the middle.</summary>
internal sealed class PathGradientBrush : Brush
{
    /// <summary>
    /// Upper limit the constructor enforces on the point count. Each point starts one fan triangle,
    /// so this also bounds the triangle search done for each pixel.
    /// </summary>
    private const int MaxPoints = 65536;
    /// <summary>
    /// Tolerance in pixel units. It widens the bounds test, and it lets a pixel that rounding puts
    /// just outside a triangle edge still count as inside.
    /// </summary>
    private const float Eps = 1.0e-5f;

    // `_points` is the polygon as a path gave it, in the order Describe writes it back.
    //
    // `_tris` is what a pixel consults: one triangle per polygon edge, from the center to that
    // edge's two endpoints, each holding the inverse of its barycentric map so that the evaluation
    // is two products and two additions and the membership test is part of it.
    //
    // Both are immutable after construction.
    private readonly Vector2[] _points;
    /// <summary>
    /// Working colors, one per point and parallel to _points, scaled to 0..1. Linearized replaces
    /// this array and keeps the geometry.
    /// </summary>
    private readonly Vector4[] _colors;
    /// <summary>
    /// Either the caller's center or the mean of the points; it is the shared apex of every fan
    /// triangle.
    /// </summary>
    private readonly Vector2 _center;
    private readonly Vector4 _centerColor;

    // The colors as they were given, and where the center color came from: describing must speak
    // the colors the author wrote, and it must distinguish an explicit center color from the mean
    // of the corner colors.
    private readonly Rgba32[] _originalColors;
    private readonly Rgba32? _originalCenterColor;
    /// <summary>
    /// True only when the caller passed a center, and it is what makes Describe write cx and cy.
    /// </summary>
    private readonly bool _customCenter;

    private readonly Tri[] _tris;
    /// <summary>
    /// Axis-aligned bounds of the points, which FillRow uses to skip whole rows and single pixels
    /// before any triangle is tested.
    /// </summary>
    private readonly float _minX, _minY, _maxX, _maxY;

    /// <summary>
    /// Validates the counts and finiteness, copies the inputs, converts the colors, and picks the
    /// center and its color. Build runs last because it needs the final center.
    /// </summary>
    public PathGradientBrush(
        ReadOnlySpan<Vector2> points, ReadOnlySpan<Rgba32> colors, Rgba32? centerColor, Vector2? center)
    {
        // Three points is a triangle and the smallest polygon that holds a triangle: fewer has no
        // interior, and an interior is the whole of this brush.
        if (points.Length < 3 || points.Length > MaxPoints)
        {
            throw new ArgumentException(
                $"A path gradient needs 3 to {MaxPoints} points.", nameof(points));
        }
        if (colors.Length != points.Length)
        {
            throw new ArgumentException(
                "A path gradient needs one color per point.", nameof(colors));
        }

        // The spans are copied to arrays, so the brush does not depend on the caller's memory
        // after construction.
        _points = points.ToArray();
        _originalColors = colors.ToArray();
        _colors = new Vector4[colors.Length];

        // The two running sums for the default centroid and the default center color, taken in
        // one pass over the inputs.
        var sum = default(Vector2);
        var colorSum = default(Vector4);
        for (var i = 0; i < _points.Length; i++)
        {
            if (!float.IsFinite(_points[i].X) || !float.IsFinite(_points[i].Y))
            {
                throw new ArgumentException("Points must be finite.", nameof(points));
            }

            sum += _points[i];
            var c = colors[i];
            // Bytes become 0..1 floats: for example (255, 128, 0, 255) becomes (1, about 0.502, 0,
            // 1).
            _colors[i] = new Vector4(c.R, c.G, c.B, c.A) * (1f / 255f);
            colorSum += _colors[i];
        }

        if (center is { } given)
        {
            if (!float.IsFinite(given.X) || !float.IsFinite(given.Y))
            {
                throw new ArgumentException("The center must be finite.", nameof(center));
            }
            _center = given;
            _customCenter = true;
        }
        else
        {
            // The default center is the plain mean of the vertices: for the square (0,0), (10,0),
            // (10,10), (0,10) it is (5,5).
            _center = sum / _points.Length;
        }

        _originalCenterColor = centerColor;
        // Without an explicit center color, the mean of the corner colors is used: corners red,
        // red and blue give a center two thirds red and one third blue.
        _centerColor = centerColor is { } cc
            ? new Vector4(cc.R, cc.G, cc.B, cc.A) * (1f / 255f)
            : colorSum / _points.Length;

        (_tris, _minX, _minY, _maxX, _maxY) = Build(_points, _center);
    }

    // The triangle fan, in the order the points are, and the polygon's bounds.
    //
    // A triangle whose determinant is near zero is a sliver with no reliable inverse, and is left
    // out.
    private static (Tri[] Tris, float MinX, float MinY, float MaxX, float MaxY) Build(
        Vector2[] p, Vector2 c)
    {
        // The capacity is the edge count, which is the most triangles the fan can hold when no
        // sliver is dropped.
        var tris = new List<Tri>(p.Length);
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (var i = 0; i < p.Length; i++)
        {
            // j wraps to 0 on the last point, so the final triangle closes the polygon from the
            // last point back to the first.
            var j = (i + 1) % p.Length;
            var ax = p[i] - c;
            var bx = p[j] - c;

            // The determinant of the change of basis from (ax, bx) to (point - center), in doubles.
            var det = (double)ax.X * bx.Y - (double)ax.Y * bx.X;

            // The bounds are the polygon's, taken over every point.
            minX = MathF.Min(minX, p[i].X);
            minY = MathF.Min(minY, p[i].Y);
            maxX = MathF.Max(maxX, p[i].X);
            maxY = MathF.Max(maxY, p[i].Y);

            // The bounds have already taken in p[i] by this point, so a skipped sliver's points
            // still lie inside them. The cutoff applies to a double determinant, whose units are
            // squared pixel lengths.
            if (Math.Abs(det) < 1e-12)
            {
                continue;
            }

            // The inverse of M = [ax bx] mapping (point - center) to barycentric (beta, gamma).
            tris.Add(new Tri(
                c.X, c.Y, (float)(bx.Y / det), (float)(-bx.X / det), (float)(-ax.Y / det), (float)(ax.X / det), i, j));
        }

        return (tris.ToArray(), minX, minY, maxX, maxY);
    }

    /// <summary>
    /// The inverse of each triangle's map from the polygon's plane to barycentric coordinates, and
    /// the two points whose colors the weights blend with the center's.
    /// </summary>
    private readonly record struct Tri(float Cx, float Cy, float IA, float IB, float IC, float ID, int V0, int V1);

    // The linearization constructor: geometry and the author's colors are shared; only the
    // working colors change.
    private PathGradientBrush(PathGradientBrush source, Vector4[] colors, Vector4 centerColor)
    {
        _points = source._points;
        _originalColors = source._originalColors;
        _originalCenterColor = source._originalCenterColor;
        _customCenter = source._customCenter;
        _center = source._center;
        _colors = colors;
        _centerColor = centerColor;
        _tris = source._tris;
        _minX = source._minX;
        _minY = source._minY;
        _maxX = source._maxX;
        _maxY = source._maxY;
    }

    /// <summary>
    /// Each working color and the center color go through the map. The triangles, the bounds and
    /// the author's byte colors are reused as they are.
    /// </summary>
    internal override Brush Linearized(ColorMap map)
    {
        var colors = new Vector4[_colors.Length];
        for (var i = 0; i < colors.Length; i++)
        {
            colors[i] = map.Map(_colors[i]);
        }

        return new PathGradientBrush(this, colors, map.Map(_centerColor));
    }

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        // Four floats a pixel; any trailing floats beyond a whole pixel are neither cleared nor
        // written.
        var n = rgba.Length / 4;
        var py = y + 0.5f;

        // Transparent is what a pixel outside the polygon's bounds is.
        rgba[..(n * 4)].Clear();
        // A row whose pixel centers lie above or below the bounds stays fully transparent, and no
        // triangle is tested.
        if (py < _minY - Eps || py > _maxY + Eps)
        {
            return;
        }

        var tris = _tris;
        for (var i2 = 0; i2 < n; i2++)
        {
            var px = x + i2 + 0.5f;
            if (px < _minX - Eps || px > _maxX + Eps)
            {
                continue;
            }

            // The first triangle that contains the pixel's center decides its color.
            for (var t = 0; t < tris.Length; t++)
            {
                // Taken by reference so the eight-field struct is not copied for each test.
                ref var s = ref tris[t];
                var rx = px - s.Cx;
                var ry = py - s.Cy;
                var beta = rx * s.IA + ry * s.IB;
                var gamma = rx * s.IC + ry * s.ID;
                // The test accepts points up to Eps outside any edge, so a pixel on an edge shared
                // by two triangles goes to the one earlier in fan order.
                if (beta >= -Eps && gamma >= -Eps && beta + gamma <= 1f + Eps)
                {
                    // Clamping pulls weights that are slightly out of range back onto the triangle
                    // and keeps beta plus gamma at most 1, so the center weight is never negative:
                    // beta 1.000005 and gamma -0.000003 become 1 and 0.
                    beta = Math.Clamp(beta, 0f, 1f);
                    gamma = Math.Clamp(gamma, 0f, 1f - beta);

                    // The three weights sum to 1, so a pixel at the center takes the center color
                    // and a pixel at a point takes that point's color.
                    var color = _centerColor * (1f - beta - gamma)
                                + _colors[s.V0] * beta
                                + _colors[s.V1] * gamma;
                    var row = i2 * 4;
                    rgba[row] = color.X;
                    rgba[row + 1] = color.Y;
                    rgba[row + 2] = color.Z;
                    rgba[row + 3] = color.W;
                    break;
                }
            }
        }
    }

    public override IReadOnlyList<OpParameter> Describe()
    {
        // Points and colors in parallel lists, coordinates in order, so that a round trip visits
        // them in the order the author wrote them.
        var points = new StringBuilder();
        var colors = new StringBuilder();
        for (var i = 0; i < _points.Length; i++)
        {
            if (i > 0)
            {
                points.Append(';');
                colors.Append(';');
            }

            // R formatting under the invariant culture writes a float that parses back to the same
            // value, with a dot as separator whatever the locale.
            points.Append(_points[i].X.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append(',')
                .Append(_points[i].Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // Colors come from the bytes as given, not from the working colors, so a linearized
            // brush describes the same colors as its source.
            colors.Append(Hex(_originalColors[i]));
        }

        var destination = new List<OpParameter>
        {
            new("brush", "path-gradient"),
            new("points", points.ToString()),
            new("colors", colors.ToString()),
        };
        // Only an explicitly given center color is written; an absent one is recomputed from the
        // corners when the brush is built again.
        if (_originalCenterColor is { } cc)
        {
            destination.Add(new OpParameter("center-color", Hex(cc)));
        }
        // cx and cy appear only for a caller's center; a default center follows from the points.
        if (_customCenter)
        {
            destination.Add(new OpParameter("cx", (double)_center.X));
            destination.Add(new OpParameter("cy", (double)_center.Y));
        }

        return destination;
    }
}

/// <summary>Repeats a one-bit image across the surface.</summary>
///
/// <remarks>
/// A pattern has no tone of its own: every pixel it covers is one of two colors, chosen by the bit
/// the pixel falls in. Edges come from the grid and nothing else -- there is no smoothing.
///
/// <para>A transform puts the bits on a grid the pixels do not share. The bit under a pixel is
/// found by running the pixel's center back through the transform's inverse and taking the bit
/// under that.</para>
/// </remarks>
internal sealed class PatternBrush : Brush
{
    private const int MaxSide = 4096;
    /// <summary>
    /// Bits laid out row by row, _w to a row, so cell (x, y) is at index y * _w + x.
    /// </summary>
    private readonly bool[] _cells;
    private readonly int _w, _h;
    private readonly Rgba32 _fore, _back;
    /// <summary>
    /// Working colors in 0..1; _fore and _back keep the bytes for Describe.
    /// </summary>
    private readonly Vector4 _f, _b;
    private readonly Matrix3x2? _transform;
    /// <summary>
    /// Set only when a transform is given. Without one it stays the default, and FillRow never
    /// reads it.
    /// </summary>
    private readonly Matrix3x2 _inverse;

    private PatternBrush(Rgba32 foreground, Rgba32 background, bool[] cells, int w, int h, Matrix3x2? transform)
    {
        // The colors are kept as supplied for Describe, which speaks hex.
        _fore = foreground;
        _back = background;
        _f = ToVector(foreground);
        _b = ToVector(background);
        _cells = cells;
        _w = w;
        _h = h;
        _transform = transform;
        if (transform is { } m)
        {
            // A NaN or infinite element makes the sum non-finite, so one test covers all six;
            // Invert then rejects a singular matrix.
            if (!float.IsFinite(m.M11 + m.M12 + m.M21 + m.M22 + m.M31 + m.M32)
                || !Matrix3x2.Invert(m, out _inverse))
            {
                throw new ArgumentException(
                    "The transform must be finite and invertible.", nameof(transform));
            }
        }
    }

    public PatternBrush(Rgba32 foreground, Rgba32 background, bool[,] pattern, Matrix3x2? transform)
        : this(foreground, background, Flatten(pattern, out var w, out var h), w, h, transform)
    {
    }

    // The linearization constructor: the cells, the grid and the transform are geometry, taken as
    // is. The colors are the two that change: Describe keeps the originals.
    private PatternBrush(PatternBrush source, Vector4 f, Vector4 b)
    {
        _fore = source._fore;
        _back = source._back;
        _cells = source._cells;
        _w = source._w;
        _h = source._h;
        _transform = source._transform;
        _inverse = source._inverse;
        _f = f;
        _b = b;
    }

    private static Vector4 ToVector(Rgba32 c) => new Vector4(c.R, c.G, c.B, c.A) * (1f / 255f);

    // One flag a cell, row by row, because that is what a pixel asks for.
    private static bool[] Flatten(bool[,] pattern, out int w, out int h)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        h = pattern.GetLength(0);
        w = pattern.GetLength(1);
        if (w < 1 || h < 1 || w > MaxSide || h > MaxSide)
        {
            throw new ArgumentException(
                $"A pattern is 1 to {MaxSide} cells in each direction.", nameof(pattern));
        }

        var cells = new bool[w * h];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                cells[y * w + x] = pattern[y, x];
            }
        }

        return cells;
    }

    /// <summary>The 4-by-4 tile of a one-bit-per-cell image pattern.</summary>
    public static bool[,] Preset(HatchStyle style)
    {
        // Undefined values are refused here, so the fallback arm below is reached only by defined
        // styles that have no arm of their own.
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style));
        }

        var tile = new bool[4, 4];
        for (var y = 0; y < 4; y++)
        {
            for (var x = 0; x < 4; x++)
            {
                // Example tiles: Horizontal lights all of row 1, ForwardDiagonal lights (3,0),
                // (2,1), (1,2) and (0,3), and Percent10 lights only (0,0) and (2,2).
                tile[y, x] = style switch
                {
                    HatchStyle.Horizontal => y == 1,
                    HatchStyle.Vertical => x == 1,
                    HatchStyle.ForwardDiagonal => (x + y) % 4 == 3,
                    HatchStyle.BackwardDiagonal => x == y,
                    HatchStyle.Percent10 => x == 0 && y == 0 || x == 2 && y == 2,
                    HatchStyle.Percent20 => y % 2 == 0 && x == 0 || y % 2 == 1 && x == 2,
                    _ => y == 3,
                };
            }
        }

        return tile;
    }

    /// <summary>
    /// Only the two working colors are mapped; the cells, grid and transform stay.
    /// </summary>
    internal override Brush Linearized(ColorMap map) => new PatternBrush(this, map.Map(_f), map.Map(_b));

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        var n = rgba.Length / 4;
        // Without a transform the bits line up with pixels one to one.
        if (_transform is null)
        {
            // The row and the starting column are wrapped once with Mod, which handles negative
            // coordinates: y -1 with _h 4 reads row 3, and x -5 with _w 4 starts at column 3.
            var row = (int)Mod(y, _h) * _w;
            var sx = (int)Mod(x, _w);
            for (var i = 0; i < n; i++)
            {
                Write(rgba, i, _cells[row + sx]);
                // After that the column steps and wraps by comparison, with no modulo per pixel.
                if (++sx == _w)
                {
                    sx = 0;
                }
            }

            return;
        }

        // With a transform, the bit a pixel lies under is found by mapping the pixel's center back
        // through the inverse and reading the cell the result falls in.
        var m = _inverse;
        // Doubles keep the inverse mapping precise at large pixel coordinates before flooring.
        var py = y + 0.5;
        for (var i = 0; i < n; i++)
        {
            var px = x + i + 0.5;
            var u = px * m.M11 + py * m.M21 + m.M31;
            var v = px * m.M12 + py * m.M22 + m.M32;

            // A position too far out, or not a number, has no cell to floor into: the background.
            if (!(Math.Abs(u) < 1e15) || !(Math.Abs(v) < 1e15))
            {
                Write(rgba, i, false);
                continue;
            }

            // One wrap per coordinate.
            var bx = (long)Math.Floor(u);
            var by = (long)Math.Floor(v);
            Write(rgba, i, _cells[(int)(Mod(by, _h) * _w) + (int)Mod(bx, _w)]);
        }
    }

    // One pixel, by its bit.
    private void Write(Span<float> rgba, int i, bool on)
    {
        var c = (Vector4)(on ? _f : _b);
        var p = i * 4;
        rgba[p] = c.X;
        rgba[p + 1] = c.Y;
        rgba[p + 2] = c.Z;
        rgba[p + 3] = c.W;
    }

    private static long Mod(long a, int m)
    {
        // C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by m:
        // Mod(-5, 4) is -1 + 4 = 3.
        var r = a % m;
        return r < 0 ? r + m : r;
    }

    public override IReadOnlyList<OpParameter> Describe()
    {
        // Rows of '0' and '1', top to bottom, left to right: the whole pattern on one text line
        // however wide it is.
        var cells = new StringBuilder(_cells.Length);
        // The string holds no row breaks, which is why width and height are written beside it.
        foreach (var c in _cells)
        {
            cells.Append(c ? '1' : '0');
        }

        var d = new List<OpParameter>
        {
            new("brush", "pattern"),
            new("foreground", Hex(_fore)),
            new("background", Hex(_back)),
            new("width", (long)_w),
            new("height", (long)_h),
            new("cells", cells.ToString()),
        };
        // The six matrix entries are written only when a transform was given.
        if (_transform is { } m)
        {
            d.Add(new OpParameter("m11", (double)m.M11));
            d.Add(new OpParameter("m12", (double)m.M12));
            d.Add(new OpParameter("m21", (double)m.M21));
            d.Add(new OpParameter("m22", (double)m.M22));
            d.Add(new OpParameter("m31", (double)m.M31));
            d.Add(new OpParameter("m32", (double)m.M32));
        }

        return d;
    }
}

/// <summary>
/// Replaces one color with another; every other color passes through unchanged.
///
/// <para>It reads the backdrop: a pixel is painted the target with an alpha that falls off with
/// the backdrop's distance from the source color.</para>
/// </summary>
internal sealed class RecolorBrush : Brush
{
    private readonly Rgba32 _sourceColor, _targetColor;
    private readonly Vector4 _source, _target;
    /// <summary>
    /// Radius of the falloff in squared color distance over four 0..1 channels; it is checked to be
    /// finite and not negative.
    /// </summary>
    private readonly float _threshold;

    /// <summary>
    /// Converts the bytes to 0..1 vectors and passes both forms to the private constructor, which
    /// Linearized also calls with mapped vectors.
    /// </summary>
    public RecolorBrush(Rgba32 source, Rgba32 target, float threshold)
        : this(source, target,
            new Vector4(source.R, source.G, source.B, source.A) * (1f / 255f),
            new Vector4(target.R, target.G, target.B, target.A) * (1f / 255f), threshold)
    {
    }

    private RecolorBrush(Rgba32 sourceColor, Rgba32 targetColor, Vector4 source, Vector4 target,
        float threshold)
    {
        if (!float.IsFinite(threshold) || threshold < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(threshold), "The threshold must be finite and not negative.");
        }

        _sourceColor = sourceColor;
        _targetColor = targetColor;
        _source = source;
        _target = target;
        _threshold = threshold;
    }

    public override bool ReadsBackdrop => true;

    /// <summary>
    /// The source is mapped along with the target, so the distance to the backdrop is measured from
    /// the mapped source.
    /// </summary>
    internal override Brush Linearized(ColorMap map)
        => new RecolorBrush(_sourceColor, _targetColor, map.Map(_source), map.Map(_target), _threshold);

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        // Without a backdrop, every pixel is the target.
        var target = _target;
        // The loop stops at the last whole pixel, so any trailing floats are left as they were.
        for (var i = 0; i + 3 < rgba.Length; i += 4)
        {
            rgba[i] = target.X;
            rgba[i + 1] = target.Y;
            rgba[i + 2] = target.Z;
            rgba[i + 3] = target.W;
        }
    }

    // The target, its alpha falling linearly with the squared distance from the source color and
    // gone at four times the threshold; at threshold 0 only a match within rounding is painted.
    public override void FillRow(int x, int y, ReadOnlySpan<float> backdrop, Span<float> rgba)
    {
        // Precomputed so the loop multiplies instead of dividing; at threshold 0 it goes unused
        // because the exact-match branch is taken.
        var inverse = _threshold > 0f ? 1f / (4f * _threshold) : 0f;
        for (var i = 0; i + 3 < rgba.Length; i += 4)
        {
            var dr = backdrop[i] - _source.X;
            var dg = backdrop[i + 1] - _source.Y;
            var db = backdrop[i + 2] - _source.Z;
            var da = backdrop[i + 3] - _source.W;
            var squared = dr * dr + dg * dg + db * db + da * da;
            // Example with threshold 0.1: inverse is 2.5, so a squared distance of 0.2 gives
            // weight 0.5, and one of 0.4 or more gives 0 after clamping.
            var weight = _threshold > 0f
                ? 1f - squared * inverse
                : squared < 1e-8f ? 1f : 0f;
            // Negative weights become 0 and the result is capped at 1, so alpha stays between 0
            // and the target's alpha.
            weight = weight > 0f ? MathF.Min(weight, 1f) : 0f;
            rgba[i] = _target.X;
            rgba[i + 1] = _target.Y;
            rgba[i + 2] = _target.Z;
            // Only alpha carries the weight; the color channels are always the target's.
            rgba[i + 3] = _target.W * weight;
        }
    }

    public override IReadOnlyList<OpParameter> Describe() =>
    [
        new OpParameter("brush", "recolor"),
        new OpParameter("source", Hex(_sourceColor)),
        new OpParameter("target", Hex(_targetColor)),
        new OpParameter("threshold", (double)_threshold),
    ];
}
