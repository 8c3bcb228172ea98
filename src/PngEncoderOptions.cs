/*
 * Holds PNG encoder settings: deflate level, row filter mode and color mode, all set only at
 * initialization.
 */
namespace OneImage;

/// <summary>
///     PNG encoding parameters.
/// </summary>
public sealed class PngEncoderOptions : ImageEncoderOptions {
    /// <summary>Deflate level from 0 to 9. Default 6.</summary>
    public int CompressionLevel {
        get;
        // Values outside 0–9 throw ArgumentOutOfRangeException when the object is initialized.
        init {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 0);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 9);
            field = value;
        }
    } = 6;

    /// <summary>Row filter choice. Default <see cref="PngFilterMode.Adaptive" />.</summary>
    public PngFilterMode Filter { get; init; }

    /// <summary>Color type selection. Default <see cref="PngColorMode.Auto" />.</summary>
    public PngColorMode ColorMode { get; init; }
}
