/*
 * Names PNG chunk types as big-endian uint values of their four letters, gives the PNG signature,
 * and tests the case and letter-range rules that the PNG standard sets for type codes.
 */
using System.Buffers.Binary;

namespace OneImage;

/// <summary>
/// chunk types, read as the four character values the spec names them by (IHDR, PLTE, ...).
/// </summary>
internal static class PngChunk
{
    public const uint IHDR = 0x49484452;
    public const uint PLTE = 0x504C5445;
    public const uint IDAT = 0x49444154;
    public const uint IEND = 0x49454E44;
    public const uint tRNS = 0x74524E53;
    public const uint gAMA = 0x67414D41;
    public const uint cHRM = 0x6348524D;
    public const uint sRGB = 0x73524742;
    public const uint iCCP = 0x69434350;
    public const uint cICP = 0x63494350;
    public const uint eXIf = 0x65584966;
    public const uint iTXt = 0x69545874;
    public const uint tEXt = 0x74455874;
    public const uint acTL = 0x6163544C;
    public const uint fcTL = 0x6663544C;
    public const uint fdAT = 0x66644154;
    public static ReadOnlySpan<byte> Signature =>
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Critical chunks are the ones whose first letter is upper case.</summary>
    public static bool IsCritical(uint type) => (type & 0x20000000) == 0;

    /// <summary>Chunk type characters are A-Z or a-z; the case bits have meaning.</summary>
    public static bool IsValidType(uint type)
    {
        for (int i = 0; i < 32; i += 8)
        {
            // Takes each of the four bytes in turn, lowest first; each must be an ASCII letter.
            uint b = (type >> i) & 0xFF;
            // Accepts only 0x41 to 0x5A or 0x61 to 0x7A; for example 0x5B lies outside both ranges
            // and fails.
            if (b is < 0x41 or > 0x5A && b is < 0x61 or > 0x7A)
            {
                return false;
            }
        }

        return true;
    }
}
