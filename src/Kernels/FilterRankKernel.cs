/*
 * Produces filtered image rows: per-channel medians over square windows of byte or float pixels
 * from a padded source, and Sobel gradient magnitudes from three neighbouring rows. The byte
 * median keeps a 256-bin histogram and a running count of values below the current median,
 * updating both as the window slides one column right. The float median copies each window into
 * caller storage and sorts it. The Sobel routine computes whole vectors when vectors are
 * accelerated and finishes the rest with the same formula in scalar code.
 */
using System.Numerics;

namespace OneImage.Kernels;

/// <summary>
/// Median and Sobel row kernels.
/// </summary>
internal static class FilterRankKernel
{
    /// <summary>
    /// Median of every channel over a (2·<paramref name="radius"/> + 1)² window of byte
    /// pixels, using a sliding histogram along each row. The caller pre-extends the source
    /// to <c>width + 2·radius</c> pixels and <c>height + 2·radius</c> rows, so output pixel
    /// (<c>row</c>, <c>column</c>) takes the window starting at source row <c>row</c> and
    /// source column <c>column</c>.
    /// </summary>
    public static void MedianU8(
        ReadOnlySpan<byte> src, int srcStride, int channels, int radius,
        Span<byte> dst, int dstStride, int width, int height)
    {
        int size = 2 * radius + 1;

        // The last source row read starts at (height + 2·radius - 1)·srcStride and spans width +
        // 2·radius pixels. Radius 1, width 10, height 5 and 4 channels need rows 0 to 6 of at
        // least 48 elements.
        if (src.Length < (long)(height + 2 * radius - 1) * srcStride + (long)(width + 2 * radius) * channels ||
            srcStride < (width + 2 * radius) * channels ||
            dst.Length < (long)(height - 1) * dstStride + (long)width * channels ||
            dstStride < width * channels)
        {
            throw new ArgumentException("Median buffers are too small.");
        }

        // The median is the value at sorted position half, counting from 0: a 3×3 window gives
        // half = 4, the fifth of nine values.
        int half = size * size / 2;
        Span<int> histogram = stackalloc int[256];

        // Channels are filtered one after another, so one 256-bin histogram on the stack serves
        // them all.
        for (int channel = 0; channel < channels; channel++)
        {
            for (int row = 0; row < height; row++)
            {
                // At the start of each row the histogram is rebuilt from the full window, then
                // slid along the row.
                histogram.Clear();

                for (int line = 0; line < size; line++)
                {
                    int start = (row + line) * srcStride + channel;

                    for (int column = 0; column < size; column++)
                    {
                        histogram[src[start + column * channels]]++;
                    }
                }

                // count holds how many window values lie strictly below median. The scan stops at
                // the first value where count + histogram[median] exceeds half, which happens by
                // 255 because the window holds size² > half values.
                int median = 0;
                int count = 0;

                while (count + histogram[median] <= half)
                {
                    count += histogram[median];
                    median++;
                }

                int target = row * dstStride + channel;
                dst[target] = (byte)median;

                // Each step right drops source column column − 1 and adds column + size − 1 on all
                // size lines: 2·size updates instead of size² reads.
                for (int column = 1; column < width; column++)
                {
                    int outgoing = (column - 1) * channels + channel;
                    int incoming = (column + size - 1) * channels + channel;

                    for (int line = 0; line < size; line++)
                    {
                        int start = (row + line) * srcStride;

                        int dropped = src[start + outgoing];
                        histogram[dropped]--;

                        // count tracks only values below median, so only those changes move it;
                        // values equal to or above median affect the histogram alone.
                        if (dropped < median)
                        {
                            count--;
                        }

                        int added = src[start + incoming];
                        histogram[added]++;

                        if (added < median)
                        {
                            count++;
                        }
                    }

                    // Moving down: after median--, the new bin is subtracted so that count again
                    // holds the values strictly below median.
                    while (count > half)
                    {
                        median--;
                        count -= histogram[median];
                    }

                    // Moving up restores count ≤ half < count + histogram[median], the same rule
                    // used for the first column.
                    while (count + histogram[median] <= half)
                    {
                        count += histogram[median];
                        median++;
                    }

                    dst[target + column * channels] = (byte)median;
                }
            }
        }
    }

