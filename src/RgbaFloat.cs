/*
 * Holds four single-precision channels; the order R, G, B, A sets both the constructor argument
 * order and the deconstruction order.
 */
using static System.Math;

namespace OneImage;

public readonly record struct RgbaFloat(
    float R,
    float G,
    float B,
    float A) : IPixel<RgbaFloat>
{
    public static PixelFormat Format => PixelFormat.RgbaF32;
}
