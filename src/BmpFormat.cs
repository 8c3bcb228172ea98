/*
 * Registers the BMP codec with its name, MIME type, .bmp extension, and the shared decoder and
 * encoder; detection compares the first 2 bytes against the "BM" file header signature.
 */
namespace OneImage;

/// <summary>BMP codec registration.</summary>
public sealed class BmpFormat : IImageFormat {
    /// <summary>
    /// The private constructor leaves Instance as the only object.
    /// </summary>
    private BmpFormat() { }

    /// <summary>Shared instance.</summary>
    public static BmpFormat Instance { get; } = new();

    /// <inheritdoc />
    public string Name => "bmp";

    /// <inheritdoc />
    public string MimeType => "image/bmp";

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".bmp"];

    /// <inheritdoc />
    public int HeaderLength => 2;

    /// <inheritdoc />
    public IImageDecoder Decoder => BmpDecoder.Instance;

    /// <inheritdoc />
    public IImageEncoder Encoder => BmpEncoder.Instance;

    /// <inheritdoc />
    public bool Matches(ReadOnlySpan<byte> header) => header.Length >= 2 && header[0] == (byte)'B' && header[1] == (byte)'M';
}
