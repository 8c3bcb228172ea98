/*
 * Option types taken by the filter, edge and resampling operations of Image.
 */
namespace OneImage;

/// <summary>How samples outside the image are read by filters, resampling and padding.</summary>
public enum EdgeMode
{
    /// <summary>Repeats the nearest edge pixel.</summary>
    Clamp,
    /// <summary>Tiles the image.</summary>
    Wrap,
    /// <summary>Reflects the image at its edges.</summary>
    Mirror,
    /// <summary>Reads a constant color (transparent unless a background is given).</summary>
    Constant
}

/// <summary>The kernel used when resampling.</summary>
public enum ResamplingFilter
{
    /// <summary>Lets the operation choose.</summary>
    Auto,
    Nearest,
    Box,
    Bilinear,
    Hermite,
    CatmullRom,
    Mitchell,
    Robidoux,
    RobidouxSharp,
    Spline,
    Welch,
    Lanczos2,
    Lanczos3,
    Lanczos5,
    Lanczos8
}

/// <summary>The kernel set used by edge detection.</summary>
public enum EdgeDetector
{
    Sobel,
    Prewitt,
    Scharr,
    RobertsCross,
    Kayyali,
    Laplacian3x3,
    Laplacian5x5,
    LaplacianOfGaussian,
    Kirsch,
    Robinson
}

/// <summary>How the responses of an edge detector's kernels are combined.</summary>
internal enum EdgeCombine
{
    /// <summary>One kernel; its response is used as is.</summary>
    Single,
    /// <summary>Square root of the sum of squared responses.</summary>
    Magnitude,
    /// <summary>The largest response.</summary>
    Max
}
