/*
 * Singleton WebP format that inspects a 12-byte header and delegates the signature check to
 * WebPContainer.Matches.
 */
using OneImage.Codecs.WebP;

namespace OneImage;

public sealed class WebPFormat : IImageFormat
{
    public static WebPFormat Instance { get; } = new();

    private readonly WebPDecoderImpl _decoder;
    private readonly WebPEncoderImpl _encoder;

    private WebPFormat()
    {
        // The decoder receives this format instance as a back-reference.
        _decoder = new(this);
        _encoder = new();
    }

    public string Name => "webp";
    public string MimeType => "image/webp";
    public IReadOnlyList<string> Extensions { get; } = [".webp"];
    public int HeaderLength => 12;
    public IImageDecoder Decoder => _decoder;
    public IImageEncoder Encoder => _encoder;

    public bool Matches(ReadOnlySpan<byte> header) => WebPContainer.Matches(header);
}
