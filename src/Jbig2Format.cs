/*
 * Registers the JBIG2 decoder for standalone JBIG2 files, recognized by their eight-byte file
 * header. The library has no JBIG2 encoder, so the format cannot be saved.
 */
using OneImage.Codecs.Jbig2;

namespace OneImage;

/// <summary>JBIG2 codec registration (decode only).</summary>
public sealed class Jbig2Format : IImageFormat
{
    private static readonly byte[] s_signature = [0x97, 0x4A, 0x42, 0x32, 0x0D, 0x0A, 0x1A, 0x0A];

    private Jbig2Format() { }

    /// <summary>Shared instance.</summary>
    public static Jbig2Format Instance { get; } = new();

    /// <inheritdoc />
    public string Name => "jbig2";

    /// <inheritdoc />
    public string MimeType => "image/x-jbig2";

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".jb2", ".jbig2"];

    /// <inheritdoc />
    public int HeaderLength => 8;

    /// <inheritdoc />
    public IImageDecoder Decoder => Jbig2ImageDecoder.Instance;

    /// <inheritdoc />
    public IImageEncoder? Encoder => null;

    /// <inheritdoc />
    public bool Matches(ReadOnlySpan<byte> header) => header.Length >= 8 && header[..8].SequenceEqual(s_signature);
}
