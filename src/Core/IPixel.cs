/*
 * Implemented by every pixel struct: it reports the PixelFormat whose layout matches its fields.
 */
namespace OneImage;

/// <summary>
/// A pixel struct of one known layout.
/// </summary>
public interface IPixel<TSelf> where TSelf : unmanaged, IPixel<TSelf>
{
    /// <summary>The pixel format matching this struct's field layout.</summary>
    static abstract PixelFormat Format { get; }
}
