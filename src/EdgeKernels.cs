/*
 * Maps each EdgeDetector value to the convolution kernels and the EdgeCombine rule EdgeDetectNode
 * uses to merge their responses. Gradient pairs combine by magnitude, the single Laplacian-style
 * kernels stand alone, and the eight-direction compass sets combine by maximum. Any other detector
 * value throws ArgumentOutOfRangeException.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>An edge-detection kernel: weights laid out row-major, anchored at
/// (Width / 2, Height / 2).</summary>
internal sealed class EdgeKernel
{
    public EdgeKernel(int width, int height, float[] weights) { Width = width; Height = height; Weights = weights; }
    public int Width { get; }
    public int Height { get; }
    public float[] Weights { get; }
    /// <summary>
    /// Anchors are the centre for odd sizes and the cell down and right of centre for even ones: a
    /// 2x2 kernel anchors at (1, 1), a 3x3 at (1, 1), a 5x5 at (2, 2).
    /// </summary>
    public int AnchorX => Width >> 1;
    public int AnchorY => Height >> 1;
}

/// <summary>Kernel sets and the rule that combines their responses for each supported
/// edge detector.</summary>
internal static class EdgeKernels
{
    public static (EdgeKernel[] Kernels, EdgeCombine Combine) For(EdgeDetector detector) => detector switch
    {
        EdgeDetector.Sobel => (Pair(3, [-1, 0, 1, -2, 0, 2, -1, 0, 1], [-1, -2, -1, 0, 0, 0, 1, 2, 1]), EdgeCombine.Magnitude),
        EdgeDetector.Prewitt => (Pair(3, [-1, 0, 1, -1, 0, 1, -1, 0, 1], [1, 1, 1, 0, 0, 0, -1, -1, -1]), EdgeCombine.Magnitude),
        EdgeDetector.Scharr => (Pair(3, [-3, 0, 3, -10, 0, 10, -3, 0, 3], [3, 10, 3, 0, 0, 0, -3, -10, -3]), EdgeCombine.Magnitude),
        EdgeDetector.RobertsCross => (Pair(2, [1, 0, 0, -1], [0, 1, -1, 0]), EdgeCombine.Magnitude),
        EdgeDetector.Kayyali => (Pair(3, [6, 0, -6, 0, 0, 0, -6, 0, 6], [-6, 0, 6, 0, 0, 0, 6, 0, -6]), EdgeCombine.Magnitude),
        EdgeDetector.Laplacian3x3 => ([new EdgeKernel(3, 3, [-1, -1, -1, -1, 8, -1, -1, -1, -1])], EdgeCombine.Single),
        EdgeDetector.Laplacian5x5 => ([new EdgeKernel(5, 5, [-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, 24, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1])], EdgeCombine.Single),
        EdgeDetector.LaplacianOfGaussian => ([new EdgeKernel(5, 5, [0, 0, -1, 0, 0, 0, -1, -2, -1, 0, -1, -2, 16, -2, -1, 0, -1, -2, -1, 0, 0, 0, -1, 0, 0])], EdgeCombine.Single),
        EdgeDetector.Kirsch => (Compass([5, 5, 5, -3, -3, -3, -3, -3]), EdgeCombine.Max),
        EdgeDetector.Robinson => (Compass([1, 2, 1, 0, -1, -2, -1, 0]), EdgeCombine.Max),
        _ => throw new ArgumentOutOfRangeException(nameof(detector)),
    };

    /// <summary>
    /// The magnitude combine reads the first kernel's response as x and the second as y.
    /// </summary>
    private static EdgeKernel[] Pair(int size, float[] x, float[] y) => [new EdgeKernel(size, size, x), new EdgeKernel(size, size, y)];

    // The eight rotations of the outer ring's weights about the centre, read off one fixed
    // ring traversal so the compass runs consecutively (U, UR, R, DR, D, DL, L, UL).
    private static EdgeKernel[] Compass(float[] ring)
    {
        int[] order = [0, 1, 2, 5, 8, 7, 6, 3];   // (-1,-1) (-1,0) (-1,1) (0,1) (1,1) (1,0) (1,-1) (0,-1)
        var kernels = new EdgeKernel[8];
        for (int direction = 0; direction < 8; direction++)
        {
            float[] weights = new float[9];
            // Direction d moves ring[i] to ring position i + d, one cell clockwise per step, and
            // the centre weight stays 0. For Kirsch, direction 0 puts 5 on cells 0, 1, 2 (the top
            // row) and direction 1 on cells 1, 2, 5.
            for (int i = 0; i < 8; i++) weights[order[(i + direction) % 8]] = ring[i];
            kernels[direction] = new EdgeKernel(3, 3, weights);
        }
        return kernels;
    }
}
