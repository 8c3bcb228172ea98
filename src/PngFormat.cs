/*
 * Registers the PNG codec with its name, MIME type, .png and .apng extensions, and the shared
 * decoder and encoder; detection compares the first 8 bytes against the PNG signature.
 */
using System.Buffers.Binary;

namespace OneImage;

/// <summary>PNG codec registration. Accepts both still and animated input.</summary>
public sealed class PngFormat : IImageFormat {
    /// <summary>
    /// The private constructor leaves Instance as the only object.
    /// </summary>
    private PngFormat() { }

    /// <summary>Shared instance.</summary>
    public static PngFormat Instance { get; } = new();

    /// <inheritdoc />
    public string Name => "png";

    /// <inheritdoc />
    public string MimeType => "image/png";

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".png", ".apng"];

    /// <inheritdoc />
    public int HeaderLength => 8;

    /// <inheritdoc />
    public IImageDecoder Decoder => PngDecoder.Instance;

    /// <inheritdoc />
    public IImageEncoder Encoder => PngEncoder.Instance;

    /// <inheritdoc />
    public bool Matches(ReadOnlySpan<byte> header) => header.Length >= 8 && header[..8].SequenceEqual(PngChunk.Signature);
}
