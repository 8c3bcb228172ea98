/*
 * Holds GIF encoder settings: palette size, quantizer, dither and whether animation frames are
 * stored as differences from the frame before.
 */
namespace OneImage;

/// <summary>
///     GIF encoding parameters.
/// </summary>
public sealed class GifEncoderOptions : ImageEncoderOptions
{
    /// <summary>Largest palette size, 2 to 256. Default 256.</summary>
    public int MaxColors
    {
        get;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 2);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 256);
            field = value;
        }
    } = 256;

    /// <summary>Palette builder. Default <see cref="OneImage.Quantizer.Wu" />.</summary>
    public Quantizer Quantizer { get; init; } = Quantizer.Wu;

    /// <summary>Error diffusion or ordered dither when mapping to the palette. Default none.</summary>
    public Dither Dither { get; init; } = Dither.None;

    /// <summary>Store animation frames as the changed area of the frame before. Default true.</summary>
    public bool FrameDifferencing { get; init; } = true;
}
