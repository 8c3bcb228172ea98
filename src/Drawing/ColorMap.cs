/*
 * Tabulates the transfer curve of a color profile as 4,097 samples. It does so by rendering an
 * identity ramp through the engine's linear-light conversion and keeping the first channel of the
 * result. `Map(float)` clamps its input and interpolates linearly between neighboring samples.
 * `Map(Vector4)` maps each color channel, or for a gray map the luminance. `Apply` maps a row in
 * place. One default map per model kind is built lazily, and `Create(Image)` builds a map from an
 * image's own profile.
 */
using System.Numerics;
using OneImage.Kernels;

namespace OneImage.Drawing;

/// <summary>
/// The transfer curve from the image's color space to linear light, as a
/// lookup table: every gradient stop color is mapped through it, and the gradient then
/// interpolates between the mapped colors as within an image pipeline.
/// </summary>
internal sealed class ColorMap
{
    /// <summary>
    /// The sample spacing is 1/4096, so the table holds Steps + 1 entries covering 0 and 1
    /// inclusive.
    /// </summary>
    private const int Steps = 4096;

    /// <summary>
    /// `Lazy&lt;T&gt;` builds each default once on first use. Every model other than Gray shares
    /// the RGB map.
    /// </summary>
    private static readonly Lazy<ColorMap> DefaultRgb = new(() => Create(ColorProfile.DefaultFor(ColorModel.Rgb), false));
    private static readonly Lazy<ColorMap> DefaultGray = new(() => Create(ColorProfile.DefaultFor(ColorModel.Gray), true));

    private readonly float[] _curve; // 4,097 values along [0,1]
    private readonly bool _gray;

    private ColorMap(float[] curve, bool gray)
    {
        _curve = curve;
        _gray = gray;
    }

    /// <summary>The map of the model's default profile, cached.</summary>
    public static ColorMap Default(ColorModel model) =>
        model != ColorModel.Gray ? DefaultRgb.Value : DefaultGray.Value;

    /// <summary>The curve tabulated by running the engine's own linear-light conversion over
    /// an identity ramp tagged with the image's profile, so it follows the engine's transfer
    /// arithmetic.</summary>
    public static ColorMap Create(Image image)
        => Create(image.ColorProfile, image.Format.Model == ColorModel.Gray);

    private static ColorMap Create(ColorProfile profile, bool gray)
    {
        // A neutral, opaque ramp from 0 to 1.
        var ramp = new RgbaFloat[Steps + 1];
        for (int i = 0; i <= Steps; i++)
        {
            float v = i / (float)Steps;
            ramp[i] = new RgbaFloat(v, v, v, 1f);
        }
        var strip = Image.FromPixels<RgbaFloat>(ramp, Steps + 1, 1);
        // A gray map converts the strip to one channel before the profile is assigned, so the gray
        // profile's curve is the one applied.
        if (gray)
            strip = strip.ConvertTo(PixelFormat.GrayF32);
        var tagged = strip.AssignProfile(profile).ToLinearLight(out _);
        var raw = new float[(Steps + 1) * 4];
        // Reads the converted strip back as RGBA floats with a single-thread context. Only the
        // first channel of each pixel is kept as the curve.
        Render.ReadRegion(tagged.Root, new ImageRect(0, 0, Steps + 1, 1),
            SpanCast.AsBytes(raw.AsSpan()), 0, PixelFormat.RgbaF32, RenderContext.Create(1, CancellationToken.None));
        var curve = new float[Steps + 1];
        for (int i = 0; i <= Steps; i++)
            curve[i] = raw[i * 4];
        return new ColorMap(curve, gray);
    }

    /// <summary>The mapped value of one ramp position.</summary>
    public float Map(float v)
    {
        // NaN maps like 0.
        if (!(v > 0f))
            return _curve[0];
        if (v >= 1f)
            return _curve[Steps];
        // Because 0 < v < 1 here, i is at most Steps - 1 and i + 1 stays in range. For example, v
        // = 0.5 gives i = 2048, frac = 0 and the result curve[2048].
        float scaled = v * Steps;
        int i = (int)scaled;
        float frac = scaled - i;
        return _curve[i] + (_curve[i + 1] - _curve[i]) * frac;
    }

    /// <summary>Each channel mapped, or for gray the Rec. 709 luminance; alpha untouched.</summary>
    public Vector4 Map(Vector4 c)
    {
        if (_gray)
        {
            // A gray map collapses the color to Rec. 709 luminance, maps that once, and repeats
            // the result in all three channels.
            float value = Map(0.2126f * c.X + 0.7152f * c.Y + 0.0722f * c.Z);
            return new(value, value, value, c.W);
        }
        return new(Map(c.X), Map(c.Y), Map(c.Z), c.W);
    }

    /// <summary>Every pixel of a row in place; alpha untouched.</summary>
    public void Apply(Span<float> rgba)
    {
        // A trailing remainder shorter than four floats is left unmapped.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            var mapped = Map(new Vector4(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]));
            rgba[i] = mapped.X;
            rgba[i + 1] = mapped.Y;
            rgba[i + 2] = mapped.Z;
        }
    }
}
