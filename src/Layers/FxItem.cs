/*
 * Resolves the blend, color, opacity and clipping for one drawn part of a layer effect.
 * Bevel-emboss effects split each of these into a highlight and a shadow, chosen by Sub.
 */
namespace OneImage.Layers;

/// A span to draw over a layer: an effect, which of its parts, and for a bevel
/// emboss which shading of the double — Sub zero for the highlight, one for the
/// shadow, since the shading draws the span twice.
internal readonly record struct FxItem(LayerEffect Effect, FxPart Part, int Sub = 0)
{
    /// <summary>
    /// For a bevel, Sub 0 picks the highlight, and any other value picks the shadow.
    /// </summary>
    public BlendMode Blend => this.Effect as BevelEmbossEffect is { } b
        ? this.Sub == 0 ? b.HighlightBlend : b.ShadowBlend
        : this.Effect.Blend;

    public Rgba32 Color => this.Effect as BevelEmbossEffect is { } b
        ? this.Sub == 0 ? b.HighlightColor : b.ShadowColor
        : this.Effect.Color;

    /// <summary>
    /// A bevel's opacity is the product of the two, so an effect at 0.8 with a shadow at 0.5 draws
    /// at 0.4.
    /// </summary>
    public float Opacity => this.Effect as BevelEmbossEffect is { } b
        ? this.Effect.Opacity * (this.Sub == 0 ? b.HighlightOpacity : b.ShadowOpacity)
        : this.Effect.Opacity;

    /// Which of the layer's own channels the part is clipped by; None draws it
    /// beneath the layer — an effect set below it, the outer half of a centered
    /// stroke, or a bevel's outer half.
    public FxInterior Interior => this.Effect is BevelEmbossEffect
        ? this.Part == FxPart.OutsideHalf ? FxInterior.None : FxInterior.LayerColorAlpha
        : this.Effect.BelowLayer
            || (this.Effect is StrokeEffect st && st.Position == StrokePosition.Center
                && this.Part == FxPart.OutsideHalf)
            ? FxInterior.None
            : this.Effect is ColorOverlayEffect or GradientOverlayEffect or PatternOverlayEffect
                ? FxInterior.LayerAlpha
                : FxInterior.LayerColorAlpha;

    /// <summary>
    /// True exactly when Interior gives None: a bevel's outer half, an effect set below the layer,
    /// or a centered stroke's outer half.
    /// </summary>
    public bool Below => this.Interior == FxInterior.None;
}
