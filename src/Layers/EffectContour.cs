/*
 * A contour copies its points once in the constructor and checks them there: 2 to 256 points,
 * coordinates in the unit square, and strictly rising x. Evaluate maps an input through the curve
 * by piecewise-linear interpolation and holds the end values outside the first and last x. Label
 * renders the points as text through Layer.Num.
 */
using System.Numerics;

namespace OneImage.Layers;

/// <summary>A contour point in unit coordinates.</summary>
public readonly record struct ContourPoint(float X, float Y);

/// <summary>
/// A tone curve through 2 to 256 points, with x strictly increasing and x and y in [0, 1].
/// <see cref="Linear"/> is the identity curve.
/// </summary>
public sealed class EffectContour
{
    /// <summary>
    /// One shared identity curve; IsLinear recognizes only this exact two-point form, not a longer
    /// straight line.
    /// </summary>
    public static EffectContour Linear { get; } = new([new(0, 0), new(1, 1)]);

    public EffectContour(IEnumerable<ContourPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // ToArray copies the input, so later changes to the source sequence don't reach the
        // contour.
        var p = points.ToArray();
        if (p.Length is < 2 or > 256) throw new ArgumentException("A contour needs between 2 and 256 points.", nameof(points));
        for (int i = 0; i < p.Length; i++)
        {
            // The negated range patterns also reject NaN, and the strict increase keeps every
            // segment's width positive, which Evaluate divides by.
            if (p[i].X is not (>= 0 and <= 1) || p[i].Y is not (>= 0 and <= 1) || (i > 0 && !(p[i].X > p[i - 1].X)))
                throw new ArgumentException("Contour points need x in [0, 1], strictly increasing, and y in [0, 1].", nameof(points));
        }
        Points = p;
    }

    public IReadOnlyList<ContourPoint> Points { get; }

    /// <summary>True for the identity curve.</summary>
    public bool IsLinear => Points.Count == 2 && Points[0] == new ContourPoint(0, 0) && Points[1] == new ContourPoint(1, 1);

    /// <summary>The curve's y at <paramref name="x"/> by linear interpolation between its points.</summary>
    public float Evaluate(float x)
    {
        var p = Points;
        // Inputs at or below the first x return the first y; a curve starting at x 0.2 maps 0.1 to
        // its first point's y.
        if (x <= p[0].X) return p[0].Y;
        for (int i = 1; i < p.Count; i++)
        {
            if (x <= p[i].X)
            {
                // With points (0,0), (0.5,1) and (1,0), x 0.75 lands in the second segment: t =
                // 0.25 / 0.5 = 0.5, giving 1 + 0.5 × (0 − 1) = 0.5.
                float t = (x - p[i - 1].X) / (p[i].X - p[i - 1].X);
                return p[i - 1].Y + t * (p[i].Y - p[i - 1].Y);
            }
        }
        // Reached for inputs past the last x, and for NaN, whose comparisons all fail.
        return p[^1].Y;
    }

    /// <summary>The points as "x,y;x,y" with shortest round-trip decimals.</summary>
    internal string Label() => string.Join(
        ';', Points.Select(q => Layer.Num(q.X) + "," + Layer.Num(q.Y)));
}
