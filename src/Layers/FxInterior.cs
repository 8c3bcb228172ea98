/*
 * Names four interior modes for layer effects; None is the zero default.
 */
namespace OneImage.Layers;

internal enum FxInterior
{
    None,
    LayerAlpha,
    LayerColorAlpha,
    Recolor,
}
