/*
 * Sets the LZW limits of 12-bit codes and 4096 entries and picks the starting code width: TIFF
 * always starts at 8 bits, GIF at its declared minimum code size, which must be 2 to 8.
 */
namespace OneImage.Compression;

/// <summary>
/// LZW constants and code-size rules shared by the GIF and TIFF codecs.
/// </summary>
internal static class Lzw
{
    public const int MaxCodes = 1 << 12;
    public const int MaxBits = 12;

    /// <summary>
    /// Returns the initial symbol width: eight bits for TIFF, the declared minimum code size
    /// for GIF.
    /// </summary>
    public static int RootBits(LzwVariant variant, int minCodeSize)
    {
        if (variant == LzwVariant.Tiff)
        {
            return 8;
        }
        if (minCodeSize is < 2 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(minCodeSize), "GIF LZW minimum code size must be 2 to 8.");
        }
        return minCodeSize;
    }
}
