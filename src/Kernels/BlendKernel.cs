/*
 * Implements the color formulas for each blend mode and a row entry point that applies one of
 * them. Separable modes are structs whose static Blend maps a single channel pair cb, cs to a
 * result. Non-separable modes take whole RGB triples and are built from the Lum, Sat, SetSat and
 * SetLum helpers. BlendKernel.Row picks the struct for the BlendMode and passes it as a type
 * argument to the generic row routine, together with the factors for the chosen composition. It
 * then caps the output for Plus. Since the modes are structs used as generic arguments, their
 * static members are bound per type with no instance or virtual call.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Kernels;

internal readonly struct NormalBlend : ISeparableBlend
{
    /// <summary>
    /// Only NormalBlend reports true; its Blend just returns cs.
    /// </summary>
    public static bool IsNormal => true;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cs;
}
internal readonly struct MultiplyBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb * cs;
}
internal readonly struct ScreenBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb + cs - cb * cs;
}
internal readonly struct HardLightBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Multiplies by 2cs for cs up to 0.5 and screens with 2cs − 1 above that, e.g. cb 0.5, cs 0.75
    /// gives Screen(0.5, 0.5) = 0.75.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cs <= 0.5f ? cb * (2 * cs) : ScreenBlend.Blend(cb, 2 * cs - 1);
}
internal readonly struct OverlayBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Hard light with the arguments swapped, so the branch depends on cb instead of cs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => HardLightBlend.Blend(cs, cb);
}
internal readonly struct DarkenBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Min(cb, cs);
}
internal readonly struct LightenBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Max(cb, cs);
}
internal readonly struct ColorDodgeBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// cb ≤ 0 is tested first, so cb 0 with cs 1 gives 0; cs ≥ 1 then returns 1 before the division
    /// by 1 − cs can reach zero. Example: cb 0.3, cs 0.5 gives 0.3 / 0.5 = 0.6.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb <= 0 ? 0 : cs >= 1 ? 1 : Math.Min(1, cb / (1 - cs));
}
internal readonly struct ColorBurnBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Mirror of ColorDodge: cb ≥ 1 wins first, and cs ≤ 0 returns 0 before dividing by cs; cb 0.6,
    /// cs 0.5 gives 1 − 0.4 / 0.5 = 0.2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb >= 1 ? 1 : cs <= 0 ? 0 : 1 - Math.Min(1, (1 - cb) / cs);
}
internal readonly struct SoftLightBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Blend(float cb, float cs)
    {
        // For cs up to 0.5 this darkens by (1 − 2cs)·cb·(1 − cb); at cs 0.5 that term is 0 and cb
        // is returned unchanged.
        if (cs <= 0.5f) return cb - (1 - 2 * cs) * cb * (1 - cb);
        // d is a cubic up to cb 0.25 and the square root above it; both pieces give 0.5 at cb
        // 0.25, so d has no jump, and the result moves cb toward d by 2cs − 1.
        var d = cb <= 0.25f ? ((16 * cb - 12) * cb + 4) * cb : MathF.Sqrt(cb);
        return cb + (2 * cs - 1) * (d - cb);
    }
}
internal readonly struct DifferenceBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => MathF.Abs(cb - cs);
}
internal readonly struct ExclusionBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Equal inputs of 0.5 give 0.5 here, where Difference would give 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb + cs - 2 * cb * cs;
}
internal readonly struct AddBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Min(1, cb + cs);
}
internal readonly struct SubtractBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Max(0, cb - cs);
}
internal readonly struct LinearBurnBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// cb + cs − 1 floored at 0, so inputs summing to 1 or less give 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Max(0, cb + cs - 1);
}
internal readonly struct VividLightBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Color burn with 2cs for the lower half of cs and color dodge with 2cs − 1 for the upper
    /// half; at cs 0.5 the burn gives 1 − min(1, 1 − cb) = cb, so mid gray is neutral.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cs <= 0.5f ? ColorBurnBlend.Blend(cb, 2 * cs) : ColorDodgeBlend.Blend(cb, 2 * cs - 1);
}
internal readonly struct LinearLightBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// Also neutral at cs 0.5; e.g. cb 0.4, cs 0.8 gives 0.4 + 0.6 = 1.0, and anything outside [0,
    /// 1] is clamped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => Math.Clamp(cb + 2 * cs - 1, 0, 1);
}
internal readonly struct PinLightBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// The lower half of cs can only darken toward 2cs, and the upper half can only lighten toward
    /// 2cs − 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cs <= 0.5f ? Math.Min(cb, 2 * cs) : Math.Max(cb, 2 * cs - 1);
}
internal readonly struct HardMixBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// The result is only ever 0 or 1; a sum of exactly 1 gives 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cb + cs >= 1 ? 1 : 0;
}
internal readonly struct DivideBlend : ISeparableBlend
{
    public static bool IsNormal => false;
    /// <summary>
    /// cs ≤ 0 avoids the division, giving 0 when cb is also ≤ 0 and 1 otherwise; in all other cases
    /// it returns cb / cs capped at 1, e.g. cb 0.3, cs 0.6 gives 0.5.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static float Blend(float cb, float cs) => cs <= 0 ? cb <= 0 ? 0 : 1 : Math.Min(1, cb / cs);
}

/// <summary>SVG/CSS non-separable helpers, unsaturated form in <c>[0,1]</c>.</summary>
internal static class NonSeparable
{
    /// <summary>
    /// The weights sum to 1, so a gray (v, v, v) has Lum v, and adding the same d to all three
    /// channels raises Lum by exactly d.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Lum(float r, float g, float b) => 0.3f * r + 0.59f * g + 0.11f * b;

    /// <summary>
    /// Spread between the largest and smallest channel, which is 0 for any gray.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Sat(float r, float g, float b) => MathF.Max(r, MathF.Max(g, b)) - MathF.Min(r, MathF.Min(g, b));

    /// <summary>
    /// Stretches the channels so the smallest becomes 0 and the largest becomes s, keeping the
    /// middle one at the same relative place: (0.2, 0.5, 0.8) with s 0.3 uses scale 0.5 and gives
    /// (0, 0.15, 0.3). A gray input has no spread and becomes all 0.
    /// </summary>
    public static void SetSat(float r, float g, float b, float s, out float outR, out float outG, out float outB)
    {
        var max = MathF.Max(r, MathF.Max(g, b));
        var min = MathF.Min(r, MathF.Min(g, b));
        if (max > min)
        {
            var scale = s / (max - min);
            outR = (r - min) * scale;
            outG = (g - min) * scale;
            outB = (b - min) * scale;
        }
        else outR = outG = outB = 0;
    }

    /// <summary>
    /// Shifts all three channels by the Lum gap so the color takes luminosity l, then pulls the
    /// channels toward that luminosity if any of them left [0, 1].
    /// </summary>
    public static void SetLum(float r, float g, float b, float l, out float outR, out float outG, out float outB)
    {
        var d = l - Lum(r, g, b);
        r += d;
        g += d;
        b += d;
        // Recomputed after the shift; it equals l up to rounding.
        var lum = Lum(r, g, b);
        var min = MathF.Min(r, MathF.Min(g, b));
        var max = MathF.Max(r, MathF.Max(g, b));
        // Each clip scales every channel's distance from lum by the same t, which leaves Lum
        // unchanged; e.g. (1, 0, 0) with l 0.6 shifts to (1.3, 0.3, 0.3), then t = 0.4 / 0.7 gives
        // about (1, 0.43, 0.43), still with Lum 0.6.
        if (min < 0)
        {
            var t = lum / (lum - min);
            r = lum + (r - lum) * t;
            g = lum + (g - lum) * t;
            b = lum + (b - lum) * t;
        }
        if (max > 1)
        {
            var t = (1 - lum) / (max - lum);
            r = lum + (r - lum) * t;
            g = lum + (g - lum) * t;
            b = lum + (b - lum) * t;
        }
        outR = r;
        outG = g;
        outB = b;
    }
}

internal readonly struct HueBlend : INonSeparableBlend
{
    /// <summary>
    /// Source hue: the source channels take the backdrop's saturation, then the backdrop's
    /// luminosity.
    /// </summary>
    public static void Blend(float br, float bg, float bb, float sr, float sg, float sb, out float r, out float g, out float b)
    {
        NonSeparable.SetSat(sr, sg, sb, NonSeparable.Sat(br, bg, bb), out var tr, out var tg, out var tb);
        NonSeparable.SetLum(tr, tg, tb, NonSeparable.Lum(br, bg, bb), out r, out g, out b);
    }
}
internal readonly struct SaturationBlend : INonSeparableBlend
{
    /// <summary>
    /// The backdrop channels take the source's saturation, then are set back to the backdrop's
    /// luminosity.
    /// </summary>
    public static void Blend(float br, float bg, float bb, float sr, float sg, float sb, out float r, out float g, out float b)
    {
        NonSeparable.SetSat(br, bg, bb, NonSeparable.Sat(sr, sg, sb), out var tr, out var tg, out var tb);
        NonSeparable.SetLum(tr, tg, tb, NonSeparable.Lum(br, bg, bb), out r, out g, out b);
    }
}
internal readonly struct ColorBlend : INonSeparableBlend
{
    /// <summary>
    /// Keeps the source's hue and saturation and takes only the luminosity from the backdrop.
    /// </summary>
    public static void Blend(float br, float bg, float bb, float sr, float sg, float sb, out float r, out float g, out float b)
        => NonSeparable.SetLum(sr, sg, sb, NonSeparable.Lum(br, bg, bb), out r, out g, out b);
}
internal readonly struct LuminosityBlend : INonSeparableBlend
{
    /// <summary>
    /// Keeps the backdrop's hue and saturation with the source's luminosity.
    /// </summary>
    public static void Blend(float br, float bg, float bb, float sr, float sg, float sb, out float r, out float g, out float b)
        => NonSeparable.SetLum(br, bg, bb, NonSeparable.Lum(sr, sg, sb), out r, out g, out b);
}

/// <summary>Blends an interleaved color-major composite over a backdrop, using the unpremultiplied form of the reference formula.</summary>
internal static partial class BlendKernel
{
    /// <summary>
    /// An unknown mode throws before anything is written to destination; factors depends only on
    /// composition and is worked out once for the whole row.
    /// </summary>
    public static void Row(BlendMode mode, ReadOnlySpan<float> backdrop, ReadOnlySpan<float> overlay, Span<float> destination, int colors, float opacity, AlphaComposition composition)
    {
        var factors = BlendNames.Factors(composition);
        switch (mode)
        {
            case BlendMode.Normal: SeparableRow<NormalBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Multiply: SeparableRow<MultiplyBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Screen: SeparableRow<ScreenBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Overlay: SeparableRow<OverlayBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Darken: SeparableRow<DarkenBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Lighten: SeparableRow<LightenBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.ColorDodge: SeparableRow<ColorDodgeBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.ColorBurn: SeparableRow<ColorBurnBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.HardLight: SeparableRow<HardLightBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.SoftLight: SeparableRow<SoftLightBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Difference: SeparableRow<DifferenceBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Exclusion: SeparableRow<ExclusionBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Add: SeparableRow<AddBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Subtract: SeparableRow<SubtractBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.LinearBurn: SeparableRow<LinearBurnBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.VividLight: SeparableRow<VividLightBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.LinearLight: SeparableRow<LinearLightBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.PinLight: SeparableRow<PinLightBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.HardMix: SeparableRow<HardMixBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Divide: SeparableRow<DivideBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Hue: NonSeparableRow<HueBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Saturation: NonSeparableRow<SaturationBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Color: NonSeparableRow<ColorBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            case BlendMode.Luminosity: NonSeparableRow<LuminosityBlend>(backdrop, overlay, destination, colors, opacity, factors); break;
            default: throw new ArgumentOutOfRangeException(nameof(mode));
        }
        if (composition == AlphaComposition.Plus)
        {
            // Only whole pixels of colors + 1 floats are capped: with colors 3 and a length of 10,
            // the first 8 values are capped at 1 and the last 2 are left alone. Every value of
            // those pixels is capped, including the extra one, and values below 1 stay as they
            // are.
            destination = destination[..(destination.Length / (colors + 1) * (colors + 1))];
            for (var i = 0; i < destination.Length; i++) destination[i] = Math.Min(destination[i], 1);
        }
    }
}
