/*
 * Edits colours in HSL space one pixel at a time. Each RGB pixel is converted to hue, saturation
 * and lightness, shifted and scaled, and converted back, with sRGB decoding before and encoding
 * after in linear mode. Rows of gray images skip the colour math and get only the lightness change
 * on each value. The constructor keeps the raw amounts for parameters and the no-op check, and
 * derives the float factors the loops use.
 */
namespace OneImage;

/// <summary>Shifts the hue, scales the saturation and lightens or darkens in HSL space, optionally in linear light; gray images only get the lightness change.</summary>
internal sealed class HslStep : ToneStep
{
    private readonly double _hueDegrees;

    private readonly double _saturation;

    private readonly double _lightness;

    private readonly float _hue;

    private readonly float _sat;

    private readonly float _light;

    private readonly bool _linear;

    public HslStep(double hue, double saturation, double lightness, bool linear)
    {
        _hueDegrees = hue;
        _saturation = saturation;
        _lightness = lightness;
        _linear = linear;
        // Hue becomes a fraction of a turn (90 degrees is 0.25). Saturation becomes a multiplier
        // around 1: -1 removes all colour, 0 keeps it, and 0.5 raises it by half.
        _hue = (float)(hue / 360d);
        _sat = (float)(1d + saturation);
        _light = (float)lightness;
    }

    public override string Name => "hue_saturation_lightness";

    public override OpParameter[] Parameters() =>
        [P("hue", _hueDegrees), P("saturation", _saturation), P("lightness", _lightness), P("linear", _linear)];

    /// <summary>
    /// Only the raw amounts are checked, so the step counts as a no-op even when linear mode is
    /// set.
    /// </summary>
    public override bool IsNoOp(PixelFormat input) => _hueDegrees == 0 && _saturation == 0 && _lightness == 0;

    public override bool ChannelWise(PixelFormat input) => input.Model == ColorModel.Gray;

    public override void ApplyChannel(int channel, Span<float> values)
    {
        if (_linear)
        {
            SrgbTransfer.Decode(values);
        }

        for (var i = 0; i < values.Length; i++)
        {
            // Values are clamped to 0..1 before lightening, the same clamp the RGB path applies to
            // its inputs.
            values[i] = Lighten(Clamp01(values[i]));
        }

        if (_linear)
        {
            SrgbTransfer.EncodeExact(values);
        }
    }

    public override void Apply(ref ToneRow row)
    {
        if (row.Colors == 1)
        {
            base.Apply(ref row);
            return;
        }

        var r = row.Plane(0);
        var g = row.Plane(1);
        var b = row.Plane(2);
        if (_linear)
        {
            SrgbTransfer.Decode(r);
            SrgbTransfer.Decode(g);
            SrgbTransfer.Decode(b);
        }

        for (var i = 0; i < r.Length; i++)
        {
            var red = Clamp01(r[i]);
            var green = Clamp01(g[i]);
            var blue = Clamp01(b[i]);
            var max = MathF.Max(red, MathF.Max(green, blue));
            var min = MathF.Min(red, MathF.Min(green, blue));
            var lightness = (max + min) / 2;
            var chroma = max - min;
            var huePhase = 0f;
            var saturation = 0f;
            if (chroma > 0)
            {
                // The HSL saturation is chroma / (2 - max - min) above half lightness,
                // and chroma / (max + min) otherwise.
                saturation = lightness > 0.5f ? chroma / (2 - max - min) : chroma / (max + min);
                if (max == red)
                {
                    // Hue is counted in sixths from the largest channel, and adding 6 keeps the
                    // red sector nonnegative. Example: (1, 0, 0.5) gives (0 - 0.5) / 1 + 6 = 5.5,
                    // which is 0.9167 of a turn after dividing by 6.
                    huePhase = ((green - blue) / chroma) + (green < blue ? 6 : 0);
                }
                else if (max == green)
                {
                    huePhase = ((blue - red) / chroma) + 2;
                }
                else
                {
                    huePhase = ((red - green) / chroma) + 4;
                }

                huePhase /= 6;
            }

            huePhase += _hue;
            // Wraps the shifted hue into [0, 1): 0.9167 + 0.25 = 1.1667 becomes 0.1667.
            huePhase -= MathF.Floor(huePhase);
            // Saturation is scaled and then clamped, so large multipliers top out at full
            // saturation.
            saturation = Clamp01(saturation * _sat);
            // Example: lightness 0.4 with _light 0.5 becomes 0.4 + 0.6 * 0.5 = 0.7; with _light
            // -0.5 it becomes 0.4 * 0.5 = 0.2.
            lightness = Lighten(lightness);
            // Zero saturation means gray, where the hue has no effect.
            if (saturation == 0)
            {
                red = lightness;
                green = lightness;
                blue = lightness;
            }
            else
            {
                var q = lightness < 0.5f ? lightness * (1 + saturation) : lightness + saturation - (lightness * saturation);
                var p = (2 * lightness) - q;
                // Red and blue are sampled a third of a turn on either side of the hue. Since
                // huePhase is in [0, 1), each t falls in [-1/3, 4/3), so a single wrap in
                // HueToChannel is enough.
                red = HueToChannel(p, q, huePhase + 0.33333334f);
                green = HueToChannel(p, q, huePhase);
                blue = HueToChannel(p, q, huePhase - 0.33333334f);
            }

            r[i] = red;
            g[i] = green;
            b[i] = blue;
        }

        if (_linear)
        {
            SrgbTransfer.EncodeExact(r);
            SrgbTransfer.EncodeExact(g);
            SrgbTransfer.EncodeExact(b);
        }
    }

    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>Positive amounts lerp toward white, negative toward black.</summary>
    private float Lighten(float l) => _light >= 0 ? l + ((1 - l) * _light) : l * (1 + _light);

    /// <summary>The standard hue-to-RGB segment function.</summary>
    private static float HueToChannel(float p, float q, float t)
    {
        if (t < 0)
        {
            t++;
        }

        if (t > 1)
        {
            t--;
        }

        if (t < 1 / 6f)
        {
            return p + ((q - p) * 6 * t);
        }

        // Rising ramp below 1/6, flat at q up to 1/2, falling ramp until 2/3, and flat at p after
        // that.
        return t < 0.5f ? q : t < 2 / 3f ? p + ((q - p) * (2 / 3f - t) * 6) : p;
    }
}
