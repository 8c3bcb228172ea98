/*
 * Implements per-pixel tone adjustments: invert, two brightness/contrast models, exposure, gamma,
 * levels, curves, threshold and posterize. All but ThresholdStep derive from ChannelStep and
 * rewrite a span of float samples in Map, and each constructor precomputes float constants so the
 * loops do only arithmetic. Parameters reports the settings through With and P, and IsNoOp flags
 * settings that leave samples unchanged. Levels and Curves can target one channel through
 * AppliesTo, and their Validate rejects that on gray images. ThresholdStep works on whole rows so
 * it can compare a combined luminance and apply its own sRGB decode.
 */
namespace OneImage;

/// <summary>
/// Reflects each sample around 0.5 without clamping, so 1.2 becomes −0.2.
/// </summary>
internal sealed class InvertStep : ChannelStep
{
    public InvertStep(bool linear) : base(linear) { }
    public override string Name => "invert";
    public override OpParameter[] Parameters() => With([]);
    protected override void Map(Span<float> values)
    {
        for (var i = 0; i < values.Length; i++)
            values[i] = 1f - values[i];
    }
}

internal sealed class BrightnessContrastStep : ChannelStep
{
    private readonly double _brightness, _contrast;
    private readonly float _k, _offset;

    public BrightnessContrastStep(double brightness, double contrast, bool linear) : base(linear)
    {
        _brightness = brightness; _contrast = contrast;
        // GIMP's formula: c = (c - 0.5) * tan((contrast + 1) * pi/4) + 0.5 + brightness
        var tan = Math.Tan((Math.Min(contrast, 0.9999) + 1) * (Math.PI / 4));
        // Contrast is capped at 0.9999 because the angle reaches π/2 at 1, where the tangent
        // diverges; the cap keeps k finite at roughly 12700. At contrast −1 the tangent is 0, so
        // every sample becomes 0.5 + brightness. The offset folds (c − 0.5)·k + 0.5 + brightness
        // into c·k + offset.
        _k = (float)tan;
        _offset = (float)(0.5 - 0.5 * tan + brightness);
    }

    public override string Name => "brightness_contrast";
    public override OpParameter[] Parameters() => With(P("brightness", _brightness), P("contrast", _contrast));
    public override bool IsNoOp(PixelFormat input) => _brightness == 0 && _contrast == 0;

    protected override void Map(Span<float> values)
    {
        var k = _k;
        var off = _offset;
        for (var i = 0; i < values.Length; i++)
            values[i] = values[i] * k + off;
    }
}

/// <summary>Photoshop's normalized brightness and contrast controls.</summary>
internal sealed class PhotoshopBrightnessContrastStep : ChannelStep
{
    private readonly double _brightness, _contrast;
    private readonly bool _smooth;
    private readonly bool _positive;
    private readonly float _k, _shift;

    public PhotoshopBrightnessContrastStep(double brightness, double contrast, bool smooth, bool linear) : base(linear)
    {
        _brightness = brightness;
        _contrast = contrast;
        _smooth = smooth;
        // Decides in the legacy path whether the brightness shift is added before the contrast
        // scaling, which amplifies it, or after.
        _positive = contrast >= 0;
        // Brightness on the 0..255 scale, used only by the legacy path. A brightness of 1 shifts
        // by 150 codes.
        _shift = (float)(brightness * 150);
        if (smooth)
        {
            // Positive contrast maps to 1/(1 − c) and negative to 1 + c, then the fifth root gives
            // the gain. Contrast 0.5 gives 2^0.2 ≈ 1.149, −0.5 gives ≈ 0.871, and the 0.99 cap
            // gives 100^0.2 ≈ 2.512.
            var limited = Math.Min(contrast, 0.99);
            var multiply = limited >= 0 ? 1d / (1 - limited) : 1 + limited;
            _k = (float)DeterministicMath.Pow(multiply, 0.2);
            return;
        }
        // Contrast becomes a whole 0..255 step truncated toward zero, with a tiny nudge so a
        // product landing a hair below an integer still truncates to it. The clamp keeps 255 −
        // legacy ≥ 1. Contrast 0.5 gives 127 and k = 255/128 ≈ 1.99, while −0.5 gives k = 128/255
        // ≈ 0.50.
        var legacy = (int)Math.Truncate(contrast * 255 + (contrast >= 0 ? 1e-9 : -1e-9));
        legacy = Math.Clamp(legacy, -255, 254);
        _k = _positive ? 255f / (255 - legacy) : (255f + legacy) / 255;
    }

