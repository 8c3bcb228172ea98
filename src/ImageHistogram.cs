/*
 * Holds per-channel histogram counts in one flat array and hands out read-only spans of single
 * channels.
 */
namespace OneImage;

/// <summary>
/// Per-channel histogram. Counts are stored channel after channel, each
/// channel holding <see cref="Bins"/> entries.
/// </summary>
public sealed class ImageHistogram
{
    private readonly long[] _counts;

    /// <summary>
    /// The counts array is kept without copying, and Channel slices it as channels × bins entries.
    /// </summary>
    internal ImageHistogram(int channels, int bins, long pixels, long[] counts)
    {
        ChannelCount = channels;
        Bins = bins;
        PixelCount   = pixels;
        _counts      = counts;
    }

    public int ChannelCount { get; }

    public int Bins { get; }

    public long PixelCount { get; }

    /// <summary>One bin; equivalent to Channel(channel)[bin].
    /// </summary>
    public long this[int channel, int bin] => Channel(channel)[bin];

    public ReadOnlySpan<long> Channel(int channel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, ChannelCount);
        // Channel c starts at c × Bins; with 256 bins, channel 2 covers entries 512 to 767.
        return _counts.AsSpan(channel * Bins, Bins);
    }
}
