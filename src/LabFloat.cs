/*
 * Three-float Lab pixel, exposed to generic pixel code as PixelFormat.LabF32.
 */
namespace OneImage;

// LabF32 pixel type. Engine color carriers are single-precision end to end.
public readonly record struct LabFloat(float L, float A, float B) : IPixel<LabFloat>
{
    public static PixelFormat Format => PixelFormat.LabF32;
}
