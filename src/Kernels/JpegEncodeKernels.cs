/*
 * Produces the planes a JPEG encoder consumes. RgbToYCbCr splits packed 3-byte RGB pixels into
 * separate Y, Cb and Cr byte planes, and the three Average methods shrink a plane by 2x2, 2x1 or
 * 1x2. Each public method checks buffer sizes and runs a 16-output vector loop when the hardware
 * allows. A scalar loop then continues from the index the vector loop reached, so where the split
 * falls never changes the output. The only shared state is the nine read-only shuffle masks, built
 * once with the class and used by the SSSE3 conversion path.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

internal static class JpegEncodeKernels
{
    /// <summary>
    /// Builds a shuffle control that pulls one channel out of one 16-byte third of a 48-byte,
    /// 16-pixel RGB block. Output lane k wants source byte 3k+channel: it takes that byte's offset
    /// when the byte falls in chunk part, else 0x80, which makes the shuffle write zero. For red,
    /// lane 5 maps to byte 15 of chunk 0 and lane 6 to byte 2 of chunk 1, so OR-ing the three
    /// shuffles yields all 16 red values.
    /// </summary>
    private static Vector128<byte> Mask(int part, int channel)
    {
        Span<byte> idx = stackalloc byte[16];
        for (int k = 0; k < 16; k++)
        {
            int q = 3 * k + channel;
            idx[k] = q / 16 == part ? (byte)(q % 16) : (byte)0x80;
        }
        return Vector128.Create((ReadOnlySpan<byte>)idx);
    }

    /// <summary>
    /// Each source byte lands in exactly one chunk, so the three masks of a channel never select
    /// overlapping lanes.
    /// </summary>
    private static readonly Vector128<byte> s_r0 = Mask(0, 0), s_r1 = Mask(1, 0), s_r2 = Mask(2, 0);
    private static readonly Vector128<byte> s_g0 = Mask(0, 1), s_g1 = Mask(1, 1), s_g2 = Mask(2, 1);
    private static readonly Vector128<byte> s_b0 = Mask(0, 2), s_b1 = Mask(1, 2), s_b2 = Mask(2, 2);

    /// <summary>
    /// When false, the scalar loop converts every pixel.
    /// </summary>
    private static bool UseSsse3 => Ssse3.IsSupported && Sse41.IsSupported;

    // Converts count RGB pixels to full-range YCbCr (JFIF) bit-for-bit as scalar IJG.
    public static void RgbToYCbCr(ReadOnlySpan<byte> rgb, Span<byte> y, Span<byte> cb, Span<byte> cr, int count)
    {
        // A zero or negative count passes these checks and writes nothing.
        if (rgb.Length < 3 * count || y.Length < count || cb.Length < count || cr.Length < count)
            throw new ArgumentException("RGB conversion buffers too small.");

        int i = 0;
        // The vector path converts whole groups of 16 pixels and returns where it stopped, so for
        // count 37 the scalar loop does pixels 32 to 36.
        if (UseSsse3)
            i = RgbToYCbCrSse(rgb, y, cb, cr, count);
        RgbToYCbCrScalar(rgb, y, cb, cr, i, count);
    }

    /// <summary>
    /// Covers pixels from to count-1 only, so it doubles as the vector path's tail; it does no size
    /// checks of its own.
    /// </summary>
    internal static void RgbToYCbCrScalar(ReadOnlySpan<byte> rgb, Span<byte> y, Span<byte> cb, Span<byte> cr,
                                          int from, int count)
    {
        for (int p = from; p < count; p++)
        {
            int r = rgb[3 * p], g = rgb[3 * p + 1], b = rgb[3 * p + 2];
            // The weights are 16.16 fixed point summing to 65536, and 32768 rounds to nearest:
            // white gives (255*65536+32768)>>16 = 255.
            y[p] = (byte)((19595 * r + 38470 * g + 7471 * b + 32768) >> 16);
            // 8388608 is 128<<16. The Cb and Cr weights each sum to zero, so any grey gives
            // (8388608+32767)>>16 = 128, and the extremes land exactly on 0 and 255, so the byte
            // casts never wrap.
            cb[p] = (byte)((-11059 * r - 21709 * g + 32768 * b + 8388608 + 32767) >> 16);
            cr[p] = (byte)((32768 * r - 27439 * g - 5329 * b + 8388608 + 32767) >> 16);
        }
    }

    private static int RgbToYCbCrSse(ReadOnlySpan<byte> rgb, Span<byte> y, Span<byte> cb, Span<byte> cr, int count)
    {
        // Coefficient pairs for madd: lanes alternate (r, g) and (b, 0) for Y/Cb/Cr.
        var yRg = Vector128.Create((short)19595, -27066, 19595, -27066, 19595, -27066, 19595, -27066);
        var yB = Vector128.Create((short)7471, 0, 7471, 0, 7471, 0, 7471, 0);
        var cbRg = Vector128.Create((short)-11059, -21709, -11059, -21709, -11059, -21709, -11059, -21709);
        // -32768 stands in for +32768 on b, which a signed 16-bit lane cannot hold; Convert4 adds
        // the missing 65536*b back, as it does for r in crRg and for g's 38470 stored as -27066 in
        // yRg.
        var cbB = Vector128.Create((short)-32768, 0, -32768, 0, -32768, 0, -32768, 0);
        var crRg = Vector128.Create((short)-32768, -27439, -32768, -27439, -32768, -27439, -32768, -27439);
        var crB = Vector128.Create((short)-5329, 0, -5329, 0, -5329, 0, -5329, 0);
        var yK = Vector128.Create(32768);
        var cK = Vector128.Create(8388608 + 32767);
        // Keeps the low 16 bits of a 32-bit lane, where r sits in each interleaved (r, g) pair.
        var low16 = Vector128.Create((int)0xFFFF);
        var zero = Vector128<short>.Zero;

        ref byte src0 = ref MemoryMarshal.GetReference(rgb);
        ref byte yRef = ref MemoryMarshal.GetReference(y);
        ref byte cbRef = ref MemoryMarshal.GetReference(cb);
        ref byte crRef = ref MemoryMarshal.GetReference(cr);

        int p = 0;
        // Each pass reads 48 bytes and writes 16 per plane; the p + 16 <= count bound keeps these
        // unchecked loads and stores within the sizes RgbToYCbCr verified.
        for (; p + 16 <= count; p += 16)
        {
            var p0 = Vector128.LoadUnsafe(ref src0, (nuint)(3 * p));
            var p1 = Vector128.LoadUnsafe(ref src0, (nuint)(3 * p + 16));
            var p2 = Vector128.LoadUnsafe(ref src0, (nuint)(3 * p + 32));
            var r = Ssse3.Shuffle(p0, s_r0) | Ssse3.Shuffle(p1, s_r1) | Ssse3.Shuffle(p2, s_r2);
            var g = Ssse3.Shuffle(p0, s_g0) | Ssse3.Shuffle(p1, s_g1) | Ssse3.Shuffle(p2, s_g2);
            var b = Ssse3.Shuffle(p0, s_b0) | Ssse3.Shuffle(p1, s_b1) | Ssse3.Shuffle(p2, s_b2);

            // Zero-extends each channel to 16 bits: unsuffixed vectors hold pixels 0-7, the
            // 1-suffixed ones pixels 8-15.
            var rs = Vector128.WidenLower(r).AsInt16();
            var rs1 = Vector128.WidenUpper(r).AsInt16();
            var gs = Vector128.WidenLower(g).AsInt16();
            var gs1 = Vector128.WidenUpper(g).AsInt16();
            var bs = Vector128.WidenLower(b).AsInt16();
            var bs1 = Vector128.WidenUpper(b).AsInt16();

            // Interleaving r with g and b with zero gives the (r, g) and (b, 0) pairs the madd
            // coefficients expect; the four calls cover pixels 0-3, 4-7, 8-11 and 12-15 in order.
            Convert4(Sse2.UnpackLow(rs, gs), Sse2.UnpackLow(bs, zero),
                     yRg, yB, cbRg, cbB, crRg, crB, yK, cK, low16,
                     out var y0, out var cb0, out var cr0);
            Convert4(Sse2.UnpackHigh(rs, gs), Sse2.UnpackHigh(bs, zero),
                     yRg, yB, cbRg, cbB, crRg, crB, yK, cK, low16,
                     out var y1, out var cb1, out var cr1);
            Convert4(Sse2.UnpackLow(rs1, gs1), Sse2.UnpackLow(bs1, zero),
                     yRg, yB, cbRg, cbB, crRg, crB, yK, cK, low16,
                     out var y2, out var cb2, out var cr2);
            Convert4(Sse2.UnpackHigh(rs1, gs1), Sse2.UnpackHigh(bs1, zero),
                     yRg, yB, cbRg, cbB, crRg, crB, yK, cK, low16,
                     out var y3, out var cb3, out var cr3);

            // Results are already 0 to 255, so the saturating packs only narrow int to short to
            // byte without clamping and keep pixel order.
            Vector128.StoreUnsafe(Sse2.PackUnsignedSaturate(Sse2.PackSignedSaturate(y0, y1),
                                                            Sse2.PackSignedSaturate(y2, y3)), ref yRef, (nuint)p);
            Vector128.StoreUnsafe(Sse2.PackUnsignedSaturate(Sse2.PackSignedSaturate(cb0, cb1),
                                                            Sse2.PackSignedSaturate(cb2, cb3)), ref cbRef, (nuint)p);
            Vector128.StoreUnsafe(Sse2.PackUnsignedSaturate(Sse2.PackSignedSaturate(cr0, cr1),
                                                            Sse2.PackSignedSaturate(cr2, cr3)), ref crRef, (nuint)p);
        }
        return p;
    }

    /// <summary>
    /// Reproduces the scalar formulas for four pixels. Each coefficient too large for a signed
    /// 16-bit operand is stored 65536 lower. Because 65536*v is a multiple of 2^16, the shifted sum
    /// comes out exactly v less, and v is added back after the shift. For Y, (19595r - 27066g +
    /// 7471b + 32768)&gt;&gt;16, plus g, equals the scalar Y.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Convert4(Vector128<short> rg, Vector128<short> b0,
                                 Vector128<short> yRg, Vector128<short> yB, Vector128<short> cbRg, Vector128<short> cbB,
                                 Vector128<short> crRg, Vector128<short> crB, Vector128<int> yK, Vector128<int> cK, Vector128<int> low16,
                                 out Vector128<int> y, out Vector128<int> cb, out Vector128<int> cr)
    {
        // Viewed as 32-bit lanes, each (r, g) pair has r low and g high, and (b, 0) is just b,
        // giving the channel each result must add back.
        var rgU16 = Vector128.ShiftRightLogical(rg.AsInt32(), 16);
        var rgU = rg.AsInt32() & low16;
        var bU = b0.AsInt32();

        // The arithmetic shift floors even when the madd sum is negative, which keeps the add-back
        // exact.
        y = Vector128.ShiftRightArithmetic(Sse2.MultiplyAddAdjacent(rg, yRg) + Sse2.MultiplyAddAdjacent(b0, yB) + yK, 16) + rgU16;
        cb = Vector128.ShiftRightArithmetic(Sse2.MultiplyAddAdjacent(rg, cbRg) + Sse2.MultiplyAddAdjacent(b0, cbB) + cK, 16) + bU;
        cr = Vector128.ShiftRightArithmetic(Sse2.MultiplyAddAdjacent(rg, crRg) + Sse2.MultiplyAddAdjacent(b0, crB) + cK, 16) + rgU;
    }

    // Average of each 2x2 block over a row pair, with the alternating 1/2 bias of the IJG downsampler.
    public static void Average2x2(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> dst, int count)
    {
        // count is the number of outputs; each row supplies two samples per output.
        if (a.Length < 2 * count || b.Length < 2 * count || dst.Length < count)
            throw new ArgumentException("Downsample buffers too small.");
        int i = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref byte pa = ref MemoryMarshal.GetReference(a), pb = ref MemoryMarshal.GetReference(b),
                     pd = ref MemoryMarshal.GetReference(dst);
            // Bias for output i+j is 1 when even and 2 when odd; it matches the scalar parity test
            // because i steps by 16 from 0 and the second half starts at the even offset 8.
            var offset = Vector128.Create((ushort)1, 2, 1, 2, 1, 2, 1, 2);
            var low = Vector128.Create((ushort)0xFF);
            for (; i + 16 <= count; i += 16)
            {
                // Read as 16-bit lanes on little-endian layout, each lane holds an even sample low
                // and the next odd sample high, so masking and shifting split a horizontal pair
                // without a shuffle.
                var a0 = Vector128.LoadUnsafe(ref pa, (nuint)(2 * i)).AsUInt16();
                var a1 = Vector128.LoadUnsafe(ref pa, (nuint)(2 * i + 16)).AsUInt16();
                var b0 = Vector128.LoadUnsafe(ref pb, (nuint)(2 * i)).AsUInt16();
                var b1 = Vector128.LoadUnsafe(ref pb, (nuint)(2 * i + 16)).AsUInt16();
                // The largest sum, 4*255+2 = 1022, fits a 16-bit lane, and after >>2 it is at most
                // 255, so Narrow loses nothing.
                var s0 = (a0 & low) + Vector128.ShiftRightLogical(a0, 8) + (b0 & low) + Vector128.ShiftRightLogical(b0, 8) + offset;
                var s1 = (a1 & low) + Vector128.ShiftRightLogical(a1, 8) + (b1 & low) + Vector128.ShiftRightLogical(b1, 8) + offset;
                Vector128.StoreUnsafe(Vector128.Narrow(Vector128.ShiftRightLogical(s0, 2), Vector128.ShiftRightLogical(s1, 2)), ref pd, (nuint)i);
            }
        }
        // Ties split by parity: samples 1,2,2,1 sum to 6, giving (6+1)>>2 = 1 at an even index and
        // (6+2)>>2 = 2 at an odd one.
        for (; i < count; i++)
            dst[i] = (byte)((a[2 * i] + a[2 * i + 1] + b[2 * i] + b[2 * i + 1] + ((i & 1) == 0 ? 1 : 2)) >> 2);
    }

    // Average of each pair in one row (width-only downsample), with an alternating 0/1 bias.
    public static void Average2x1(ReadOnlySpan<byte> a, Span<byte> dst, int count)
    {
        if (a.Length < 2 * count || dst.Length < count)
            throw new ArgumentException("Downsample buffers too small.");
        int i = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref byte pa = ref MemoryMarshal.GetReference(a), pd = ref MemoryMarshal.GetReference(dst);
            // Same parity-aligned bias as Average2x2, here 0 for even and 1 for odd outputs; sums
            // stay at most 511.
            var offset = Vector128.Create((ushort)0, 1, 0, 1, 0, 1, 0, 1);
            var low = Vector128.Create((ushort)0xFF);
            for (; i + 16 <= count; i += 16)
            {
                var a0 = Vector128.LoadUnsafe(ref pa, (nuint)(2 * i)).AsUInt16();
                var a1 = Vector128.LoadUnsafe(ref pa, (nuint)(2 * i + 16)).AsUInt16();
                var s0 = (a0 & low) + Vector128.ShiftRightLogical(a0, 8) + offset;
                var s1 = (a1 & low) + Vector128.ShiftRightLogical(a1, 8) + offset;
                Vector128.StoreUnsafe(Vector128.Narrow(Vector128.ShiftRightLogical(s0, 1), Vector128.ShiftRightLogical(s1, 1)), ref pd, (nuint)i);
            }
        }
        // Samples 3 and 4 give (7+0)>>1 = 3 at an even index and (7+1)>>1 = 4 at an odd one.
        for (; i < count; i++)
            dst[i] = (byte)((a[2 * i] + a[2 * i + 1] + (i & 1)) >> 1);
    }

    // Average of two adjacent lines (height-only downsample), rounded up.
    public static void Average1x2(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> dst, int count)
    {
        // Here each row holds one sample per output, so only count bytes are required.
        if (a.Length < count || b.Length < count || dst.Length < count)
            throw new ArgumentException("Downsample buffers too small.");
        int i = 0;
        if (Vector128.IsHardwareAccelerated)
        {
            ref byte pa = ref MemoryMarshal.GetReference(a), pb = ref MemoryMarshal.GetReference(b),
                     pd = ref MemoryMarshal.GetReference(dst);
            var offset = Vector128.Create((ushort)1);
            for (; i + 16 <= count; i += 16)
            {
                var a0 = Vector128.LoadUnsafe(ref pa, (nuint)i);
                var b0 = Vector128.LoadUnsafe(ref pb, (nuint)i);
                // Widening keeps a+b+1 (up to 511) from overflowing before the halving; 100 and
                // 101 give 101.
                var s0 = Vector128.ShiftRightLogical(Vector128.WidenLower(a0) + Vector128.WidenLower(b0) + offset, 1);
                var s1 = Vector128.ShiftRightLogical(Vector128.WidenUpper(a0) + Vector128.WidenUpper(b0) + offset, 1);
                Vector128.StoreUnsafe(Vector128.Narrow(s0, s1), ref pd, (nuint)i);
            }
        }
        // Handles the last count % 16 outputs, or all of them without vector hardware.
        for (; i < count; i++)
            dst[i] = (byte)((a[i] + b[i] + 1) >> 1);
    }
}
