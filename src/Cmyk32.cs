/*
 * Four-byte CMYK pixel, one byte per channel, exposed as Cmyk8.
 */
namespace OneImage;

// Cmyk8 pixel type. Stored C, M, Y, K.
public readonly record struct Cmyk32(byte C, byte M, byte Y, byte K) : IPixel<Cmyk32>
{
    public static PixelFormat Format => PixelFormat.Cmyk8;
}
