/*
 * Option types taken by quantizing and dithering.
 */
namespace OneImage;

/// <summary>How colors are spread over the palette.</summary>
public enum Dither
{
    None,
    FloydSteinberg,
    Atkinson,
    Burkes,
    JarvisJudiceNinke,
    Sierra2,
    Sierra3,
    SierraLite,
    StevensonArce,
    Stucki,
    /// <summary>Ordered dithering with the 8x8 Bayer matrix.</summary>
    Ordered,
    Bayer2x2,
    Ordered3x3,
    Bayer4x4,
    Bayer8x8,
    Bayer16x16
}

/// <summary>How alpha is treated when quantizing.</summary>
public enum QuantizeAlpha
{
    /// <summary>Pixels below the threshold become transparent, the rest opaque.</summary>
    Binary,
    /// <summary>Alpha is quantized with the colors.</summary>
    Full,
    Zero,
    Preserve,
    FoldIntoColors
}

/// <summary>The palette builder.</summary>
public enum Quantizer
{
    Wu,
    Octree,
    WebSafe,
    Werner
}
