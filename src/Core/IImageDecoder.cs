/*
 * Reads one image format in two stages: ReadInfo parses the headers into an ImageInfo, which may
 * carry the decoder's own parse state, and DecodeFrame later writes the rows of one frame, or of a
 * region of it, into a row sink.
 */
namespace OneImage;

/// <summary>
/// Decodes one image format.
/// </summary>
public interface IImageDecoder
{
    /// <summary>What the decoder can do beyond decoding whole frames in order.</summary>
    DecoderCapabilities Capabilities { get; }

    /// <summary>Reads size, pixel format, frames and metadata without decoding samples.</summary>
    ImageInfo ReadInfo(Stream source, ImageLimits limits);

    /// <summary>Decodes the requested region of frame <paramref name="frameIndex"/> into <paramref name="sink"/>.</summary>
    internal void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken);
}
