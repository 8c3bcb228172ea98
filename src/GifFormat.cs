/*
 * Registers the GIF codec with its name, MIME type, .gif extension, and the shared decoder and
 * encoder; detection compares the first 6 bytes against the GIF87a and GIF89a signatures.
 */
using OneImage.Codecs.Gif;

namespace OneImage;

/// <summary>GIF codec registration. Accepts both still and animated input.</summary>
public sealed class GifFormat : IImageFormat {
    /// <summary>
    /// The private constructor leaves Instance as the only object.
    /// </summary>
    private GifFormat() { }

    /// <summary>Shared instance.</summary>
    public static GifFormat Instance { get; } = new();

    /// <inheritdoc />
    public string Name => "gif";

    /// <inheritdoc />
    public string MimeType => "image/gif";

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".gif"];

    /// <inheritdoc />
    public int HeaderLength => 6;

    /// <inheritdoc />
    public IImageDecoder Decoder => GifDecoder.Instance;

    /// <inheritdoc />
    public IImageEncoder Encoder => GifEncoder.Instance;

    /// <inheritdoc />
    public bool Matches(ReadOnlySpan<byte> header) =>
        header.Length >= 6 && (header[..6].SequenceEqual("GIF87a"u8) || header[..6].SequenceEqual("GIF89a"u8));
}
