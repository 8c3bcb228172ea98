/*
 * Blends every colour plane of a row over a fixed background using its alpha, then marks the row
 * as having no alpha. The background is converted once to 0..1 RGB. A single gray value, weighted
 * with the grayscale step's coefficients, serves rows with one colour plane.
 */
namespace OneImage;

/// <summary>Composites the image over a solid background color and drops the alpha channel, optionally blending in linear light.</summary>
internal sealed class FlattenStep(Rgba32 background, bool linear) : ToneStep
{
    private readonly Rgba32 _background = background;

    private readonly bool _linear = linear;

    private readonly float[] _rgb = [background.R / 255f, background.G / 255f, background.B / 255f];

    private readonly float _gray = (0.2126f * (background.R / 255f)) + (0.7152f * (background.G / 255f)) + (0.0722f * (background.B / 255f));

    public override string Name => "flatten";

    public override OpParameter[] Parameters() => [P("red", (long)_background.R), P("green", (long)_background.G), P("blue", (long)_background.B), P("linear", _linear)];

    public override PixelFormat Output(PixelFormat input) => new(input.Model, input.Sample, AlphaMode.None);

    public override bool IsNoOp(PixelFormat input) => !input.HasAlpha;

    public override bool ModifiesAlpha => true;

    public override void Apply(ref ToneRow row)
    {
        var alpha = row.Plane(3);
        for (var c = 0; c < row.Colors; c++)
        {
            var value = row.Plane(c);
            var background = row.Colors == 1 ? _gray : _rgb[c];
            if (_linear)
            {
                SrgbTransfer.Decode(value);
                // In linear mode the background is decoded the same way as the plane, so both are
                // blended in the same space.
                background = SrgbTransfer.DecodeOne(background);
            }

            for (var i = 0; i < value.Length; i++)
            {
                // Alpha is clamped to 0..1. Example: value 1 at alpha 0.25 over a black background
                // gives 0.25.
                var alphaValue = alpha[i] < 0 ? 0 : alpha[i] > 1 ? 1 : alpha[i];
                value[i] = (value[i] * alphaValue) + (background * (1 - alphaValue));
            }

            if (_linear)
            {
                SrgbTransfer.EncodeExact(value);
            }
        }

        row.HasAlpha = false;
    }
}
