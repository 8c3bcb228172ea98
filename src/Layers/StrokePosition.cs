/*
 * Three stroke positions; FxPlan splits a Center stroke into two spans.
 */
namespace OneImage.Layers;

public enum StrokePosition
{
    Outside,
    Inside,
    Center,
}
