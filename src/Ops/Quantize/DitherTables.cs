/*
 * Supplies the constant tables for dithering: error-diffusion kernels as weighted taps onto pixels
 * to the right and below, and ordered threshold matrices whose values run from 0 to side²−1 in
 * row-major order. Each lookup returns null for a mode outside its family, so a caller can tell a
 * diffusion mode from an ordered one by which lookup answers.
 */
using System.Buffers;
using System.Numerics;

namespace OneImage.Ops.Quantize;

internal static class DitherTables
{
    // Taps are (dx, dy, weight) with dy>=0; (0,0,0) implicit.
    public static DiffusionKernel? Kernel(Dither dither) => dither switch
    {
        Dither.FloydSteinberg => s_floydSteinberg,
        Dither.Atkinson => s_atkinson,
        Dither.Burkes => s_burkes,
        Dither.JarvisJudiceNinke => s_jarvis,
        Dither.Sierra2 => s_sierra2,
        Dither.Sierra3 => s_sierra3,
        Dither.SierraLite => s_sierraLite,
        Dither.StevensonArce => s_stevenson,
        Dither.Stucki => s_stucki,
        _ => null,
    };

    /// <summary>
    /// In every kernel here except Atkinson, the first argument equals the sum of the tap weights.
    /// Atkinson's six weights of 1 sum to 6 against 8, so a quarter of each error is not passed on.
    /// </summary>
    static readonly DiffusionKernel s_floydSteinberg = new(16, (1, 0, 7), (-1, 1, 3), (0, 1, 5), (1, 1, 1));
    static readonly DiffusionKernel s_atkinson = new(8, (1, 0, 1), (2, 0, 1), (-1, 1, 1), (0, 1, 1), (1, 1, 1), (0, 2, 1));
    static readonly DiffusionKernel s_burkes = new(32,
        (1, 0, 8), (2, 0, 4), (-2, 1, 2), (-1, 1, 4), (0, 1, 8), (1, 1, 4), (2, 1, 2));
    static readonly DiffusionKernel s_jarvis = new(48,
        (1, 0, 7), (2, 0, 5), (-2, 1, 3), (-1, 1, 5), (0, 1, 7), (1, 1, 5), (2, 1, 3),
        (-2, 2, 1), (-1, 2, 3), (0, 2, 5), (1, 2, 3), (2, 2, 1));
    static readonly DiffusionKernel s_sierra2 = new(16,
        (1, 0, 4), (2, 0, 3), (-2, 1, 1), (-1, 1, 2), (0, 1, 3), (1, 1, 2), (2, 1, 1));
    static readonly DiffusionKernel s_sierra3 = new(32,
        (1, 0, 5), (2, 0, 3), (-2, 1, 2), (-1, 1, 4), (0, 1, 5), (1, 1, 4), (2, 1, 2),
        (-1, 2, 2), (0, 2, 3), (1, 2, 2));
    static readonly DiffusionKernel s_sierraLite = new(4, (1, 0, 2), (-1, 1, 1), (0, 1, 1));
    static readonly DiffusionKernel s_stevenson = new(200,
        (2, 0, 32), (-3, 1, 12), (-1, 1, 26), (1, 1, 30), (3, 1, 16),
        (-2, 2, 12), (0, 2, 26), (2, 2, 12),
        (-3, 3, 5), (-1, 3, 12), (1, 3, 12), (3, 3, 5));
    static readonly DiffusionKernel s_stucki = new(42,
        (1, 0, 8), (2, 0, 4), (-2, 1, 2), (-1, 1, 4), (0, 1, 8), (1, 1, 4), (2, 1, 2),
        (-2, 2, 1), (-1, 2, 2), (0, 2, 4), (1, 2, 2), (2, 2, 1));

    /// <summary>
    /// Returns the table row-major, with its side written to size. Ordered shares the 8x8 Bayer
    /// table, and every other mode yields null with size 0.
    /// </summary>
    public static int[]? Matrix(Dither dither, out int size)
    {
        switch (dither)
        {
            case Dither.Bayer2x2: size = 2; return s_bayer2;
            case Dither.Ordered3x3: size = 3; return s_ordered3;
            case Dither.Bayer4x4: size = 4; return s_bayer4;
            case Dither.Ordered:
            case Dither.Bayer8x8: size = 8; return s_bayer8;
            case Dither.Bayer16x16: size = 16; return s_bayer16;
            default: size = 0; return null;
        }
    }

    static readonly int[] s_bayer2 = [0, 2, 3, 1];
    static readonly int[] s_bayer4 = Double(s_bayer2, 2);
    static readonly int[] s_bayer8 = Double(s_bayer4, 4);
    static readonly int[] s_bayer16 = Double(s_bayer8, 8);
    static readonly int[] s_ordered3 = [0, 5, 2, 7, 4, 8, 3, 6, 1];

    /// <summary>
    /// Builds a matrix twice as wide by multiplying each value by 4 and adding 0, 2, 3 or 1 for the
    /// top-left, top-right, bottom-left and bottom-right copies. The values still cover 0 to m²−1
    /// once each; from the 2x2 table, the first 4x4 row is 0, 8, 2, 10.
    /// </summary>
    static int[] Double(int[] b, int n)
    {
        int m = n * 2;
        int[] o = new int[m * m];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int v = b[y * n + x] * 4;
                o[y * m + x] = v;
                o[y * m + x + n] = v + 2;
                o[(y + n) * m + x] = v + 3;
                o[(y + n) * m + x + n] = v + 1;
            }
        return o;
    }
}
