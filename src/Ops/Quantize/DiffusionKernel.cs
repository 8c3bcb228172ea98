/*
 * Describes an error-diffusion kernel as integer taps (column offset, row offset, weight) over a
 * common divisor. It precomputes each tap's float weight and how far the taps reach left, right
 * and downward.
 */
namespace OneImage.Ops.Quantize;

internal sealed class DiffusionKernel
{
    public DiffusionKernel(int divisor, params (int Dx, int Dy, int Mul)[] taps)
    {
        Divisor = divisor;
        Taps = taps;
        // Reaches start at 0, so no reach is negative. For example, taps (1,0,7), (-1,1,3),
        // (0,1,5) and (1,1,1) over 16 give Left 1, Right 1 and RowsBelow 1, with coefficients
        // 0.4375, 0.1875, 0.3125 and 0.0625.
        int below = 0, left = 0, right = 0;
        foreach (var (dx, dy, _) in taps)
        {
            below = Math.Max(below, dy);
            left = Math.Max(left, -dx);
            right = Math.Max(right, dx);
        }

        RowsBelow = below;
        Left = left;
        Right = right;
        // Per-tap weights as float fractions of the divisor.
        var coefficients = new float[taps.Length];
        for (int i = 0; i < coefficients.Length; i++) coefficients[i] = (float)taps[i].Mul / divisor;
        Coefficients = coefficients;
    }

    public int Divisor { get; }
    public (int Dx, int Dy, int Mul)[] Taps { get; }
    public float[] Coefficients { get; }

    /// <summary>The deepest row offset any tap reaches below the current row.</summary>
    public int RowsBelow { get; }

    // Horizontal reach of the taps to the left and right of the source pixel.
    public int Left { get; }
    public int Right { get; }
}
