/*
 * Writes one image format from the frame readers of an encode request.
 */
namespace OneImage;

/// <summary>
/// Encodes one image format.
/// </summary>
public interface IImageEncoder
{
    /// <summary>The pixel formats the encoder accepts; frames are converted to one of them first.</summary>
    IReadOnlyList<PixelFormat> SupportedFormats { get; }

    /// <summary>Whether the encoder writes every frame; otherwise it gets only the first.</summary>
    bool SupportsMultipleFrames { get; }

    /// <summary>Writes the request's frames and metadata to <paramref name="destination"/>.</summary>
    void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken);
}
