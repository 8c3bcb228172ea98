/*
 * Copies a rectangle of a frame into a caller's buffer of pixels, converting to the buffer's
 * pixel type; a streaming source may serve it from a resident whole-frame plane.
 */
using OneImage.Kernels;

namespace OneImage;

public sealed partial class ImageFrame
{
    /// <summary>
    /// Renders <paramref name="rect"/> into <paramref name="destination"/> as packed rows of
    /// <typeparamref name="T"/>; with <paramref name="useRegionCache"/> a streaming frame may keep
    /// a decoded plane resident so that later reads need no second decode.
    /// </summary>
    public void CopyPixelsTo<T>(Span<T> destination, ImageRect rect, bool useRegionCache, int maxDegree = 0,
        CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T>
    {
        var bytes = SpanCast.AsBytes(destination);
        var context = RenderContext.Create(maxDegree, cancellationToken);
        if (useRegionCache && !rect.IsEmpty && rect.IsInside(Width, Height)
            && bytes.Length >= (long)rect.Width * rect.Height * T.Format.BytesPerPixel
            && Planes.TryRead(T.Format, rect, bytes, context))
            return;
        Render.ReadRegion(Node, rect, bytes, 0, T.Format, context);
    }
}
