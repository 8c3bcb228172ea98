/*
 * The storage type of one channel sample. PixelFormat accepts the four values below (0 to 3).
 */
namespace OneImage;

/// <summary>
/// Width and kind of one channel sample.
/// </summary>
public enum SampleType : byte
{
    /// <summary>Unsigned 8-bit integer.</summary>
    U8,
    /// <summary>Unsigned 16-bit integer.</summary>
    U16,
    /// <summary>IEEE half-precision float.</summary>
    F16,
    /// <summary>IEEE single-precision float.</summary>
    F32,
}