    public override string Name => "brightness_contrast";
    public override OpParameter[] Parameters() => With(P("brightness", _brightness), P("contrast", _contrast), P("mode", _smooth ? "photoshop-smooth" : "photoshop-legacy"));
    public override bool IsNoOp(PixelFormat input) => _brightness == 0 && _contrast == 0;

    protected override void Map(Span<float> values)
    {
        var k = _k;
        if (_smooth)
        {
            // The brightness bend v + s·v(1 − v) fixes 0 and 1 and moves the midtones most. With
            // brightness 0.5, v = 0.5 becomes 0.5 + 0.85·0.25 = 0.7125 before contrast pivots
            // around 0.5. Inputs and results are both clamped to 0..1.
            var shift = 1.7f * (float)_brightness;
            for (var i = 0; i < values.Length; i++)
            {
                var v = values[i];
                v = v < 0 ? 0 : v > 1 ? 1 : v;
                var stage = v + shift * v * (1 - v);
                stage = k * (stage - 0.5f) + 0.5f;
                values[i] = stage < 0 ? 0 : stage > 1 ? 1 : stage;
            }
            return;
        }
        var legacyShift = _shift;
        var positive = _positive;
        for (var i = 0; i < values.Length; i++)
        {
            // Works in 0..255 codes, pivoting at 127. With positive contrast the shift is scaled
            // along with the sample, and with negative contrast it is added after scaling. The
            // result is clamped to 0..255 before being returned to 0..1.
            var sample = values[i] * 255;
            var stage = positive ? k * (sample + legacyShift - 127) + 127 : k * (sample - 127) + 127 + legacyShift;
            stage = stage < 0 ? 0 : stage > 255 ? 255 : stage;
            values[i] = stage / 255;
        }
    }
}

internal sealed class ExposureStep : ChannelStep
{
    private double stops;
    private readonly float _scale;
    /// <summary>
    /// Multiplies by 2^stops with no clamping. +1 stop doubles, and −2 quarters.
    /// </summary>
    public ExposureStep(double stops, bool linear) : base(linear) { this.stops = stops; _scale = (float)DeterministicMath.Pow(2, this.stops); }
    public override string Name => "exposure";
    public override OpParameter[] Parameters() => With(P("stops", stops));
    public override bool IsNoOp(PixelFormat input) => stops == 0;
    protected override void Map(Span<float> values)
    {
        var s = _scale;
        for (var i = 0; i < values.Length; i++) values[i] *= s;
    }
}

internal sealed class GammaStep : ChannelStep
{
    private double gamma;
    private readonly float _inverse;
    /// <summary>
    /// Raises samples to 1/gamma, so gamma 2 maps 0.25 to 0.5.
    /// </summary>
    public GammaStep(double gamma, bool linear) : base(linear) { this.gamma = gamma; _inverse = (float)(1 / this.gamma); }
    public override string Name => "gamma";
    public override OpParameter[] Parameters() => With(P("gamma", gamma));
    public override bool IsNoOp(PixelFormat input) => gamma == 1;
    protected override void Map(Span<float> values)
    {
        var inv = _inverse;
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            // Zero and negative samples are written as 0 and never reach the fractional power.
            values[i] = value > 0 ? DeterministicMath.PowF(value, inv) : 0;
        }
    }
}

internal sealed class LevelsStep : ChannelStep
{
    private readonly double _inBlack, _inWhite, _gamma, _outBlack, _outWhite;
    private readonly ColorChannel _channel;
    private readonly float _ib, _invRange, _inverseGamma, _ob, _span;

    public LevelsStep(double inBlack, double inWhite, double gamma, double outBlack, double outWhite,
        ColorChannel channel, bool linear) : base(linear)
    {
        _inBlack = inBlack; _inWhite = inWhite; _gamma = gamma;
        _outBlack = outBlack; _outWhite = outWhite; _channel = channel;
        // Map normalises to the input range, clamps to 0..1, applies 1/gamma, then stretches onto
        // the output range without clamping. With in 0.2..0.8, gamma 1 and out 0..1, the sample
        // 0.5 gives 0.3/0.6 = 0.5, and 0.8 or above gives 1.
        _ib = (float)inBlack; _invRange = (float)(1 / (inWhite - inBlack));
        _inverseGamma = (float)(1 / gamma); _ob = (float)outBlack; _span = (float)(outWhite - outBlack);
    }

    public override string Name => "levels";
    public override OpParameter[] Parameters() => With(P("in_black", _inBlack), P("in_white", _inWhite),
        P("gamma", _gamma), P("out_black", _outBlack), P("out_white", _outWhite), P("channel", _channel.ToString().ToLowerInvariant()));

