/*
 * Renders each output tile from a neighbourhood of input pixels. Both effects follow the same
 * path: `ComputeTile` takes its tile rectangle and asks `RequiredInput` for the input region it
 * needs. It reads that region into a pooled buffer through `Render.ReadRegion`, builds the tile
 * row by row and returns a rented tile. Oil paint sorts each pixel into a brightness bin, slides a
 * per-bin histogram along each output row, and averages the colours of the fullest bin. Pixelate
 * copies the centre pixel of each block. On failure the rented tile is released, and pooled
 * buffers go back to their pools on every path.
 */
using System.Buffers.Binary;
using System.Numerics;
using OneImage.Kernels;

namespace OneImage;

// Effects that change what a neighbourhood of a pixel *is* rather than selecting
// inputs or blending two images: oil paint and pixelate. They read a surrounding
// region and write one pixel, so they inherit `Node` and say which input region each
// output region needs through `RequiredInput`. Keeping that region tight is what lets
// the engine assemble large images out of bounded strips; an effect that asked for its
// whole input would make every strip re-read the entire image.

/// <summary>The oil-paint effect.</summary>
internal sealed class OilPaintNode : Node
{
    /// <summary>
    /// Number of brightness bins, and the length of `counts`. A pixel's bin is `round(luminance *
    /// (levels - 1))`, so 4 levels give bins 0 to 3.
    /// </summary>
    private readonly int _levels;
    /// <summary>
    /// How far the window reaches up and left (`_before`) and down and right (`_after`) of each
    /// output pixel. Before 2 and after 2 give a 5 x 5 window.
    /// </summary>
    private readonly int _before;
    private readonly int _after;

    // U8 images are counted in bytes, everything else in 16-bit samples.
    private readonly PixelFormat _work;
    /// <summary>
    /// Largest sample value of the working format. Samples are divided by it to put luminance in
    /// 0..1.
    /// </summary>
    private readonly int _scale;

    public OilPaintNode(Node input, int levels, int brushSize, int before, int after)
        : base(input.Width, input.Height, input.Format, new OpDescriptor("oil_paint",
            new OpParameter("levels", (long)levels), new OpParameter("brush_size", (long)brushSize)), [input])
    {
        // `ComputeTile` handles exactly one or three colour channels, so other colour models are
        // refused up front.
        if (input.Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
        {
            throw new ImageOperationException(
                $"OilPaint is defined for gray and RGB images, not {input.Format.Model}.");
        }

        _levels = levels;
        _before = before;
        _after = after;
        // Reading in `U8` or `U16` keeps `Sample` and `Put` to one- or two-byte little-endian
        // samples.
        var sample = input.Format.Sample is SampleType.U8 ? SampleType.U8 : SampleType.U16;
        _work = new PixelFormat(input.Format.Model, sample,
            input.Format.HasAlpha ? AlphaMode.Straight : AlphaMode.None);
        _scale = sample is SampleType.U8 ? 255 : 65535;
    }

    /// <inheritdoc />
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        // Example: before 2, after 3 and output X 0..128 give left 0 (clamped) and right
        // `min(width, 131)`. Pixels beyond the image come from the clamped indexing in
        // `ComputeTile`.
        var input = Inputs[0];
        int left = Math.Max(0, output.X - _before);
        int top = Math.Max(0, output.Y - _before);
        int right = Math.Min(input.Width, output.Right + _after);
        int bottom = Math.Min(input.Height, output.Bottom + _after);
        return new ImageRect(left, top, right - left, bottom - top);
    }

    /// <inheritdoc />
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var output = TileRect(tx, ty);
        var input = Inputs[0];
        var need = RequiredInput(0, output);

        int inputColors = Format.ColorChannels;
        bool hasAlpha = Format.HasAlpha;
        int channels = inputColors + (hasAlpha ? 1 : 0);
        int samples = _work.BytesPerSample;
        int pixelBytes = channels * samples;

