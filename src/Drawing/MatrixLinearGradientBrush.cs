/*
 * A linear gradient whose pixel positions are taken back through a transform's inverse and then
 * projected onto start -> end. The constructor checks the endpoints and the transform and folds
 * both into three coefficients, so the work for each pixel is one affine step. The base class
 * takes the stops and repetition, and Positions supplies each pixel's value, 0 at the start and 1
 * at the end.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>
/// A linear gradient drawn under an affine transform: a pixel's position along start -> end is
/// found through the transform's inverse, which makes it an affine function of the pixel.
/// </summary>
internal sealed class MatrixLinearGradientBrush : GradientBrush
{
    private readonly Vector2 _start, _end;
    private readonly Matrix3x2 _transform;

    // The position along the gradient at a pixel center (x, y): _tx * x + _ty * y + _tc.
    private readonly double _tx, _ty, _tc;

    public MatrixLinearGradientBrush(
        Vector2 start, Vector2 end, ReadOnlySpan<ColorStop> stops,
        Matrix3x2 transform, GradientRepetition repetition, bool premultiplied)
        : base(stops, repetition, premultiplied)
    {
        CheckFinite(nameof(start), [start.X, start.Y, end.X, end.Y]);
        var dx = (double)end.X - start.X;
        var dy = (double)end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;

        // Written negated so that a NaN length is rejected too; 1e-12 is a squared length.
        if (!(lengthSquared >= 1e-12))
        {
            throw new ArgumentException(
                "The start and end of a linear gradient must differ.", nameof(end));
        }

        if (!GradientSpace.TryCreate(transform, out var inverse))
        {
            throw new ArgumentException(
                "The transform must be finite and invertible.", nameof(transform));
        }

        _start = start;
        _end = end;
        _transform = transform;

        // The inverse (x, y) -> (u, v), folded into this gradient's projection: position along
        // start -> end, relative to the start, where 0 is the start and 1 is the end.
        var (ux, uy, u0, vx, vy, v0) = inverse.Coefficients;
        // Each coefficient is the dot product of the inverse-mapped point, taken relative to
        // start, with (dx, dy), divided by the squared length. Example: an identity transform with
        // start (0,0) and end (10,0) gives _tx 0.1, _ty 0 and _tc 0, so the pixel center 5.5 sits
        // at 0.55.
        _tx = (ux * dx + vx * dy) / lengthSquared;
        _ty = (uy * dx + vy * dy) / lengthSquared;
        _tc = ((u0 - start.X) * dx + (v0 - start.Y) * dy) / lengthSquared;
    }

    private MatrixLinearGradientBrush(MatrixLinearGradientBrush source, Vector4[] colors)
        : base(source, colors)
    {
        _start = source._start;
        _end = source._end;
        _transform = source._transform;
        _tx = source._tx;
        _ty = source._ty;
        _tc = source._tc;
    }

    // The shared linearization constructor: the geometry stays, only the colors are in the row's
    // space.
    protected override GradientBrush WithColors(Vector4[] colors) => new MatrixLinearGradientBrush(this, colors);

    // Along a row the position steps by _tx from one pixel to the next.
    protected override void Positions(int x, int y, Span<float> t)
    {
        // The first pixel center is evaluated once in doubles, and the rest are reached by adding
        // step; each is rounded to float only when stored.
        var first = _ty * (y + 0.5) + _tc + _tx * (x + 0.5);
        var step = _tx;
        for (var i = 0; i < t.Length; i++)
        {
            t[i] = (float)(first + step * i);
        }
    }

    public override IReadOnlyList<OpParameter> Describe() =>
    [
        .. StopParameters("linear-gradient"),
        P("x1", _start.X),
        P("y1", _start.Y),
        P("x2", _end.X),
        P("y2", _end.Y),
        .. MatrixParameters(_transform),
    ];

    internal static OpParameter[] MatrixParameters(Matrix3x2 m) =>
    [
        P("m11", m.M11),
        P("m12", m.M12),
        P("m21", m.M21),
        P("m22", m.M22),
        P("m31", m.M31),
        P("m32", m.M32),
    ];
}
