/*
 * Turns two sorted stop lists into a sampled gradient. The constructor sorts and checks the color
 * and opacity stops, and the Table property builds 4097 evenly spaced samples on its first read by
 * calling ColorAt and OpacityAt at each position. Both samplers find the pair of stops around the
 * position, bend the local progress around the upper stop's midpoint with Bend, and ease it with
 * Ease. They then blend, and colors can go through Decode and Encode to blend in linear light.
 * Label flattens the stops and settings into one line of text, rounding each number.
 */
using System.Globalization;

namespace OneImage.Layers;

/// A gradient color stop — the position on the gradient's line, the point where
/// the two neighbouring colors are even, and the color, each channel on the
/// 0-to-1 scale. Either end extends into a solid band of its color. Position and
/// midpoint lie within 0 and 1; a color list needs one to 256 stops.
public readonly record struct GradientColorStop(float Location, float Midpoint, RgbaFloat Color);

/// A gradient opacity stop — the position on the gradient's line, the point where
/// the two neighbouring opacities are even, and the opacity, all within 0 and 1.
/// Either end extends into a flat band; a stack needs one to 256 stops.
public readonly record struct GradientOpacityStop(float Location, float Midpoint, float Opacity);

/// A color gradient: a color stack blended along its length, each stack a location
/// and a midpoint with a sRGB color; and an opacity stack beside it, ordered the
/// same way, whose opacity fades the result where it is below one. With no opacity
/// stack the gradient stays opaque throughout. The smoothness eases the change from
/// one stop to the next — zero is a straight ramp, one halfway toward a smooth one.
/// Immutable: the two stacks and the easing are fixed at construction, with color
/// blending in sRGB, or, where linear light is asked for, in linear light, and the
/// color list reduced to a lookup table filled once, the first time the gradient
/// is looked along.
public sealed class EffectGradient
{
    /// The most stops a gradient's color stack holds.
    public const int MaxStops = 256;

    /// <summary>
    /// Null until Table is first read, and only read and written through Volatile inside Table.
    /// </summary>
    float[]? _table;

    /// Builds a gradient from its two stack lists. The color stops are ordered by
    /// their position and need one to 256; the opacity stops are ordered the
    /// same way and need one to 256 of their own, or are omitted for a
    /// gradient that stays opaque throughout. Their positions fall within 0 to 1.
    /// Smoothness is the easing between neighbouring stops, from a straight ramp at
    /// zero to halfway toward a smooth ramp at one; and where linear light is asked
    /// for, the blend goes through linear light rather than the sRGB values.
    public EffectGradient(
        IEnumerable<GradientColorStop> colors,
        IEnumerable<GradientOpacityStop>? opacities = null,
        float smoothness = 1f,
        bool linearLight = false)
    {
        // A null color list throws here before any sorting, while a null opacity list is allowed
        // and handled just below.
        ArgumentNullException.ThrowIfNull(colors);
        // OrderBy is a stable sort, so stops that share a location keep the order they were passed
        // in; this sorted copy is what the checks below and every later lookup see.
        var c = colors.OrderBy(s => s.Location).ToArray();
        // With no opacity list, two fully opaque stops at 0 and 1 are supplied, so OpacityAt
        // always has a stops[0] to read and returns 1 everywhere.
        var o = opacities is null
            ? new[] { new GradientOpacityStop(0f, 0.5f, 1f), new GradientOpacityStop(1f, 0.5f, 1f) }
            : opacities.OrderBy(s => s.Location).ToArray();

        // Counts are checked after sorting; with zero stops, ColorAt and OpacityAt would have no
        // stops[0] to read.
        if (c.Length == 0 || c.Length > MaxStops || o.Length == 0 || o.Length > MaxStops)
        {
            throw new ArgumentException($"A gradient needs 1 to {MaxStops} stops of each kind.");
        }

        foreach (var s in c)
        {
            // Only red, green and blue must be finite; their range isn't checked here, and Hex
            // clamps them to 0 to 1 only when writing the label.
            if (s.Location < 0f || s.Location > 1f || s.Midpoint < 0f || s.Midpoint > 1f ||
                !float.IsFinite(s.Color.R) || !float.IsFinite(s.Color.G) || !float.IsFinite(s.Color.B))
            {
                throw new ArgumentException(
                    "A color stop needs a location and midpoint in 0 to 1 and a finite color.", nameof(colors));
            }
        }

        foreach (var s in o)
        {
            if (s.Location < 0f || s.Location > 1f || s.Midpoint < 0f || s.Midpoint > 1f
                || s.Opacity < 0f || s.Opacity > 1f)
            {
                throw new ArgumentException(
                    "An opacity stop needs a location, midpoint and opacity in 0 to 1.",
                    nameof(opacities));
            }
        }

        // Smoothness is checked after the stops, so a bad stop is reported first.
        if (smoothness < 0f || smoothness > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(smoothness), "Smoothness must be between 0 and 1.");
        }

