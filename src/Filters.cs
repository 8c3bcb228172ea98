/*
 * Holds the settings and edge geometry for the convolution filters. `ConvolveSpec` carries a
 * kernel's radii, its separable or full weights, and its unsharp-mask settings. `FilterEdge`
 * limits filters to the clamp, mirror and constant edge modes and grows an output region by a
 * pass's margins to find the input to read. It then maps out-of-image columns and rows back into
 * that read region. A negative mapped index stands for a constant edge and yields zeros or -1. A
 * mapped index outside the region read throws, rather than reading the wrong pixel.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// A discrete linear kernel together with the settings of a convolution or sharpening pass.
/// </summary>
internal sealed class ConvolveSpec
{
    /// <summary>The horizontal radius: the kernel is `(2 * radius_x + 1)` wide.</summary>
    public int RadiusX { get; init; }

    /// <summary>The vertical radius.</summary>
    public int RadiusY { get; init; }

    /// <summary>The row half of a separable kernel; null for general kernels.</summary>
    public float[]? Horizontal { get; init; }

    /// <summary>The column half of a separable kernel; null for general kernels.</summary>
    public float[]? Vertical { get; init; }

    /// <summary>The full kernel in row-major order.</summary>
    public float[]? Full { get; init; }

    /// <summary>The constant added to every output value.</summary>
    public float Offset { get; init; }

    /// <summary>Whether this is an unsharp-mask pass.</summary>
    public bool Unsharp { get; init; }

    /// <summary>Whether intermediate results are clamped between passes.</summary>
    public bool ClampBetweenPasses { get; init; }

    /// <summary>The strength of the correction.</summary>
    public float Amount { get; init; }

    /// <summary>The threshold below which the correction is reduced.</summary>
    public float Threshold { get; init; }
}

/// <summary>
/// Validation and geometry shared by the filter family.
/// </summary>
internal static class FilterEdge
{
    /// <summary>
    /// Rejects edge modes the filters do not support.
    /// </summary>
    public static void Validate(EdgeMode mode)
    {
        if (mode is not (EdgeMode.Clamp or EdgeMode.Mirror or EdgeMode.Constant))
        {
            throw new ArgumentOutOfRangeException(nameof(mode),
                "Filters support the Clamp, Mirror and Constant edge modes.");
        }
    }

    /// <summary>
    /// The input region a pass needs for one output region: the output grown by the
    /// pass's margins and clamped to the image.
    /// </summary>
    public static ImageRect Need(ImageRect output, int marginX, int marginY, int width, int height)
    {
        // Example: output (0, 0, 128, 128) with margins of 3 gives (0, 0, 131, 131) when the image
        // is at least 131 pixels each way. The margin past the image edge is left to `Map`.
        int left = Math.Max(0, output.X - marginX);
        int top = Math.Max(0, output.Y - marginY);
        int right = Math.Min(width, output.Right + marginX);
        int bottom = Math.Min(height, output.Bottom + marginY);
        return new ImageRect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Callers treat a negative result as a position that maps to no pixel and fill it with zeros
    /// or -1.
    /// </summary>
    public static int Map(int i, int n, EdgeMode mode) => AffineKernel.MapIndex(i, n, mode);

    /// <summary>
    /// Fills a row's padding slots with copies of the columns the edge mode maps them to,
    /// so the row kernel never branches per tap. Slots the mode maps to no pixel are zeroed.
    /// </summary>
    public static void FillRowPadding(Span<float> row, int stride, int firstColumn,
        int padLeft, int padRight, int presentX, int presentWidth, int imageWidth, EdgeMode mode)
    {
        // The row holds `padLeft` slots, then `presentWidth` read pixels, then `padRight` slots,
        // each `stride` floats wide. Left slot `i` stands for column `firstColumn + i`. The
        // present pixels must already be in place, because padding is copied from them.
        for (int i = 0; i < padLeft; i++)
            CopyMapped(row, stride, i, firstColumn + i, padLeft, presentX, presentWidth, imageWidth, mode);
        // Right slot `i` stands for the column just past the present run, `presentX + presentWidth
        // + i`.
        int right = padLeft + presentWidth;
        for (int i = 0; i < padRight; i++)
            CopyMapped(row, stride, right + i, presentX + presentWidth + i, padLeft, presentX, presentWidth, imageWidth, mode);
    }

    private static void CopyMapped(Span<float> row, int stride, int slot, int column, int padLeft,
        int presentX, int presentWidth, int imageWidth, EdgeMode mode)
    {
        int mapped = Map(column, imageWidth, mode);
        var destination = row.Slice(slot * stride, stride);
        if (mapped < 0) { destination.Clear(); return; }
        int from = mapped - presentX;
        // The unsigned cast also catches a negative `from`, so a single test rejects both sides of
        // the read run.
        if ((uint)from >= presentWidth)
        {
            throw new ImageOperationException("A filter margin pixel fell outside the region that was read.");
        }
        row.Slice((padLeft + from) * stride, stride).CopyTo(destination);
    }

    /// <summary>
    /// The row in a read block that an output row's vertical sample comes from, mapped
    /// through the edge mode. `-1` stands for a constant-filled edge row.
    /// </summary>
    public static int LocalRow(int y, int height, int regionY, int regionHeight, EdgeMode mode)
    {
        // Example: `y` = -2 with clamp maps to row 0, and with `regionY` 0 this returns local row
        // 0. A negative mapping returns -1 so the caller can use its constant row.
        int mapped = Map(y, height, mode);
        if (mapped < 0) return -1;
        int local = mapped - regionY;
        if ((uint)(mapped - regionY) >= (uint)regionHeight)
        {
            throw new ImageOperationException("A filter margin row fell outside the region that was read.");
        }
        return local;
    }
}
