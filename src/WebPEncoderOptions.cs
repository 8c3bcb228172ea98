/*
 * Encoder options for WebP, set only at initialization, with defaults of 75 quality and effort 4.
 */
using OneImage.Codecs.WebP;

namespace OneImage;

public sealed class WebPEncoderOptions : ImageEncoderOptions
{
    public bool Lossless { get; init; }
    public int Quality { get; init; } = 75;
    public int Effort { get; init; } = 4;
    public bool Exact { get; init; } = true;
}
