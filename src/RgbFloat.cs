/*
 * Holds three single-precision channels with no alpha; Format belongs to the type, so it is the
 * same for every value.
 */
using static System.Math;

namespace OneImage;

public readonly record struct RgbFloat(
    float R,
    float G,
    float B) : IPixel<RgbFloat>
{
    public static PixelFormat Format => PixelFormat.RgbF32;
}
