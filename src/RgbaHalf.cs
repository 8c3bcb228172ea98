/*
 * Holds four half-precision channels per pixel; because Format is static, generic code can read
 * the layout from the type alone, without an instance.
 */
using System;

namespace OneImage;

public readonly record struct RgbaHalf(
    Half R,
    Half G,
    Half B,
    Half A) : IPixel<RgbaHalf>
{
    public static PixelFormat Format => PixelFormat.RgbaF16;
}
