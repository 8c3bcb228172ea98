/*
 * The LZW dialects: GIF (little-endian codes), TIFF (big-endian, early change) and old TIFF.
 */
namespace OneImage.Compression;

internal enum LzwVariant
{
    Gif,
    Tiff,
    OldTiff,
}
