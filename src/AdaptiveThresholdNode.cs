/*
 * Binarises an image by comparing each pixel's luminance with a box mean around it. A tile reads
 * its expanded input rectangle once and converts it to integer luminance. It then walks output
 * rows, keeping per-column sums over the current row window and, along each row, a running sum of
 * those column sums, so each window total changes by adding and removing edges instead of being
 * recomputed.
 */
namespace OneImage;

/// <summary>
/// Bradley's adaptive thresholding: a mean filter whose half-width is the image
/// width / 16, binarised where pixel · count ⩽ sum · limit, which yields the
/// lower value; every other pixel yields the upper value.
/// </summary>
internal sealed class AdaptiveThresholdNode : Node
{
    private readonly uint _upper, _lower;

    private readonly float _limit;

    private readonly int _before;

    private readonly int _after;

    public AdaptiveThresholdNode(Node input, uint upper, uint lower, float limit)
        : base(input.Width, input.Height, PixelFormat.Rgba8,
            new OpDescriptor("adaptive_threshold",
                new OpParameter("upper", (long)upper), new OpParameter("lower", (long)lower), new OpParameter("limit", (double)limit)), [input])
    {
        _upper = upper;
        _lower = lower;
        _limit = limit;
        // The window is asymmetric, with khalf - 2 before and khalf + 1 after. For a 640-wide
        // image khalf is 40, giving 38 before and 41 after; widths below 32 give khalf 1, 0 before
        // and 2 after.
        var khalf  = Math.Max(input.Width / 16, 1);
        _before = Math.Max(khalf - 2, 0);
        _after  = khalf + 1;
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        // Expands the tile by the window and clamps to the image, so windows at the border shrink
        // instead of reaching outside it.
        var x0 = Math.Max(0, output.X - _before);
        var y0 = Math.Max(0, output.Y - _before);
        return new ImageRect(x0, y0,
            Math.Min(Width, output.Right + _after) - x0,
            Math.Min(Height, output.Bottom + _after) - y0);
    }

    private static int Brightness(byte r, byte g, byte b)
        => (int)MathF.Round(0.2126f * r + 0.7152f * g + 0.0722f * b);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var rect = TileRect(tx, ty);
        var need = RequiredInput(0, rect);
        var w    = need.Width;
        var h    = need.Height;

        var pixels = Pools<byte>.Pool.Rent(w * h * 4);
        var lum    = Pools<int>.Pool.Rent(w * h);
        var colSum = Pools<int>.Pool.Rent(w);
        try
        {
            Render.ReadRegion(Inputs[0], need, pixels.AsSpan(), w * 4, PixelFormat.Rgba8, context);
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var i = (y * w + x) * 4;
                    lum[y * w + x] = Brightness(pixels[i], pixels[i + 1], pixels[i + 2]);
                }

            // Column sums start at zero, and the first output row then adds every row of its
            // window because addedTo starts at -1.
            Array.Clear(colSum, 0, w);

            var output = Tile.Rent(Tile.ByteSize(Format), false);
            var dst    = output.Span;

            var addedFrom = 0;   // rows colSum currently covers
            var addedTo   = -1;
            for (var j = 0; j < rect.Height; j++)
            {
                var yc   = rect.Y + j;
                var from = Math.Max(yc - _before, 0) - need.Y;
                var to   = Math.Min(yc + _after, Height - 1) - need.Y;

                // Rows only move down, so from and to never decrease: new rows at the bottom are
                // added and rows above from are subtracted.
                for (var y = addedTo + 1; y <= to; y++)
                    for (var x = 0; x < w; x++) colSum[x] += lum[y * w + x];
                for (var y = addedFrom; y < from; y++)
                    for (var x = 0; x < w; x++) colSum[x] -= lum[y * w + x];
                addedFrom = from;
                addedTo   = to;

                var count = to - from + 1;

                long window   = 0;
                var  windowLeft  = 0;
                var  windowRight = -1;
                for (var i = 0; i < rect.Width; i++)
                {
                    var x0    = Math.Max(rect.X + i - _before, 0) - need.X;
                    var right = Math.Min(rect.X + i + _after, Width - 1) - need.X;
                    // windowRight is the last column in the window sum and windowLeft the first, and
                    // both only advance as i grows.
                    for (; windowRight < right; windowRight++) window += colSum[windowRight + 1];
                    for (; windowLeft < x0; windowLeft++) window -= colSum[windowLeft];

                    var area  = (long)(windowRight - windowLeft + 1) * count;
                    // pixel × area ⩽ window × limit is pixel ⩽ limit × local mean without a
                    // division. For example, with limit 0.85 and a local mean of 100, a pixel of
                    // 85 gets the lower value.
                    var value = (double)lum[(yc - need.Y) * w + rect.X + i - need.X] * area <= (double)window * _limit
                        ? _lower : _upper;

                    // The 32-bit value is stored little-endian across the four RGBA bytes, low
                    // byte first.
                    var o = (j * 128 + i) * 4;
                    dst[o]     = (byte)value;
                    dst[o + 1] = (byte)(value >> 8);
                    dst[o + 2] = (byte)(value >> 16);
                    dst[o + 3] = (byte)(value >> 24);
                }
            }

            return output;
        }
        finally
        {
            Pools<byte>.Pool.Return(pixels);
            Pools<int>.Pool.Return(lum);
            Pools<int>.Pool.Return(colSum);
        }
    }

}
