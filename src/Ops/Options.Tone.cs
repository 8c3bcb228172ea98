/*
 * Option types taken by the tone and color operations of Image.
 */
namespace OneImage;

/// <summary>The color vision deficiency simulated.</summary>
public enum ColorBlindnessMode
{
    Protanopia,
    Protanomaly,
    Deuteranopia,
    Deuteranomaly,
    Tritanopia,
    Tritanomaly,
    Achromatopsia,
    Achromatomaly
}

/// <summary>The channel a tone operation applies to; a channel's value less one is its plane index.</summary>
public enum ColorChannel
{
    All,
    Red,
    Green,
    Blue,
    Alpha
}

/// <summary>How a curve passes through its points.</summary>
public enum CurveInterpolation
{
    /// <summary>Never overshoots between points.</summary>
    Monotone,
    /// <summary>Natural cubic spline.</summary>
    Natural
}

/// <summary>How posterize maps values to levels.</summary>
public enum PosterizeMode
{
    /// <summary>Rounds to the nearest level.</summary>
    Nearest,
    /// <summary>Splits the range into equal buckets.</summary>
    Buckets
}

/// <summary>The brightness/contrast formula.</summary>
public enum BrightnessContrastMode
{
    Linear,
    PhotoshopLegacy,
    PhotoshopSmooth
}

/// <summary>How histogram equalization pools its counts.</summary>
public enum HistogramEqualizationMethod
{
    /// <summary>One histogram for the whole image.</summary>
    Global,
    /// <summary>A histogram per tile, interpolated between tiles.</summary>
    AdaptiveTileInterpolation,
    /// <summary>A histogram over a window around each pixel.</summary>
    AdaptiveSlidingWindow
}
