/*
 * Registers TIFF as a singleton format with its decoder and encoder and recognizes files from the
 * first four bytes: a byte-order mark followed by the 16-bit magic number 42 (classic TIFF) or 43
 * (BigTIFF).
 */
using OneImage.Codecs.Tiff;

namespace OneImage;

public sealed class TiffFormat : IImageFormat
{
    private readonly TiffDecoder _decoder;
    private readonly TiffEncoder _encoder = new();

    public static TiffFormat Instance { get; } = new();

    private TiffFormat() => _decoder = new(this);

    public string Name => "tiff";
    public string MimeType => "image/tiff";
    public IReadOnlyList<string> Extensions { get; } = [".tif", ".tiff"];
    public int HeaderLength => 4;
    public IImageDecoder Decoder => _decoder;
    public IImageEncoder Encoder => _encoder;

    public bool Matches(ReadOnlySpan<byte> header)
    {
        if (header.Length < 4) return false;
        bool le = header[0] == (byte)'I' && header[1] == (byte)'I';
        bool be = header[0] == (byte)'M' && header[1] == (byte)'M';
        // Little-endian files store the magic number low byte first (42 or 43, then 0); big-endian
        // files store 0 first.
        return (le && (header[2] is 42 or 43) && header[3] == 0) ||
               (be && header[2] == 0 && header[3] is 42 or 43);
    }
}
