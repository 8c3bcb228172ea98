/*
 * Represents a 2-D projective transform as an immutable 3x3 matrix applied to column vectors (x,
 * y, 1). The affine factories build through FromAffine, while Taper moves two corners of a
 * rectangle and passes them through FromRectangle to FromQuads. FromQuads builds unit-square maps
 * for both quads and joins the inverted source map to the destination map with Then. Transform
 * divides by the third coordinate, so a uniform scale of the matrix leaves mapped points
 * unchanged, which lets Inverse return the unscaled adjugate.
 */
using System;
using System.Collections.Generic;

namespace OneImage;

/// <summary>
/// A homogeneous 2-D projective transform.
/// </summary>
public readonly struct ProjectiveMatrix : IEquatable<ProjectiveMatrix>
{
    public ProjectiveMatrix(
        double M11,
        double M12,
        double M13,
        double M21,
        double M22,
        double M23,
        double M31,
        double M32,
        double M33)
    {
        this.M11 = M11;
        this.M12 = M12;
        this.M13 = M13;
        this.M21 = M21;
        this.M22 = M22;
        this.M23 = M23;
        this.M31 = M31;
        this.M32 = M32;
        this.M33 = M33;
    }

    public double M11 { get; init; }
    public double M12 { get; init; }
    public double M13 { get; init; }
    public double M21 { get; init; }
    public double M22 { get; init; }
    public double M23 { get; init; }
    public double M31 { get; init; }
    public double M32 { get; init; }
    public double M33 { get; init; }

    public static ProjectiveMatrix Identity => new(
        1, 0, 0,
        0, 1, 0,
        0, 0, 1);

    public double Determinant =>
        M11 * (M22 * M33 - M23 * M32) -
        M12 * (M21 * M33 - M23 * M31) +
        M13 * (M21 * M32 - M22 * M31);

    /// <summary>
    /// Builds the homogeneous form of <c>x' = a*x + b*y + tx</c> and
    /// <c>y' = c*x + d*y + ty</c>.
    /// </summary>
    public static ProjectiveMatrix FromAffine(
        double a,
        double b,
        double c,
        double d,
        double tx = 0,
        double ty = 0)
    {
        // The bottom row (0, 0, 1) makes Transform's divisor 1.
        return new ProjectiveMatrix(
            a, b, tx,
            c, d, ty,
            0, 0, 1);
    }

    public static ProjectiveMatrix Translation(double dx, double dy) =>
        FromAffine(1, 0, 0, 1, dx, dy);

    /// <summary>
    /// The translation keeps the origin fixed: sx = 2 and originX = 10 give tx = -10, so x = 10
    /// maps to 20 - 10 = 10.
    /// </summary>
    public static ProjectiveMatrix Scale(
        double sx,
        double sy,
        double originX = 0,
        double originY = 0) =>
        FromAffine(
            sx, 0, 0, sy,
            originX - sx * originX,
            originY - sy * originY);

    /// <summary>Rotates clockwise, using image coordinates whose Y axis points downward.</summary>
    public static ProjectiveMatrix Rotation(
        double degrees,
        double originX = 0,
        double originY = 0)
    {
        // With Y pointing down, 90 degrees takes (1, 0) to (0, 1), a clockwise quarter turn on
        // screen, though cos 90° in double is about 6e-17 rather than exactly 0; the translation
        // term keeps the origin in place.
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);

        return FromAffine(
            cos, -sin,
            sin, cos,
            originX - (cos * originX - sin * originY),
            originY - (sin * originX + cos * originY));
    }

    public static ProjectiveMatrix Skew(
        double degreesX,
        double degreesY,
        double originX = 0,
        double originY = 0)
    {
        // The translation gives x' = x + sx * (y - originY) and y' = y + sy * (x - originX), so
        // points on the row through originY keep their x and points on the column through originX
        // keep their y; angles near 90 degrees give huge factors.
        double sx = Math.Tan(degreesX * Math.PI / 180.0);
        double sy = Math.Tan(degreesY * Math.PI / 180.0);

        return FromAffine(
            1, sx,
            sy, 1,
            -sx * originY,
            -sy * originX);
    }

    /// <summary>
    /// Tapers a source rectangle while keeping the corresponding destination
    /// edge or midpoint fixed.
    /// </summary>
    public static ProjectiveMatrix Taper(
        int width,
        int height,
        TaperSide side,
        TaperCorner corner,
        double fraction)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        if (!Enum.IsDefined(side))
            throw new ArgumentOutOfRangeException(nameof(side));

        if (!Enum.IsDefined(corner))
            throw new ArgumentOutOfRangeException(nameof(corner));

        // The negated test also rejects NaN; fraction 1 gives delta 0 and no taper.
        if (!(fraction > 0 && fraction <= 1))
        {
            throw new ArgumentOutOfRangeException(
                nameof(fraction),
                "The taper fraction must be above 0 and at most 1.");
        }

        double w = width;
        double h = height;
        // delta is how much the tapered edge shrinks: the height for Left or Right, the width for
        // Top or Bottom. Example: height 50, Left, fraction 0.6 gives delta 20, and Both makes the
        // left edge run from y = 10 to y = 40.
        double delta = (side is TaperSide.Left or TaperSide.Right ? h : w) * (1 - fraction);
        (double firstShift, double secondShift) = corner switch
        {
            TaperCorner.Both => (delta / 2, delta / 2),
            TaperCorner.RightOrBottom => (0, delta),
            _ => (delta, 0),
        };
        // Corners run top-left, top-right, bottom-right, bottom-left, the order FromRectangle
        // pairs with its own source corners.
        var destination = new[]
        {
            (0d, 0d),
            (w, 0d),
            (w, h),
            (0d, h),
        };

        // firstShift pulls the tapered edge's top or left corner inward and secondShift its bottom
        // or right corner, so RightOrBottom moves only the bottom or right end and any other
        // non-Both corner only the top or left end.
        switch (side)
        {
            case TaperSide.Left:
                destination[0].Item2 += firstShift;
                destination[3].Item2 -= secondShift;
                break;

            case TaperSide.Right:
                destination[1].Item2 += firstShift;
                destination[2].Item2 -= secondShift;
                break;

            case TaperSide.Top:
                destination[0].Item1 += firstShift;
                destination[1].Item1 -= secondShift;
                break;

            default:
                destination[3].Item1 += firstShift;
                destination[2].Item1 -= secondShift;
                break;
        }

        return FromRectangle(width, height, destination);
    }

    /// <summary>Maps a source rectangle to four destination corners.</summary>
    public static ProjectiveMatrix FromRectangle(
        double width,
        double height,
        ReadOnlySpan<(double X, double Y)> corners)
    {
        // The negated test also rejects NaN; a bad height is reported under the width name.
        if (!(width > 0 && height > 0))
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "The rectangle must have a positive size.");
        }

        ReadOnlySpan<(double X, double Y)> source =
        [
            (0, 0),
            (width, 0),
            (width, height),
            (0, height),
        ];

        return FromQuads(source, corners);
    }

    /// <summary>
    /// Maps a convex quadrilateral to another.
    /// </summary>
    public static ProjectiveMatrix FromQuads(
        ReadOnlySpan<(double X, double Y)> source,
        ReadOnlySpan<(double X, double Y)> destination)
    {
        // UnitSquareTo sends (0, 0), (1, 0), (1, 1), (0, 1) to p[0] through p[3], so undoing the
        // source map and then applying the destination map sends source[i] to destination[i].
        ProjectiveMatrix from = UnitSquareTo(source, nameof(source));
        ProjectiveMatrix to = UnitSquareTo(destination, nameof(destination));

        return from.Inverse().Then(to);
    }

    /// <summary>Applies this transform first and <paramref name="next"/> second.</summary>
    public ProjectiveMatrix Then(ProjectiveMatrix next)
    {
        // Computes next × this; Translation(5, 0).Then(Scale(2, 2)) takes x = 1 to 6, then 12.
        return new ProjectiveMatrix(
            next.M11 * M11 + next.M12 * M21 + next.M13 * M31,
            next.M11 * M12 + next.M12 * M22 + next.M13 * M32,
            next.M11 * M13 + next.M12 * M23 + next.M13 * M33,

            next.M21 * M11 + next.M22 * M21 + next.M23 * M31,
            next.M21 * M12 + next.M22 * M22 + next.M23 * M32,
            next.M21 * M13 + next.M22 * M23 + next.M23 * M33,

            next.M31 * M11 + next.M32 * M21 + next.M33 * M31,
            next.M31 * M12 + next.M32 * M22 + next.M33 * M32,
            next.M31 * M13 + next.M32 * M23 + next.M33 * M33);
    }

    public ProjectiveMatrix Inverse()
    {
        double determinant = Determinant;
        if (!double.IsFinite(determinant) || determinant == 0)
            throw new InvalidOperationException("The matrix is singular.");

        // The adjugate is the determinant times the true inverse, which maps points identically
        // under Transform but has different entries: Scale(2, 2) inverts to diag(2, 2, 4), still
        // halving coordinates, yet not equal to Scale(0.5, 0.5).
        return Adjugate(this);
    }

    /// <summary>Transforms one point, applying perspective division.</summary>
    public (double X, double Y) Transform(double x, double y)
    {
        // On the line where z is 0 the division yields infinite or NaN coordinates rather than an
        // exception.
        double z = M31 * x + M32 * y + M33;

        return (
            (M11 * x + M12 * y + M13) / z,
            (M21 * x + M22 * y + M23) / z);
    }

    /// <summary>
    /// Transpose of the cofactor matrix, with no singularity check; m times it gives Determinant
    /// times identity.
    /// </summary>
    internal static ProjectiveMatrix Adjugate(ProjectiveMatrix m)
    {
        return new ProjectiveMatrix(
            m.M22 * m.M33 - m.M23 * m.M32,
            m.M13 * m.M32 - m.M12 * m.M33,
            m.M12 * m.M23 - m.M13 * m.M22,
            m.M23 * m.M31 - m.M21 * m.M33,
            m.M11 * m.M33 - m.M13 * m.M31,
            m.M13 * m.M21 - m.M11 * m.M23,
            m.M21 * m.M32 - m.M22 * m.M31,
            m.M12 * m.M31 - m.M11 * m.M32,
            m.M11 * m.M22 - m.M12 * m.M21);
    }

    /// <summary>
    /// Builds the map from the unit square onto p, accepting only four finite points that form a
    /// convex quad; name only labels the exception.
    /// </summary>
    private static ProjectiveMatrix UnitSquareTo(
        ReadOnlySpan<(double X, double Y)> p,
        string name)
    {
        if (p.Length != 4)
            throw new ArgumentException("Four corner points are required.", name);

        foreach ((double x, double y) in p)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
                throw new ArgumentException("Corner coordinates must be finite.", name);
        }

        // At every corner the cross product of the incoming and outgoing edges must share one
        // nonzero sign, with & 3 wrapping the index; either winding passes, while collinear
        // points, a dent or a crossed bow-tie fail.
        int orientation = 0;
        for (int i = 0; i < 4; i++)
        {
            (double ax, double ay) = p[i];
            (double bx, double by) = p[(i + 1) & 3];
            (double cx, double cy) = p[(i + 2) & 3];
            int sign = Math.Sign((bx - ax) * (cy - by) - (by - ay) * (cx - bx));

            if (sign == 0 || (orientation != 0 && sign != orientation))
            {
                throw new ArgumentException(
                    "The four points must form a convex quadrilateral.",
                    name);
            }

            orientation = sign;
        }

        double dx1 = p[1].X - p[2].X;
        double dx2 = p[3].X - p[2].X;
        // sx and sy are both 0 exactly when p[0] - p[1] + p[2] - p[3] vanishes, meaning the quad
        // is a parallelogram.
        double sx = p[0].X - p[1].X + p[2].X - p[3].X;

        double dy1 = p[1].Y - p[2].Y;
        double dy2 = p[3].Y - p[2].Y;
        double sy = p[0].Y - p[1].Y + p[2].Y - p[3].Y;

        double g;
        double h;

        // A parallelogram needs no perspective, so the result is affine; the unit square itself
        // yields the identity.
        if (sx == 0 && sy == 0)
        {
            g = 0;
            h = 0;
        }
        else
        {
            // This is the cross product at corner p[2], which the convexity check already forced
            // nonzero.
            double denominator = dx1 * dy2 - dx2 * dy1;

            g = (sx * dy2 - dx2 * sy) / denominator;
            h = (dx1 * sy - sx * dy1) / denominator;
        }

        // The first two columns hold (1 + g) * p[1] - p[0] and (1 + h) * p[3] - p[0], so after
        // division by z = 1 + g or 1 + h, (1, 0) lands on p[1] and (0, 1) on p[3], while (0, 0)
        // gives p[0].
        return new ProjectiveMatrix(
            p[1].X - p[0].X + g * p[1].X,
            p[3].X - p[0].X + h * p[3].X,
            p[0].X,

            p[1].Y - p[0].Y + g * p[1].Y,
            p[3].Y - p[0].Y + h * p[3].Y,
            p[0].Y,

            g,
            h,
            1);
    }

    /// <summary>
    /// Record-style text with the derived Determinant appended; numbers follow the current culture.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("ProjectiveMatrix");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("M11 = ");
        builder.Append(M11.ToString());
        builder.Append(", M12 = ");
        builder.Append(M12.ToString());
        builder.Append(", M13 = ");
        builder.Append(M13.ToString());
        builder.Append(", M21 = ");
        builder.Append(M21.ToString());
        builder.Append(", M22 = ");
        builder.Append(M22.ToString());
        builder.Append(", M23 = ");
        builder.Append(M23.ToString());
        builder.Append(", M31 = ");
        builder.Append(M31.ToString());
        builder.Append(", M32 = ");
        builder.Append(M32.ToString());
        builder.Append(", M33 = ");
        builder.Append(M33.ToString());
        builder.Append(", Determinant = ");
        builder.Append(Determinant.ToString());
        return true;
    }

    public static bool operator !=(ProjectiveMatrix left, ProjectiveMatrix right) => !(left == right);

    public static bool operator ==(ProjectiveMatrix left, ProjectiveMatrix right) => left.Equals(right);

    public override int GetHashCode()
    {
        return (((((((EqualityComparer<double>.Default.GetHashCode(M11) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M12)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M13)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M21)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M22)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M23)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M31)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M32)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(M33);
    }

    public override bool Equals(object? obj) => obj is ProjectiveMatrix other && Equals(other);

    public bool Equals(ProjectiveMatrix other)
    {
        // Exact comparison with no tolerance, so equivalent transforms at different scales or with
        // rounding differences are unequal; NaN matches NaN, as with double.Equals.
        return EqualityComparer<double>.Default.Equals(M11, other.M11) && EqualityComparer<double>.Default.Equals(M12, other.M12) && EqualityComparer<double>.Default.Equals(M13, other.M13) && EqualityComparer<double>.Default.Equals(M21, other.M21) && EqualityComparer<double>.Default.Equals(M22, other.M22) && EqualityComparer<double>.Default.Equals(M23, other.M23) && EqualityComparer<double>.Default.Equals(M31, other.M31) && EqualityComparer<double>.Default.Equals(M32, other.M32) && EqualityComparer<double>.Default.Equals(M33, other.M33);
    }

    public void Deconstruct(out double M11, out double M12, out double M13, out double M21, out double M22, out double M23, out double M31, out double M32, out double M33)
    {
        M11 = this.M11;
        M12 = this.M12;
        M13 = this.M13;
        M21 = this.M21;
        M22 = this.M22;
        M23 = this.M23;
        M31 = this.M31;
        M32 = this.M32;
        M33 = this.M33;
    }
}
