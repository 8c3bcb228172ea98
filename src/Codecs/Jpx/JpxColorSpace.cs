/*
 * The colour space that a JP2 file's colour specification box declares.
 */
namespace OneImage.Codecs.Jpx;

internal enum JpxColorSpace
{
    Unspecified,
    Srgb,
    Gray,
    Sycc,
    Cmyk,
    CieLab,
    ESrgb,
    RommRgb,
    Icc,
}
