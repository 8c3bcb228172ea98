/*
 * The effects of one layer's style as captured for a snapshot: the enabled effects split into
 * the spans drawn below the layer and those drawn above it, each lane in the effects' Order and,
 * among equal orders, in the style's order. A centered stroke and a bevel reaching outside the
 * layer give a span in each lane; a bevel gives each span twice, highlight then shadow.
 */
namespace OneImage.Layers;

internal sealed class FxPlan
{
    private FxPlan(FxItem[] below, FxItem[] above, float opacity, float fillOpacity, LayerStyle style)
    {
        Below = below;
        Above = above;
        Opacity = opacity;
        FillOpacity = fillOpacity;
        ShapeFromMask = style.ShapeFromMask;
        Reach = style.Reach;
        AlignBox = style.AlignBox;
    }

    /// <summary>Spans drawn under the layer's content, bottom first.</summary>
    public FxItem[] Below { get; }

    /// <summary>Spans drawn over the layer's content, bottom first.</summary>
    public FxItem[] Above { get; }

    /// <summary>The layer's own opacity, which the effects are weighted by.</summary>
    public float Opacity { get; }

    /// <summary>The layer's fill opacity, which fades its content but not its effects.</summary>
    public float FillOpacity { get; }

    public bool ShapeFromMask { get; }

    /// <summary>How far past the layer's bounds the effects draw.</summary>
    public int Reach { get; }

    public ImageRect? AlignBox { get; }

    /// <summary>The plan for a style, or <c>null</c> when no effect of it is enabled.</summary>
    public static FxPlan? Create(LayerStyle? style, float opacity, float fillOpacity)
    {
        if (style is null || !style.Any) return null;
        var items = new List<FxItem>();
        // OrderBy is a stable sort, so effects of equal order keep the style's order.
        foreach (var effect in style.Effects.Where(e => e.Enabled).OrderBy(e => e.Order))
        {
            switch (effect)
            {
                case BevelEmbossEffect bevel:
                    // An outer bevel shades only outside the layer, an emboss or a pillow emboss on
                    // both sides of its edge, and the other styles only inside.
                    for (int sub = 0; sub < 2; sub++)
                    {
                        if (bevel.Style != BevelStyle.OuterBevel) items.Add(new FxItem(bevel, FxPart.Whole, sub));
                        if (bevel.Style is BevelStyle.OuterBevel or BevelStyle.Emboss or BevelStyle.PillowEmboss)
                            items.Add(new FxItem(bevel, FxPart.OutsideHalf, sub));
                    }
                    break;
                case StrokeEffect { Position: StrokePosition.Center } stroke:
                    items.Add(new FxItem(stroke, FxPart.OutsideHalf));
                    items.Add(new FxItem(stroke, FxPart.Whole));
                    break;
                default:
                    items.Add(new FxItem(effect, FxPart.Whole));
                    break;
            }
        }
        return new FxPlan(
            items.Where(i => i.Below).ToArray(), items.Where(i => !i.Below).ToArray(),
            opacity, fillOpacity, style);
    }
}