    public override void Validate(PixelFormat input)
    {
        base.Validate(input);
        // A gray image has one plane, so only All is meaningful.
        if (input.Model == ColorModel.Gray && _channel != ColorChannel.All)
            throw new ImageOperationException("Gray images have only the All channel.");
    }

    public override bool IsNoOp(PixelFormat input) => _inBlack == 0 && _inWhite == 1 && _gamma == 1 && _outBlack == 0 && _outWhite == 1;
    /// <summary>
    /// A specific channel selects plane (int)value − 1, so a value of 1 selects plane 0.
    /// </summary>
    protected override bool AppliesTo(int channel) => _channel == ColorChannel.All || (int)_channel - 1 == channel;

    protected override void Map(Span<float> values)
    {
        var ib = _ib; var invRange = _invRange; var invG = _inverseGamma;
        var ob = _ob; var span = _span;
        // Skips the power call when it would leave v unchanged.
        var gammaOne = _gamma == 1;
        for (var i = 0; i < values.Length; i++)
        {
            var v = (values[i] - ib) * invRange;
            v = v < 0 ? 0 : v > 1 ? 1 : v;
            if (!gammaOne) v = DeterministicMath.PowF(v, invG);
            values[i] = ob + v * span;
        }
    }
}

/// <summary>
/// A tone curve applied per channel, mirroring <see cref="LevelsStep"/>.
/// </summary>
internal sealed class CurvesStep : ChannelStep
{
    private readonly float[] _x, _y, _m;
    private readonly ColorChannel _channel;
    private readonly bool _identity, _natural;

    public CurvesStep(ReadOnlySpan<CurvePoint> points, ColorChannel channel, bool linear,
        CurveInterpolation interpolation = CurveInterpolation.Monotone) : base(linear)
    {
        _natural = interpolation == CurveInterpolation.Natural;
        // The negated comparisons also reject NaN coordinates, since every comparison with NaN is
        // false.
        if (points.Length < 2)
            throw new ArgumentException("A curve needs at least two points.", nameof(points));
        var p = points.ToArray();
        foreach (var pt in p)
            if (!(pt.X >= 0) || !(pt.X <= 1) || !(pt.Y >= 0) || !(pt.Y <= 1))
                throw new ArgumentOutOfRangeException(nameof(points), "Curve coordinates must lie in 0..1.");
        // Sorting first makes neighbours adjacent in X. Equal X values are then rejected because a
        // zero-width span would divide by zero in the secant slopes below.
        Array.Sort(p, (a, b) => a.X.CompareTo(b.X));
        for (var i = 1; i < p.Length; i++)
            if (p[i].X == p[i - 1].X)
                throw new ArgumentException("Curve points must have distinct X values.", nameof(points));
        var n = p.Length;
        // d holds the secant slope of each of the n − 1 spans.
        var d = new double[n - 1];
        for (var i = 0; i < n - 1; i++)
            d[i] = (p[i + 1].Y - p[i].Y) / (p[i + 1].X - p[i].X);
        var tangents = new double[n];
        if (_natural)
            NaturalSecondDerivatives(p, tangents);
        else
            MonotoneTangents(d, tangents);
        _x = new float[n]; _y = new float[n]; _m = new float[n];
        var identity = true;
        for (var i = 0; i < n; i++)
        {
            _x[i] = (float)p[i].X; _y[i] = (float)p[i].Y; _m[i] = (float)tangents[i];
            identity &= p[i].X == p[i].Y;
        }
        // Identity needs every node on y = x and nodes at both 0 and 1, since inputs outside the
        // node range take the end Y. Nodes (0.2, 0.2) and (0.8, 0.8) alone are not identity,
        // because 0.1 maps to 0.2.
        _identity = identity && p[0].X == 0 && p[n - 1].X == 1;
        _channel = channel;
        Points = p;
    }

