/*
 * Computes, for each pixel of a row, the parameter t of a two-circle focal gradient. Pixel centers
 * are mapped back through the inverse of the brush transform, the per-pixel quadratic is solved
 * with coefficients fixed at construction, and t or NaN is written to the span. The constructor
 * validates the inputs and precomputes the center and radius differences. A private copy
 * constructor shares that geometry when only the colors change, and Describe lists the stops, both
 * circles and the matrix.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>
/// A two-point conical (focal) radial gradient. A point at parameter <i>t</i> lies on the circle of
/// radius <c>r0 + t·(r1 − r0)</c> whose center moves linearly from <c>c0</c> to <c>c1</c>; see
/// <see cref="GradientBrush"/> for the positions.
/// Each pixel solves A·t² − 2B·t + C = 0 with
/// A = cdx²+cdy²−dr², B = px·cdx + py·cdy + r0·dr, C = px²+py²−r0², px = x−c0.x, py = y−c0.y; the
/// roots are t = (B ± √(B²−AC))/A. The larger root is taken when its radius is not negative, else
/// the smaller one, else the pixel gets no position (NaN). When A is (nearly) zero the linear root
/// t = C/(2B) is used, and a concentric pair with equal radii only tells inside from outside.
/// </summary>
internal sealed class ConicalGradientBrush : GradientBrush
{
    private readonly Vector2 _c0, _c1;   // focal / end centers
    private readonly float _r0, _r1;     // their radii
    private readonly Matrix3x2 _transform;
    private readonly GradientSpace _inverse;
    private readonly double _cdx, _cdy, _dr, _a;

    public ConicalGradientBrush(Vector2 focal, float focalRadius, Vector2 center, float radius,
        ReadOnlySpan<ColorStop> stops, Matrix3x2 transform,
        GradientRepetition repetition, bool premultiplied)
        : base(stops, repetition, premultiplied)
    {
        // Both centers are checked under the center's parameter name.
        CheckFinite(nameof(center), [center.X, center.Y, focal.X, focal.Y]);
        // Written as a negated conjunction so a NaN radius, for which every comparison is false,
        // is rejected too.
        if (!(radius > 0 && float.IsFinite(radius)))
        {
            throw new ArgumentOutOfRangeException(nameof(radius),
                "The radius must be positive and finite.");
        }
        if (!(focalRadius >= 0 && float.IsFinite(focalRadius)))
        {
            throw new ArgumentOutOfRangeException(nameof(focalRadius),
                "The focal radius must be zero or positive and finite.");
        }
        // The inverse is kept because Positions maps device pixels back into gradient space, and a
        // singular transform has no such mapping.
        if (!GradientSpace.TryCreate(transform, out _inverse))
        {
            throw new ArgumentException("The transform must be finite and invertible.",
                nameof(transform));
        }
        _c0 = focal; _c1 = center; _r0 = focalRadius; _r1 = radius; _transform = transform;
        // The differences are taken in double. For example, focal (0,0), r0 0, center (10,0) and
        // radius 20 give cdx 10, cdy 0, dr 20 and A = 100 − 400 = −300.
        _cdx = (double)center.X - focal.X;
        _cdy = (double)center.Y - focal.Y;
        _dr = (double)radius - focalRadius;
        // A depends only on the two circles, so it is computed once and Positions varies only B
        // and C per pixel.
        _a = _cdx * _cdx + _cdy * _cdy - _dr * _dr;
    }

    /// <summary>
    /// Used by WithColors: the copy takes new colors but reuses every geometric field, including
    /// the inverse, without validating them again.
    /// </summary>
    private ConicalGradientBrush(ConicalGradientBrush source, Vector4[] colors)
        : base(source, colors)
    {
        _c0 = source._c0; _c1 = source._c1; _r0 = source._r0; _r1 = source._r1;
        _transform = source._transform; _inverse = source._inverse;
        _cdx = source._cdx; _cdy = source._cdy; _dr = source._dr; _a = source._a;
    }

    protected override GradientBrush WithColors(Vector4[] colors) =>
        new ConicalGradientBrush(this, colors);

    protected override void Positions(int x, int y, Span<float> t)
    {
        // Samples are taken at pixel centers, hence the half-pixel offsets on both axes.
        double py = y + 0.5;   // sample-center row offset
        double r0 = _r0, dr = _dr, a = _a, cdx = _cdx, cdy = _cdy;
        // Tested exactly, because here A and the center and radius terms of B are all zero and the
        // quadratic degenerates.
        bool trivial = cdx == 0 && cdy == 0 && dr == 0;
        double r02 = r0 * r0;
        for (int i = 0; i < t.Length; i++)
        {
            double px = x + i + 0.5;
            _inverse.Map(px, py, out double u, out double w);
            double qx = u - _c0.X, qy = w - _c0.Y;
            double c = qx * qx + qy * qy - r02;
            if (trivial)
            {
                // Concentric, no radius change (cdx = cdy = dr = 0): a point either lies on the
                // circle (c ≤ 0) or it never will (NaN).
                t[i] = c <= 0 ? 0f : float.NaN;
                continue;
            }
            double b = qx * cdx + qy * cdy + r0 * dr;
            double res;
            // The threshold is relative to the squared coefficient sizes, so the near-zero test
            // does not depend on the gradient's scale.
            if (Math.Abs(a) < 1e-12 * (cdx * cdx + cdy * cdy + dr * dr))
            {
                // With A treated as zero the equation reduces to −2B·t + C = 0, which has no
                // solution when B is 0.
                if (b == 0) { t[i] = float.NaN; continue; }
                res = c / (2 * b);
                // A solution whose interpolated radius r0 + t·dr is negative describes no real
                // circle.
                if (r0 + res * dr < 0) { t[i] = float.NaN; continue; }
            }
            else
            {
                double disc = b * b - a * c;
                if (disc < 0) { t[i] = float.NaN; continue; }
                double sq = Math.Sqrt(disc);
                // Dividing by a negative A swaps which root is larger, so the pair is sorted below
                // rather than assumed to be ordered.
                double roots = (b + sq) / a;
                double rootl = (b - sq) / a;
                double biggest = Math.Max(roots, rootl), smallest = Math.Min(roots, rootl);
                // Worked case with the constructor example and a pixel mapped to (5,0): c = 25, B
                // = 50, disc = 2500 + 7500, √ = 100, roots −0.5 and 1/6. The root 1/6 gives radius
                // 3.33 ≥ 0, so t ≈ 0.167, a circle centered at (1.67,0) that passes through the
                // point.
                if (r0 + biggest * dr >= 0) res = biggest;
                else if (r0 + smallest * dr >= 0) res = smallest;
                else { t[i] = float.NaN; continue; }
            }
            t[i] = (float)res;
        }
    }

    public override IReadOnlyList<OpParameter> Describe()
    {
        var list = new List<OpParameter>();
        // Stop parameters come first, then the end circle, the focal circle and the transform
        // entries.
        list.AddRange(StopParameters("focal-radial-gradient"));
        list.Add(P("cx", _c1.X)); list.Add(P("cy", _c1.Y)); list.Add(P("radius", _r1));
        list.Add(P("fx", _c0.X)); list.Add(P("fy", _c0.Y)); list.Add(P("fr", _r0));
        list.AddRange(MatrixLinearGradientBrush.MatrixParameters(_transform));
        return new System.Collections.ObjectModel.ReadOnlyCollection<OpParameter>(list);
    }
}
