/*
 * Option types taken by compositing: blend modes, Porter-Duff alpha compositions, the 8-bit
 * source-over arithmetic and the mask channel.
 */
namespace OneImage;

/// <summary>How overlay colors are mixed with backdrop colors.</summary>
public enum BlendMode
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    /// <summary>Linear dodge.</summary>
    Add,
    Subtract,
    LinearBurn,
    VividLight,
    LinearLight,
    PinLight,
    HardMix,
    Divide,
    Hue,
    Saturation,
    Color,
    Luminosity
}

/// <summary>The Porter-Duff operator used to combine coverage. The order follows
/// <see cref="BlendNames"/>, which indexes its names by value.</summary>
public enum AlphaComposition
{
    SrcOver,
    Clear,
    Src,
    Dest,
    DestOver,
    SrcIn,
    DestIn,
    SrcOut,
    DestOut,
    SrcAtop,
    DestAtop,
    Xor,
    Plus
}

/// <summary>The arithmetic of 8-bit source-over.</summary>
public enum SrcOverArithmetic
{
    /// <summary>Rounds each product exactly.</summary>
    Rounded,
    /// <summary>Divides by 256 with a shift.</summary>
    Shift,
    Skia
}

/// <summary>Which channel of a mask image is applied.</summary>
public enum MaskChannel
{
    Alpha,
    Luminance
}
