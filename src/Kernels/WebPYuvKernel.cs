/*
 * Two row stages each have a vector entry point and a scalar one. Chroma widens a pair of
 * half-width chroma rows into one or two full-width rows, and YuvRow turns full-width Y, U and V
 * rows into interleaved RGB or RGBA bytes. Each vector entry point handles as many whole blocks as
 * fit, then passes its next index to a shared scalar tail. That way edges and leftovers run
 * through the same code as the scalar entry point. The shuffle masks are built once, when the
 * class initialises, and the code shown only reads them afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// The fancy YUV 4:2:0 to RGB conversion from libwebp (upsampling_sse2, yuv_sse2), written with the
/// .NET cross-platform 128-bit intrinsics (Vector128), using SSE2/SSSE3 directly where available.
/// Chroma rows are upsampled to full width with the 3:1 triangle filter; the conversion uses libwebp's
/// fixed-point coefficients. The 3-channel "RGB" and 4-channel "RGBA" rows are interleaved with byte
/// shuffles driven by precomputed masks.
/// </summary>
internal static class WebPYuvKernel
{
    /// <summary>
    /// Shuffle masks for <see cref="Interleave"/>, built at startup: mask [set * channels + channel] moves
    /// that channel's pixel bytes into output vector "set"; every other lane holds 255 and so reads zero.
    /// </summary>
    private static readonly Vector128<byte>[] Rgb24Masks = BuildMasks(3);

    /// <summary>
    /// Four channels need 16 masks, because 16 pixels times four channels fill four 16-byte output
    /// vectors.
    /// </summary>
    private static readonly Vector128<byte>[] Rgba32Masks = BuildMasks(4);

    /// <summary>
    /// Builds channels×channels masks, one for each pair of output vector and channel, covering 16
    /// pixels.
    /// </summary>
    private static Vector128<byte>[] BuildMasks(int channels)
    {
        var count = channels * channels;
        var masks = new Vector128<byte>[count];
        Span<byte> lane = stackalloc byte[16];
        for (var set = 0; set < channels; set++)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                for (var q = 0; q < 16; q++)
                {
                    // j is the byte position in the whole interleaved output, and byte j belongs
                    // to channel j % channels of pixel j / channels. For three channels, set 1 and
                    // q 2 give j 18, which is channel 0 of pixel 6, so lane 2 takes byte 6 of the
                    // red vector.
                    var j = 16 * set + q;
                    lane[q] = j % channels == channel ? (byte)(j / channels) : (byte)255;
                }

                masks[set * channels + channel] = Vector128.Create((ReadOnlySpan<byte>)lane);
            }
        }

        return masks;
    }

    public static void Chroma(
        ReadOnlySpan<byte> t, ReadOnlySpan<byte> c, int width,
        Span<byte> top, Span<byte> bot, bool bottom)
    {
        // Index of the last chroma sample the row uses: width 5 gives 2 (three samples), width 4
        // gives 1 (two samples).
        var last = (width - 1) >> 1;
        // These lengths are checked before any unchecked load or store, so the vector loop can
        // rely on them. bot is only required when bottom is set.
        if (width < 1 || t.Length < last + 1 || c.Length < last + 1 || top.Length < width
            || (bottom && bot.Length < width))
        {
            throw new ArgumentException("Chroma rows are too short.");
        }

        if (!Vector128.IsHardwareAccelerated)
        {
            ChromaScalar(t, c, width, top, bot, bottom);
            return;
        }

        // Trimming t and c to the samples actually used ties the loop bound below to the row
        // width, not to any extra bytes the caller passed.
        t = t.Slice(0, last + 1);
        c = c.Slice(0, last + 1);
        var t0 = t[0];
        var c0 = c[0];
        // The first output pixel uses only the vertical 3:1 blend. For example, t=100 and c=60
        // give (300+60+2)>>2 = 90 on top and (180+100+2)>>2 = 70 below.
        top[0] = (byte)((((3 * t0) + c0) + 2) >> 2);
        if (bottom)
        {
            bot[0] = (byte)((((3 * c0) + t0) + 2) >> 2);
        }

        var x = 1;
        ref var tRef = ref MemoryMarshal.GetReference(t);
        ref var cRef = ref MemoryMarshal.GetReference(c);
        ref var topRef = ref MemoryMarshal.GetReference(top);
        ref var botRef = ref MemoryMarshal.GetReference(bot);
        // Each step loads 16 bytes at x, so x+16 must stay within t. It also stores 16 bytes at
        // 2x-1 through 2x+14, so 2x+15 must not pass width. Only the low eight samples of each
        // load are used, hence the step of eight.
        for (; x + 16 <= t.Length && 2 * x + 15 <= width; x += 8)
        {
            var tm1 = Vector128.WidenLower(Vector128.LoadUnsafe(ref tRef, (uint)(x - 1)));
            var t0v = Vector128.WidenLower(Vector128.LoadUnsafe(ref tRef, (uint)x));
            var cm1 = Vector128.WidenLower(Vector128.LoadUnsafe(ref cRef, (uint)(x - 1)));
            var c0v = Vector128.WidenLower(Vector128.LoadUnsafe(ref cRef, (uint)x));
            // Widening to 16-bit lanes keeps the sums exact, since a0 is at most 4×255+8 = 1028.
            var a0 = tm1 + t0v + cm1 + c0v + Vector128.Create((ushort)8);
            // Shift binds looser than addition, so this is (tm1+3·t0+3·cm1+c0+8)>>3, the same
            // grouping as the scalar tail.
            var b0 = a0 + ((t0v + cm1) << 1) >> 3;
            var e0 = a0 + ((tm1 + c0v) << 1) >> 3;
            // Averaging b0 with tm1 weights the pixel at 2x-1 about 9:3:3:1 toward tm1. With all
            // four inputs at 100: a0 = 408, b0 = 101, d0 = 100.
            var d0 = (b0 + tm1) >> 1;
            var a1 = (e0 + t0v) >> 1;
            // Each result is at most 255, so d0 goes in the low byte and a1 in the high byte of
            // each 16-bit lane. On a little-endian machine that writes top[2x-1] and top[2x] for
            // eight chroma samples in one store.
            Vector128.StoreUnsafe(
                Vector128.AsByte(d0 | (a1 << 8)),
                ref topRef,
                (uint)((2 * x) - 1));
            if (bottom)
            {
                var b1 = (e0 + cm1) >> 1;
                var c1 = (b0 + c0v) >> 1;
                Vector128.StoreUnsafe(
                    Vector128.AsByte(b1 | (c1 << 8)),
                    ref botRef,
                    (uint)((2 * x) - 1));
            }
        }

        // x is now the first chroma index not yet written; the tail finishes that span and the
        // even-width right edge.
        ChromaTail(t, c, width, top, bot, bottom, x);
    }

    /// <summary>
    /// Gives the same bytes as Chroma without vectors. It has no argument check, so a zero width or
    /// short span fails in Slice or indexing instead of raising ArgumentException.
    /// </summary>
    public static void ChromaScalar(
        ReadOnlySpan<byte> t, ReadOnlySpan<byte> c, int width,
        Span<byte> top, Span<byte> bot, bool bottom)
    {
        var last = (width - 1) >> 1;
        t = t.Slice(0, last + 1);
        c = c.Slice(0, last + 1);
        top = top.Slice(0, width);
        var t0 = t[0];
        var c0 = c[0];
        top[0] = (byte)((((3 * t0) + c0) + 2) >> 2);
        if (bottom)
        {
            bot = bot.Slice(0, width);
            bot[0] = (byte)((((3 * c0) + t0) + 2) >> 2);
        }

        ChromaTail(t, c, width, top, bot, bottom, 1);
    }

    /// <summary>
    /// Continues the filter from chroma index x (at least 1) up to last. It carries the previous
    /// pair of samples in tm1 and cm1, so each input byte is read once.
    /// </summary>
    private static void ChromaTail(
        ReadOnlySpan<byte> t, ReadOnlySpan<byte> c, int width,
        Span<byte> top, Span<byte> bot, bool bottom, int x)
    {
        var last = (width - 1) >> 1;
        var tm1 = t[x - 1];
        var cm1 = c[x - 1];
        top = top.Slice(0, width);
        if (bottom)
        {
            bot = bot.Slice(0, width);
        }

        for (; x <= last; x++)
        {
            var t0 = t[x];
            var c0 = c[x];
            // Each step fills output pixels 2x-1 and 2x. b0 weights t0 and cm1 by three, and e0
            // mirrors it, weighting tm1 and c0 by three.
            var a0 = tm1 + t0 + cm1 + c0 + 8;
            var b0 = a0 + (2 * (t0 + cm1)) >> 3;
            var e0 = a0 + (2 * (tm1 + c0)) >> 3;
            top[(2 * x) - 1] = (byte)((b0 + tm1) >> 1);
            top[2 * x] = (byte)((e0 + t0) >> 1);
            if (bottom)
            {
                bot[(2 * x) - 1] = (byte)((e0 + cm1) >> 1);
                bot[2 * x] = (byte)((b0 + c0) >> 1);
            }

            tm1 = t0;
            cm1 = c0;
        }

        // For odd width, pixel width-1 equals 2·last and the loop already wrote it. For even width
        // one pixel is left over and gets the vertical 3:1 blend of the final samples; with width
        // 4, the loop writes pixels 1 and 2 and this writes pixel 3.
        if ((width & 1) == 0)
        {
            top[width - 1] = (byte)((((3 * tm1) + cm1) + 2) >> 2);
            if (bottom)
            {
                bot[width - 1] = (byte)((((3 * cm1) + tm1) + 2) >> 2);
            }
        }
    }

    /// <summary>
    /// Converts one row of per-pixel Y, U and V to RGB (bpp 3) or RGBA (bpp 4); with bpp 4 an empty
    /// alpha fills opaque, otherwise alpha is copied in.
    /// </summary>
    public static void YuvRow(
        ReadOnlySpan<byte> y, ReadOnlySpan<byte> u, ReadOnlySpan<byte> v, ReadOnlySpan<byte> alpha,
        Span<byte> dst, int width, int bpp)
    {
        // The long cast keeps width·bpp from overflowing int in the check. alpha may be empty,
        // meaning opaque, but if given with bpp 4 it must cover the row.
        if (width < 0 || (bpp != 3 && bpp != 4) || y.Length < width || u.Length < width || v.Length < width
            || dst.Length < (long)width * bpp || (bpp == 4 && !alpha.IsEmpty && alpha.Length < width))
        {
            throw new ArgumentException("Invalid row.");
        }

        var x = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref var ry = ref MemoryMarshal.GetReference(y);
            ref var ru = ref MemoryMarshal.GetReference(u);
            ref var rv = ref MemoryMarshal.GetReference(v);
            ref var rdst = ref MemoryMarshal.GetReference(dst);
            ref var ra = ref MemoryMarshal.GetReference(alpha);
            var hasAlpha = !alpha.IsEmpty;
            // Handles 16 pixels per step. This bound, together with the checks above, keeps each
            // 16-byte load and each 48- or 64-byte store inside its span.
            for (; x + 16 <= width; x += 16)
            {
                var yv = Vector128.LoadUnsafe(ref ry, (uint)x);
                var uv = Vector128.LoadUnsafe(ref ru, (uint)x);
                var vv = Vector128.LoadUnsafe(ref rv, (uint)x);
                // The channel math needs 16-bit headroom, so each 16-byte block is split into two
                // eight-lane halves.
                ConvertHalf(
                    Vector128.WidenLower(yv), Vector128.WidenLower(uv), Vector128.WidenLower(vv),
                    out var r16, out var g16, out var b16);
                ConvertHalf(
                    Vector128.WidenUpper(yv), Vector128.WidenUpper(uv), Vector128.WidenUpper(vv),
                    out var r16b, out var g16b, out var b16b);
                // Lanes are already clamped to 0..255, so narrowing loses nothing.
                var r = Vector128.Narrow(r16, r16b);
                var g = Vector128.Narrow(g16, g16b);
                var b = Vector128.Narrow(b16, b16b);
                if (bpp == 3)
                {
                    ref var o = ref Unsafe.Add(ref rdst, (nint)((uint)x * 3));
                    Interleave(Rgb24Masks, 3, r, g, b, default).CopyTo3(ref o);
                }
                else
                {
                    // With no alpha given, the vector is a constant 255, the same opaque value the
                    // tail writes.
                    var a = hasAlpha ? Vector128.LoadUnsafe(ref ra, (uint)x) : Vector128.Create((byte)255);
                    ref var o = ref Unsafe.Add(ref rdst, (nint)((uint)x * 4));
                    Interleave(Rgba32Masks, 4, r, g, b, a).CopyTo4(ref o);
                }
            }
        }

        // Converts the remaining width % 16 pixels, or the whole row without hardware vectors.
        YuvTail(y, u, v, alpha, dst, width, bpp, x);
    }

    /// <summary>Hardware-free reference producing the same RGB/RGBA bytes as <see cref="YuvRow"/>.</summary>
    public static void YuvRowScalar(
        ReadOnlySpan<byte> y, ReadOnlySpan<byte> u, ReadOnlySpan<byte> v, ReadOnlySpan<byte> alpha,
        Span<byte> dst, int width, int bpp) =>
        YuvTail(y, u, v, alpha, dst, width, bpp, 0);

    private static void YuvTail(
        ReadOnlySpan<byte> y, ReadOnlySpan<byte> u, ReadOnlySpan<byte> v, ReadOnlySpan<byte> alpha,
        Span<byte> dst, int width, int bpp, int x)
    {
        y = y.Slice(0, width);
        u = u.Slice(0, width);
        v = v.Slice(0, width);
        dst = dst.Slice(0, width * bpp);
        var o = x * bpp;
        for (; x < width; x++)
        {
            // Values stay in fixed point with 6 fractional bits until Clip8. For Y=16 and U=V=128:
            // yy = 1192, red = 1192+13074-14234 = 32, and 32>>6 = 0.
            var yy = MultHi(y[x], 19077);
            var uu = u[x];
            var vv = v[x];
            dst[o] = Clip8(yy + MultHi(vv, 26149) - 14234);
            dst[o + 1] = Clip8(yy - MultHi(uu, 6419) - MultHi(vv, 13320) + 8708);
            dst[o + 2] = Clip8(yy + MultHi(uu, 33050) - 17685);
            if (bpp == 4)
            {
                dst[o + 3] = alpha.IsEmpty ? (byte)255 : alpha[x];
            }

            o += bpp;
        }
    }

    /// <summary>libwebp MultHi: "(v*coeff)>>8".</summary>
    private static int MultHi(int v, int coeff) => (v * coeff) >> 8;

    /// <summary>
    /// Values in 0..16383 lose their 6 fractional bits, negatives become 0 and larger values become
    /// 255.
    /// </summary>
    private static byte Clip8(int v) =>
        (v & ~0x3FFF) == 0 ? (byte)(v >> 6) : v < 0 ? (byte)0 : (byte)255;

    /// <summary>
    /// Computes (a·coeff)&gt;&gt;16 on each unsigned 16-bit lane. The fallback widens to 32 bits so
    /// the product cannot overflow, which gives the same bits as the SSE2 instruction.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> MulHi(Vector128<ushort> a, ushort coeff)
    {
        if (Sse2.IsSupported)
        {
            return Sse2.MultiplyHigh(a, Vector128.Create(coeff));
        }

        var (lo, hi) = Vector128.Widen(a);
        var c = Vector128.Create((uint)coeff);
        return Vector128.Narrow((lo * c) >> 16, (hi * c) >> 16);
    }

    /// <summary>SSE2 psubusw: saturating unsigned subtraction (per 16-bit lane).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> SubSat(Vector128<ushort> a, Vector128<ushort> b) => Vector128.Max(a, b) - b;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ConvertHalf(
        Vector128<ushort> y8, Vector128<ushort> u8, Vector128<ushort> v8,
        out Vector128<ushort> r, out Vector128<ushort> g, out Vector128<ushort> b)
    {
        // Moving the byte into the high half makes MulHi's >>16 equal MultHi's >>8, so the lanes
        // hold exactly the scalar fixed-point values.
        var y1 = MulHi(y8 << 8, 19077);
        var u = u8 << 8;
        var vv = v8 << 8;
        var max = Vector128.Create((ushort)255);
        // The largest sum, about 19002+32922 for blue, stays below 65536, so 16-bit adds do not
        // wrap. SubSat matches Clip8's negative case and Min matches its upper clamp.
        r = Vector128.Min(
            SubSat(y1 + MulHi(vv, 26149), Vector128.Create((ushort)14234)) >> 6,
            max);
        // Green subtracts both chroma terms in one saturating step. That gives the scalar yy - u -
        // v + 8708 whenever it is non-negative, and 0 otherwise.
        g = Vector128.Min(
            SubSat(y1 + Vector128.Create((ushort)8708), MulHi(u, 6419) + MulHi(vv, 13320)) >> 6,
            max);
        b = Vector128.Min(
            SubSat(y1 + MulHi(u, 33050), Vector128.Create((ushort)17685)) >> 6,
            max);
    }

    /// <summary>
    /// Index 255 reads zero on both paths: pshufb zeroes lanes whose index has the high bit set,
    /// and Vector128.Shuffle zeroes indices of 16 or more.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> Shuf(Vector128<byte> v, Vector128<byte> mask) =>
        Ssse3.IsSupported ? Ssse3.Shuffle(v, mask) : Vector128.Shuffle(v, mask);

    /// <summary>
    /// Interleaves 16 pixels of separate channel vectors into 3 (RGB) or 4 (RGBA) output vectors by
    /// OR-ing the shuffled channels of each output group.
    /// </summary>
    private static Packed Interleave(
        Vector128<byte>[] masks, int channels,
        Vector128<byte> r, Vector128<byte> g, Vector128<byte> b, Vector128<byte> a)
    {
        // Each mask fills only its own channel's byte positions and zeroes the rest. OR-ing the
        // shuffles for one output vector therefore fills each byte from exactly one channel.
        var first = Shuf(r, masks[0]) | Shuf(g, masks[1]) | Shuf(b, masks[2]);
        var second = Shuf(r, masks[channels]) | Shuf(g, masks[channels + 1]) | Shuf(b, masks[channels + 2]);
        var third = Shuf(r, masks[2 * channels]) | Shuf(g, masks[2 * channels + 1]) | Shuf(b, masks[2 * channels + 2]);
        if (channels == 3)
        {
            return new Packed(first, second, third, default);
        }

        // With four channels the mask index is set·4+channel, so masks[3], [7] and [11] carry
        // alpha into the first three vectors.
        first |= Shuf(a, masks[3]);
        second |= Shuf(a, masks[channels + 3]);
        third |= Shuf(a, masks[2 * channels + 3]);
        var fourth = Shuf(r, masks[3 * channels]) | Shuf(g, masks[3 * channels + 1])
            | Shuf(b, masks[3 * channels + 2]) | Shuf(a, masks[3 * channels + 3]);
        return new Packed(first, second, third, fourth);
    }

    /// <summary>Up to four 16-byte output vectors of an interleaved run of pixels.</summary>
    private readonly struct Packed
    {
        public Packed(Vector128<byte> a, Vector128<byte> b, Vector128<byte> c, Vector128<byte> d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public Vector128<byte> A { get; }

        public Vector128<byte> B { get; }

        public Vector128<byte> C { get; }

        public Vector128<byte> D { get; }

        /// <summary>
        /// Writes 48 bytes for 16 RGB pixels; YuvRow's bounds leave room for them.
        /// </summary>
        public void CopyTo3(ref byte o)
        {
            Vector128.StoreUnsafe(A, ref o);
            Vector128.StoreUnsafe(B, ref o, 16);
            Vector128.StoreUnsafe(C, ref o, 32);
        }

        public void CopyTo4(ref byte o)
        {
            Vector128.StoreUnsafe(A, ref o);
            Vector128.StoreUnsafe(B, ref o, 16);
            Vector128.StoreUnsafe(C, ref o, 32);
            Vector128.StoreUnsafe(D, ref o, 48);
        }
    }
}