        Colors = c;
        Opacities = o;
        Smoothness = smoothness;
        LinearLight = linearLight;
    }

    /// The color stops, ordered along the line.
    public IReadOnlyList<GradientColorStop> Colors { get; }

    /// The opacity stops, ordered along the line: one to 256 of them.
    public IReadOnlyList<GradientOpacityStop> Opacities { get; }

    /// How rounded the change from one stop to the next is: zero runs the span
    /// between them on a straight ramp, one eases it halfway toward a smooth ramp.
    public float Smoothness { get; }

    /// Whether colors blend in linear light rather than through their sRGB
    /// components — the way that reads brighter where the two meet. False blends
    /// the sRGB components.
    public bool LinearLight { get; }

    /// <summary>
    /// 4096 steps give 4097 samples at 0, 1/4096, and so on up to 1, so the last sample lands
    /// exactly on 1 and Lookup can always read the entry after its index.
    /// </summary>
    internal const int TableSize = 4096;

    /// The colors along the line and the opacity beside each, as four floats per
    /// entry — red, green and blue, then the opacity — built the first time they're
    /// looked along. A race between two painters builds two equal tables, keeping
    /// one.
    internal float[] Table
    {
        get
        {
            // Volatile.Read pairs with the Volatile.Write below, so a thread that sees a non-null
            // array also sees its filled entries.
            var table = Volatile.Read(ref _table);
            if (table is null)
            {
                table = Build();
                Volatile.Write(ref _table, table);
            }

            return table;
        }
    }

    /// <summary>
    /// Builds a line such as "0:0.5:#ff0000;1:0.5:#0000ff|0:0.5:1;1:0.5:1|" followed by the
    /// smoothness text. Locations keep four decimals, midpoints two and opacities three, so
    /// gradients that differ only below that rounding share a label.
    /// </summary>
    internal string Label() =>
        string.Join(';', Colors.Select(s => string.Create(NumberFormatInfo.InvariantInfo,
            $"{s.Location:0.####}:{s.Midpoint:0.##}:#{Hex(s.Color.R)}{Hex(s.Color.G)}{Hex(s.Color.B)}")))
        + "|" + string.Join(';', Opacities.Select(s => string.Create(NumberFormatInfo.InvariantInfo,
            $"{s.Location:0.####}:{s.Midpoint:0.##}:{s.Opacity:0.###}")))
        + "|" + Layer.Num(Smoothness)
        + (LinearLight ? "|linear" : string.Empty);

    /// <summary>
    /// Clamps to 0 to 1, scales to 255 and rounds half to even, so 0.5 gives 127.5, which rounds to
    /// 128 and is written "80".
    /// </summary>
    private static string Hex(float v) => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f))
        .ToString("x2", CultureInfo.InvariantCulture);

    private float[] Build()
    {
        // Four floats per sample, so 4097 × 4 = 16388 floats.
        var t = new float[(TableSize + 1) * 4];
        for (var i = 0; i <= TableSize; ++i)
        {
            // For example, i = 1024 samples position 0.25.
            var s = (float)i / TableSize;
            var (r, g, b) = this.ColorAt(s);
            t[i * 4] = r;
            t[i * 4 + 1] = g;
            t[i * 4 + 2] = b;
            t[i * 4 + 3] = this.OpacityAt(s);
        }

        return t;
    }

    // both stacks bend the same way: `mid` says where a span reaches half its change;
    // the part before it runs the first half, the part after it the second.
    private static float Bend(float s, float mid)
    {
        // Clamping keeps both divisors below above zero, so a midpoint of 0 or 1 is read as 0.0001
        // or 0.9999.
        mid = Math.Clamp(mid, 0.0001f, 0.9999f);
        // Example with mid = 0.25: s = 0.25 gives 0.5, and s = 0.625 gives 0.5 + 0.5 × 0.375 /
        // 0.75 = 0.75. Ends 0 and 1 map to themselves.
        return s <= mid ? 0.5f * s / mid : 0.5f + 0.5f * (s - mid) / (1f - mid);
    }

    // moves a span's progress toward a smooth ramp, halfway at full smoothness
    private static float Ease(float s, float smooth) =>
        s + (0.5f * smooth * ((s * s * (3f - 2f * s)) - s));

    private (float R, float G, float B) ColorAt(float t)
    {
        var stops = this.Colors;

        // before the first stop or past the last, the nearest color holds
        if (t <= stops[0].Location)
        {
            // At or before the first stop, its color is returned unblended.
            var c = stops[0].Color;
            return (c.R, c.G, c.B);
        }

        // The loop stops at the first stop at or past t, so lower and upper enclose t; a t past
        // every stop falls through to the last color.
        for (var i = 1; i < stops.Count; ++i)
        {
            if (t > stops[i].Location)
            {
                continue;
            }

            var lower = stops[i - 1];
            var upper = stops[i];
            var span = upper.Location - lower.Location;
            // A zero span takes the upper color outright instead of dividing by zero. Example:
            // lower at 0.2, upper at 0.6 with midpoint 0.5, t = 0.4: progress is 0.5, Bend and
            // Ease both leave it at 0.5, and the result is an even mix.
            var s = span > 0f ? Ease(EffectGradient.Bend((t - lower.Location) / span, upper.Midpoint), this.Smoothness) : 1f;
            // Each endpoint is decoded, the decoded values are mixed, and the mix is encoded
            // again, so the blend runs between decoded values rather than the stored ones.
            if (this.LinearLight)
            {
                return (
                    Encode(Decode(lower.Color.R)
                        + ((Decode(upper.Color.R) - Decode(lower.Color.R)) * s)),
                    Encode(Decode(lower.Color.G)
                        + ((Decode(upper.Color.G) - Decode(lower.Color.G)) * s)),
                    Encode(Decode(lower.Color.B)
                        + ((Decode(upper.Color.B) - Decode(lower.Color.B)) * s)));
            }

            // Blends the stored sRGB values directly with the same eased progress.
            return (
                lower.Color.R + ((upper.Color.R - lower.Color.R) * s),
                lower.Color.G + ((upper.Color.G - lower.Color.G) * s),
                lower.Color.B + ((upper.Color.B - lower.Color.B) * s));
        }

        // Reached only when t lies past the last stop's location.
        var last = stops[^1].Color;
        return (last.R, last.G, last.B);
    }

    // The opacity at a position along the line: the stacked stops bent and eased
    // the same way as the colors.
    private float OpacityAt(float t)
    {
        var stops = this.Opacities;

        // before the first stop or past the last, the nearest opacity holds
        if (t <= stops[0].Location)
        {
            return stops[0].Opacity;
        }

        // Uses the same bracket search, zero-span rule and bend-then-ease progress as ColorAt,
        // with one channel instead of three.
        for (var i = 1; i < stops.Count; ++i)
        {
            if (t > stops[i].Location)
            {
                continue;
            }

            var lower = stops[i - 1];
            var upper = stops[i];
            var span = upper.Location - lower.Location;
            var s = span > 0f
                ? Ease(EffectGradient.Bend((t - lower.Location) / span, upper.Midpoint), this.Smoothness)
                : 1f;
            // Example: opacities 1 and 0 with progress 0.25 give 0.75.
            return lower.Opacity + ((upper.Opacity - lower.Opacity) * s);
        }

        // Reached only when t lies past the last opacity stop.
        return stops[^1].Opacity;
    }

    // sRGB channels decoded onto linear light and encoded back, so neighbouring
    // colors blend as light rather than as values — brighter where they meet
    private static float Decode(float v) => v <= 0.04045f
        ? v / 12.92f
        : DeterministicMath.PowF((v + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Encode inverts Decode: its 0.0031308 threshold is where 0.04045 lands after decoding, since
    /// 0.04045 / 12.92 ≈ 0.0031308.
    /// </summary>
    private static float Encode(float v) => v <= 0.0031308f
        ? v * 12.92f
        : (1.055f * DeterministicMath.PowF(v, 1f / 2.4f)) - 0.055f;
}