        // `before + after + 1` rows and columns around each output pixel, of which the
        // one at (before, before) is the output pixel itself.
        int window = _before + _after + 1;
        // Margined column `c` stands for image column `output.X - before + c`, so the block holds
        // every window of every output pixel.
        int margined = output.Width + window - 1;
        int marginedRows = output.Height + window - 1;

        byte[] source = Pools<byte>.Pool.Rent(need.Width * need.Height * pixelBytes);
        int[] bins = Pools<int>.Pool.Rent(margined * marginedRows);
        int[] values = Pools<int>.Pool.Rent(margined * marginedRows * inputColors);
        int[] counts = Pools<int>.Pool.Rent(_levels);
        int[] sums = Pools<int>.Pool.Rent(_levels * inputColors);
        int[] columns = Pools<int>.Pool.Rent(margined);
        byte[] rowBytes = Pools<byte>.Pool.Rent(output.Width * pixelBytes);
        var result = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            // The region is packed with stride `need.Width * pixelBytes` in the working format.
            // The indexing below assumes that layout.
            Render.ReadRegion(input, need, source, need.Width * pixelBytes, _work, context);

            // Quantise every margined pixel once rather than `window^2` times each, and
            // remember its colour for the sample that wins.
            for (int column = 0; column < margined; column++)
            {
                // Clamping to the image repeats the edge pixel across the margin. With output X 0
                // and before 2, margined columns 0 and 1 both map to image column 0. Subtracting
                // `need.X` makes the result an index into `source`.
                columns[column] = Math.Clamp(output.X - _before + column, 0, input.Width - 1) - need.X;
            }

            float step = _scale;
            for (int row = 0; row < marginedRows; row++)
            {
                int offset = Math.Clamp(output.Y - _before + row, 0, input.Height - 1) - need.Y;
                int rowStart = offset * need.Width * pixelBytes;

                for (int column = 0; column < margined; column++)
                {
                    int pixel = rowStart + columns[column] * pixelBytes;
                    int slot = row * margined + column;

                    float luminance;
                    if (inputColors == 3)
                    {
                        int red = Sample(source, pixel, 0, samples);
                        int green = Sample(source, pixel, 1, samples);
                        int blue = Sample(source, pixel, 2, samples);
                        values[slot * 3] = red;
                        values[slot * 3 + 1] = green;
                        values[slot * 3 + 2] = blue;
                        // Luminance is the plain mean of the three channels in 0..1. In `U8`, pure
                        // red (255, 0, 0) gives 1/3, and with 4 levels that is bin 1.
                        luminance = (blue / step + green / step + red / step) / 3f;
                    }
                    else
                    {
                        int gray = Sample(source, pixel, 0, samples);
                        values[slot] = gray;
                        float value = gray / step;
                        luminance = (value + value + value) / 3f;
                    }

                    // Example: a `U8` gray of 128 is about 0.502, and 0.502 * 3 = 1.506 rounds to
                    // bin 2.
                    bins[slot] = (int)MathF.Round(luminance * (_levels - 1));
                }
            }

