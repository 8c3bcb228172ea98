/*
 * Marks which span of an effect an FxPlan item draws: whole or outside half.
 */
namespace OneImage.Layers;

internal enum FxPart
{
    Whole,
    OutsideHalf,
}
