/*
 * The non-pixel blocks an image carries from decoder to encoder: the ICC profile, EXIF, XMP and
 * IPTC bytes as stored in the file, and the orientation (1 to 8, 1 meaning upright). Instances do
 * not change; the With methods and Stripped return new ones. The embedded ICC profile is parsed
 * on first use; a profile that does not parse counts as none.
 */
using System.Diagnostics.CodeAnalysis;

namespace OneImage;

/// <summary>
/// Metadata stored with an image.
/// </summary>
public sealed class ImageMetadata
{
    private ColorProfile? _profile;
    private bool _profileRead;

    /// <summary>Metadata with no blocks and upright orientation.</summary>
    public static ImageMetadata Empty { get; } = new();

    /// <summary>Gets the ICC profile bytes, or empty.</summary>
    public ReadOnlyMemory<byte> IccProfile { get; init; }

    /// <summary>Gets the EXIF block (a TIFF structure, optionally after <c>Exif\0\0</c>), or empty.</summary>
    public ReadOnlyMemory<byte> Exif { get; init; }

    /// <summary>Gets the XMP packet, or empty.</summary>
    public ReadOnlyMemory<byte> Xmp { get; init; }

    /// <summary>Gets the IPTC block, or empty.</summary>
    public ReadOnlyMemory<byte> Iptc { get; init; }

    /// <summary>Gets the orientation, 1 to 8 as in EXIF; 1 means the pixels are upright.</summary>
    public int Orientation { get; init; } = 1;

    /// <summary>Gets the total size of the metadata blocks in bytes.</summary>
    public long TotalBytes => (long)IccProfile.Length + Exif.Length + Xmp.Length + Iptc.Length;

    /// <summary>Gets the embedded ICC profile, or null when there is none or it does not parse.</summary>
    public ColorProfile? EmbeddedColorProfile
    {
        get
        {
            if (!Volatile.Read(ref _profileRead))
            {
                if (!IccProfile.IsEmpty && ColorProfile.TryFromIcc(IccProfile.Span, out var profile))
                    _profile = profile;
                Volatile.Write(ref _profileRead, true);
            }
            return _profile;
        }
    }

    /// <summary>Parses the EXIF block; false when there is none or it is malformed.</summary>
    public bool TryReadExif([NotNullWhen(true)] out ExifData? exif)
    {
        exif = null;
        return !Exif.IsEmpty && ExifData.TryParse(Exif.Span, out exif) && exif is not null;
    }

    /// <summary>Returns a copy with the ICC profile replaced.</summary>
    public ImageMetadata WithIccProfile(ReadOnlyMemory<byte> iccProfile) => new()
    {
        IccProfile = iccProfile, Exif = Exif, Xmp = Xmp, Iptc = Iptc, Orientation = Orientation,
    };

    /// <summary>Returns a copy with the orientation replaced.</summary>
    public ImageMetadata WithOrientation(int orientation) => new()
    {
        IccProfile = IccProfile, Exif = Exif, Xmp = Xmp, Iptc = Iptc, Orientation = orientation,
    };

    /// <summary>Returns metadata with every block removed, keeping the ICC profile when asked.</summary>
    public ImageMetadata Stripped(bool keepIcc) =>
        keepIcc && !IccProfile.IsEmpty ? new ImageMetadata { IccProfile = IccProfile } : Empty;

    /// <summary>
    /// The EXIF block rewritten for output: its orientation and pixel size set to the given values.
    /// </summary>
    /// <exception cref="ImageFormatException">The EXIF block is malformed.</exception>
    internal ReadOnlyMemory<byte> ExifForOutput(int width, int height, int orientation) =>
        ExifWriter.Patch(Exif.Span, width, height, orientation);
}
