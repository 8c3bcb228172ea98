/*
 * Validates the fill options against the target pixel format and packs them into an immutable
 * settings value, with a fixed tolerance and a transform that defaults to the identity. Invalid
 * enums, opacity, transforms, color models and alpha-removing compositions throw before any tile
 * is touched.
 */
namespace OneImage.Drawing;

/// <summary>
/// Sampling, compositing and transform settings of a fill, checked once before
/// any tile work starts.
/// </summary>
internal readonly record struct FillSettings(
    bool Antialias, IntersectionRule Rule, float Opacity,
    BlendMode Blend, AlphaComposition Composition, bool Linear,
    System.Numerics.Matrix3x2 Transform, float Tolerance,
    Path? Clip = null, IntersectionRule ClipRule = IntersectionRule.NonZero,
    SrcOverArithmetic Arithmetic = SrcOverArithmetic.Rounded)
{
    public static FillSettings Check(
        bool antialias, IntersectionRule rule, float opacity,
        BlendMode blend, AlphaComposition composition, bool linear,
        System.Numerics.Matrix3x2? transform, PixelFormat format,
        Path? clip = null, IntersectionRule clipRule = IntersectionRule.NonZero,
        SrcOverArithmetic arithmetic = SrcOverArithmetic.Rounded)
    {
        if (!SrcOverArithmeticNames.IsDefined(arithmetic))
            throw new ArgumentOutOfRangeException(nameof(arithmetic));
        // The negated range test also rejects NaN, because both comparisons are false for it; 1.5
        // and NaN both throw here.
        if (!(opacity >= 0f && opacity <= 1f))
            throw new ArgumentOutOfRangeException(nameof(opacity),
                "Opacity must be between 0 and 1.");
        if (rule is not (IntersectionRule.NonZero or IntersectionRule.EvenOdd))
            throw new ArgumentOutOfRangeException(nameof(rule));
        if (clipRule is not (IntersectionRule.NonZero or IntersectionRule.EvenOdd))
            throw new ArgumentOutOfRangeException(nameof(clipRule));
        if (!BlendNames.IsDefined(blend)) throw new ArgumentOutOfRangeException(nameof(blend));
        if (!BlendNames.IsDefined(composition))
            throw new ArgumentOutOfRangeException(nameof(composition));
        // A null transform becomes the identity, so the settings built here always carry a matrix.
        var m = transform ?? System.Numerics.Matrix3x2.Identity;
        // One sum tests all six entries: any NaN or infinite entry makes the sum non-finite.
        if (!float.IsFinite(m.M11 + m.M12 + m.M21 + m.M22 + m.M31 + m.M32))
            throw new ArgumentOutOfRangeException(nameof(transform),
                "The transform must be finite.");
        if (format.Model is not (ColorModel.Rgb or ColorModel.Gray))
            throw new ImageOperationException(
                "Drawing works on RGB and gray images; convert CMYK and Lab first.");
        // Images without alpha may only use compositions that keep an opaque backdrop opaque.
        if (!format.HasAlpha && !BlendNames.KeepsOpaqueBackdropOpaque(composition))
            throw new ImageOperationException(
                $"Composition {composition} would make an image without alpha " +
                "transparent; add an alpha channel first.");
        return new(antialias, rule, opacity, blend, composition, linear, m, 0.1f,
            clip, clipRule, arithmetic);
    }
}