    private static void MonotoneTangents(double[] d, double[] m)
    {
        var n = m.Length;
        // End tangents take the one-sided secant. Interior ones average the neighbouring secants,
        // or drop to zero where the slope changes sign or flattens, so extrema stay at the nodes.
        m[0] = d[0];
        m[n - 1] = d[n - 2];
        for (var i = 1; i < n - 1; i++)
            m[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2;
        for (var i = 0; i < n - 1; i++)
        {
            // A flat span forces both of its tangents to zero. Spans are processed left to right,
            // so this also sets the next span's starting tangent.
            if (d[i] == 0) { m[i] = 0; m[i + 1] = 0; continue; }
            var a = m[i] / d[i];
            var b = m[i + 1] / d[i];
            var s = a * a + b * b;
            // When the tangent-to-secant ratios fall outside the radius-3 circle, both are scaled
            // back onto it, which keeps the Hermite span monotone. With d = 1 and tangents (3, 3),
            // s = 18 and each becomes about 2.12.
            if (s > 9)
            {
                var t = 3 / Math.Sqrt(s);
                m[i] = t * a * d[i];
                m[i + 1] = t * b * d[i];
            }
        }
    }

    // The natural cubic spline: S'' has to vanish at both ends.
    private static void NaturalSecondDerivatives(CurvePoint[] p, double[] m)
    {
        var n = p.Length;
        // Returning early leaves both entries zero, which yields the straight chord.
        if (n == 2)
            return; // zero second derivatives: the chord
        var u = new double[n];
        var cc = new double[n];
        // Forward elimination of the tridiagonal system for the second derivatives. u holds the
        // reduced super-diagonal and cc the reduced right-hand side, while m[0] and m[n−1] stay
        // zero from array creation.
        for (var i = 1; i < n - 1; i++)
        {
            var h = p[i].X - p[i - 1].X;
            var hh = p[i + 1].X - p[i].X;
            var g = 2 * (h + hh);
            var r = 6 * ((p[i + 1].Y - p[i].Y) / hh - (p[i].Y - p[i - 1].Y) / h);
            var s = i == 1 ? 0.0 : h; // the left boundary pins S''(p0) = 0
            var w = g - s * u[i - 1];
            u[i] = hh / w;
            cc[i] = (r - s * cc[i - 1]) / w;
        }
        // Back substitution runs from the right end, where m[n−1] is zero, down to index 1.
        for (var k = n - 2; k >= 1; k--)
            m[k] = cc[k] - u[k] * m[k + 1];
    }

    /// <summary>The normalised nodes, X-sorted.</summary>
    public CurvePoint[] Points { get; }
    public override string Name => "curves";

    public override OpParameter[] Parameters()
    {
        // Nodes are written in sorted order as "x,y" pairs separated by ';'.
        OpParameter points = P("points", string.Join(';',
            Points.Select(c => Num(c.X) + "," + Num(c.Y))));
        OpParameter channel = P("channel", _channel.ToString().ToLowerInvariant());
        // The interpolation is written only for the natural spline, so monotone is the default.
        return _natural
            ? With(points, channel, P("interpolation", "natural"))
            : With(points, channel);
    }

    public override void Validate(PixelFormat input)
    {
        base.Validate(input);
        if (input.Model == ColorModel.Gray && _channel != ColorChannel.All)
            throw new ImageOperationException("Gray images have only the All channel.");
    }

    public override bool IsNoOp(PixelFormat input) => _identity;
    protected override bool AppliesTo(int channel) => _channel == ColorChannel.All || (int)_channel - 1 == channel;

    protected override void Map(Span<float> values)
    {
        var x = _x; var y = _y; var m = _m;
        var natural = _natural;
        var lastSpan = x.Length - 1;
        for (var i = 0; i < values.Length; i++)
        {
            var v = values[i];
            // The negated test also sends NaN to the first Y. Inputs outside the node range take
            // the end values.
            if (!(v > x[0])) { values[i] = y[0]; continue; }
            if (v >= x[lastSpan]) { values[i] = y[lastSpan]; continue; }
            var s = 0;
            while (v >= x[s + 1]) s++;
            var span = x[s + 1] - x[s];
            if (natural)
            {
                // S''(x0) = A, S''(x1) = B on [x0, x1]
                var a = (x[s + 1] - v) / span;
                var b = (v - x[s]) / span;
                values[i] = a * y[s] + b * y[s + 1]
                    + ((a * a * a - a) * m[s] + (b * b * b - b) * m[s + 1]) * (span * span) / 6;
                values[i] = values[i] < 0 ? 0 : values[i] > 1 ? 1 : values[i];
                continue;
            }
            // Cubic Hermite basis on the normalised t. Tangents are multiplied by span because t
            // runs over 0..1. At t = 0.5 the weights are 0.5, 0.125, 0.5 and −0.125.
            var t = (v - x[s]) / span;
            var t2 = t * t;
            var t3 = t2 * t;
            var h00 = 2 * t3 - 3 * t2 + 1;
            var h10 = t3 - 2 * t2 + t;
            var h01 = -2 * t3 + 3 * t2;
            var h11 = t3 - t2;
            values[i] = h00 * y[s] + h10 * span * m[s] + h01 * y[s + 1] + h11 * span * m[s + 1];
        }
    }
}

internal sealed class ThresholdStep : ToneStep
{
    private double level; private bool perChannel; private bool linear;
    private readonly float _level;