            // The destination tile lays its rows 128 pixels apart, so row `y` starts at `y * 128 *
            // destinationStride`.
            int destinationStride = Format.BytesPerPixel;
            for (int y = 0; y < output.Height; y++)
            {
                // Each output row restarts its own window along the top of the margined
                // block: the window there is then `window x window` in full, with the
                // centre pixel of the output in its middle.
                Array.Clear(counts, 0, _levels);
                Array.Clear(sums, 0, _levels * inputColors);
                for (int row = 0; row < window; row++)
                {
                    // Loads margined columns 0 to window-1 over rows y to y+window-1. The counts
                    // and sums are cleared first because the arrays carry over from the previous
                    // row.
                    Slide(bins, values, counts, sums, y, window, margined, row, inputColors, 1);
                }

                for (int x = 0; x < output.Width; x++)
                {
                    // A strict `>` on a scan from the brightest bin: ties resolve in
                    // favour of the greater bin.
                    int bin = 0;
                    int bestCount = 0;
                    for (int i = _levels - 1; i >= 0; i--)
                    {
                        if (counts[i] > bestCount)
                        {
                            bestCount = counts[i];
                            bin = i;
                        }
                    }

                    int outputPixel = x * pixelBytes;
                    for (int c = 0; c < inputColors; c++)
                    {
                        // The winning sum is exact, so `2 * sum + bestCount` under the
                        // division puts the round into one integer computation rather
                        // than a double one. `bestCount` is at least one: every window
                        // holds its own centre.
                        long average = (2L * sums[bin * inputColors + c] + bestCount) / (2L * bestCount);
                        // Example: a sum of 7 over a length of 2 gives (14 + 2) / 4 = 4, so halves
                        // round up. A mean of samples stays within the sample range, so the cast
                        // cannot overflow.
                        Put(rowBytes, outputPixel + c * samples, (int)average, samples);
                    }

                    if (hasAlpha)
                    {
                        // Alpha is not filtered. It is copied from the output pixel itself, whose
                        // margined column is `x + _before`, with its row clamped the same way as
                        // in quantisation.
                        int column = columns[x + _before];
                        int row = Math.Clamp(output.Y + y, 0, input.Height - 1) - need.Y;
                        int pixel = row * need.Width * pixelBytes + column * pixelBytes;
                        Put(rowBytes, outputPixel + inputColors * samples,
                            Sample(source, pixel, inputColors, samples), samples);
                    }

                    // Slide the window one column right: out the column leaving on the
                    // left, in the one arriving on the right.
                    if (x + 1 < output.Width)
                    {
                        // Removes column `x` and adds column `x + window`, so the window then
                        // covers x+1 to x+window. This is skipped on the last pixel because `x +
                        // window` would equal `margined`, one column past the block.
                        Slide(bins, values, counts, sums, y, window, margined, x, inputColors, -1);
                        Slide(bins, values, counts, sums, y, window, margined, x + window, inputColors, 1);
                    }
                }

                // Converts the finished working-format row into the node's format, straight into
                // tile row `y`.
                ConvertKernel.ConvertRow(rowBytes.AsSpan(0, output.Width * pixelBytes),
                    _work, result.Span.Slice(y * 128 * destinationStride, output.Width * destinationStride),
                    Format, output.Width);
            }

            return result;
        }
        catch
        {
            // Only failures release the tile. On success the caller takes ownership of it.
            result.Release();
            throw;
        }
        finally
        {
            Pools<byte>.Pool.Return(source);
            Pools<int>.Pool.Return(bins);
            Pools<int>.Pool.Return(values);
            Pools<int>.Pool.Return(counts);
            Pools<int>.Pool.Return(sums);
            Pools<int>.Pool.Return(columns);
            Pools<byte>.Pool.Return(rowBytes);
        }
    }

    /// <summary>Takes a column in (`+1`) or out (`-1`) of a window's summary.</summary>
    private static void Slide(int[] bins, int[] values, int[] counts, int[] sums, int top,
        int rows, int margined, int column, int inputColors, int sign)
    {
        // Walks one margined column from row `top` down `rows` rows. Each sample moves its bin's
        // count and colour sums by `sign`, so adding and then removing the same column restores
        // the state exactly.
        for (int row = 0; row < rows; row++)
        {
            int slot = (top + row) * margined + column;
            int bin = bins[slot];
            counts[bin] += sign;
            int totals = bin * inputColors;
            int colors = slot * inputColors;
            for (int c = 0; c < inputColors; c++) sums[totals + c] += sign * values[colors + c];
        }
    }

    /// <summary>Reads one channel of a pixel at the given sample width.</summary>
    private static int Sample(byte[] bytes, int pixelOffset, int channel, int bytesPerSample)
        => bytesPerSample == 1
            ? bytes[pixelOffset + channel]
            : BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pixelOffset + channel * 2));

    /// <summary>Writes one sample of a pixel at the given sample width.</summary>
    private static void Put(byte[] bytes, int offset, int value, int bytesPerSample)
    {
        // Values reaching here are averages or copies of working-format samples, so the narrowing
        // cast keeps them whole.
        if (bytesPerSample == 1) bytes[offset] = (byte)value;
        else BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset), (ushort)value);
    }
}

