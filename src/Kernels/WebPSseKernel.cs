/*
 * Computes the sum of squared differences between two square byte blocks of side 4, 8 or 16, each
 * located by a start offset and a row stride in its own span. Sse checks bounds, then packs rows
 * into 16-byte vectors: one, two or four rows per vector depending on size. Square turns each
 * vector pair into four 32-bit partial sums, which are added at the end. Without Vector128
 * acceleration, the plain double loop in Scalar does the same work.
 */
using System.Buffers.Binary;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

internal static class WebPSseKernel
{
    public static long Sse(ReadOnlySpan<byte> a, int ao, int astride, ReadOnlySpan<byte> b, int bo, int bstride, int size)
    {
        // The end of the last row, offset + (size-1)*stride + size, is computed in long so large
        // strides cannot wrap past the length check. Requiring stride ≥ size means rows of one
        // block cannot overlap.
        if (size is not (4 or 8 or 16) || ao < 0 || bo < 0 || astride < size || bstride < size ||
            ao + (long)(size - 1) * astride + size > a.Length || bo + (long)(size - 1) * bstride + size > b.Length)
            throw new ArgumentException("Invalid block.");
        if (!Vector128.IsHardwareAccelerated) return Scalar(a, ao, astride, b, bo, bstride, size);
        var sum = Vector128<int>.Zero;
        if (size == 16)
        {
            for (var y = 0; y < 16; y++)
                sum += Square(Vector128.Create<byte>(a.Slice(ao + (y * astride), 16)),
                    Vector128.Create<byte>(b.Slice(bo + (y * bstride), 16)));
        }
        else if (size == 8)
        {
            // Each step reads two 8-byte rows as little-endian ulongs so one 16-byte vector holds
            // both rows; byte order within the vector does not change the sum.
            for (var y = 0; y < 8; y += 2)
            {
                var av = Vector128.AsByte(Vector128.Create(
                    BinaryPrimitives.ReadUInt64LittleEndian(a.Slice(ao + (y * astride), 8)),
                    BinaryPrimitives.ReadUInt64LittleEndian(a.Slice(ao + ((y + 1) * astride), 8))));
                var bv = Vector128.AsByte(Vector128.Create(
                    BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(bo + (y * bstride), 8)),
                    BinaryPrimitives.ReadUInt64LittleEndian(b.Slice(bo + ((y + 1) * bstride), 8))));
                sum += Square(av, bv);
            }
        }
        else
        {
            // All 16 bytes of a 4x4 block fit in one vector, so a single Square call sets sum
            // directly.
            var av = Vector128.AsByte(Vector128.Create(
                BinaryPrimitives.ReadUInt32LittleEndian(a.Slice(ao, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(a.Slice(ao + astride, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(a.Slice(ao + (2 * astride), 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(a.Slice(ao + (3 * astride), 4))));
            var bv = Vector128.AsByte(Vector128.Create(
                BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(bo, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(bo + bstride, 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(bo + (2 * bstride), 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(bo + (3 * bstride), 4))));
            sum = Square(av, bv);
        }
        // The worst case is 256 differences of 255: 256 * 65025 = 16,646,400, which fits easily in
        // the int lanes before widening to long.
        return Vector128.Sum(sum);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Square(Vector128<byte> a, Vector128<byte> b)
    {
        // Taking max minus min gives |a - b| per byte without unsigned wraparound. The widened
        // values stay in 0..255, so reading them as signed 16-bit is exact.
        var d = Vector128.Max(a, b) - Vector128.Min(a, b);
        var lo = Vector128.AsInt16(Vector128.WidenLower(d));
        var hi = Vector128.AsInt16(Vector128.WidenUpper(d));
        // MultiplyAddAdjacent squares each 16-bit difference and adds neighboring pairs into
        // 32-bit lanes. The fallback widens to 32 bits and adds four squared vectors. Both paths
        // leave four squares in each lane, so the totals match.
        if (System.Runtime.Intrinsics.X86.Sse2.IsSupported)
            return System.Runtime.Intrinsics.X86.Sse2.MultiplyAddAdjacent(lo, lo) +
                   System.Runtime.Intrinsics.X86.Sse2.MultiplyAddAdjacent(hi, hi);
        var (l0, l1) = Vector128.Widen(lo);
        var (h0, h1) = Vector128.Widen(hi);
        return l0 * l0 + l1 * l1 + h0 * h0 + h1 * h1;
    }

    /// <summary>
    /// Reference path: bytes promote to int, so diff ranges over -255..255 and its square is never
    /// negative.
    /// </summary>
    public static long Scalar(ReadOnlySpan<byte> a, int ao, int astride, ReadOnlySpan<byte> b, int bo, int bstride, int size)
    {
        long sum = 0;
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var diff = a[ao + (y * astride) + x] - b[bo + (y * bstride) + x];
                sum += diff * diff;
            }
        return sum;
    }
}