    public ThresholdStep(double level, bool perChannel, bool linear)
    {
        this.level = level; this.perChannel = perChannel; this.linear = linear; _level = (float)this.level;
    }
    public override string Name => "threshold";
    public override OpParameter[] Parameters() => [P("level", level), P("per_channel", perChannel), P("linear", linear)];
    /// <summary>
    /// Gray input or per-channel mode thresholds each plane alone. Otherwise the colour planes are
    /// thresholded together.
    /// </summary>
    public override bool ChannelWise(PixelFormat input) => perChannel || input.Model == ColorModel.Gray;

    private void Threshold(Span<float> values)
    {
        // Samples are decoded to linear light before comparison. Every output is exactly 0 or 1,
        // which the sRGB curve leaves unchanged, so no re-encode follows.
        if (linear) SrgbTransfer.Decode(values);
        var t = _level;
        for (var i = 0; i < values.Length; i++) values[i] = values[i] >= t ? 1f : 0f;
    }

    public override void ApplyChannel(int channel, Span<float> values) => Threshold(values);
    public override void Apply(ref ToneRow row)
    {
        // Per-channel mode and single-colour rows go through the base handling.
        if (perChannel || row.Colors == 1) { base.Apply(ref row); return; }
        var r = row.Plane(0);
        var g = row.Plane(1);
        var b = row.Plane(2);
        var level = _level;
        if (linear)
        {
            SrgbTransfer.Decode(r);
            SrgbTransfer.Decode(g);
            SrgbTransfer.Decode(b);
        }
        for (var i = 0; i < r.Length; i++)
        {
            // BT.709 luminance weights sum to 1, and every colour plane gets the same tone, so
            // each pixel becomes pure black or white. Pure red (1, 0, 0) has luminance 0.2126, so
            // at level 0.5 it becomes black. Only planes 0–2 are read and written.
            var luminance = 0.2126f * r[i] + 0.7152f * g[i] + 0.0722f * b[i];
            var tone = luminance >= level ? 1f : 0f;
            r[i] = tone;
            g[i] = tone;
            b[i] = tone;
        }
    }
}

internal sealed class PosterizeStep : ChannelStep
{
    private int levels; private PosterizeMode mode; private bool eightBit;

    public PosterizeStep(int levels, bool linear, PosterizeMode mode = PosterizeMode.Nearest, bool eightBit = true) : base(linear) { this.levels = levels; this.mode = mode; this.eightBit = eightBit; }
    public override string Name => "posterize";
    public override OpParameter[] Parameters() => mode == PosterizeMode.Nearest
        ? With(P("levels", (long)levels))
        : With(P("levels", (long)levels), P("mode", "buckets"));

    protected override void Map(Span<float> values)
    {
        // Nearest mode rounds to the closest of `levels` evenly spaced values. With 4 levels, 0.4
        // maps to floor(1.7) = 1, giving 1/3.
        var max = levels - 1f;
        if (mode == PosterizeMode.Buckets) { MapBuckets(values); return; }
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            value = value < 0 ? 0 : value > 1 ? 1 : value;
            values[i] = MathF.Floor(value * max + 0.5f) / max;
        }
    }
    private void MapBuckets(Span<float> values)
    {
        var max = levels - 1f;
        if (eightBit)
        {
            // value·levels·255/256 equals code·levels/256, so buckets split the 256 8-bit codes
            // evenly. The result is then floored to an 8-bit code, and the 0.0001 nudges absorb
            // float error just below integers. With 4 levels, code 128 gives bucket 2 and an
            // output of 170/255.
            var scale = levels * (255f / 256f);
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                value = value < 0 ? 0 : value > 1 ? 1 : value;
                var bucket = MathF.Floor(value * scale + 0.0001f);
                bucket = bucket > max ? max : bucket;
                values[i] = MathF.Floor(bucket * 255 / max + 0.0001f) / 255;
            }
            return;
        }
        for (var i = 0; i < values.Length; i++)
        {
            var value = values[i];
            value = value < 0 ? 0 : value > 1 ? 1 : value;
            // Equal-width buckets over 0..1. Input 1 would land in bucket `levels`, so it is
            // clamped to the top bucket.
            var bucket = MathF.Floor(value * levels + 0.0001f);
            bucket = bucket > max ? max : bucket;
            values[i] = bucket / max;
        }
    }
}
