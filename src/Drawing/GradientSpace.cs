/*
 * Holds a 2D affine inverse in doubles and maps points through it. TryCreate reports failure
 * instead of throwing, and Coefficients lets a caller fold the six terms into its own formula.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>
/// The inverse of an affine transform, kept in doubles: (x, y) maps to
/// u = x * a + y * c + e and v = x * b + y * d + f.
/// </summary>
internal readonly struct GradientSpace
{
    private readonly double _a, _b, _c, _d, _e, _f;

    private GradientSpace(double a, double b, double c, double d, double e, double f)
    {
        _a = a;
        _b = b;
        _c = c;
        _d = d;
        _e = e;
        _f = f;
    }

    /// <summary>
    /// Inverts a transform. False when the transform is not finite, is singular, or has an
    /// inverse that is not finite.
    /// </summary>
    public static bool TryCreate(Matrix3x2 m, out GradientSpace inverse)
    {
        inverse = default;
        double m11 = m.M11, m12 = m.M12, m21 = m.M21, m22 = m.M22, m31 = m.M31, m32 = m.M32;
        var det = m11 * m22 - m12 * m21;
        // A non-finite entry makes the sum non-finite, and the negated test also rejects a NaN
        // determinant and any magnitude of 1e-30 or less.
        if (!double.IsFinite(det + m31 + m32) || !(Math.Abs(det) > 1e-30))
        {
            return false;
        }

        var a = m22 / det;
        var b = -m12 / det;
        var c = -m21 / det;
        var d = m11 / det;
        // For a pure shift by (3, 4), a and d are 1 and the translation terms are -3 and -4.
        inverse = new GradientSpace(a, b, c, d, -(a * m31 + c * m32), -(b * m31 + d * m32));

        // A finite, nonsingular transform can still have an inverse that overflows.
        if (!double.IsFinite(inverse._a + inverse._b + inverse._c + inverse._d + inverse._e + inverse._f))
        {
            inverse = default;
            return false;
        }

        return true;
    }

    public void Map(double x, double y, out double u, out double v)
    {
        u = x * _a + y * _c + _e;
        v = x * _b + y * _d + _f;
    }

    /// <summary>The coefficients grouped by output: u's from x, from y and constant, then v's.</summary>
    public (double, double, double, double, double, double) Coefficients => (_a, _c, _e, _b, _d, _f);
}
