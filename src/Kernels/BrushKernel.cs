/*
 * Converts each float to a byte by scaling it by 255, adding 0.5, truncating and clamping to
 * 0..255, so 0.5 becomes 128 and 1.0 becomes 255. The vector loop and the scalar tail apply the
 * same formula element by element, without regard to channel.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

internal static class BrushKernel
{
    public static void RgbaF32ToRgba8(ReadOnlySpan<float> source, Span<byte> destination)
    {
        // Only the destination length is checked, and any destination bytes past source.Length are
        // left untouched.
        if (destination.Length < source.Length)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }

        int phase = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            var scale = Vector128.Create(255f);
            var half = Vector128.Create(0.5f);
            var zero = Vector128<int>.Zero;
            var max = Vector128.Create(255);
            // Sixteen floats per pass: four groups of four lanes are each quantized by Q, then
            // narrowed to 16 bits and then to bytes in element order; the clamp in Q keeps every
            // value within 0..255, so neither narrowing loses bits.
            for (; phase + 16 <= source.Length; phase += 16)
            {
                var i0 = Q(Vector128.Create<float>(source.Slice(phase, 4)), scale, half, zero, max);
                var i1 = Q(Vector128.Create<float>(source.Slice(phase + 4, 4)), scale, half, zero, max);
                var i2 = Q(Vector128.Create<float>(source.Slice(phase + 8, 4)), scale, half, zero, max);
                var i3 = Q(Vector128.Create<float>(source.Slice(phase + 12, 4)), scale, half, zero, max);
                var s01 = Vector128.Narrow(i0, i1);
                var s23 = Vector128.Narrow(i2, i3);
                Vector128.Narrow(Vector128.AsUInt16(s01), Vector128.AsUInt16(s23)).CopyTo(destination.Slice(phase, 16));
            }
        }

        RgbaF32ToRgba8Scalar(source.Slice(phase), destination.Slice(phase));
    }

    private static Vector128<int> Q(
        Vector128<float> v,
        Vector128<float> scale,
        Vector128<float> half,
        Vector128<int> zero,
        Vector128<int> max)
    {
        var scaled = v * scale + half;
        return Vector128.Min(Vector128.Max(Vector128.ConvertToInt32(scaled), zero), max);
    }

    public static void RgbaF32ToRgba8Scalar(ReadOnlySpan<float> source, Span<byte> destination)
    {
        for (int i = 0; i < source.Length; i++)
        {
            // Out-of-range inputs are clamped afterwards, for example -0.2 gives -50 and becomes
            // 0, while 2.0 gives 510 and becomes 255.
            int value = (int)(source[i] * 255f + 0.5f);
            destination[i] = (byte)(value < 0 ? 0 : (value > 255 ? 255 : value));
        }
    }
}
