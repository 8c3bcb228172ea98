/*
 * Adds the inverse-transformed 4x4 residual into the reconstruction buffer by forwarding to a
 * shared kernel with the same 32-byte row stride as the prediction code.
 */
namespace OneImage.Codecs.WebP;

/// <summary>4x4 inverse DCT per RFC 6386 §14.3, working in place on the reconstruction
/// buffer and adding (not replacing) the prediction.</summary>
internal static class Idct
{
    private const int Bps = 32;

    /// <summary>
    /// Fixed-point multipliers: Mul1(100) = (2009100 &gt;&gt; 16) + 100 = 130, and Mul2(100) =
    /// 3546800 &gt;&gt; 16 = 54.
    /// </summary>
    private static int Mul1(int a) => ((a * 20091) >> 16) + a;
    private static int Mul2(int a) => (a * 35468) >> 16;
    private static byte Clip(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    /// <summary>Adds the inverse-transformed residual to <paramref name="dst"/> (a 4x4 window
    /// at <paramref name="off"/> with row stride <see cref="Bps"/>).</summary>
    public static void Add(ReadOnlySpan<short> input, byte[] dst, int off) =>
        OneImage.Kernels.WebPIdctKernel.Add(input, dst, off, Bps);
}
