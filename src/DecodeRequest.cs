namespace OneImage;

/// <summary>What a decoder is asked to produce for one frame.</summary>
/// <param name="Region">
/// The source region to decode, in full-resolution coordinates of the encoded image.
/// </param>
/// <param name="ScaleDenominator">
/// The downscale denominator the decoder may use internally.
/// </param>
public readonly record struct DecodeRequest(
    ImageRect Region,
    int ScaleDenominator = 1,
    int TargetWidth = 0,
    int TargetHeight = 0)
{
    /// <summary>Initializes a request for a region at the given scale, with no target size.</summary>
    public DecodeRequest(ImageRect region, int scaleDenominator)
        : this(region, scaleDenominator, 0, 0)
    {
    }
}
