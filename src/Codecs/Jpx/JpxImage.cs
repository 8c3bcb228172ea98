/*
 * A decoded JPEG 2000 image: one plane of samples per channel, colour channels first and alpha last.
 */
namespace OneImage.Codecs.Jpx;

internal sealed class JpxImage(int width, int height, ushort[][] planes, int[] bitDepths, bool[] signed)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public ushort[][] Planes { get; } = planes;

    public int[] BitDepths { get; } = bitDepths;

    public bool[] Signed { get; } = signed;

    public JpxColorSpace ColorSpace { get; set; }

    public ReadOnlyMemory<byte> IccProfile { get; init; }

    public int ColorChannelCount { get; init; }

    /// <summary>Index of the alpha plane, or -1.</summary>
    public int AlphaChannel { get; init; }

    public bool AlphaPremultiplied { get; init; }

    /// <summary>Resolution levels dropped.</summary>
    public int Reduction { get; set; }

    /// <summary>Whether a damaged or truncated tile left part of the image undecoded.</summary>
    public bool Damaged { get; set; }

    public bool ConvertedFromSycc { get; set; }
}
