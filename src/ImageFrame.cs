/*
 * Wraps a node with a frame index and a delay and reads its pixels on demand. ToArray and
 * CopyPixelsTo copy rendered pixels out. Histogram and Statistics each create a new render context
 * and run TileReducer over the node, producing a partial result per tile and merging it into
 * running totals. ReleaseDecodedPixels drops decoded data, which is decoded again at the next
 * read.
 */
namespace OneImage;

/// <summary>One frame of an image: its pixels, index and display delay.</summary>
public sealed partial class ImageFrame
{
    internal ImageFrame(Node node, TimeSpan delay, int index)
    {
        Node = node;
        Delay = delay;
        Index = index;
    }

    public int Index { get; }
    public int Width => Node.Width;
    public int Height => Node.Height;
    public PixelFormat Format => Node.Format;
    public TimeSpan Delay { get; }
    internal Node Node { get; }
    FramePlanes Planes => Node.Planes;

    /// <summary>Drops the frame's decoded pixels; they are decoded again on the next read.</summary>
    public void ReleaseDecodedPixels() => OneImage.Node.ReleaseDecoded(new OneOrMany<Node>(Node));

    public Image ToImage() => Image.FromNode(Node, Delay);

    public void CopyPixelsTo<T>(Span<T> destination, ImageRect rect, int maxDegree = 0, CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T>
        => CopyPixelsTo<T>(destination, rect, true, maxDegree, cancellationToken);

    /// <summary>Copies the whole frame into a new array; frames too large for one array must be read in regions.</summary>
    public T[] ToArray<T>(int maxDegree = 0, CancellationToken cancellationToken = default) where T : unmanaged, IPixel<T>
    {
        // Multiplies in long so the count cannot overflow int: 50000 x 50000 gives 2,500,000,000,
        // which exceeds Array.MaxLength and throws.
        var count = (long)Width * Height;
        if (count > Array.MaxLength)
            throw new ImageLimitException("The frame is too large for one array; read it in regions.");
        var pixels = new T[count];
        CopyPixelsTo<T>(pixels, new ImageRect(0, 0, Width, Height), maxDegree, cancellationToken);
        return pixels;
    }

    /// <summary>Per-channel histogram with <paramref name="bins"/> bins (1 to 65536), counted tile by tile in parallel.</summary>
    public ImageHistogram Histogram(int bins = 256, bool skipTransparent = false, int maxDegree = 0, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(bins, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bins, 65536);
        var format = Format;
        // Lab is rejected before any tile is read.
        if (format.Model == ColorModel.Lab)
            throw new ImageOperationException("Histograms are not defined for Lab pixels; convert to RGB first.");
        var channels = format.ChannelCount;
        // One counter per channel and bin: 4 channels with 256 bins need 1024 entries.
        var size = channels * bins;
        var total = new long[size];
        long pixels = 0;
        TileReducer.Run<(uint[] Counts, long Pixels)>(
            Node,
            RenderContext.Create(maxDegree, cancellationToken),
            (rect, tile) =>
            {
                // A rented buffer can be longer and hold old counts, so only the first size
                // entries are cleared and later read.
                var counts = Pools<uint>.Pool.Rent(size);
                counts.AsSpan(0, size).Clear();
                var counted = Kernels.AnalysisKernel.HistogramTile(tile, rect.Width, rect.Height, format, bins, skipTransparent, counts);
                return (counts, counted);
            },
            part =>
            {
                // Adds the tile's uint counts into long totals, then returns the buffer to the
                // pool.
                for (var i = 0; i < total.Length; i++)
                    total[i] += part.Counts[i];
                pixels += part.Pixels;
                Pools<uint>.Pool.Return(part.Counts, false);
            });
        return new ImageHistogram(channels, bins, pixels, total);
    }

    /// <summary>Per-channel count, min, max, mean and standard deviation, gathered tile by tile in parallel.</summary>
    public ImageStatistics Statistics(bool skipTransparent = false, int maxDegree = 0, CancellationToken cancellationToken = default)
    {
        var format = Format;
        var channels = format.ChannelCount;
        var isFloat = format.Sample is SampleType.F16 or SampleType.F32;
        // Totals start from ChannelSums.Empty, as each tile's sums do, and tile results are merged
        // in with the float flag.
        var total = new Kernels.ChannelSums[channels];
        for (var i = 0; i < channels; i++)
            total[i] = Kernels.ChannelSums.Empty;
        long pixels = 0;
        TileReducer.Run<(Kernels.ChannelSums[] Sums, long Pixels)>(
            Node,
            RenderContext.Create(maxDegree, cancellationToken),
            (rect, tile) =>
            {
                var sums = new Kernels.ChannelSums[channels];
                for (var i = 0; i < channels; i++)
                    sums[i] = Kernels.ChannelSums.Empty;
                var counted = Kernels.AnalysisKernel.StatsTile(tile, rect.Width, rect.Height, format, skipTransparent, sums);
                return (sums, counted);
            },
            part =>
            {
                for (var i = 0; i < channels; i++)
                    total[i].Merge(in part.Sums[i], isFloat);
                pixels += part.Pixels;
            });
        // Statistics stay in raw sample units; the full-scale value travels with them into
        // ImageStatistics.
        var scale = format.Sample switch
        {
            SampleType.U8 => 255d,
            SampleType.U16 => 65535d,
            _ => 1d
        };
        var result = new ChannelStatistics[channels];
        for (var i = 0; i < channels; i++)
        {
            // A channel with no counted pixels reports zeros; float channels take the deviation as
            // the square root of M2 over the count.
            var sums = total[i];
            if (sums.Count == 0)
                result[i] = new ChannelStatistics(0, 0d, 0d, 0d, 0d);
            else if (isFloat)
                result[i] = new ChannelStatistics(sums.Count, sums.MinFloat, sums.MaxFloat, sums.Mean, Math.Sqrt(sums.M2 / sums.Count));
            else
            {
                // Integer channels compute n * sum of squares - sum^2 in Int128 so the products
                // cannot overflow long, then divide its square root by n. For samples 0 and 2: 2 *
                // 4 - 2 * 2 = 4, and sqrt(4) / 2 = 1.
                var spread = (Int128)sums.Count * (Int128)sums.SumSquares - (Int128)sums.Sum * (Int128)sums.Sum;
                var mean = (double)sums.Sum / sums.Count;
                result[i] = new ChannelStatistics(sums.Count, sums.MinInt, sums.MaxInt, mean, Math.Sqrt((double)spread) / sums.Count);
            }
        }
        return new ImageStatistics(result, scale, pixels);
    }
}