    /// <summary>
    /// Median of every channel over a (2·<paramref name="radius"/> + 1)² window of float
    /// pixels: the window is gathered, sorted and its middle value stored. The source is
    /// pre-extended by the caller as for <see cref="MedianU8"/>. A caller-provided window
    /// buffer keeps the loop allocation free.
    /// </summary>
    public static void MedianFloat(
        ReadOnlySpan<float> src, int srcStride, int channels, int radius,
        Span<float> dst, int dstStride, int width, int height, Span<float> window)
    {
        int size = 2 * radius + 1;

        // window must hold size² values; the source and destination bounds match those of
        // MedianU8.
        if (window.Length < size * size ||
            src.Length < (long)(height + 2 * radius - 1) * srcStride + (long)(width + 2 * radius) * channels ||
            srcStride < (width + 2 * radius) * channels ||
            dst.Length < (long)(height - 1) * dstStride + (long)width * channels ||
            dstStride < width * channels)
        {
            throw new ArgumentException("Median buffers are too small.");
        }

        // Only the first size² elements are filled and sorted, leaving any extra window capacity
        // untouched.
        Span<float> values = window[..(size * size)];

        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                for (int channel = 0; channel < channels; channel++)
                {
                    int index = 0;

                    for (int line = 0; line < size; line++)
                    {
                        int start = (row + line) * srcStride + column * channels + channel;

                        for (int offset = 0; offset < size; offset++)
                        {
                            values[index++] = src[start + offset * channels];
                        }
                    }

                    // The span sort uses float comparison, which places NaN before all numbers.
                    // index equals size² here, so index / 2 selects the same position as MedianU8,
                    // for example 4 of 9.
                    values.Sort();
                    dst[row * dstStride + column * channels + channel] = values[index / 2];
                }
            }
        }
    }

    /// <summary>
    /// Builds one row of Sobel gradient magnitudes from three source rows (border values
    /// supplied by the caller, two elements longer than <paramref name="dst"/>): the
    /// horizontal and vertical 3x3 Sobel responses of every element are combined into
    /// their Euclidean length and multiplied by <paramref name="factor"/>.
    /// </summary>
    public static void SobelRow(
        ReadOnlySpan<float> above, ReadOnlySpan<float> middle, ReadOnlySpan<float> below,
        float factor, Span<float> dst)
    {
        int count = dst.Length;

        // Each output reads inputs index to index + 2 from all three rows, so dst[i] is centered
        // on middle[i + 1].
        if (above.Length < count + 2 || middle.Length < count + 2 || below.Length < count + 2)
        {
            throw new ArgumentException("Sobel rows are too short.");
        }

        int index = 0;

        if (Vector.IsHardwareAccelerated)
        {
            int width = Vector<float>.Count;
            Vector<float> two = new Vector<float>(2);
            Vector<float> scale = new Vector<float>(factor);

            for (; index + width <= count; index += width)
            {
                Vector<float> a0 = new Vector<float>(above.Slice(index, width));
                Vector<float> a1 = new Vector<float>(above.Slice(index + 1, width));
                Vector<float> a2 = new Vector<float>(above.Slice(index + 2, width));
                Vector<float> m0 = new Vector<float>(middle.Slice(index, width));
                Vector<float> m2 = new Vector<float>(middle.Slice(index + 2, width));
                Vector<float> b0 = new Vector<float>(below.Slice(index, width));
                Vector<float> b1 = new Vector<float>(below.Slice(index + 1, width));
                Vector<float> b2 = new Vector<float>(below.Slice(index + 2, width));

                // h weights the right-minus-left columns by 1, 2, 1; v does the same for the row
                // below minus the row above. A vertical step from 0 on the left to 1 on the right
                // gives h = 4 and v = 0, so the output is 4·factor.
                Vector<float> h = a2 - a0 + (m2 - m0) * two + (b2 - b0);
                Vector<float> v = b0 + b1 * two + b2 - (a0 + a1 * two + a2);

                (Vector.SquareRoot(h * h + v * v) * scale).CopyTo(dst.Slice(index, width));
            }
        }

        // Finishes the last count % width elements, or the whole row when vectors are not
        // accelerated, with the same formula.
        for (; index < count; index++)
        {
            float h = above[index + 2] - above[index] + (middle[index + 2] - middle[index]) * 2 +
                (below[index + 2] - below[index]);
            float v = below[index] + below[index + 1] * 2 + below[index + 2] -
                (above[index] + above[index + 1] * 2 + above[index + 2]);

            dst[index] = MathF.Sqrt(h * h + v * v) * factor;
        }
    }
}
