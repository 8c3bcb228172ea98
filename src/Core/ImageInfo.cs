/*
 * What a decoder reports from the headers alone: the format, one FrameInfo per frame, the loop
 * count and the metadata. DecoderState keeps the decoder's own parse so that DecodeFrame does not
 * read the headers again.
 */
namespace OneImage;

/// <summary>
/// Header information about an encoded image.
/// </summary>
public sealed class ImageInfo
{
    /// <summary>
    /// Stores each argument as given.
    /// </summary>
    internal ImageInfo(IImageFormat format, IReadOnlyList<FrameInfo> frames, int loopCount,
        ImageMetadata metadata, object? decoderState)
    {
        Format = format;
        Frames = frames;
        LoopCount = loopCount;
        Metadata = metadata;
        DecoderState = decoderState;
    }

    /// <summary>Gets the format the image is stored in.</summary>
    public IImageFormat Format { get; }

    /// <summary>Gets the frames, in file order.</summary>
    public IReadOnlyList<FrameInfo> Frames { get; }

    /// <summary>Gets the repeat count for animations; 0 means loop forever.</summary>
    public int LoopCount { get; }

    /// <summary>Gets the metadata stored with the image.</summary>
    public ImageMetadata Metadata { get; }

    /// <summary>Gets the decoder's own parse of the headers, or null.</summary>
    internal object? DecoderState { get; }
}
