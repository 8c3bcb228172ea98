/*
 * Reshapes JPEG sample rows: it interleaves three planes into RGB triples, repeats each sample a
 * whole number of times, and stretches samples of a given precision to the full 16-bit range. It
 * also holds 128-bit vector routines for YCbCr-to-RGB conversion and 2x upsampling. Each vector
 * routine handles a leading run in fixed-size groups and returns the index where it stopped, and
 * the public method's scalar loop continues from there. Vector paths run only for byte samples,
 * and only where 128-bit vectors are hardware-accelerated.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// JPEG resampling and colour conversion. The scalar forms are the reference;
/// the vector paths are register forms of the same arithmetic.
/// </summary>
internal static class JpegSampling
{
    /// <summary>Whether the vector paths are available on this machine.</summary>
    private static bool VectorOk => Vector128.IsHardwareAccelerated;

    public static void ScaleTo16<T>(Span<T> samples, int precision)
        where T : unmanaged, IBinaryInteger<T>
    {
        // Only ushort samples are scaled; for any other T the call returns without touching the
        // span.
        if (typeof(T) == typeof(ushort))
        {
            ScaleTo16(MemoryMarshal.Cast<T, ushort>(samples), precision);
        }
    }

    public static void InterleaveRgb<T>(
        ReadOnlySpan<T> r, ReadOnlySpan<T> g, ReadOnlySpan<T> b, Span<T> dst, int count)
        where T : unmanaged, IBinaryInteger<T>
    {
        Check(count, r.Length, g.Length, b.Length, dst.Length, 3);
        int x = 0;
        // The vector pass covers pixels in groups of 16. Example: count 37 gives 32 pixels from
        // the vector pass and 5 from the loop below.
        if (typeof(T) == typeof(byte) && VectorOk)
        {
            x = InterleaveRgbVector(
                MemoryMarshal.Cast<T, byte>(r), MemoryMarshal.Cast<T, byte>(g),
                MemoryMarshal.Cast<T, byte>(b), MemoryMarshal.Cast<T, byte>(dst), count);
        }

        for (; x < count; x++)
        {
            dst[3 * x] = r[x];
            dst[3 * x + 1] = g[x];
            dst[3 * x + 2] = b[x];
        }
    }

    public static void ScaleTo16(Span<ushort> samples, int precision)
    {
        // Bit replication fills the vacated low bits with the sample's own high bits. Example at
        // precision 12: the shifts are 4 and 8, so 0xFFF becomes 0xFFFF and 0x800 becomes 0x8008.
        // Precision 8 turns 0xFF into 0xFFFF, and precision 16 leaves values unchanged. Both
        // shifts are non-negative only for precision 8 to 16.
        int highshift = 16 - precision;
        int lowshift = (2 * precision) - 16;
        for (int i = 0; i < samples.Length; i++)
        {
            int v = samples[i];
            samples[i] = (ushort)((v << highshift) | (v >> lowshift));
        }
    }

    public static void Replicate<T>(ReadOnlySpan<T> src, int n, int factor, Span<T> dst)
        where T : unmanaged, IBinaryInteger<T>
    {
        // n * factor is widened to long, so a large product cannot wrap and pass the length test.
        if (n < 0 || factor < 1 || src.Length < n || dst.Length < (long)n * factor)
        {
            throw new ArgumentException("Row too short.");
        }

        int i = 0;
        if (factor == 2 && typeof(T) == typeof(byte) && VectorOk)
        {
            i = ReplicateX2Vector(
                MemoryMarshal.Cast<T, byte>(src), n, MemoryMarshal.Cast<T, byte>(dst));
        }

        // Writes each sample factor times in a row. Example with factor 3: [a, b] becomes [a, a,
        // a, b, b, b].
        for (; i < n; i++)
        {
            T value = src[i];
            int o = i * factor;
            for (int j = 0; j < factor; j++)
            {
                dst[o + j] = value;
            }
        }
    }

    /// <summary>
    /// Fancy 2x horizontal upsampling: each output pair blends its sample 3:1 with the left or
    /// right neighbour (rounding 1 and 2); the first and last outputs copy the edge samples.
    /// </summary>
    public static void UpsampleH2V1<T>(ReadOnlySpan<T> src, int n, Span<T> dst)
        where T : unmanaged, IBinaryInteger<T>
    {
        if (n < 2 || src.Length < n || dst.Length < 2L * n)
        {
            throw new ArgumentException("Row too short.");
        }

        int x = 1;
        if (typeof(T) == typeof(byte) && VectorOk)
        {
            x = H2V1Vector(MemoryMarshal.Cast<T, byte>(src), n, MemoryMarshal.Cast<T, byte>(dst));
        }

        int first = int.CreateTruncating(src[0]);
        dst[0] = src[0];
        dst[1] = T.CreateTruncating((3 * first + int.CreateTruncating(src[1]) + 2) >> 2);
        for (; x < n - 1; x++)
        {
            int c = 3 * int.CreateTruncating(src[x]);
            dst[2 * x] = T.CreateTruncating((c + int.CreateTruncating(src[x - 1]) + 1) >> 2);
            dst[2 * x + 1] = T.CreateTruncating((c + int.CreateTruncating(src[x + 1]) + 2) >> 2);
        }

        int last = int.CreateTruncating(src[n - 1]);
        dst[2 * n - 2] = T.CreateTruncating((3 * last + int.CreateTruncating(src[n - 2]) + 1) >> 2);
        dst[2 * n - 1] = src[n - 1];
    }

    /// <summary>
    /// Fancy 2x2 upsampling: the near and far rows are blended 3:1 vertically, then each output
    /// pair 3:1 horizontally (rounding 8 and 7, total weight 16); edge columns reuse their own
    /// column sum as the missing neighbour.
    /// </summary>
    public static void UpsampleH2V2<T>(ReadOnlySpan<T> near, ReadOnlySpan<T> far, int n, Span<T> dst)
        where T : unmanaged, IBinaryInteger<T>
    {
        if (n < 2 || near.Length < n || far.Length < n || dst.Length < 2L * n)
        {
            throw new ArgumentException("Row too short.");
        }

        int x = 1;
        if (typeof(T) == typeof(byte) && VectorOk)
        {
            x = H2V2Vector(
                MemoryMarshal.Cast<T, byte>(near), MemoryMarshal.Cast<T, byte>(far), n,
                MemoryMarshal.Cast<T, byte>(dst));
        }

        int t0 = ColumnSum(near, far, 0), t1 = ColumnSum(near, far, 1);
        dst[0] = T.CreateTruncating((4 * t0 + 8) >> 4);
        dst[1] = T.CreateTruncating((3 * t0 + t1 + 7) >> 4);
        for (; x < n - 1; x++)
        {
            int m = 3 * ColumnSum(near, far, x);
            dst[2 * x] = T.CreateTruncating((m + ColumnSum(near, far, x - 1) + 8) >> 4);
            dst[2 * x + 1] = T.CreateTruncating((m + ColumnSum(near, far, x + 1) + 7) >> 4);
        }

        int tl = ColumnSum(near, far, n - 1);
        dst[2 * n - 2] = T.CreateTruncating((3 * tl + ColumnSum(near, far, n - 2) + 8) >> 4);
        dst[2 * n - 1] = T.CreateTruncating((4 * tl + 7) >> 4);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ColumnSum<T>(ReadOnlySpan<T> near, ReadOnlySpan<T> far, int x)
        where T : unmanaged, IBinaryInteger<T> =>
        3 * int.CreateTruncating(near[x]) + int.CreateTruncating(far[x]);

    /// <summary>
    /// Fancy 2x vertical upsampling of one output row: near and far are blended 3:1, with the
    /// caller's bias added before the shift by 2.
    /// </summary>
    public static void UpsampleH1V2<T>(ReadOnlySpan<T> near, ReadOnlySpan<T> far, int n, int bias, Span<T> dst)
        where T : unmanaged, IBinaryInteger<T>
    {
        if (n < 0 || near.Length < n || far.Length < n || dst.Length < n)
        {
            throw new ArgumentException("Row too short.");
        }

        int x = 0;
        if (typeof(T) == typeof(byte) && VectorOk)
        {
            x = H1V2Vector(
                MemoryMarshal.Cast<T, byte>(near), MemoryMarshal.Cast<T, byte>(far), n, bias,
                MemoryMarshal.Cast<T, byte>(dst));
        }

        for (; x < n; x++)
        {
            dst[x] = T.CreateTruncating(
                (3 * int.CreateTruncating(near[x]) + int.CreateTruncating(far[x]) + bias) >> 2);
        }
    }

    /// <summary>
    /// YCbCr to interleaved RGB with the 16-bit fixed-point multipliers below; chroma is centred on
    /// half the range and results are clamped to 0..maxValue.
    /// </summary>
    public static void YccToRgb<T>(
        ReadOnlySpan<T> y, ReadOnlySpan<T> cb, ReadOnlySpan<T> cr, Span<T> dst, int count, int maxValue)
        where T : unmanaged, IBinaryInteger<T>
    {
        Check(count, y.Length, cb.Length, cr.Length, dst.Length, 3);
        int x = 0;
        if (typeof(T) == typeof(byte) && maxValue == 255 && VectorOk)
        {
            x = YccToRgbVector(
                MemoryMarshal.Cast<T, byte>(y), MemoryMarshal.Cast<T, byte>(cb),
                MemoryMarshal.Cast<T, byte>(cr), MemoryMarshal.Cast<T, byte>(dst), count);
        }

        int center = (maxValue + 1) >> 1;
        for (; x < count; x++)
        {
            YccPixel(int.CreateTruncating(y[x]), int.CreateTruncating(cb[x]) - center,
                int.CreateTruncating(cr[x]) - center, maxValue, out int r, out int g, out int b);
            dst[3 * x] = T.CreateTruncating(r);
            dst[3 * x + 1] = T.CreateTruncating(g);
            dst[3 * x + 2] = T.CreateTruncating(b);
        }
    }

    /// <summary>Scalar form of Convert4 followed by the clamp.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void YccPixel(int y, int u, int v, int maxValue, out int r, out int g, out int b)
    {
        r = Math.Clamp(y + ((v * FixCrR + Half) >> 16), 0, maxValue);
        b = Math.Clamp(y + ((u * FixCbB + Half) >> 16), 0, maxValue);
        g = Math.Clamp(y + ((u * -FixCbG + v * -FixCrG + Half) >> 16), 0, maxValue);
    }

    /// <summary>Four planes to interleaved CMYK, each sample inverted when the data is stored inverted.</summary>
    public static void InterleaveCmyk<T>(
        ReadOnlySpan<T> c, ReadOnlySpan<T> m, ReadOnlySpan<T> y, ReadOnlySpan<T> k, Span<T> dst,
        int count, int maxValue, bool invert)
        where T : unmanaged, IBinaryInteger<T>
    {
        Check(count, c.Length, m.Length, y.Length, dst.Length, 4);
        if (k.Length < count)
        {
            throw new ArgumentException("Row too short.");
        }

        T max = T.CreateTruncating(maxValue);
        for (int x = 0; x < count; x++)
        {
            dst[4 * x] = invert ? max - c[x] : c[x];
            dst[4 * x + 1] = invert ? max - m[x] : m[x];
            dst[4 * x + 2] = invert ? max - y[x] : y[x];
            dst[4 * x + 3] = invert ? max - k[x] : k[x];
        }
    }

    /// <summary>
    /// YCCK to interleaved CMYK: Y, Cb and Cr convert to RGB, whose complements are C, M and Y,
    /// and K passes through; with invert every channel is complemented afterwards.
    /// </summary>
    public static void YcckToCmyk<T>(
        ReadOnlySpan<T> y, ReadOnlySpan<T> cb, ReadOnlySpan<T> cr, ReadOnlySpan<T> k, Span<T> dst,
        int count, int maxValue, bool invert)
        where T : unmanaged, IBinaryInteger<T>
    {
        Check(count, y.Length, cb.Length, cr.Length, dst.Length, 4);
        if (k.Length < count)
        {
            throw new ArgumentException("Row too short.");
        }

        int center = (maxValue + 1) >> 1;
        for (int x = 0; x < count; x++)
        {
            YccPixel(int.CreateTruncating(y[x]), int.CreateTruncating(cb[x]) - center,
                int.CreateTruncating(cr[x]) - center, maxValue, out int r, out int g, out int b);
            int kk = int.CreateTruncating(k[x]);
            // Complementing twice cancels, so with invert R, G and B go out as they are.
            dst[4 * x] = T.CreateTruncating(invert ? r : maxValue - r);
            dst[4 * x + 1] = T.CreateTruncating(invert ? g : maxValue - g);
            dst[4 * x + 2] = T.CreateTruncating(invert ? b : maxValue - b);
            dst[4 * x + 3] = T.CreateTruncating(invert ? maxValue - kk : kk);
        }
    }

    private static void Check(int count, int a, int b, int c, int dstLength, int channels)
    {
        // Each plane must hold count samples and the destination count*channels, with the product
        // taken as long so it cannot wrap.
        if (count < 0 || a < count || b < count || c < count || dstLength < (long)count * channels)
        {
            throw new ArgumentException("Row too short.");
        }
    }

    // --- Vector blocks. Every one handles a prefix that is a multiple of its
    //     group size and lets the scalar form finish the rest. ------------

    // Three shuffles per channel per group: output byte k takes plane byte k/3
    // where k % 3 is the channel; every other slot holds 0x80, which zeroes it.
    private static readonly Vector128<byte> s_rgb0R = Mask(0, 0);
    /// <summary>
    /// There are nine controls, one per 16-byte output part and channel. A shuffle leaves zeros
    /// outside its channel's slots, so ORing the three channel results of one part gives that
    /// part's finished bytes.
    /// </summary>
    private static readonly Vector128<byte> s_rgb0G = Mask(0, 1);
    private static readonly Vector128<byte> s_rgb0B = Mask(0, 2);
    private static readonly Vector128<byte> s_rgb1R = Mask(1, 0);
    private static readonly Vector128<byte> s_rgb1G = Mask(1, 1);
    private static readonly Vector128<byte> s_rgb1B = Mask(1, 2);
    private static readonly Vector128<byte> s_rgb2R = Mask(2, 0);
    private static readonly Vector128<byte> s_rgb2G = Mask(2, 1);
    private static readonly Vector128<byte> s_rgb2B = Mask(2, 2);

    /// <summary>
    /// Shuffle control for 16-byte part <paramref name="part"/> of a 48-byte
    /// group of 16 destination pixels: output byte k = 16*part + i takes plane
    /// byte k/3 where k % 3 equals <paramref name="channel"/>.
    /// </summary>
    private static Vector128<byte> Mask(int part, int channel)
    {
        Span<byte> m = stackalloc byte[16];
        for (int byteInGroup = 0; byteInGroup < 16; byteInGroup++)
        {
            int k = 16 * part + byteInGroup;
            // Example: part 1, channel 1 covers k = 16 to 31, and slots 16, 19, 22, 25, 28 and 31
            // take plane bytes 5 through 10.
            m[byteInGroup] = k % 3 == channel ? (byte)(k / 3) : (byte)0x80;
        }

        return Vector128.Create<byte>(m);
    }

    /// <summary>Loads eight bytes as sixteen bits.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> Load8(ReadOnlySpan<byte> s, int i) =>
        Vector128.WidenLower(Vector128.CreateScalarUnsafe(
            Unsafe.ReadUnaligned<ulong>(
                in Unsafe.Add(ref MemoryMarshal.GetReference(s), i))).AsByte());

    /// <summary>Loads sixteen bytes; only for loads fully inside the row.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> Load16(ReadOnlySpan<byte> s, int i) =>
        Vector128.LoadUnsafe(
            in MemoryMarshal.GetReference(s), (nuint)i);

    /// <summary>Stores sixteen bytes; only for stores fully inside the destination.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Store16(Span<byte> d, int i, Vector128<byte> v) =>
        v.StoreUnsafe(
            ref MemoryMarshal.GetReference(d), (nuint)i);

    private static int InterleaveRgbVector(
        ReadOnlySpan<byte> r, ReadOnlySpan<byte> g, ReadOnlySpan<byte> b,
        Span<byte> dst, int count)
    {
        int x = 0;
        // Each step reads 16 bytes per plane and writes 48. The loop stops before a partial group,
        // and the caller's scalar loop does the rest.
        for (; x + 16 <= count; x += 16)
        {
            WriteRgb16(dst, 3 * x, Load16(r, x), Load16(g, x), Load16(b, x));
        }

        return x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void WriteRgb16(
        Span<byte> dst, int o,
        Vector128<byte> r, Vector128<byte> g, Vector128<byte> b)
    {
        // Each store holds 16 of the 48 output bytes, so one pixel's triple can straddle two
        // stores. Because the three channel shuffles fill disjoint slots, a plain OR merges them.
        Store16(dst, o, Vector128.Shuffle(r, s_rgb0R) | Vector128.Shuffle(g, s_rgb0G) | Vector128.Shuffle(b, s_rgb0B));
        Store16(dst, o + 16, Vector128.Shuffle(r, s_rgb1R) | Vector128.Shuffle(g, s_rgb1G) | Vector128.Shuffle(b, s_rgb1B));
        Store16(dst, o + 32, Vector128.Shuffle(r, s_rgb2R) | Vector128.Shuffle(g, s_rgb2G) | Vector128.Shuffle(b, s_rgb2B));
    }

    /// <summary>
    /// These are multipliers in 16-bit fixed point: products are shifted right by 16 after adding
    /// Half, which is one half in that scale, for rounding.
    /// </summary>
    private const int FixCrR = 91881;
    private const int FixCbB = 116130;
    private const int FixCbG = 22554;
    private const int FixCrG = 46802;
    private const int Half = 1 << 15;

    /// <summary>
    /// Clamping to 0..255 first lets PackBytes narrow by truncation without wrapping; for example,
    /// 300 stays 255 instead of becoming 44.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> ClampByte(Vector128<int> v) => Vector128.Min(
        Vector128.Max(v, Vector128<int>.Zero), Vector128.Create(255));

    /// <summary>Four registers of clamped bytes to sixteen bytes in pixel order (two packs).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> PackBytes(
        Vector128<int> a, Vector128<int> b, Vector128<int> c, Vector128<int> d) =>
        Vector128.Narrow(
            Vector128.Narrow(Vector128.AsUInt32(ClampByte(a)), Vector128.AsUInt32(ClampByte(b))),
            Vector128.Narrow(Vector128.AsUInt32(ClampByte(c)), Vector128.AsUInt32(ClampByte(d))));

    /// <summary>Sixteen pixels per iteration.</summary>
    private static int YccToRgbVector(
        ReadOnlySpan<byte> y, ReadOnlySpan<byte> cb, ReadOnlySpan<byte> cr,
        Span<byte> dst, int count)
    {
        int x = 0;
        // chroma recentres Cb and Cr around zero before they are multiplied.
        Vector128<int> half = Vector128.Create(Half), chroma = Vector128.Create(128);
        for (; x + 16 <= count; x += 16)
        {
            (Vector128<ushort> y0, Vector128<ushort> y1) = Vector128.Widen(Load16(y, x));
            (Vector128<ushort> cb0, Vector128<ushort> cb1) = Vector128.Widen(Load16(cb, x));
            (Vector128<ushort> cr0, Vector128<ushort> cr1) = Vector128.Widen(Load16(cr, x));
            (Vector128<uint> y00, Vector128<uint> y01) = Vector128.Widen(y0);
            (Vector128<uint> cb00, Vector128<uint> cb01) = Vector128.Widen(cb0);
            (Vector128<uint> cr00, Vector128<uint> cr01) = Vector128.Widen(cr0);
            (Vector128<uint> y10, Vector128<uint> y11) = Vector128.Widen(y1);
            (Vector128<uint> cb10, Vector128<uint> cb11) = Vector128.Widen(cb1);
            (Vector128<uint> cr10, Vector128<uint> cr11) = Vector128.Widen(cr1);

            // Widening twice splits 16 pixels into four groups of four 32-bit lanes: 00 holds
            // pixels 0-3, 01 pixels 4-7, 10 pixels 8-11 and 11 pixels 12-15, which PackBytes puts
            // back in order. Example: Y 100, Cb 128, Cr 228 gives R 240, G 29, B 100.
            Convert4(Vector128.AsInt32(y00), Vector128.AsInt32(cb00) - chroma, Vector128.AsInt32(cr00) - chroma, half, out Vector128<int> r00, out Vector128<int> g00, out Vector128<int> b00);
            Convert4(Vector128.AsInt32(y01), Vector128.AsInt32(cb01) - chroma, Vector128.AsInt32(cr01) - chroma, half, out Vector128<int> r01, out Vector128<int> g01, out Vector128<int> b01);
            Convert4(Vector128.AsInt32(y10), Vector128.AsInt32(cb10) - chroma, Vector128.AsInt32(cr10) - chroma, half, out Vector128<int> r10, out Vector128<int> g10, out Vector128<int> b10);
            Convert4(Vector128.AsInt32(y11), Vector128.AsInt32(cb11) - chroma, Vector128.AsInt32(cr11) - chroma, half, out Vector128<int> r11, out Vector128<int> g11, out Vector128<int> b11);

            WriteRgb16(
                dst, 3 * x, PackBytes(r00, r01, r10, r11), PackBytes(g00, g01, g10, g11),
                PackBytes(b00, b01, b10, b11));
        }

        return x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Convert4(
        Vector128<int> y, Vector128<int> u, Vector128<int> v, Vector128<int> half,
        out Vector128<int> r, out Vector128<int> g, out Vector128<int> b)
    {
        // The arithmetic shift floors, so adding half rounds each term to nearest with halves
        // upward, also for negative chroma. The sums are clamped only later, in PackBytes.
        r = y + Vector128.ShiftRightArithmetic(v * FixCrR + half, 16);
        b = y + Vector128.ShiftRightArithmetic(u * FixCbB + half, 16);
        g = y + Vector128.ShiftRightArithmetic(u * -FixCbG + v * -FixCrG + half, 16);
    }

    /// <summary>n multiple of eight, at least one eight.</summary>
    private static int H2V1Vector(ReadOnlySpan<byte> src, int n, Span<byte> dst)
    {
        // Starts at 1 because each output pair reads the previous sample, so sample 0 and the tail
        // are left to the caller. The bound x + 9 <= n keeps the x + 1 load, which reads through
        // sample x + 8, inside the row.
        int x = 1;
        Vector128<ushort> three = Vector128.Create((ushort)3);
        Vector128<ushort> one = Vector128.Create((ushort)1);
        Vector128<ushort> two = Vector128.Create((ushort)2);
        for (; x + 9 <= n; x += 8)
        {
            Vector128<ushort> c = Load8(src, x) * three;
            // This is a 3:1 blend with one neighbour: the even output leans left with rounding
            // term 1, and the odd output leans right with rounding term 2. Example: neighbours 10
            // and 40 around 20 give 17 and 25.
            Vector128<ushort> even = Vector128.ShiftRightLogical(c + Load8(src, x - 1) + one, 2);
            Vector128<ushort> odd = Vector128.ShiftRightLogical(c + Load8(src, x + 1) + two, 2);
            // Even results go in each lane's low byte and odd results in its high byte, so the
            // stored bytes alternate even, odd from 2x to 2x+15.
            Store16(dst, 2 * x, (even | Vector128.ShiftLeft(odd, 8)).AsByte());
        }

        return x;
    }

    /// <summary>n multiple of eight, at least one eight.</summary>
    private static int H2V2Vector(
        ReadOnlySpan<byte> near, ReadOnlySpan<byte> far, int n, Span<byte> dst)
    {
        int x = 1;
        Vector128<ushort> three = Vector128.Create((ushort)3);
        Vector128<ushort> eight = Vector128.Create((ushort)8);
        Vector128<ushort> seven = Vector128.Create((ushort)7);
        for (; x + 9 <= n; x += 8)
        {
            // Near and far rows are blended 3:1 vertically, then 3:1 horizontally, for a total
            // weight of 16. The largest sum is 3*1020 + 1020 + 8 = 4088, which fits in 16 bits.
            // Example: all samples 255 give 4088 >> 4 = 255. The rounding terms 8 and 7 differ
            // between even and odd outputs.
            Vector128<ushort> cur = Load8(near, x) * three + Load8(far, x);
            Vector128<ushort> prev = Load8(near, x - 1) * three + Load8(far, x - 1);
            Vector128<ushort> next = Load8(near, x + 1) * three + Load8(far, x + 1);
            Vector128<ushort> m = cur * three;
            Vector128<ushort> even = Vector128.ShiftRightLogical(m + prev + eight, 4);
            Vector128<ushort> odd = Vector128.ShiftRightLogical(m + next + seven, 4);
            Store16(dst, 2 * x, (even | Vector128.ShiftLeft(odd, 8)).AsByte());
        }

        return x;
    }

    /// <summary>Eight pixels per iteration; the weighted sum stays within sixteen bits.</summary>
    private static int H1V2Vector(
        ReadOnlySpan<byte> near, ReadOnlySpan<byte> far, int n, int bias, Span<byte> dst)
    {
        int x = 0;
        Vector128<ushort> three = Vector128.Create((ushort)3);
        // The caller's bias is added before the shift by 2, so the caller sets the rounding of the
        // 3:1 near/far blend.
        Vector128<ushort> biasVec = Vector128.Create((ushort)bias);
        for (; x + 8 <= n; x += 8)
        {
            Vector128<ushort> sum = Load8(near, x) * three + Load8(far, x) + biasVec;
            Vector128<ushort> result = Vector128.ShiftRightLogical(sum, 2);
            // Narrow truncates each 16-bit result to a byte. Only the low 8 bytes are written, at
            // dst[x] onward, so nothing past x + 8 is touched.
            Unsafe.WriteUnaligned(
                ref Unsafe.Add(ref MemoryMarshal.GetReference(dst), x),
                Vector128.Narrow(result, result).AsUInt64().GetElement(0));
        }

        return x;
    }

    /// <summary>n multiple of eight, at least one eight.</summary>
    private static int ReplicateX2Vector(ReadOnlySpan<byte> src, int n, Span<byte> dst)
    {
        int x = 0;
        for (; x + 8 <= n; x += 8)
        {
            Vector128<ushort> w = Load8(src, x);
            // Each byte sits in the low half of a 16-bit lane. ORing a copy shifted left by 8
            // makes both halves equal, so the 16-byte store writes every sample twice.
            Store16(dst, 2 * x, (w | Vector128.ShiftLeft(w, 8)).AsByte());
        }

        return x;
    }
}
