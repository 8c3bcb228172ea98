/*
 * Bundles the frame readers, loop count, metadata, options and limits that an encoder receives for
 * one write; the constructor is internal, so code outside the library only reads it.
 */
namespace OneImage;

/// <summary>Everything an encoder needs to write one image.</summary>
public sealed class ImageEncodeRequest
{
    /// <summary>
    /// Stores each argument as given, without validating or copying it.
    /// </summary>
    internal ImageEncodeRequest(IReadOnlyList<ImageFrameReader> frames, int loopCount,
        ImageMetadata metadata, ImageEncoderOptions? options, ImageLimits limits)
    {
        Frames = frames;
        LoopCount = loopCount;
        Metadata = metadata;
        Options = options;
        Limits = limits;
    }

    /// <summary>
    /// Gets the frames to write, in order. Each row iterator reads one decoded frame in the format
    /// the encoder asked for when the request was created.
    /// </summary>
    public IReadOnlyList<ImageFrameReader> Frames { get; }

    /// <summary>Gets the repeat count for animated files; 0 means loop forever.</summary>
    public int LoopCount { get; }

    /// <summary>Gets metadata to carry into the output; only chunks the encoder supports are written.</summary>
    public ImageMetadata Metadata { get; }

    /// <summary>Gets the per-encoder options, or null for the defaults.</summary>
    public ImageEncoderOptions? Options { get; }

    /// <summary>Gets the limits the caller asked for; encoders honour them like decoders do.</summary>
    public ImageLimits Limits { get; }
}
