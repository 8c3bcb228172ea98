/*
 * Each pixel struct holds one pixel's channels in field order. Through the static Format member
 * that IPixel<T> requires, it reports the matching PixelFormat, and PixelLock<T> is constrained to
 * that interface. Because these are record structs, two pixels are equal when all their channels
 * are equal.
 */
namespace OneImage;

public readonly record struct Gray8(byte V) : IPixel<Gray8>
{ public static PixelFormat Format => PixelFormat.Gray8; }
public readonly record struct Gray16(ushort V) : IPixel<Gray16>
{ public static PixelFormat Format => PixelFormat.Gray16; }
public readonly record struct GrayFloat(float V) : IPixel<GrayFloat>
{ public static PixelFormat Format => PixelFormat.GrayF32; }
public readonly record struct GrayAlpha8(byte V, byte A) : IPixel<GrayAlpha8>
{ public static PixelFormat Format => PixelFormat.GrayAlpha8; }
public readonly record struct GrayAlpha16(ushort V, ushort A) : IPixel<GrayAlpha16>
{ public static PixelFormat Format => PixelFormat.GrayAlpha16; }
/// <summary>
/// Struct names count the bits of the whole pixel, so Rgb24 is 3×8 bits. Format names count bits
/// per channel, so its format is Rgb8.
/// </summary>
public readonly record struct Rgb24(byte R, byte G, byte B) : IPixel<Rgb24>
{ public static PixelFormat Format => PixelFormat.Rgb8; }
public readonly record struct Rgba32(byte R, byte G, byte B, byte A = 255) : IPixel<Rgba32>
{ public static PixelFormat Format => PixelFormat.Rgba8; }
/// <summary>
/// Rgb48 is three 16-bit channels, so its format is Rgb16.
/// </summary>
public readonly record struct Rgb48(ushort R, ushort G, ushort B) : IPixel<Rgb48>
{ public static PixelFormat Format => PixelFormat.Rgb16; }
public readonly record struct Rgba64(ushort R, ushort G, ushort B, ushort A) : IPixel<Rgba64>
{ public static PixelFormat Format => PixelFormat.Rgba16; }
