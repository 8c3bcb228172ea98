/*
 * Bit flags combined with |; zero, which has no name, sets no lock.
 */
namespace OneImage.Layers;

[Flags]
public enum LayerLocks
{
    TransparentPixels = 1,
    Pixels = 2,
    Position = 4,
}
