/*
 * Carries immutable per-channel results (count, minimum, maximum, mean and standard deviation),
 * together with a full-scale value and the total pixel count.
 */
namespace OneImage;

/// <summary>
/// Per-channel pixel count, range, mean and standard deviation.
/// </summary>
public readonly record struct ChannelStatistics(long Count, double Min, double Max, double Mean, double StdDev);

public sealed class ImageStatistics
{
    internal ImageStatistics(ChannelStatistics[] channels, double fullScale, long pixels)
    {
        Channels = channels;
        FullScale = fullScale;
        PixelCount = pixels;
    }

    public IReadOnlyList<ChannelStatistics> Channels { get; }

    public double FullScale { get; }

    public long PixelCount { get; }
}
