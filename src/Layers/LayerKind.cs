/*
 * Four layer kinds; Pixel, the zero value, is the default.
 */
namespace OneImage.Layers;

public enum LayerKind
{
    Pixel,
    Fill,
    Adjustment,
    Group,
}
