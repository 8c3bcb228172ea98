/*
 * Settings for TIFF encoding; DeflateLevel accepts only 0 to 9 and rejects other values.
 */
namespace OneImage;

public sealed class TiffEncoderOptions : ImageEncoderOptions
{
    public TiffCompression Compression { get; set; } = TiffCompression.Lzw;
    public bool UsePredictor { get; set; } = true;

    private int _level = 6;
    public int DeflateLevel
    {
        get => _level;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            // An out-of-range value throws ArgumentOutOfRangeException and leaves the previous
            // level in place.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 9);
            _level = value;
        }
    }

    public int RowsPerStrip { get; set; }
    public bool BigTiff { get; set; }
}
