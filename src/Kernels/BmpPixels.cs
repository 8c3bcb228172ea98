/*
 * Reorders the bytes of 3- and 4-byte pixels so the first and third byte of each pixel trade
 * places. Swap3 and Swap4 keep the pixel width, and Narrow4 also drops every fourth byte. Each
 * public entry point first runs a 128-bit shuffle loop when the hardware supports one, then hands
 * the remaining whole pixels to its scalar counterpart, which can also be called on its own. The
 * three static masks are the shuffles those loops use, and every path leaves the middle byte of a
 * pixel where it is.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

internal static class BmpPixels
{
    /// <summary>
    /// Swaps bytes 0 and 2 within each of five 3-byte pixels and passes byte 15, which belongs to
    /// the next pixel, through unchanged.
    /// </summary>
    private static readonly Vector128<byte> s_swap3 =
        Vector128.Create((byte)2, 1, 0, 5, 4, 3, 8, 7, 6, 11, 10, 9, 14, 13, 12, 15);

    /// <summary>
    /// Gathers bytes 2, 1, 0 of each of four 4-byte pixels into lanes 0 to 11 and puts the four
    /// fourth bytes in lanes 12 to 15.
    /// </summary>
    private static readonly Vector128<byte> s_narrow4 =
        Vector128.Create((byte)2, 1, 0, 6, 5, 4, 10, 9, 8, 14, 13, 12, 3, 7, 11, 15);

    /// <summary>
    /// Swaps bytes 0 and 2 within each of four 4-byte pixels and keeps the fourth byte in place.
    /// </summary>
    private static readonly Vector128<byte> s_swap4 =
        Vector128.Create((byte)2, 1, 0, 3, 6, 5, 4, 7, 10, 9, 8, 11, 14, 13, 12, 15);

    public static void Swap3(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        int count = pixels * 3;
        // Slicing throws if either span holds fewer than pixels*3 bytes, and the unchecked loads
        // and stores below rely on that bound.
        src = src.Slice(0, count);
        dst = dst.Slice(0, count);

        int done = 0;
        if (Vector128.IsHardwareAccelerated && count >= 16)
        {
            ref byte rs = ref MemoryMarshal.GetReference(src);
            ref byte rd = ref MemoryMarshal.GetReference(dst);
            var shuffle = s_swap3;

            // Three overlapping 16-byte loads advance 15 pixels (45 bytes) per pass, and the
            // condition keeps the third load, which ends at byte done+46, inside the span.
            for (; done <= count - 48; done += 45)
            {
                var a = Vector128.LoadUnsafe(in rs, (uint)done);
                var b = Vector128.LoadUnsafe(in rs, (uint)(done + 15));
                var c = Vector128.LoadUnsafe(in rs, (uint)(done + 30));
                Vector128.StoreUnsafe(Vector128.Shuffle(a, shuffle), ref rd, (uint)done);
                Vector128.StoreUnsafe(Vector128.Shuffle(b, shuffle), ref rd, (uint)(done + 15));
                Vector128.StoreUnsafe(Vector128.Shuffle(c, shuffle), ref rd, (uint)(done + 30));
            }

            // Each step converts five pixels and stores a 16th byte that is still unconverted;
            // because done+16 <= count, that byte lies in a later pixel that the next step or the
            // scalar tail rewrites. Example: count=30 skips the wide loop, runs this loop once,
            // and leaves five pixels to Swap3Scalar.
            for (; done <= count - 16; done += 15)
            {
                var v = Vector128.LoadUnsafe(in rs, (uint)done);
                Vector128.StoreUnsafe(Vector128.Shuffle(v, shuffle), ref rd, (uint)done);
            }

            done -= done % 3;
        }

        Swap3Scalar(src.Slice(done), dst.Slice(done), (count - done) / 3);
    }

    public static void Swap3Scalar(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        for (int p = 0; p < pixels; p++)
        {
            byte blue = src[p * 3], green = src[p * 3 + 1], red = src[p * 3 + 2];
            dst[p * 3] = red;
            dst[p * 3 + 1] = green;
            dst[p * 3 + 2] = blue;
        }
    }

    public static void Narrow4(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        // Throws unless src holds pixels*4 bytes and dst holds pixels*3 bytes.
        src = src.Slice(0, pixels * 4);
        dst = dst.Slice(0, pixels * 3);

        int done = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref byte rs = ref MemoryMarshal.GetReference(src);
            ref byte rd = ref MemoryMarshal.GetReference(dst);
            var shuffle = s_narrow4;

            // Each 16-byte store writes 12 RGB bytes followed by four alpha bytes, and the
            // following pixels overwrite those alpha bytes; the first test keeps the store inside
            // dst. Example: pixels=5 gives 16 <= 15, so all five pixels go to the scalar loop,
            // while pixels=6 converts four pixels here and leaves two.
            for (; done * 3 + 16 <= pixels * 3 && done + 4 <= pixels; done += 4)
            {
                var v = Vector128.LoadUnsafe(in rs, (uint)(done * 4));
                Vector128.StoreUnsafe(Vector128.Shuffle(v, shuffle), ref rd, (uint)(done * 3));
            }
        }

        Narrow4Scalar(src.Slice(done * 4), dst.Slice(done * 3), pixels - done);
    }

    /// <summary>
    /// Writes three bytes per pixel from four-byte input and discards the fourth byte.
    /// </summary>
    public static void Narrow4Scalar(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        for (int p = 0; p < pixels; p++)
        {
            byte blue = src[p * 4], green = src[p * 4 + 1], red = src[p * 4 + 2];
            dst[p * 3] = red;
            dst[p * 3 + 1] = green;
            dst[p * 3 + 2] = blue;
        }
    }

    public static void Swap4(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        int count = pixels * 4;
        src = src.Slice(0, count);
        dst = dst.Slice(0, count);

        int done = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref byte rs = ref MemoryMarshal.GetReference(src);
            ref byte rd = ref MemoryMarshal.GetReference(dst);
            var shuffle = s_swap4;

            // Four pixels per 16-byte step with no overlap, and (count - done) / 4 pixels are left
            // for the scalar loop.
            for (; done <= count - 16; done += 16)
            {
                var v = Vector128.LoadUnsafe(in rs, (uint)done);
                Vector128.StoreUnsafe(Vector128.Shuffle(v, shuffle), ref rd, (uint)done);
            }
        }

        Swap4Scalar(src.Slice(done), dst.Slice(done), (count - done) / 4);
    }

    public static void Swap4Scalar(ReadOnlySpan<byte> src, Span<byte> dst, int pixels)
    {
        for (int p = 0; p < pixels; p++)
        {
            // Alpha is copied unchanged, so only the outer two bytes move.
            byte blue = src[p * 4], green = src[p * 4 + 1], red = src[p * 4 + 2], alpha = src[p * 4 + 3];
            dst[p * 4] = red;
            dst[p * 4 + 1] = green;
            dst[p * 4 + 2] = blue;
            dst[p * 4 + 3] = alpha;
        }
    }
}