/// <summary>The pixelate effect.</summary>
internal sealed class PixelateNode : Node
{
    /// <summary>
    /// Edge length of a square block, in pixels.
    /// </summary>
    private readonly int _size;

    public PixelateNode(Node input, int size)
        : base(input.Width, input.Height, input.Format, new OpDescriptor("pixelate",
            new OpParameter("size", (long)size)), [input])
    {
        _size = size;
    }

    /// <summary>
    /// Maps a coordinate to its block's centre, clamped into the image. With size 8, i = 13 gives 8
    /// + 4 = 12. With limit 10, i = 9 gives min(12, 9) = 9. Every coordinate in a block maps to the
    /// same source pixel.
    /// </summary>
    private int Center(int i, int limit) =>
        Math.Min(i / _size * _size + _size / 2, limit - 1);

    /// <inheritdoc />
    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        // `Center` never decreases as `i` grows, so the centres of the first and last output
        // coordinates bound all the others. The `+ 1` makes the bounds inclusive.
        var input = Inputs[0];
        int left = Center(output.X, input.Width);
        int right = Center(output.Right - 1, input.Width);
        int top = Center(output.Y, input.Height);
        int bottom = Center(output.Bottom - 1, input.Height);
        return new ImageRect(left, top, right - left + 1, bottom - top + 1);
    }

    /// <inheritdoc />
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var output = TileRect(tx, ty);
        var input = Inputs[0];
        var need = RequiredInput(0, output);
        // Input and output share one format, so pixels are copied as raw bytes with no conversion.
        int bytesPerPixel = Format.BytesPerPixel;

        byte[] source = Pools<byte>.Pool.Rent(need.Width * need.Height * bytesPerPixel);
        int[] columns = Pools<int>.Pool.Rent(output.Width);
        var result = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            Render.ReadRegion(input, need, source, need.Width * bytesPerPixel, input.Format, context);

            // Column offsets are per output column, so the horizontal lookup is paid
            // once rather than once per output pixel.
            for (int x = 0; x < output.Width; x++)
            {
                // Byte offset of each output column's block centre within a row of `source`.
                columns[x] = (Center(output.X + x, input.Width) - need.X) * bytesPerPixel;
            }

            // Rows within a block repeat: remember the block a strip is sitting in and
            // copy the previous output row for the rest of it.
            int filled = -1;
            for (int y = 0; y < output.Height; y++)
            {
                // `need.Y` is the centre of the first output row and centres never decrease, so
                // `block` is at least 0. The starting `filled` of -1 therefore never matches the
                // first row.
                int block = Center(output.Y + y, input.Height) - need.Y;
                var destination = result.Span.Slice(y * 128 * bytesPerPixel,
                    output.Width * bytesPerPixel);
                if (block == filled)
                {
                    // Tile rows are 128 pixels apart, so this copies the row just written.
                    result.Span.Slice((y - 1) * 128 * bytesPerPixel,
                        output.Width * bytesPerPixel).CopyTo(destination);
                    continue;
                }

                filled = block;
                var row = source.AsSpan(block * need.Width * bytesPerPixel, need.Width * bytesPerPixel);
                for (int x = 0; x < output.Width; x++)
                {
                    row.Slice(columns[x], bytesPerPixel).CopyTo(destination.Slice(x * bytesPerPixel, bytesPerPixel));
                }
            }

            return result;
        }
        catch
        {
            // Released only on failure; on success the tile belongs to the caller.
            result.Release();
            throw;
        }
        finally
        {
            Pools<byte>.Pool.Return(source);
            Pools<int>.Pool.Return(columns);
        }
    }
}
