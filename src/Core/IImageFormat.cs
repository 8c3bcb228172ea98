/*
 * One image file format as the format registry sees it: its names, how to recognize it from the
 * first HeaderLength bytes, and the decoder and encoder that read and write it. A format that can
 * only be read has no encoder.
 */
namespace OneImage;

/// <summary>
/// An image file format: identification, detection and its codec.
/// </summary>
public interface IImageFormat
{
    /// <summary>Short lower-case name, such as <c>png</c>.</summary>
    string Name { get; }

    /// <summary>The MIME type of the format.</summary>
    string MimeType { get; }

    /// <summary>File extensions, with the leading dot, that the format is written with.</summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>Number of leading bytes <see cref="Matches"/> needs to recognize the format.</summary>
    int HeaderLength { get; }

    /// <summary>The decoder, or null when the format cannot be read.</summary>
    IImageDecoder? Decoder { get; }

    /// <summary>The encoder, or null when the format cannot be written.</summary>
    IImageEncoder? Encoder { get; }

    /// <summary>Whether <paramref name="header"/>, the first bytes of a file, starts a file of this format.</summary>
    bool Matches(ReadOnlySpan<byte> header);
}
