/*
 * Crops its input to a fixed size at an offset along the one axis where the window slides. The
 * offset is chosen once, under a lock, on the first tile request; after that every tile copies the
 * shifted region. For gray or RGB inputs, the choice comes from a gray, box-reduced copy at most
 * 128 pixels on its longer side. ChooseOffset scores its edge energy, and the winner is scaled
 * back to input pixels. Other colour models use the centred offset. Until the offset exists,
 * RequiredInput reports the whole input.
 */
namespace OneImage;

/// <summary>
/// Smart Crop slides a window along the larger axis only, scoring vertical and horizontal
/// edge content over a small uniform analysis of the source (source-sized for small
/// images).  The offset is chosen once per node for the whole image, which also keeps the
/// choice identical every time the same graph is rendered.  Ties prefer the centered offset.
/// </summary>
internal sealed class SmartCropNode : Node
{
    /// <summary>
    /// Upper bound on the longer side of the analysis image.
    /// </summary>
    private const int AnalysisSize = 128;

    /// <summary>
    /// Null until Offset first runs; it is written only inside the lock on _gate.
    /// </summary>
    private (int X, int Y)? _offset;
    private readonly object _gate = new();

    public SmartCropNode(Node input, int width, int height)
        : base(width, height, input.Format,
              new OpDescriptor("crop_smart", new OpParameter("width", (long)width), new OpParameter("height", (long)height)),
              [input])
    {
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => _offset is var (x, y) ? output.Offset(x, y) : new ImageRect(0, 0, Inputs[0].Width, Inputs[0].Height);

    internal static int ChooseOffset(ReadOnlySpan<byte> gray, int w, int h, bool alongX, int window)
    {
        var length = alongX ? w : h;
        // A window that covers the whole axis leaves only offset 0.
        if (window >= length)
        {
            return 0;
        }

        // Edge energy per position along the scored axis: cross-axis gradients integrated
        // over the orthogonal extent (3x3 Sobel, clamped at the analysis edges).
        var column = new long[length];
        for (var y = 0; y < h; y++)
        {
            var up = Math.Max(y - 1, 0) * w;
            var mid = y * w;
            var down = Math.Min(y + 1, h - 1) * w;
            for (var x = 0; x < w; x++)
            {
                var left = Math.Max(x - 1, 0);
                var right = Math.Min(x + 1, w - 1);
                var gx = gray[up + right] + 2 * gray[mid + right] + gray[down + right]
                       - gray[up + left] - 2 * gray[mid + left] - gray[down + left];
                var gy = gray[down + left] + 2 * gray[down + x] + gray[down + right]
                       - gray[up + left] - 2 * gray[up + x] - gray[up + right];
                // Only the scored-axis index is kept, so every pixel across the other axis adds to
                // the same bucket.
                column[alongX ? x : y] += Math.Abs(gx) + Math.Abs(gy);
            }
        }

        // Sliding-window sums; the strict improvement rule retains the offset nearest to the
        // centered crop on ties.
        long sum = 0;
        for (var i = 0; i < window; i++)
        {
            sum += column[i];
        }

        var bestOffset = 0;
        var score = sum;
        var centered = (length - window) / 2;
        // The window moves one step at a time. On ties the strictly-closer test keeps the earlier
        // offset. Example: length 10, window 4, centred 3; offsets 1 and 5 are both 2 away, so 1
        // stays.
        for (var offset = 1; offset + window <= length; offset++)
        {
            // Each step adds the entering bucket and drops the one leaving.
            sum += column[offset + window - 1] - column[offset - 1];
            if (sum > score || (sum == score && Math.Abs(offset - centered) < Math.Abs(bestOffset - centered)))
            {
                bestOffset = offset;
                score = sum;
            }
        }

        return bestOffset;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var (ox, oy) = Offset(context);
        var input = Inputs[0];
        var rect = TileRect(tx, ty);
        var tile = Tile.Rent(Tile.ByteSize(Format));
        try
        {
            Render.ReadRegion(input, rect.Offset(ox, oy), tile.Span, Tile.Size * Format.BytesPerPixel, Format, context);
            return tile;
        }
        catch
        {
            tile.Release();
            throw;
        }
    }

    private (int X, int Y) Offset(RenderContext context)
    {
        lock (_gate)
        {
            // Checked inside the lock, so only the first caller computes the offset and no caller
            // reads it half written.
            if (_offset is { } computed)
            {
                return computed;
            }

            var input = Inputs[0];
            // The window slides horizontally when the input is wider than the output; otherwise it
            // slides vertically, including when neither side differs.
            var alongX = input.Width > Width;
            var inputLength = alongX ? input.Width : input.Height;
            var outputLength = alongX ? Width : Height;
            var offset = 0;

            // A uniformly box-reduced analysis keeps every source contributing to the scored
            // edges proportionally equal, rather than truncating to the corner region.
            if (input.Format.Model is ColorModel.Gray or ColorModel.Rgb)
            {
                // Example: a 1000 x 500 input gives ratio 7.8125 and a 128 x 64 analysis. A 100 x
                // 50 input gives ratio 1 and is analysed directly, with no resample.
                var ratio = Math.Max(1.0, Math.Max(input.Width, input.Height) / (double)AnalysisSize);
                var analysisWidth = Math.Max(1, (int)Math.Round(input.Width / ratio));
                var analysisHeight = Math.Max(1, (int)Math.Round(input.Height / ratio));
                Node analysis = analysisWidth == input.Width && analysisHeight == input.Height
                    ? input
                    : ResampleNode.Create(input, analysisWidth, analysisHeight, ResamplingFilter.Box, false);
                var gray = new byte[analysisWidth * analysisHeight];
                // It is read as Gray8, so the scoring sees one byte per pixel with a row stride of
                // analysisWidth.
                Render.ReadRegion(analysis, new ImageRect(0, 0, analysisWidth, analysisHeight), gray, analysisWidth, PixelFormat.Gray8, context);

                var axisLength = alongX ? analysisWidth : analysisHeight;
                // The output length is scaled to analysis pixels and kept within 1 and the axis
                // length. An output of 600 in 1000 with an axis of 128 gives round(76.8) = 77.
                var analysisOutput = Math.Clamp((int)Math.Round(outputLength * (double)axisLength / inputLength), 1, axisLength);
                // The chosen offset is scaled back to input pixels: 20 becomes round(156.25) =
                // 156.
                offset = (int)Math.Round(ChooseOffset(gray, analysisWidth, analysisHeight, alongX, analysisOutput) * (double)inputLength / axisLength);
            }
            else
            {
                offset = (inputLength - outputLength) / 2;
            }

            // Rounding in either conversion can step past the last valid offset, so the clamp
            // keeps the crop inside the input.
            offset = Math.Clamp(offset, 0, inputLength - outputLength);
            _offset = alongX ? (offset, 0) : (0, offset);
            return _offset.Value;
        }
    }
}
