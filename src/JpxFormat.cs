/*
 * Registers the JPEG 2000 decoder for JP2 files and raw J2K codestreams, recognized by
 * JpxCodec.Matches. The library has no JPEG 2000 encoder, so the format cannot be saved.
 */
using OneImage.Codecs.Jpx;

namespace OneImage;

/// <summary>JPEG 2000 codec registration (decode only).</summary>
public sealed class JpxFormat : IImageFormat
{
    private JpxFormat() { }

    /// <summary>Shared instance.</summary>
    public static JpxFormat Instance { get; } = new();

    /// <inheritdoc />
    public string Name => "jpeg2000";

    /// <inheritdoc />
    public string MimeType => "image/jp2";

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".jp2", ".j2k", ".j2c", ".jpc"];

    /// <inheritdoc />
    public int HeaderLength => 12;

    /// <inheritdoc />
    public IImageDecoder Decoder => JpxImageDecoder.Instance;

    /// <inheritdoc />
    public IImageEncoder? Encoder => null;

    /// <inheritdoc />
    public bool Matches(ReadOnlySpan<byte> header) => JpxCodec.Matches(header);
}
