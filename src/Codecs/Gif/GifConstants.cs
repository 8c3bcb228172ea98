/*
 * Block introducers and extension labels of the GIF stream, shared by the decoder and encoder.
 */
namespace OneImage.Codecs.Gif;

internal static class GifConstants
{
  public const byte Extension = 0x21;
  public const byte ImageSeparator = 0x2C;
  public const byte Trailer = 0x3B;
  public const byte ControlLabel = 0xF9;
  public const byte ApplicationLabel = 0xFF;
}
