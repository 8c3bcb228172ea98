/*
 * Two glow sources, Center and Edge; Center is the zero default.
 */
namespace OneImage.Layers;

public enum GlowSource
{
    Center,
    Edge,
}
