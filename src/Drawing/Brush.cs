/*
 * Defines the brush contract, a row fill into straight RGBA floats, together with static factories
 * that construct each concrete brush. It also declares virtual hooks with neutral defaults:
 * solid-color detection, backdrop reading, description, sampled source images and linearization.
 * `SolidBrush` repeats one color across the row and reports it through `TryGetSolid`.
 * `MappedBrush` wraps another brush and passes its output through a `ColorMap`; it is the default
 * `Linearized` result for any brush that does not override that method.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>Inputs: brush geometry. Outputs: a linear-light color source.</summary>
public abstract class Brush
{
    /// <summary>
    /// Fill one span of coverage. Each output pixel is straight (unpremultiplied) color with all
    /// components within [0, 1]; <paramref name="x"/>..x+len-1 are working coordinates.
    /// </summary>
    public abstract void FillRow(int x, int y, Span<float> rgba);

    /// <summary>Solid color brush.</summary>
    public static Brush Solid(Rgba32 color) => new SolidBrush(color);

    /// <summary>
    /// Linear color ramp between two points; stops decide the colors at positions 0 and 1.
    /// Premultiplied interpolation is the default.
    /// </summary>
    /// <remarks>
    /// Complexity: O(log n) per measured pixel for n stops.
    /// Memory: O(n) for the stop tables. Concurrency: immutable brush.
    /// </remarks>
    public static Brush LinearGradient(Vector2 start, Vector2 end, ReadOnlySpan<ColorStop> stops,
        GradientRepetition repetition = GradientRepetition.None, bool premultiplied = true)
        => new LinearGradientBrush(start, end, stops, repetition, premultiplied);

    /// <inheritdoc cref="LinearGradient(System.Numerics.Vector2, System.Numerics.Vector2, ReadOnlySpan{ColorStop}, GradientRepetition, bool)"/>
    public static Brush LinearGradient(Vector2 start, Vector2 end, ReadOnlySpan<ColorStop> stops,
        Matrix3x2 transform, GradientRepetition repetition = GradientRepetition.None, bool premultiplied = true)
        => new MatrixLinearGradientBrush(start, end, stops, transform, repetition, premultiplied);

    /// <summary>
    /// Radial ramp: position is distance from <paramref name="center"/> in units of
    /// <paramref name="radius"/>, so the last stop reaches the rim.
    /// </summary>
    public static Brush RadialGradient(Vector2 center, float radius, ReadOnlySpan<ColorStop> stops,
        GradientRepetition repetition = GradientRepetition.None, bool premultiplied = true)
        => new RadialGradientBrush(center, radius, stops, repetition, premultiplied);

    /// <summary>
    /// Builds a two-circle gradient. The conical brush takes the focal circle first and the outer
    /// circle second, the reverse of this method's parameter order. A null transform becomes the
    /// identity.
    /// </summary>
    public static Brush RadialGradient(Vector2 center, float radius, Vector2 focalCenter, float focalRadius, ReadOnlySpan<ColorStop> stops, Matrix3x2? transform = null, GradientRepetition repetition = GradientRepetition.None, bool premultiplied = true) => new ConicalGradientBrush(focalCenter, focalRadius, center, radius, stops, transform ?? Matrix3x2.Identity, repetition, premultiplied);
    /// <summary>
    /// Elliptic ramp around <paramref name="center"/>, one axis reaching <paramref name="axisEnd"/>
    /// and the other scaled by <paramref name="axisRatio"/>.
    /// </summary>
    public static Brush EllipticGradient(Vector2 center, Vector2 axisEnd, float axisRatio,
        ReadOnlySpan<ColorStop> stops, GradientRepetition repetition = GradientRepetition.None,
        bool premultiplied = true, bool squaredDistance = false)
        => new EllipticGradientBrush(center, axisEnd, axisRatio, stops, repetition, premultiplied,
            squaredDistance);

    /// <summary>
    /// Per-vertex colors over the outline, with an optional center color and position.
    /// </summary>
    public static Brush PathGradient(ReadOnlySpan<Vector2> points, ReadOnlySpan<Rgba32> colors,
        Rgba32? centerColor = null, Vector2? center = null)
        => new PathGradientBrush(points, colors, centerColor, center);

    /// <summary>
    /// A brush of two colors laid out by the boolean grid `pattern`, with an optional transform.
    /// </summary>
    public static Brush Pattern(Rgba32 foreground, Rgba32 background, bool[,] pattern,
        Matrix3x2? transform = null)
        => new PatternBrush(foreground, background, pattern, transform);
    /// <summary>A standard hatch pattern.</summary>
    public static Brush Hatch(HatchStyle style, Rgba32 foreground, Rgba32 background = default, Matrix3x2? transform = null)
        => new PatternBrush(foreground, background, PatternBrush.Preset(style), transform);
    /// <summary>Another image as a brush, tiled by default.</summary>
    public static Brush FromImage(Image source, ImageRect? region = null,
        int offsetX = 0, int offsetY = 0, Matrix3x2? transform = null, bool tile = true)
        => new ImageBrush(source, region, offsetX, offsetY, transform, tile, ImageSampling.Nearest, false);

    /// <summary>
    /// Same as the overload above, except that the caller chooses the sampling.
    /// </summary>
    public static Brush FromImage(Image source, ImageSampling sampling, ImageRect? region = null,
        int offsetX = 0, int offsetY = 0, Matrix3x2? transform = null, bool tile = true)
        => new ImageBrush(source, region, offsetX, offsetY, transform, tile, sampling, false);

    /// <summary>Inputs: a color pair. Outputs: a brush exchanging one input color for another.</summary>
    public static Brush Recolor(Rgba32 source, Rgba32 target, float threshold = 0.1f)
        => new RecolorBrush(source, target, threshold);

    /// <summary>Solid colors let text run rows instead of pixels.</summary>
    public virtual bool TryGetSolid(out Rgba32 color)
    {
        // By default a brush reports no solid color and leaves `color` at its default.
        color = default;
        return false;
    }

    /// <summary>True for brushes sampling destination state, like blend paints.</summary>
    public virtual bool ReadsBackdrop => false;

    /// <summary>Row fill for compositing brushes: the backdrop per pixel.</summary>
    public virtual void FillRow(int x, int y, ReadOnlySpan<float> backdrop, Span<float> rgba)
        => FillRow(x, y, rgba);

    /// <summary>Describable state; brush descriptions nest into fills, text, and strokes.</summary>
    public virtual IReadOnlyList<OpParameter> Describe() =>
        [new OpParameter("brush", "custom"), new OpParameter("type", GetType().Name)];

    /// <summary>Images sampled as brush textures; rendering paths walk these.</summary>
    internal virtual Node[] Sources => [];

    /// <summary>A brush of the same shape whose colors are mapped through <paramref name="map"/>.</summary>
    internal virtual Brush Linearized(ColorMap map) => new MappedBrush(this, map);

    /// <summary>
    /// Gives two lowercase hex digits for each channel in R, G, B, A order; for example, (255, 128,
    /// 0, 255) becomes "ff8000ff".
    /// </summary>
    internal static string Hex(Rgba32 c) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{c.R:x2}{c.G:x2}{c.B:x2}{c.A:x2}");
}

/// <summary>Solid color; also a shared capability point for text and stroke color checks.</summary>
internal sealed class SolidBrush : Brush
{
    private readonly Rgba32 _color;

    public SolidBrush(Rgba32 color) => _color = color;

    public override bool TryGetSolid(out Rgba32 c)
    {
        c = _color;
        return true;
    }

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        // `x` and `y` are not used. The loop only writes whole pixels, so a trailing remainder
        // shorter than four floats is left untouched.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            rgba[i] = _color.R / 255f;
            rgba[i + 1] = _color.G / 255f;
            rgba[i + 2] = _color.B / 255f;
            rgba[i + 3] = _color.A / 255f;
        }
    }

    /// <summary>
    /// Reports the channels as integer byte values.
    /// </summary>
    public override IReadOnlyList<OpParameter> Describe() =>
        [new OpParameter("brush", "solid"), new OpParameter("r", (long)_color.R),
         new OpParameter("g", (long)_color.G), new OpParameter("b", (long)_color.B),
         new OpParameter("a", (long)_color.A)];
}

/// <summary>A brush whose straight output color is mapped through a color map.</summary>
internal sealed class MappedBrush(Brush inner, ColorMap map) : Brush
{
    /// <summary>
    /// Both members forward to the wrapped brush, so wrapping it does not hide its backdrop reads
    /// or its sampled images.
    /// </summary>
    public override bool ReadsBackdrop => inner.ReadsBackdrop;
    internal override Node[] Sources => inner.Sources;

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        // The inner brush fills the row first, then the map rewrites the color channels in place
        // and leaves alpha untouched.
        inner.FillRow(x, y, rgba);
        map.Apply(rgba);
    }

    public override void FillRow(int x, int y, ReadOnlySpan<float> backdrop, Span<float> rgba)
    {
        inner.FillRow(x, y, backdrop, rgba);
        map.Apply(rgba);
    }

    /// <summary>
    /// Returns the inner brush's description, so the mapping does not show in it.
    /// </summary>
    public override IReadOnlyList<OpParameter> Describe() => inner.Describe();
}
