/*
 * Holds the shared machinery of the color-ramp brushes, plus the `ColorStop` record they take as
 * input. The constructor checks, sorts and de-duplicates the stops, keeps their straight colors,
 * and builds position, reciprocal-span and color tables through `Prepare`. `FillRow` has the
 * subclass's `Positions` write one t value per pixel into the first quarter of the row buffer. It
 * then applies the repetition mode, and `Colorize` expands each t into RGBA in place. `Linearized`
 * maps the straight stop colors through a `ColorMap` and rebuilds the tables through the copy
 * constructor, using the subclass's `WithColors`. `StopParameters` renders the stops and settings
 * as description parameters.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>A sample of a gradient: where it applies and the color it takes there.</summary>
public readonly record struct ColorStop(float Position, Rgba32 Color);

/// <summary>Shared gradient behaviour: stop lookup, optional premultiplied interpolation, repetition.</summary>
internal abstract class GradientBrush : Brush
{
    // Stops are kept as position, reciprocal-span and color tables: t at or below the first
    // stop clamps to it, t at or above the last stop clamps to that one, and the interior
    // intervals each take a multiply-add with a precomputed reciprocal.
    private const int MaxStops = 65_536;
    /// <summary>
    /// The sorted stops with distinct positions; brushes rebuilt through the copy constructor share
    /// this array.
    /// </summary>
    private readonly ColorStop[] _stops;
    private readonly Vector4[] _straight; // unpremultiplied stop colors, for Linearized
    private readonly float[] _pos;
    private readonly float[] _inv; // 1 / (pos[i] - pos[i-1])
    private readonly float[] _col; // stop colors, interleaved r,g,b,a
    /// <summary>
    /// The caller's setting, kept for descriptions and copies. `_premultiply` holds what `Prepare`
    /// actually applies.
    /// </summary>
    private readonly bool _requestedPremultiplied;
    private readonly bool _premultiply;

    protected GradientBrush(ReadOnlySpan<ColorStop> stops, bool? premultiplied, bool premultiplyDefault)
    {
        // The stop count must be between 1 and 65,536.
        switch (stops.Length)
        {
            case 0:
                throw new ArgumentException("A gradient needs at least one stop.", nameof(stops));
            case > MaxStops:
                throw new ArgumentException($"A gradient accepts at most {MaxStops} stops.", nameof(stops));
        }
        // Sorted and de-duplicated: ties keep the authored order and the later authored stop
        // wins.
        var keys = new float[stops.Length];
        var order = new int[stops.Length];
        for (int i = 0; i < keys.Length; i++)
        {
            CheckFinite(nameof(stops), stops[i].Position);
            keys[i] = stops[i].Position;
            order[i] = i;
        }
        // `Array.Sort` is not stable, so equal positions are ordered by their original index
        // instead.
        Array.Sort(order, (a, b) => keys[a] != keys[b]
            ? keys[a].CompareTo(keys[b])
            : a.CompareTo(b));
        var authored = new ColorStop[stops.Length];
        for (int i = 0; i < authored.Length; i++)
            authored[i] = stops[order[i]];

        // Compacts in place: a stop at the same position as the previous one overwrites the last
        // kept entry. For example, positions 0, 0.5 red, 0.5 blue, 1 become 0, 0.5 blue, 1, with n
        // = 3.
        int n = 0;
        for (int i = 0; i < authored.Length; i++)
            if (i > 0 && authored[i].Position == authored[i - 1].Position)
                authored[n - 1] = authored[i];
            else
                authored[n++] = authored[i];

        // The range copies the first n entries into a new array.
        _stops = authored[..n];
        var straight = new Vector4[n];
        for (int i = 0; i < n; i++)
        {
            var c = _stops[i].Color;
            // Each byte channel is scaled into [0, 1].
            straight[i] = new Vector4(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
        }
        _straight = straight;
        // Premultiplying a fully opaque palette is a multiply by 1: do it only when needed.
        _requestedPremultiplied = premultiplied ?? premultiplyDefault;
        // After de-duplication the positions strictly increase, so `Prepare` gives every stop
        // after the first a reciprocal span.
        var prepared = Prepare(_stops, _straight, _requestedPremultiplied);
        _pos = prepared.pos;
        _inv = prepared.inv;
        _col = prepared.col;
        _premultiply = prepared.premultiply;
    }

    protected GradientBrush(ReadOnlySpan<ColorStop> stops, GradientRepetition repetition, bool premultiplied)
        : this(stops, premultiplied, premultiplied) => Repetition = repetition;

    /// <summary>New interpolation tables for a (different) color palette over the same stops.</summary>
    protected GradientBrush(GradientBrush source, Vector4[] colors)
    {
        // Keeps the stop positions and the repetition, and takes `colors` as the new straight
        // palette.
        _stops = source._stops;
        _straight = colors;
        Repetition = source.Repetition;
        _requestedPremultiplied = source._requestedPremultiplied;
        var prepared = Prepare(_stops, colors, _requestedPremultiplied);
        _pos = prepared.pos;
        _inv = prepared.inv;
        _col = prepared.col;
        _premultiply = prepared.premultiply;
    }

    protected GradientRepetition Repetition { get; }

    /// <summary>
    /// Builds the lookup tables. Premultiplication applies only when the request is set and at
    /// least one stop has alpha below 1. For example, stop (1, 0, 0, 0.5) is stored as (0.5, 0, 0,
    /// 0.5).
    /// </summary>
    private static (float[] pos, float[] inv, float[] col, bool premultiply) Prepare(
        ColorStop[] stops, Vector4[] straight, bool premultiplied)
    {
        bool hasTransparent = false;
        foreach (var c in straight)
            hasTransparent |= c.W < 1f;
        bool premultiply = premultiplied && hasTransparent;

        var pos = new float[stops.Length];
        var inv = new float[stops.Length];
        var col = new float[stops.Length * 4];
        for (int i = 0; i < stops.Length; i++)
        {
            pos[i] = stops[i].Position;
            if (i > 0 && pos[i] > pos[i - 1])
                inv[i] = 1f / (pos[i] - pos[i - 1]);
            var c = straight[i];
            float k = premultiply ? c.W : 1f;
            col[i * 4] = c.X * k;
            col[i * 4 + 1] = c.Y * k;
            col[i * 4 + 2] = c.Z * k;
            // Alpha is stored as is, whether or not the color channels were scaled.
            col[i * 4 + 3] = c.W;
        }
        return (pos, inv, col, premultiply);
    }

    /// <summary>
    /// Maps the stop colors rather than each output pixel, so interpolation then runs between the
    /// mapped colors.
    /// </summary>
    internal override Brush Linearized(ColorMap map)
    {
        var colors = new Vector4[_straight.Length];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = map.Map(_straight[i]);
        return WithColors(colors);
    }

    /// <summary>A brush of the same shape colored by a different palette.</summary>
    protected abstract GradientBrush WithColors(Vector4[] colors);

    public override void FillRow(int x, int y, Span<float> rgba)
    {
        // `t` is the first n floats of the same buffer, where n is the pixel count.
        int n = rgba.Length / 4;
        var t = rgba[..n];
        Positions(x, y, t);
        switch (Repetition)
        {
            // Keeps the fractional part, so -0.25 becomes 0.75.
            case GradientRepetition.Repeat:
                for (int i = 0; i < t.Length; i++)
                    t[i] -= MathF.Floor(t[i]);
                break;
            case GradientRepetition.Reflect:
                for (int i = 0; i < t.Length; i++)
                {
                    // Folds t into [0, 2) and mirrors anything above 1. For example, 1.25 becomes
                    // 0.75, and -0.25 gives m = 1.75 and then 0.25.
                    float m = t[i] - 2f * MathF.Floor(t[i] * 0.5f);
                    t[i] = m > 1f ? 2f - m : m;
                }
                break;
            case GradientRepetition.DontFill:
                // The test also catches a t that is already NaN. With no repetition, t passes
                // through unchanged and `Colorize` clamps it to the end stops.
                for (int i = 0; i < t.Length; i++)
                    if (!(t[i] >= 0f && t[i] <= 1f))
                        t[i] = float.NaN; // NaN marks the pixel transparent
                break;
        }
        Colorize(rgba, n);
    }

    private void Colorize(Span<float> rgba, int n)
    {
        var pos = _pos;
        var col = _col;
        var inv = _inv;
        // With a single stop, `last` is 0, so every t that is not NaN falls into one of the two
        // clamp branches and takes that stop's color.
        int last = pos.Length - 1;
        bool premul = _premultiply;
        // Backwards so each output pixel lands at 4*i >= i, never overwriting an unread t:
        // the row's t values are spread in place to its RGBA strides.
        for (int i = n - 1; i >= 0; i--)
        {
            float t = rgba[i];
            float r, g, b, a;
            if (float.IsNaN(t))
                r = g = b = a = 0f;
            else if (t <= pos[0])
            {
                r = col[0];
                g = col[1];
                b = col[2];
                a = col[3];
            }
            else if (t >= pos[last])
            {
                int o = last * 4;
                r = col[o];
                g = col[o + 1];
                b = col[o + 2];
                a = col[o + 3];
            }
            else
            {
                // Finds the first stop above t. The linear scan stops by `last` at the latest,
                // because t < pos[last] here. The binary search narrows [1, last] to the same
                // index. For example, pos = [0, 0.25, 1] and t = 0.5 give hi = 2 and u = 0.25 /
                // 0.75 ≈ 0.333.
                int hi = 1;
                if (last <= 8) // branch-friendly linear scan for the common small palettes
                    while (pos[hi] <= t)
                        hi++;
                else // binary search for large stop lists, keeping lookup cost logarithmic
                {
                    int lo = 1;
                    int h = last;
                    while (lo < h)
                    {
                        int mid = (lo + h) >> 1;
                        if (pos[mid] <= t) lo = mid + 1; else h = mid;
                    }
                    hi = lo;
                }
                float u = (t - pos[hi - 1]) * inv[hi];
                int o = (hi - 1) * 4;
                int q = hi * 4;
                r = col[o] + (col[q] - col[o]) * u;
                g = col[o + 1] + (col[q + 1] - col[o + 1]) * u;
                b = col[o + 2] + (col[q + 2] - col[o + 2]) * u;
                a = col[o + 3] + (col[q + 3] - col[o + 3]) * u;
            }
            // For example, halfway between premultiplied (0.5, 0, 0, 0.5) and (0, 0, 1, 1) gives r
            // = 0.25, b = 0.5 and a = 0.75, which un-premultiplies to r ≈ 0.333 and b ≈ 0.667.
            // Straight interpolation would give 0.5 for both.
            if (premul && a > 0f)
            {
                // Back to straight color; rounding may lift a component above 1, so clamp.
                float k = 1f / a;
                r = MathF.Min(r * k, 1f);
                g = MathF.Min(g * k, 1f);
                b = MathF.Min(b * k, 1f);
            }
            else if (premul)
                r = g = b = 0f;
            int p = i * 4;
            rgba[p] = r;
            rgba[p + 1] = g;
            rgba[p + 2] = b;
            rgba[p + 3] = a;
        }
    }

    /// <summary>
    /// One scalar gradient position per output pixel: a contiguous run of <paramref name="t"/>
    /// at row index <paramref name="x"/>, the start of the run.
    /// </summary>
    protected abstract void Positions(int x, int y, Span<float> t);

    /// <summary>
    /// Joins the stops as "position:color" pairs separated by ';'. Positions use the round-trip
    /// format with invariant culture, and colors use `Hex`, for example "0:ff0000ff;1:0000ffff".
    /// The premultiplied entry is the requested setting, not the one in effect.
    /// </summary>
    protected List<OpParameter> StopParameters(string kind)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var s in _stops)
        {
            if (sb.Length > 0)
                sb.Append(';');
            sb.Append(s.Position.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
              .Append(':')
              .Append(Hex(s.Color));
        }
        string repetition = Repetition switch
        {
            GradientRepetition.Repeat => "repeat",
            GradientRepetition.Reflect => "reflect",
            GradientRepetition.DontFill => "dont-fill",
            _ => "none",
        };
        return
        [
            new("brush", kind),
            new("stops", sb.ToString()),
            new("repetition", repetition),
            new("premultiplied", _requestedPremultiplied),
        ];
    }

    /// <summary>
    /// Throws `ArgumentException` under `name` if any value is NaN or infinite.
    /// </summary>
    protected static void CheckFinite(string name, params ReadOnlySpan<float> values)
    {
        foreach (var v in values)
            if (!float.IsFinite(v))
                throw new ArgumentException("Gradient geometry must be finite.", name);
    }

    protected static OpParameter P(string name, float v) => new(name, (double)v);
}
