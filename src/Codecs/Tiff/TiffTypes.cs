/*
 * Names the TIFF field type codes: the twelve TIFF 6.0 types, IFD from the Exif/TIFF extensions,
 * and the 64-bit LONG8, SLONG8 and IFD8 types that only BigTIFF uses.
 */
namespace OneImage.Codecs.Tiff;

internal static class TiffTypes
{
    public const int Byte = 1;
    public const int Ascii = 2;
    public const int Short = 3;
    public const int Long = 4;
    /// <summary>Two LONGs: numerator, then denominator.</summary>
    public const int Rational = 5;
    public const int SByte = 6;
    public const int Undefined = 7;
    public const int SShort = 8;
    public const int SLong = 9;
    public const int SRational = 10;
    public const int Float = 11;
    public const int Double = 12;
    /// <summary>A 32-bit offset to a sub-directory.</summary>
    public const int Ifd = 13;
    public const int Long8 = 16;
    public const int SLong8 = 17;
    /// <summary>A 64-bit offset to a sub-directory.</summary>
    public const int Ifd8 = 18;
}
