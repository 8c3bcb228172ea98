/*
 * Defines the layer effects a style can hold and the style that groups them. Each effect is
 * immutable: its init setters check input against fixed ranges and throw
 * ArgumentOutOfRangeException on out-of-range or NaN values. Constructors set per-kind defaults
 * through those same setters, and an object initializer can override them afterwards. Every effect
 * reports a Reach, a Footprint, an Order and whether it sits below the layer, and LayerStyle folds
 * the Reach and Footprint of its enabled effects into padding values. Describe writes a flat list
 * of prefixed key/value parameters, shared keys first and then the kind's own keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OneImage.Layers;

/// <summary>
/// Base of all effect kinds, and the internal constructor keeps new kinds inside this assembly.
/// Reach and Footprint are whole-pixel distances that LayerStyle takes the maximum of over enabled
/// effects. Order is a per-kind number that is not unique: the drop shadow and the colour overlay
/// both return 0.
/// </summary>
public abstract class LayerEffect
{
    /// <summary>
    /// Upper bounds passed to CheckRange by the Size and Distance setters of the derived kinds.
    /// </summary>
    public const float MaxSize = 250f;
    public const float MaxDistance = 30000f;

    private float _opacity = 1f;

    internal LayerEffect()
    {
    }

    public abstract string Name { get; }

    internal abstract int Reach { get; }

    internal abstract int Order { get; }

    public bool Enabled { get; init; } = true;

    public Rgba32 Color { get; init; } = new Rgba32(0, 0, 0, 255);

    public BlendMode Blend { get; init; }

    public float Opacity
    {
        get => _opacity;
        init
        {
            // The negated comparisons also reject NaN, which fails both tests, along with values
            // outside 0..1.
            if (!(value >= 0f) || !(value <= 1f))
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Opacity must be between 0 and 1.");
            }

            _opacity = value;
        }
    }

    /// <summary>
    /// Defaults to Reach. Kinds whose Reach is 0, such as the inner shadow and inner glow, override
    /// it with a nonzero value derived from their size.
    /// </summary>
    internal virtual int Footprint => Reach;

    internal virtual bool BelowLayer => false;

    /// <summary>
    /// Hook for kind-specific keys. Describe calls it last, so its keys follow the shared ones;
    /// kinds with no extra settings, such as the colour overlay, keep this empty body.
    /// </summary>
    internal virtual void DescribeKind(List<OpParameter> parameters, string prefix)
    {
    }

    /// <summary>
    /// Writes the shared keys under the given prefix, so prefix "style.0." yields "style.0.kind",
    /// "style.0.enabled" and so on. A blend mode with no name in BlendNames falls back to "normal".
    /// The colour is written as six hex digits from R, G and B only, so alpha is not described.
    /// </summary>
    internal void Describe(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "kind", Name));
        p.Add(new OpParameter(prefix + "enabled", Enabled));
        p.Add(new OpParameter(prefix + "blend", BlendNames.Name(Blend) ?? "normal"));
        p.Add(new OpParameter(prefix + "opacity", (double)Opacity));
        p.Add(new OpParameter(prefix + "color", "#"
            + Color.R.ToString("x2", CultureInfo.InvariantCulture)
            + Color.G.ToString("x2", CultureInfo.InvariantCulture)
            + Color.B.ToString("x2", CultureInfo.InvariantCulture)));
        DescribeKind(p, prefix);
    }

    /// <summary>
    /// Accepts 0..max inclusive and returns the value, so a setter can check and assign in one
    /// expression. NaN fails both comparisons and throws. The message embeds max in the invariant
    /// culture, e.g. "Size must be between 0 and 250.".
    /// </summary>
    internal static float CheckRange(float value, float max, string name)
    {
        if (!(value >= 0f) || !(value <= max))
        {
            throw new ArgumentOutOfRangeException(name, name + " must be between 0 and " + max.ToString(CultureInfo.InvariantCulture) + ".");
        }

        return value;
    }

    internal static float CheckUnit(float value, string name) => CheckRange(value, 1f, name);

    /// <summary>
    /// Rejects only NaN and infinities; any finite angle, negative or beyond 360, is stored as
    /// given.
    /// </summary>
    internal static float CheckAngle(float value, string name)
    {
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, name + " must be a finite number.");
        }

        return value;
    }

    /// <summary>
    /// Adds a contour key only for a non-null, non-linear contour, so a null contour and a linear
    /// one produce the same description.
    /// </summary>
    internal static void DescribeContour(List<OpParameter> p, string prefix, EffectContour contour)
    {
        if (contour != null && !contour.IsLinear)
        {
            p.Add(new OpParameter(prefix + "contour", contour.Label()));
        }
    }
}

/// <summary>
/// Constructor defaults are multiply blend at 0.75 opacity. Field initializers give distance 5,
/// size 5, angle 120 and spread 0 without going through the checks, and all of these are within
/// range.
/// </summary>
public sealed class DropShadowEffect : LayerEffect
{
    private readonly float _spread;
    private readonly float _distance = 5f;
    private readonly float _size = 5f;
    private readonly float _angle = 120f;

    public DropShadowEffect()
    {
        Blend = BlendMode.Multiply;
        Opacity = 0.75f;
    }

    public bool KnockedOut { get; init; } = true;

    public override string Name => "drop-shadow";

    public float Angle
    {
        get => _angle;
        init => _angle = CheckAngle(value, "Angle");
    }

    public float Distance
    {
        get => _distance;
        init => _distance = CheckRange(value, MaxDistance, "Distance");
    }

    public float Spread
    {
        get => _spread;
        init => _spread = CheckUnit(value, "Spread");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public EffectContour Contour { get; init; }

    /// <summary>
    /// Distance plus size, rounded up, plus 2. The defaults give ceil(5+5)+2 = 12; distance 2.3
    /// with size 1.5 gives ceil(3.8)+2 = 6.
    /// </summary>
    internal override int Reach => (int)Math.Ceiling((double)(_distance + _size)) + 2;

    /// <summary>
    /// One of the kinds that report below-layer, along with the outer glow and an outside stroke.
    /// </summary>
    internal override bool BelowLayer => true;

    internal override int Order => 0;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "angle", (double)_angle));
        p.Add(new OpParameter(prefix + "distance", (double)_distance));
        p.Add(new OpParameter(prefix + "spread", (double)_spread));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        p.Add(new OpParameter(prefix + "knocked-out", KnockedOut));
        DescribeContour(p, prefix, Contour);
    }
}

/// <summary>
/// Same defaults and ranges as the drop shadow, with choke in place of spread. Its Reach is 0, and
/// its distance and size feed Footprint instead.
/// </summary>
public sealed class InnerShadowEffect : LayerEffect
{
    private readonly float _choke;
    private readonly float _distance = 5f;
    private readonly float _size = 5f;
    private readonly float _angle = 120f;

    public InnerShadowEffect()
    {
        Blend = BlendMode.Multiply;
        Opacity = 0.75f;
    }

    public override string Name => "inner-shadow";

    public float Angle
    {
        get => _angle;
        init => _angle = CheckAngle(value, "Angle");
    }

    public float Distance
    {
        get => _distance;
        init => _distance = CheckRange(value, MaxDistance, "Distance");
    }

    public float Choke
    {
        get => _choke;
        init => _choke = CheckUnit(value, "Choke");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public EffectContour Contour { get; init; }

    internal override int Reach => 0;

    /// <summary>
    /// Same formula as the drop shadow's Reach, so the defaults give ceil(10)+2 = 12.
    /// </summary>
    internal override int Footprint => (int)Math.Ceiling((double)(_distance + _size)) + 2;

    internal override int Order => 5;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "angle", (double)_angle));
        p.Add(new OpParameter(prefix + "distance", (double)_distance));
        p.Add(new OpParameter(prefix + "choke", (double)_choke));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        DescribeContour(p, prefix, Contour);
    }
}

/// <summary>
/// Defaults are screen blend at 0.75 opacity with colour (255, 255, 190), size 5, range 0.5 and
/// spread 0.
/// </summary>
public sealed class OuterGlowEffect : LayerEffect
{
    private readonly float _spread;
    private readonly float _size = 5f;
    private readonly float _range = 0.5f;

    public OuterGlowEffect()
    {
        Blend = BlendMode.Screen;
        Opacity = 0.75f;
        Color = new Rgba32(255, 255, 190, 255);
    }

    public override string Name => "outer-glow";

    public float Spread
    {
        get => _spread;
        init => _spread = CheckUnit(value, "Spread");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public float Range
    {
        get => _range;
        init => _range = CheckUnit(value, "Range");
    }

    public EffectContour Contour { get; init; }

    public EffectGradient Gradient { get; init; }

    /// <summary>
    /// Only size counts, since this kind has no distance setting. Default size 5 gives ceil(5)+2 =
    /// 7, and size 0.2 gives 3.
    /// </summary>
    internal override int Reach => (int)Math.Ceiling((double)_size) + 2;

    internal override bool BelowLayer => true;

    internal override int Order => 1;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "spread", (double)_spread));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        p.Add(new OpParameter(prefix + "range", (double)_range));
        // The gradient key is omitted when no gradient is set.
        if (Gradient != null)
        {
            p.Add(new OpParameter(prefix + "gradient", Gradient.Label()));
        }

        DescribeContour(p, prefix, Contour);
    }
}

/// <summary>
/// Shares the outer glow's defaults and ranges, with choke in place of spread and a Source setting.
/// Its Reach is 0, and its size feeds Footprint.
/// </summary>
public sealed class InnerGlowEffect : LayerEffect
{
    private readonly float _choke;
    private readonly float _size = 5f;
    private readonly float _range = 0.5f;

    public InnerGlowEffect()
    {
        Blend = BlendMode.Screen;
        Opacity = 0.75f;
        Color = new Rgba32(255, 255, 190, 255);
    }

    public override string Name => "inner-glow";

    public GlowSource Source { get; init; }

    public float Choke
    {
        get => _choke;
        init => _choke = CheckUnit(value, "Choke");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public float Range
    {
        get => _range;
        init => _range = CheckUnit(value, "Range");
    }

    public EffectContour Contour { get; init; }

    public EffectGradient Gradient { get; init; }

    internal override int Reach => 0;

    /// <summary>
    /// Default size 5 gives ceil(5)+2 = 7.
    /// </summary>
    internal override int Footprint => (int)Math.Ceiling((double)_size) + 2;

    internal override int Order => 4;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        // Any Source other than Edge is written as "center".
        p.Add(new OpParameter(prefix + "source", Source == GlowSource.Edge ? "edge" : "center"));
        p.Add(new OpParameter(prefix + "choke", (double)_choke));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        p.Add(new OpParameter(prefix + "range", (double)_range));
        if (Gradient != null)
        {
            p.Add(new OpParameter(prefix + "gradient", Gradient.Label()));
        }

        DescribeContour(p, prefix, Contour);
    }
}

/// <summary>
/// Has no constructor, so it keeps the base defaults of black, the default blend and opacity 1;
/// size defaults to 3. The gradient and pattern fills are optional, and each writes its own keys
/// only when set.
/// </summary>
public sealed class StrokeEffect : LayerEffect
{
    private readonly float _size = 3f;

    public StrokePosition Position { get; init; }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public EffectGradientFill Gradient { get; init; }

    public EffectPatternFill PatternFill { get; init; }

    public override string Name => "stroke";

    internal override int Reach
    {
        get
        {
            // An inside stroke adds no reach. A centred stroke reaches half its size and an
            // outside one its full size, each rounded up plus 2. With the default size 3, centre
            // gives ceil(1.5)+2 = 4 and outside gives 5.
            if (Position != StrokePosition.Inside)
            {
                return (int)Math.Ceiling((double)(Position == StrokePosition.Center ? _size / 2f : _size)) + 2;
            }

            return 0;
        }
    }

    /// <summary>
    /// Uses the full size whatever the position, so size 3 gives 5.
    /// </summary>
    internal override int Footprint => (int)Math.Ceiling((double)_size) + 2;

    /// <summary>
    /// Only an outside stroke reports below-layer.
    /// </summary>
    internal override bool BelowLayer => Position == StrokePosition.Outside;

    internal override int Order => 7;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        // Inside and Center get their own names; any other value is written as "outside".
        p.Add(new OpParameter(prefix + "position", Position switch
        {
            StrokePosition.Inside => "inside",
            StrokePosition.Center => "center",
            _ => "outside",
        }));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        Gradient?.Describe(p, prefix);
        PatternFill?.Describe(p, prefix);
    }
}

/// <summary>
/// Only the base settings apply: there is no constructor and there are no extra keys. Reach and
/// Footprint are 0, and Order is the same as the drop shadow's.
/// </summary>
public sealed class ColorOverlayEffect : LayerEffect
{
    public override string Name => "color-overlay";

    internal override int Reach => 0;

    internal override int Order => 0;
}

/// <summary>
/// Defaults are multiply blend at 0.5 opacity, distance 11, size 14, angle 19 and inverted. Reach,
/// and so Footprint, is 0 whatever the distance and size.
/// </summary>
public sealed class SatinEffect : LayerEffect
{
    private readonly float _distance = 11f;
    private readonly float _size = 14f;
    private readonly float _angle = 19f;

    public SatinEffect()
    {
        Blend = BlendMode.Multiply;
        Opacity = 0.5f;
    }

    public bool Inverted { get; init; } = true;

    public override string Name => "satin";

    public float Angle
    {
        get => _angle;
        init => _angle = CheckAngle(value, "Angle");
    }

    public float Distance
    {
        get => _distance;
        init => _distance = CheckRange(value, MaxDistance, "Distance");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public EffectContour Contour { get; init; }

    internal override int Reach => 0;

    internal override int Order => 3;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "angle", (double)_angle));
        p.Add(new OpParameter(prefix + "distance", (double)_distance));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        p.Add(new OpParameter(prefix + "inverted", Inverted));
        DescribeContour(p, prefix, Contour);
    }
}

/// <summary>
/// Holds up to MaxEffects effects and computes the padding values from the enabled ones once, at
/// construction. Because the effects are immutable, these values stay matched to Effects.
/// </summary>
public sealed class LayerStyle
{
    public const int MaxEffects = 64;

    public LayerStyle(IEnumerable<LayerEffect> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        // ToArray copies the sequence and enumerates it once, so later changes to the caller's
        // collection do not reach Effects or the computed values.
        LayerEffect[] list = effects.ToArray();
        // Throws when there are more than 64 effects or any null; an empty sequence is allowed and
        // gives Reach, Footprint and DirtyReach of 0.
        if (list.Length > MaxEffects || list.Any(e => e == null))
        {
            throw new ArgumentException($"A style holds at most {MaxEffects} effects and none may be null.", nameof(effects));
        }

        Effects = list;
        int reach = 0;
        int footprint = 0;
        foreach (LayerEffect effect in list)
        {
            // Disabled effects are skipped. For example, a default inner shadow (Reach 0,
            // Footprint 12) with a centred size-3 stroke (Reach 4, Footprint 5) gives Reach 4,
            // Footprint 12 and DirtyReach 12.
            if (effect.Enabled)
            {
                reach = Math.Max(reach, effect.Reach);
                footprint = Math.Max(footprint, effect.Footprint);
            }
        }

        Reach = reach;
        Footprint = footprint;
        // The larger of the two maxima, so it covers both.
        DirtyReach = Math.Max(reach, footprint);
    }

    public IReadOnlyList<LayerEffect> Effects { get; }

    public bool ShapeFromMask { get; init; }

    public ImageRect? AlignBox { get; init; }

    internal int Reach { get; }

    internal int Footprint { get; }

    internal int DirtyReach { get; }

    /// <summary>
    /// True when at least one effect is enabled; false for an empty style or one whose effects are
    /// all disabled.
    /// </summary>
    internal bool Any
    {
        get
        {
            foreach (LayerEffect effect in Effects)
            {
                if (effect.Enabled)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Writes the count and the shape-from-mask flag, then each effect under "style.&lt;index&gt;."
    /// with an invariant-culture index, e.g. "style.0.kind" and "style.1.kind". Disabled effects
    /// are described too, and their enabled key shows the state.
    /// </summary>
    internal void Describe(List<OpParameter> parameters)
    {
        parameters.Add(new OpParameter("style.count", (long)Effects.Count));
        parameters.Add(new OpParameter("style.shape-from-mask", ShapeFromMask));
        for (int i = 0; i < Effects.Count; i++)
        {
            Effects[i].Describe(parameters, "style." + i.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }
}

/// <summary>
/// Fill is required, so an object initializer must set it; all of this kind's own keys come from
/// the fill's Describe under the effect's prefix.
/// </summary>
public sealed class GradientOverlayEffect : LayerEffect
{
    public required EffectGradientFill Fill { get; init; }

    public override string Name => "gradient-overlay";

    internal override int Reach => 0;

    internal override int Order => 1;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        Fill.Describe(p, prefix);
    }
}

/// <summary>
/// Same shape as the gradient overlay but with a pattern fill, and Order 2.
/// </summary>
public sealed class PatternOverlayEffect : LayerEffect
{
    public required EffectPatternFill Fill { get; init; }

    public override string Name => "pattern-overlay";

    internal override int Reach => 0;

    internal override int Order => 2;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        Fill.Describe(p, prefix);
    }
}

/// <summary>
/// Adds a highlight and a shadow, each with its own blend, colour and opacity, on top of the base
/// settings. Defaults are normal blend at opacity 1, depth 1, size 5, soften 0, angle 120 and
/// altitude 30. The highlight defaults to white with screen blend at 0.75, and the shadow to black
/// with multiply blend at 0.75.
/// </summary>
public sealed class BevelEmbossEffect : LayerEffect
{
    public const float MaxDepth = 10f;
    public const float MaxSoften = 16f;

    private readonly float _soften;
    private readonly float _depth = 1f;
    private readonly float _size = 5f;
    private readonly float _angle = 120f;
    private readonly float _altitude = 30f;
    private readonly float _highlightOpacity = 0.75f;
    private readonly float _shadowOpacity = 0.75f;

    public BevelEmbossEffect()
    {
        Blend = BlendMode.Normal;
        Opacity = 1f;
    }

    public bool Up { get; init; } = true;

    public BlendMode HighlightBlend { get; init; } = BlendMode.Screen;

    public Rgba32 HighlightColor { get; init; } = new Rgba32(255, 255, 255, 255);

    public BlendMode ShadowBlend { get; init; } = BlendMode.Multiply;

    public Rgba32 ShadowColor { get; init; } = new Rgba32(0, 0, 0, 255);

    public override string Name => "bevel-emboss";

    public BevelStyle Style { get; init; }

    public BevelTechnique Technique { get; init; }

    public float Depth
    {
        get => _depth;
        init => _depth = CheckRange(value, MaxDepth, "Depth");
    }

    public float Size
    {
        get => _size;
        init => _size = CheckRange(value, MaxSize, "Size");
    }

    public float Soften
    {
        get => _soften;
        init => _soften = CheckRange(value, MaxSoften, "Soften");
    }

    public float Angle
    {
        get => _angle;
        init => _angle = CheckAngle(value, "Angle");
    }

    public float Altitude
    {
        get => _altitude;
        // Altitude accepts 0 to 90 inclusive.
        init => _altitude = CheckRange(value, 90f, "Altitude");
    }

    public float HighlightOpacity
    {
        get => _highlightOpacity;
        init => _highlightOpacity = CheckUnit(value, "HighlightOpacity");
    }

    public float ShadowOpacity
    {
        get => _shadowOpacity;
        init => _shadowOpacity = CheckUnit(value, "ShadowOpacity");
    }

    public EffectContour GlossContour { get; init; }

    /// <summary>
    /// Size plus soften, rounded up, plus 3. The defaults give ceil(5)+3 = 8; size 10 with soften
    /// 2.5 gives ceil(12.5)+3 = 16.
    /// </summary>
    internal override int Reach => (int)Math.Ceiling((double)(_size + _soften)) + 3;

    internal override int Order => 6;

    internal override void DescribeKind(List<OpParameter> p, string prefix)
    {
        // Any style not listed is written as "inner-bevel", and any technique other than the two
        // chisels is written as "smooth".
        p.Add(new OpParameter(prefix + "style", Style switch
        {
            BevelStyle.OuterBevel => "outer-bevel",
            BevelStyle.Emboss => "emboss",
            BevelStyle.PillowEmboss => "pillow-emboss",
            BevelStyle.StrokeEmboss => "stroke-emboss",
            _ => "inner-bevel",
        }));
        p.Add(new OpParameter(prefix + "technique", Technique switch
        {
            BevelTechnique.ChiselHard => "chisel-hard",
            BevelTechnique.ChiselSoft => "chisel-soft",
            _ => "smooth",
        }));
        p.Add(new OpParameter(prefix + "depth", (double)_depth));
        p.Add(new OpParameter(prefix + "direction", Up ? "up" : "down"));
        p.Add(new OpParameter(prefix + "size", (double)_size));
        p.Add(new OpParameter(prefix + "soften", (double)_soften));
        p.Add(new OpParameter(prefix + "angle", (double)_angle));
        p.Add(new OpParameter(prefix + "altitude", (double)_altitude));
        // Each blend name falls back to that side's default name when BlendNames has none.
        p.Add(new OpParameter(prefix + "highlight-blend", BlendNames.Name(HighlightBlend) ?? "screen"));
        p.Add(new OpParameter(prefix + "highlight-color", Hex(HighlightColor)));
        p.Add(new OpParameter(prefix + "highlight-opacity", (double)_highlightOpacity));
        p.Add(new OpParameter(prefix + "shadow-blend", BlendNames.Name(ShadowBlend) ?? "multiply"));
        p.Add(new OpParameter(prefix + "shadow-color", Hex(ShadowColor)));
        p.Add(new OpParameter(prefix + "shadow-opacity", (double)_shadowOpacity));
        // The gloss prefix makes the key "gloss-contour", which is separate from the plain
        // "contour" key that other kinds use.
        DescribeContour(p, prefix + "gloss-", GlossContour);
    }

    /// <summary>
    /// Same lowercase six-digit RGB form as the base colour key, with alpha dropped.
    /// </summary>
    private static string Hex(Rgba32 c)
    {
        return "#"
            + c.R.ToString("x2", CultureInfo.InvariantCulture)
            + c.G.ToString("x2", CultureInfo.InvariantCulture)
            + c.B.ToString("x2", CultureInfo.InvariantCulture);
    }
}
