using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// A decoder that can fill a caller-pinned buffer with a whole frame, each parallel worker opening
/// its own source stream; false means nothing was written and the caller decodes the usual way.
/// </summary>
internal interface IDirectFrameDecoder
{
    bool TryDecodeInto(Func<Stream> openSource, ImageInfo info, int frameIndex, PinnedDestination destination,
        PixelFormat destinationFormat, ConvertRowKernel? converter, int degree, ImageLimits limits,
        CancellationToken cancellationToken);
}
