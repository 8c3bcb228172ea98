/*
 * Copies rows of fixed-size pixels out of a byte buffer with any byte step between neighbours,
 * which covers plain copies, mirrored rows and strided gathers. It also fills rows with one
 * repeated pixel. GatherRow checks the first and last source pixels and the destination against
 * their buffers, then picks one of three copies: a block copy, a vectorized reverse for 4-byte
 * pixels, or a per-pixel loop sized to the pixel width.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

// Bulk pixel movement plus narrow uniform-fill helpers for the geometry surface.
internal static class GeometryKernel
{
    // Copy `count` pixels from src starting at byte offset `first`, stepping `step` bytes between
    // neighbours. step == bytesPerPixel is a plain block copy, step == -4 with 4-byte pixels is the
    // vectorized mirror case, and any other step gathers one pixel at a time.
    public static void GatherRow(ReadOnlySpan<byte> src, long first, long step, Span<byte> dst, int count, int bytesPerPixel)
    {
        if (count <= 0) return;
        // Checking the first and last offsets also covers negative steps: five mirrored 4-byte
        // pixels with first 16 and step -4 read bytes 0..19.
        long last = first + (count - 1) * step;
        if (Math.Min(first, last) < 0 || Math.Max(first, last) + bytesPerPixel > src.Length || dst.Length < (long)count * bytesPerPixel)
            throw new ArgumentException("Gather reads or writes outside its buffers.");
        ref byte s = ref Unsafe.Add(ref MemoryMarshal.GetReference(src), (nint)first);
        ref byte d = ref MemoryMarshal.GetReference(dst);
        if (step == bytesPerPixel)
        {
            // A step equal to the pixel size means the source pixels are adjacent, so the whole
            // run is one block.
            Unsafe.CopyBlockUnaligned(ref d, in s, (uint)(count * bytesPerPixel));
            return;
        }
        // Mirroring 4-byte pixels: one 8-lane permute then a contiguous store.
        if (step == -4
            && bytesPerPixel == 4 && Vector256.IsHardwareAccelerated)
        {
            ReverseRow4(ref s, ref d, count);
            return;
        }
        // Pixel widths with a matching unmanaged type move as one unaligned load and store;
        // any other width is copied byte by byte.
        switch (bytesPerPixel)
        {
            case 1: Gather<byte>(ref s, step, ref d, count); break;
            case 2: Gather<ushort>(ref s, step, ref d, count); break;
            case 3: Gather<Bytes3>(ref s, step, ref d, count); break;
            case 4: Gather<uint>(ref s, step, ref d, count); break;
            case 6: Gather<Bytes6>(ref s, step, ref d, count); break;
            case 8: Gather<ulong>(ref s, step, ref d, count); break;
            case 12: Gather<Bytes12>(ref s, step, ref d, count); break;
            case 16: Gather<Int128>(ref s, step, ref d, count); break;
            default:
                for (int i = 0; i < count; i++)
                    for (int b = 0; b < bytesPerPixel; b++)
                        Unsafe.Add(ref d, i * bytesPerPixel + b) = Unsafe.Add(ref s, (nint)(i * step + b));
                break;
        }
    }

    // 4-byte step -4 gather: each group of 8 source pixels is loaded, reversed by a u32 permute and
    // stored contiguously; the remainder goes pixel by pixel.
    private static void ReverseRow4(ref byte s, ref byte d, int count)
    {
        Vector256<uint> v = Vector256.Create(7u, 6u, 5u, 4u, 3u, 2u, 1u, 0u);
        int i = 0;
        // Block i loads 32 bytes from s-4*(i+7), which hold source pixels i+7 down to i. Reversing
        // the lanes puts them in destination order i..i+7. Each block lies between first and last,
        // so GatherRow's bounds check covers it.
        for (; i + 8 <= count; i += 8)
            Vector256.StoreUnsafe(Vector256.Shuffle(Vector256.LoadUnsafe(in Unsafe.As<byte, uint>(ref Unsafe.Add(ref s, -4 * (i + 7)))), v),
                ref Unsafe.As<byte, uint>(ref Unsafe.Add(ref d, i * 4)));
        for (; i < count; i++)
            Unsafe.WriteUnaligned(ref Unsafe.Add(ref d, i * 4), Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref s, -4 * i)));
    }

    /// <summary>
    /// Each pixel is one unaligned read of T at byte i*step and one unaligned write at byte i*n, so
    /// T's size is taken as the pixel size.
    /// </summary>
    private static void Gather<T>(ref byte s, long step, ref byte d, int count) where T : unmanaged
    {
        int n = Unsafe.SizeOf<T>();
        for (int i = 0; i < count; i++)
            Unsafe.WriteUnaligned(ref Unsafe.Add(ref d, i * n), Unsafe.ReadUnaligned<T>(ref Unsafe.Add(ref s, (nint)(i * step))));
    }

    // Fills the destination with `count` copies of `pixel`.
    public static void FillRow(Span<byte> dst, int count, ReadOnlySpan<byte> pixel)
    {
        // The pixel's length sets the stride. A count of 0 writes nothing and passes the length
        // check.
        int stride = pixel.Length;
        if (dst.Length < (long)count * stride) throw new ArgumentException("Destination too short.");
        for (int i = 0; i < count; i++)
            pixel.CopyTo(dst.Slice(i * stride, stride));
    }
}
