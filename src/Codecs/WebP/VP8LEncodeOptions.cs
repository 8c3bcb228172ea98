/*
 * Holds mutable lossless-encoder settings with no logic; the transform switches start null, the
 * two bit sizes start at zero, and the tuning values start at fixed defaults.
 */
namespace OneImage.Codecs.WebP;

internal sealed class VP8LEncodeOptions
{
    // Preprocessing transforms
    public bool?  Palette      { get; set; }
    public bool?  SubtractGreen { get; set; }
    public bool?  Predictor    { get; set; }
    public bool?  CrossColor   { get; set; }
    public int    TransformBits { get; set; }

    // Encoder tuning
    public int  Effort        { get; set; } = 4;
    public int  HistogramBits { get; set; }
    /// <summary>
    /// The default of -1 is distinct from any zero or positive cache size.
    /// </summary>
    public int  CacheBits     { get; set; } = -1;
    public bool Lz77          { get; set; } = true;
    public bool Cluster       { get; set; } = true;
    public int  Degree        { get; set; } = 1;
}
