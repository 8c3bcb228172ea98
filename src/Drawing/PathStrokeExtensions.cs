/*
 * Turns a path and a pen into the outline Image.Draw fills. The outline is built in path units,
 * and the fill then applies the transform to it, so the stroke width scales with the transform.
 * The flattening tolerance is divided by the transform's largest scale, so the outline stays
 * within the fill tolerance once drawn, and the image rectangle mapped back into path units
 * becomes the cull window for large strokes.
 */
using System.Numerics;

namespace OneImage.Drawing;

internal static class PathStrokeExtensions
{
    /// <summary>The tolerance a fill flattens with, in pixels.</summary>
    private const double Tolerance = 0.1;

    /// <summary>
    /// The filled outline of <paramref name="path"/> stroked with <paramref name="pen"/>, for
    /// drawing on an image of <paramref name="width"/> x <paramref name="height"/> pixels through
    /// <paramref name="transform"/>.
    /// </summary>
    public static Path GenerateOutlineFor(this Path path, Pen pen, Matrix3x2? transform, int width, int height)
    {
        var m = transform ?? Matrix3x2.Identity;
        // The longer image of a unit axis is the most the transform stretches a path length.
        var scale = Math.Sqrt(Math.Max((m.M11 * m.M11) + (m.M12 * m.M12), (m.M21 * m.M21) + (m.M22 * m.M22)));
        var tolerance = scale > 0 && double.IsFinite(scale) ? Tolerance / scale : Tolerance;
        (double X0, double Y0, double X1, double Y1)? cull = null;
        if (Matrix3x2.Invert(m, out var inverse))
        {
            var a = Vector2.Transform(Vector2.Zero, inverse);
            var b = Vector2.Transform(new Vector2(width, 0), inverse);
            var c = Vector2.Transform(new Vector2(0, height), inverse);
            var d = Vector2.Transform(new Vector2(width, height), inverse);
            cull = (Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X)), Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y)),
                Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X)), Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)));
        }

        return StrokeBuilder.Build(path, pen.Width, pen.Join, pen.Cap, pen.MiterLimit, pen.Dash, pen.DashOffset,
            tolerance, cull: cull);
    }
}
