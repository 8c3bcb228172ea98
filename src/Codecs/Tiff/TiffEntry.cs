/*
 * Holds one raw TIFF directory entry (tag, type, element count and undecoded value-or-offset
 * bytes) and maps each TIFF type to the byte size of one element.
 */
namespace OneImage.Codecs.Tiff;

internal readonly struct TiffEntry(int tag, int type, long count, byte[] valueField)
{
    /// <summary>Raw tag number.</summary>
    public int Tag { get; } = tag;
    public int Type { get; } = type;
    /// <summary>
    /// Counts elements, not bytes; the value spans Count × TypeSize(Type) bytes.
    /// </summary>
    public long Count { get; } = count;

    /// <summary>The raw value-or-offset cell.</summary>
    public byte[] ValueField { get; } = valueField;

    /// <summary>Byte width of one element of a TIFF type, or 0 for unknown types.</summary>
    public static int TypeSize(int type) => type switch
    {
        TiffTypes.Byte or TiffTypes.Ascii or TiffTypes.SByte or TiffTypes.Undefined => 1,
        TiffTypes.Short or TiffTypes.SShort => 2,
        TiffTypes.Long or TiffTypes.SLong or TiffTypes.Float or TiffTypes.Ifd => 4,
        TiffTypes.Long8 or TiffTypes.SLong8 or TiffTypes.Double or TiffTypes.Ifd8 or TiffTypes.Rational or TiffTypes.SRational => 8,
        _ => 0,
    };
}
