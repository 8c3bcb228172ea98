/*
 * The colour model of a pixel layout. PixelFormat accepts the four values below (0 to 3).
 */
namespace OneImage;

/// <summary>
/// Colour model of a raster's colour channels.
/// </summary>
public enum ColorModel : byte
{
    /// <summary>One gray channel.</summary>
    Gray,
    /// <summary>Red, green and blue.</summary>
    Rgb,
    /// <summary>Cyan, magenta, yellow and black.</summary>
    Cmyk,
    /// <summary>CIE L*a*b*.</summary>
    Lab,
}
