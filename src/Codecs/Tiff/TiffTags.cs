/*
 * Names the TIFF tag numbers the codec reads and writes: the baseline and extension fields from
 * TIFF 6.0, the XMP, IPTC and ICC blob tags, and the Exif, GPS and Interoperability directory
 * pointers from Exif.
 */
namespace OneImage.Codecs.Tiff;

internal static class TiffTags
{
    public const int ImageWidth = 256;
    public const int ImageLength = 257;
    public const int BitsPerSample = 258;
    public const int Compression = 259;
    public const int Photometric = 262;
    public const int ImageDescription = 270;
    public const int Make = 271;
    public const int Model = 272;
    public const int StripOffsets = 273;
    public const int Orientation = 274;
    public const int SamplesPerPixel = 277;
    public const int RowsPerStrip = 278;
    public const int StripByteCounts = 279;
    public const int PlanarConfiguration = 284;
    public const int PageNumber = 297;
    public const int Software = 305;
    public const int DateTime = 306;
    public const int Artist = 315;
    public const int Predictor = 317;
    public const int ExtraSamples = 338;
    public const int SampleFormat = 339;
    /// <summary>XMP packet (XMLPacket), stored as BYTE.</summary>
    public const int Xmp = 700;
    public const int Copyright = 33432;
    /// <summary>IPTC-NAA record, stored as LONG or BYTE.</summary>
    public const int Iptc = 33723;
    public const int ExifIfd = 34665;
    /// <summary>ICC profile (InterColorProfile), stored as UNDEFINED.</summary>
    public const int IccProfile = 34675;
    public const int GpsIfd = 34853;
    public const int InteropIfd = 40965;
}
