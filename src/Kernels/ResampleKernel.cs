/*
 * Converts pixel rows between stored samples and a float working row of `Stride` floats per pixel,
 * in which color values are premultiplied by alpha, alpha sits in slot `Colors` and slots from
 * `Channels` up to `Stride` are zero. `UnpackRow` and `PackRow` are inverses of each other. Each
 * picks a fast straight-RGB 8-bit path, a gray kernel, a generic 8-bit loop, or the wide path
 * through `ConvertKernel` and a scratch buffer. `UnpackReduceRow` unpacks and box-averages in one
 * pass, but only when `CanFuseReduce` holds; otherwise it throws, so callers check that first. The
 * other kernels average, filter, add and scale working rows, reading only the static `SrgbTables`
 * lookup data.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>Straight-alpha-aware resampling primitives.</summary>
internal static class ResampleKernel
{
    /// <summary>
    /// Read only by `Px4`; while it equals 1, fully opaque pixels are returned without the
    /// per-pixel alpha multiply.
    /// </summary>
    private static readonly float OpaqueAlpha = 1f;

    /// <summary>
    /// Writes `width` pixels of `Stride` floats each. `bps` is bytes per sample and serves only the
    /// size check, so the unchecked paths below can rely on it. Example: 10 RGBA U8 pixels need 40
    /// source bytes and 10 * `Stride` floats.
    /// </summary>
    public static void UnpackRow(ReadOnlySpan<byte> src, Span<float> dst, int width, in ResampleLayout l, Span<float> scratch = default)
    {
        int ch = l.Channels, colors = l.Colors, stride = l.Stride;
        int bps = l.Sample == SampleType.U8 ? 1 : l.Sample == SampleType.F32 ? 4 : 2;
        if (src.Length < width * ch * bps || dst.Length < width * stride) throw new ArgumentException("Row buffers are too small.");

        if (l.Sample == SampleType.U8)
        {
            // Single-channel 8-bit rows go to the gray kernel, which receives the `Linear` flag
            // itself.
            if (ch == 1)
            {
                ResampleRowsKernel.UnpackGray8(src, dst, width, l.Linear);
                return;
            }
            // Both tables are indexed directly by the raw byte; `Linear` selects the sRGB-decoding
            // table.
            float[] lut = l.Linear ? SrgbTables.ToLinear8 : SrgbTables.Identity8;

            // `UnpackRgb8` reads four bytes as one `uint` and takes red from the low byte, which
            // is only correct on little-endian hosts. It writes four floats per pixel.
            if (BitConverter.IsLittleEndian && l.Colors == 3 && !l.PremultipliedStorage)
            {
                UnpackRgb8(src, dst, width, lut, l.HasAlpha);
                return;
            }
            var s = src[..(width * ch)];
            var d = dst[..(width * stride)];
            // Without alpha, colors are decoded unscaled and everything from `Colors` up to
            // `Stride` is zeroed.
            if (!l.HasAlpha)
            {
                for (int x = 0; x < width; x++)
                {
                    int si = x * ch, di = x * stride;
                    for (int k = 0; k < colors; k++) d[di + k] = lut[s[si + k]];
                    for (int k = colors; k < stride; k++) d[di + k] = 0;
                }
                return;
            }

            for (int x = 0; x < width; x++)
            {
                int si = x * ch, di = x * stride;
                // Alpha scaled to 0..1; for example, byte 128 gives about 0.502.
                float a = s[si + colors] * (1f / 255f);
                // Straight storage: decode first, then premultiply, so the multiply happens in the
                // working (possibly linear) space.
                if (!l.PremultipliedStorage)
                {
                    for (int k = 0; k < colors; k++) d[di + k] = lut[s[si + k]] * a;
                }
                else if (!l.Linear)
                {
                    // Stored values are already premultiplied and need no decoding, so scaling to
                    // 0..1 is enough.
                    for (int k = 0; k < colors; k++) d[di + k] = s[si + k] * (1f / 255f);
                }
                else
                {
                    // Premultiplied sRGB storage: divide by alpha to recover the straight encoded
                    // value, decode it through the 16-bit table, then premultiply again. Example:
                    // stored 64 with alpha 128 gives 0.251 / 0.502 = 0.5, which is index 32768.
                    // Alpha 0 yields 0, which avoids a division by zero.
                    for (int k = 0; k < colors; k++)
                        d[di + k] = a > 0 ? SrgbTables.ToLinear16[EncodedIndex(s[si + k] * (1f / 255f) / a)] * a : 0f;
                }
                // The alpha slot holds straight alpha, which is needed later by `PackRow` to
                // divide back out.
                d[di + colors] = a;
                for (int k = ch; k < stride; k++) d[di + k] = 0;
            }
        }
        else UnpackWide(src, dst, width, in l, scratch);
    }

    /// <summary>
    /// Inverse of `UnpackRow`: divides premultiplied colors by alpha, encodes them, and writes
    /// `Channels` samples per pixel.
    /// </summary>
    public static void PackRow(ReadOnlySpan<float> src, Span<byte> dst, int width, in ResampleLayout l, Span<float> scratch = default)
    {
        int ch = l.Channels, colors = l.Colors, stride = l.Stride;
        if (src.Length < width * stride || dst.Length < width * ch * (l.Sample == SampleType.U8 ? 1 : l.Sample == SampleType.F32 ? 4 : 2))
            throw new ArgumentException("Row buffers are too small.");

        if (l.Sample == SampleType.U8)
        {
            if (ch == 1)
            {
                ResampleRowsKernel.PackGray8(src, dst, width, l.Linear);
                return;
            }
            // Byte table indexed by a 16-bit position from `EncodedIndex`, so it is read at
            // indices 0..65535.
            var enc = SrgbTables.FromLinear8;
            // No endianness check is needed here, because `PackRgb8` writes each byte separately.
            if (l.Colors == 3 && !l.PremultipliedStorage)
            {
                PackRgb8(src, dst, width, l.Linear, l.HasAlpha, enc);
                return;
            }
            var s = src[..(width * stride)];
            var d = dst[..(width * ch)];
            for (int x = 0; x < width; x++)
            {
                int si = x * stride, di = x * ch;
                // Rows without alpha are treated as opaque, so `inv` is 1 and colors pass through
                // undivided.
                float a = l.HasAlpha ? s[si + colors] : 1f;
                // Zero alpha gives `inv` 0, so fully transparent pixels encode their colors as 0.
                float inv = a > 0 ? 1f / a : 0f;
                // Rounds to the nearest byte; for example, 0.5 * 255 + 0.5 = 128.
                if (l.HasAlpha) d[di + colors] = (byte)Math.Clamp((int)(a * 255f + 0.5f), 0, 255);
                for (int k = 0; k < colors; k++)
                {
                    float v = s[si + k] * inv;
                    // Linear rows go through the 16-bit index into the sRGB encoder; other rows
                    // are rounded straight to a byte.
                    int e = l.Linear ? enc[EncodedIndex(v)] : Math.Clamp((int)(v * 255f + 0.5f), 0, 255);
                    // Premultiplied storage multiplies the encoded byte by alpha, capped at 255;
                    // for example, e = 200 and a = 0.5 give 100.
                    if (l.PremultipliedStorage) e = Math.Min(255, (int)(e * a + 0.5f));
                    d[di + k] = (byte)e;
                }
            }
        }
        else PackWide(src, dst, width, in l, scratch);
    }

    /// <summary>
    /// Indexes `lut` with raw bytes and no bounds checks, so `lut` needs at least 256 entries.
    /// Writes exactly four floats per pixel whatever the layout stride is.
    /// </summary>
    private static void UnpackRgb8(ReadOnlySpan<byte> src, Span<float> dst, int width, float[] lut, bool alpha)
    {
        int s = alpha ? 4 : 3;
        if (src.Length < width * s || dst.Length < width * 4) throw new ArgumentException("Row buffers are too small.");
        ref byte r = ref MemoryMarshal.GetReference(src);
        ref float o = ref MemoryMarshal.GetReference(dst);
        ref float table = ref MemoryMarshal.GetArrayDataReference(lut);
        if (alpha)
        {
            for (int x = 0; x < width; x++)
            {
                // The alpha byte is the top 8 bits. Multiplying the whole vector, whose lane 3 is
                // 1, by `a` premultiplies the colors and stores alpha in lane 3 in one step.
                uint v = Unsafe.ReadUnaligned<uint>(in Unsafe.Add(ref r, x * 4));
                float a = (v >> 24) * (1f / 255f);
                Vector128.StoreUnsafe(Vector128.Create(
                    Unsafe.Add(ref table, (int)(v & 0xff)),
                    Unsafe.Add(ref table, (int)((v >> 8) & 0xff)),
                    Unsafe.Add(ref table, (int)((v >> 16) & 0xff)), 1f) * a, ref o, (uint)x * 4);
            }
        }
        else
        {
            for (int x = 0; x < width; x++)
            {
                // Three-byte pixels are read byte by byte, so there is no four-byte read past the
                // row end. Lane 3 gets 0.
                ref byte p = ref Unsafe.Add(ref r, x * 3);
                Vector128.StoreUnsafe(Vector128.Create(
                    Unsafe.Add(ref table, p),
                    Unsafe.Add(ref table, Unsafe.Add(ref p, 1)),
                    Unsafe.Add(ref table, Unsafe.Add(ref p, 2)), 0f), ref o, (uint)x * 4);
            }
        }
    }

    /// <summary>
    /// Writes bytes individually and takes red from lane 0, so the result does not depend on byte
    /// order.
    /// </summary>
    private static void PackRgb8(ReadOnlySpan<float> src, Span<byte> dst, int width, bool linear, bool alpha, byte[] enc)
    {
        int d = alpha ? 4 : 3;
        if (src.Length < width * 4 || dst.Length < width * d) throw new ArgumentException("Row buffers are too small.");
        ref float i = ref MemoryMarshal.GetReference(src);
        ref byte o = ref MemoryMarshal.GetReference(dst);
        ref byte table = ref MemoryMarshal.GetArrayDataReference(enc);
        // Linear rows scale to a 16-bit index into `enc`; otherwise the scaled value is itself the
        // output byte.
        float scale = linear ? 65535f : 255f;
        int max = linear ? 65535 : 255;
        var vs = Vector128.Create(scale);
        var half = Vector128.Create(0.5f);
        var vmax = Vector128.Create(max);
        for (int x = 0; x < width; x++)
        {
            var p = Vector128.LoadUnsafe(in i, (uint)x * 4);
            float a = alpha ? Vector128.GetElement(p, 3) : 1f;
            float inv = a > 0 ? 1f / a : 0f;
            // Adding 0.5 before the truncating conversion rounds non-negative values to nearest,
            // and the clamp keeps table indices in range. Lane 3 is also converted, but its result
            // is never used.
            var index = Vector128.Min(Vector128.Max(
                Vector128.ConvertToInt32((p * inv) * vs + half), Vector128<int>.Zero), vmax);
            ref byte s = ref Unsafe.Add(ref o, x * d);
            if (linear)
            {
                s = Unsafe.Add(ref table, Vector128.GetElement(index, 0));
                Unsafe.Add(ref s, 1) = Unsafe.Add(ref table, Vector128.GetElement(index, 1));
                Unsafe.Add(ref s, 2) = Unsafe.Add(ref table, Vector128.GetElement(index, 2));
            }
            else
            {
                s = (byte)Vector128.GetElement(index, 0);
                Unsafe.Add(ref s, 1) = (byte)Vector128.GetElement(index, 1);
                Unsafe.Add(ref s, 2) = (byte)Vector128.GetElement(index, 2);
            }
            // Alpha is taken from the unscaled lane and rounded separately, so it is never run
            // through the color table.
            if (alpha) Unsafe.Add(ref s, 3) = (byte)Math.Clamp((int)(a * 255f + 0.5f), 0, 255);
        }
    }

    /// <summary>
    /// Maps 0..1 to a 16-bit table position with rounding and clamps values outside that range; for
    /// example, 0.5 gives 32768.
    /// </summary>
    private static int EncodedIndex(float v) => Math.Clamp((int)(v * 65535f + 0.5f), 0, 65535);

    /// <summary>
    /// Converts stored samples to floats in `scratch`, renting a pool array only when `scratch` is
    /// shorter than `width * Channels`. The rented array is returned in `finally` even if
    /// conversion throws.
    /// </summary>
    private static void UnpackWide(ReadOnlySpan<byte> src, Span<float> dst, int width, in ResampleLayout l, Span<float> scratch)
    {
        int ch = l.Channels, colors = l.Colors, stride = l.Stride;
        var rented = scratch.Length >= width * ch ? null : Pools<float>.Pool.Rent(width * ch);
        var s = (rented ?? scratch)[..(width * ch)];
        try
        {
            ConvertKernel.Unpack(src, l.Sample, s);
            // F16 and F32 values go through `SrgbTables.Decode`. Other wide formats use the 16-bit
            // table, whose index clamps the input to 0..1.
            bool isFloat = l.Sample is SampleType.F16 or SampleType.F32;
            for (int x = 0; x < width; x++)
            {
                int si = x * ch, di = x * stride;
                float a = l.HasAlpha ? s[si + colors] : 1f;
                for (int k = 0; k < colors; k++)
                {
                    float v = s[si + k];
                    // Premultiplied storage is divided back to straight values before sRGB
                    // decoding, because the curve applies to straight values.
                    if (l.PremultipliedStorage) v = a != 0 ? v / a : 0f;
                    if (l.Linear) v = isFloat ? SrgbTables.Decode(v) : SrgbTables.ToLinear16[EncodedIndex(v)];
                    dst[di + k] = v * a;
                }
                // The alpha slot is written only when alpha exists; padding from `Channels` up is
                // zeroed.
                if (l.HasAlpha) dst[di + colors] = a;
                for (int k = ch; k < stride; k++) dst[di + k] = 0;
            }
        }
        finally { if (rented is not null) Pools<float>.Pool.Return(rented); }
    }

    /// <summary>
    /// Builds one row of `Channels` floats per pixel in scratch or a rented array, then hands the
    /// whole row to `ConvertKernel.Pack`.
    /// </summary>
    private static void PackWide(ReadOnlySpan<float> src, Span<byte> dst, int width, in ResampleLayout l, Span<float> scratch)
    {
        int ch = l.Channels, colors = l.Colors, stride = l.Stride;
        var rented = scratch.Length >= width * ch ? null : Pools<float>.Pool.Rent(width * ch);
        var d = (rented ?? scratch)[..(width * ch)];
        try
        {
            bool isFloat = l.Sample is SampleType.F16 or SampleType.F32;
            for (int x = 0; x < width; x++)
            {
                int si = x * stride, di = x * ch;
                float a = l.HasAlpha ? src[si + colors] : 1f;
                float inv = a != 0 ? 1f / a : 0f;
                for (int k = 0; k < colors; k++)
                {
                    float v = src[si + k] * inv;
                    // Formats other than F16/F32 are clamped to 0..1 before encoding; F16/F32 keep
                    // values outside that range.
                    if (!isFloat) v = Math.Clamp(v, 0f, 1f);
                    if (l.Linear) v = SrgbTables.Encode(v);
                    d[di + k] = l.PremultipliedStorage ? v * a : v;
                }
                if (l.HasAlpha) d[di + colors] = isFloat ? a : Math.Clamp(a, 0f, 1f);
            }
            // The destination slice is 4 bytes per sample for F32 and 2 for every other format
            // reaching this path.
            ConvertKernel.Pack(d, l.Sample, dst[..(width * ch * (l.Sample == SampleType.F32 ? 4 : 2))]);
        }
        finally { if (rented is not null) Pools<float>.Pool.Return(rented); }
    }

    /// <summary>
    /// The same conditions that send `UnpackRow` to `UnpackRgb8`, which the fused reduction depends
    /// on.
    /// </summary>
    public static bool CanFuseReduce(in ResampleLayout l) =>
        BitConverter.IsLittleEndian && l.Sample == SampleType.U8 && l.Colors == 3 && !l.PremultipliedStorage;

    // Unpack and average in one pass: the converted row never exists.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void UnpackReduceRow(ReadOnlySpan<byte> src, Span<float> dst, int width, int factor, int outputPixels, in ResampleLayout l)
    {
        // `outputPixels` must equal ceil(width / factor). Example: width 10 and factor 4 pass only
        // with 3, since 3 * 4 >= 10 and 2 * 4 < 10. The output always has four floats per pixel.
        int ch = l.Channels;
        if (!CanFuseReduce(l) || factor < 1 || src.Length < width * ch || dst.Length < outputPixels * 4 ||
            (long)outputPixels * factor < width || (long)(outputPixels - 1) * factor >= width)
            throw new ArgumentException("Row buffers do not match the reduction.");
        float[] table = l.Linear ? SrgbTables.ToLinear8 : SrgbTables.Identity8;
        ref byte s = ref MemoryMarshal.GetReference(src);
        ref float o = ref MemoryMarshal.GetReference(dst);
        ref float tab = ref MemoryMarshal.GetArrayDataReference(table);
        int ox = 0;
        // Four channels means RGBA: `Px4` premultiplies, so lane 3 averages alpha along with the
        // colors.
        if (ch == 4)
        {
            float inv = 1f / factor;
            // Two output pixels per step: independent sum chains.
            for (; (ox + 2) * factor <= width; ox += 2)
            {
                int i = ox * factor, j = i + factor;
                var l0 = Px4(ref s, ref tab, i);
                var l1 = Px4(ref s, ref tab, j);
                for (int k = 1; k < factor; k++)
                {
                    l0 += Px4(ref s, ref tab, i + k);
                    l1 += Px4(ref s, ref tab, j + k);
                }
                Vector128.StoreUnsafe(l0 * inv, ref o, (uint)ox * 4);
                Vector128.StoreUnsafe(l1 * inv, ref o, (uint)(ox + 1) * 4);
            }
            for (; ox < outputPixels; ox++) // ragged tail, divides by the actual count
            {
                // Continuing that example: ox = 2 gives i = 8 and n = min(4, 2) = 2, so the last
                // output is the mean of two pixels.
                int i = ox * factor, n = Math.Min(factor, width - i);
                var l0 = Px4(ref s, ref tab, i);
                for (int k = 1; k < n; k++) l0 += Px4(ref s, ref tab, i + k);
                Vector128.StoreUnsafe(l0 * (1f / n), ref o, (uint)ox * 4);
            }
        }
        else // 3 channels
        {
            // RGB without alpha: lane 3 is 0 for every pixel, so the output alpha slot is 0.
            float inv = 1f / factor;
            for (; (ox + 2) * factor <= width; ox += 2)
            {
                int i = ox * factor, j = i + factor;
                var l0 = Px3(ref s, ref tab, i);
                var l1 = Px3(ref s, ref tab, j);
                for (int k = 1; k < factor; k++)
                {
                    l0 += Px3(ref s, ref tab, i + k);
                    l1 += Px3(ref s, ref tab, j + k);
                }
                Vector128.StoreUnsafe(l0 * inv, ref o, (uint)ox * 4);
                Vector128.StoreUnsafe(l1 * inv, ref o, (uint)(ox + 1) * 4);
            }
            for (; ox < outputPixels; ox++)
            {
                int i = ox * factor, n = Math.Min(factor, width - i);
                var rgb = Px3(ref s, ref tab, i);
                for (int k = 1; k < n; k++) rgb += Px3(ref s, ref tab, i + k);
                Vector128.StoreUnsafe(rgb * (1f / n), ref o, (uint)ox * 4);
            }
        }
    }

    /// <summary>
    /// Decodes one little-endian RGBA pixel through table `t` and returns its premultiplied working
    /// value with alpha in lane 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Px4(ref byte s, ref float t, int x)
    {
        uint v = Unsafe.ReadUnaligned<uint>(in Unsafe.Add(ref s, x * 4));
        var c = Vector128.Create(
            Unsafe.Add(ref t, (int)(v & 255)), Unsafe.Add(ref t, (int)((v >> 8) & 255)),
            Unsafe.Add(ref t, (int)((v >> 16) & 255)), 1f);
        // Opaque pixels skip the scalar multiply; the lane is already 1.
        return v >> 24 == 255 && OpaqueAlpha == 1f ? c : c * ((v >> 24) * (1f / 255f));
    }

    /// <summary>
    /// Decodes one three-byte pixel through table `t`; lane 3 is 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Px3(ref byte s, ref float t, int x)
    {
        ref byte p = ref Unsafe.Add(ref s, x * 3);
        return Vector128.Create(
            Unsafe.Add(ref t, p), Unsafe.Add(ref t, Unsafe.Add(ref p, 1)), Unsafe.Add(ref t, Unsafe.Add(ref p, 2)), 0f);
    }

    /// Averages aligned factor x stride chunks of a premultiplied float32 row; the tail divides by
    /// its actual count.
    public static void ReduceRow(ReadOnlySpan<float> src, Span<float> dst, int stride, int factor, int sourcePixels, int outputPixels)
    {
        // Same ceil relation as `UnpackReduceRow`; once it holds, every unchecked read stays below
        // `sourcePixels * stride`.
        if (src.Length < sourcePixels * stride || dst.Length < outputPixels * stride ||
            (long)outputPixels * factor < sourcePixels || (long)(outputPixels - 1) * factor >= sourcePixels)
            throw new ArgumentException("Row buffers do not match the reduction.");
        ref float s = ref MemoryMarshal.GetReference(src);
        ref float o = ref MemoryMarshal.GetReference(dst);
        for (int ox = 0; ox < outputPixels; ox++)
        {
            int ix = ox * factor, n = Math.Min(factor, sourcePixels - ix);
            // Stride 4 sums whole pixels as single vectors; other strides sum channel by channel.
            if (stride == 4)
            {
                var sum = Vector128.LoadUnsafe(in s, (uint)ix * 4);
                for (int k = 1; k < n; k++) sum += Vector128.LoadUnsafe(in s, (uint)(ix + k) * 4);
                Vector128.StoreUnsafe(sum * (1f / n), ref o, (uint)ox * 4);
                continue;
            }
            float inv = 1f / n;
            for (int c = 0; c < stride; c++)
            {
                float sum = Unsafe.Add(ref s, ix * stride + c);
                for (int k = 1; k < n; k++) sum += Unsafe.Add(ref s, (ix + k) * stride + c);
                Unsafe.Add(ref o, ox * stride + c) = sum * inv;
            }
        }
    }

    /// Adds one row into another: Vector256 body, scalar tail.
    public static void AddRow(ReadOnlySpan<float> src, Span<float> dst)
    {
        // The loops read `src` without bounds checks up to `dst.Length`, so a shorter source is
        // rejected; extra source elements are ignored.
        if (src.Length < dst.Length) throw new ArgumentException("Source row is shorter than the destination.");
        ref float s = ref MemoryMarshal.GetReference(src);
        ref float o = ref MemoryMarshal.GetReference(dst);
        int i = 0;
        if (Vector256.IsHardwareAccelerated)
            for (; i + Vector256<float>.Count <= dst.Length; i += Vector256<float>.Count)
                Vector256.StoreUnsafe(Vector256.LoadUnsafe(in o, (uint)i) + Vector256.LoadUnsafe(in s, (uint)i), ref o, (uint)i);
        for (; i < dst.Length; i++) Unsafe.Add(ref o, i) += Unsafe.Add(ref s, i);
    }

    /// <summary>
    /// Multiplies every element in place, eight at a time when 256-bit SIMD is accelerated, with
    /// the remainder done scalar; an empty span does nothing.
    /// </summary>
    public static void ScaleRow(Span<float> dst, float factor)
    {
        ref float o = ref MemoryMarshal.GetReference(dst);
        int i = 0;
        if (Vector256.IsHardwareAccelerated)
            for (; i + Vector256<float>.Count <= dst.Length; i += Vector256<float>.Count)
                Vector256.StoreUnsafe(Vector256.LoadUnsafe(in o, (uint)i) * factor, ref o, (uint)i);
        for (; i < dst.Length; i++) Unsafe.Add(ref o, i) *= factor;
    }

    /// Filters premultiplied float pixels of the given stride through a weight table; a four-wide
    /// fast path covers the RGBA working storage.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void HorizontalFilter(ReadOnlySpan<float> src, int srcFirst, Span<float> dst, int stride, ReadOnlySpan<int> start, ReadOnlySpan<int> count, ReadOnlySpan<int> offset, ReadOnlySpan<float> weights)
    {
        // Output j sums `count[j]` source pixels starting at absolute pixel `start[j]`, weighted
        // by `weights` from `offset[j]`. `src` begins at absolute pixel `srcFirst`.
        int n = start.Length;
        if (count.Length < n || offset.Length < n || dst.Length < n * stride) throw new ArgumentException("Output buffers do not match the weight table.");
        // Every tap range is checked before filtering, so the unchecked loops below cannot read
        // outside `src` or `weights`.
        for (int j = 0; j < n; j++)
        {
            long i = start[j] - srcFirst;
            // Counts must be positive because the first tap of every output is read
            // unconditionally.
            if (i < 0 || count[j] <= 0 || (i + count[j]) * stride > src.Length ||
                (long)offset[j] + count[j] > weights.Length) throw new ArgumentException("Weight table reads outside the source row.");
        }
        ref float s = ref MemoryMarshal.GetReference(src);
        ref float w = ref MemoryMarshal.GetReference(weights);
        ref float d = ref MemoryMarshal.GetReference(dst);
        int o = 0;
        if (stride == 4)
        {
            // Four outputs per step give four independent accumulators. They share the loop up to
            // the smallest count, and each then finishes its own remaining taps.
            for (; o + 4 <= n; o += 4)
            {
                int ix0 = start[o] - srcFirst, ix1 = start[o + 1] - srcFirst, ix2 = start[o + 2] - srcFirst, ix3 = start[o + 3] - srcFirst;
                int c0 = count[o], c1 = count[o + 1], c2 = count[o + 2], c3 = count[o + 3];
                ref float f0 = ref Unsafe.Add(ref w, offset[o]), f1 = ref Unsafe.Add(ref w, offset[o + 1]);
                ref float f2 = ref Unsafe.Add(ref w, offset[o + 2]), f3 = ref Unsafe.Add(ref w, offset[o + 3]);
                var s0 = Vector128.LoadUnsafe(in s, (uint)ix0 * 4) * f0;
                var s1 = Vector128.LoadUnsafe(in s, (uint)ix1 * 4) * f1;
                var s2 = Vector128.LoadUnsafe(in s, (uint)ix2 * 4) * f2;
                var s3 = Vector128.LoadUnsafe(in s, (uint)ix3 * 4) * f3;
                // Example: counts 5, 5, 6 and 4 give shared = 4. Outputs 0 and 1 then add tap 4,
                // output 2 adds taps 4 and 5, and output 3 adds none.
                int shared = Math.Min(Math.Min(c0, c1), Math.Min(c2, c3));
                int i = 1;
                for (; i < shared; i++)
                {
                    s0 += Vector128.LoadUnsafe(in s, (uint)(ix0 + i) * 4) * Unsafe.Add(ref f0, i);
                    s1 += Vector128.LoadUnsafe(in s, (uint)(ix1 + i) * 4) * Unsafe.Add(ref f1, i);
                    s2 += Vector128.LoadUnsafe(in s, (uint)(ix2 + i) * 4) * Unsafe.Add(ref f2, i);
                    s3 += Vector128.LoadUnsafe(in s, (uint)(ix3 + i) * 4) * Unsafe.Add(ref f3, i);
                }
                for (int k = i; k < c0; k++) s0 += Vector128.LoadUnsafe(in s, (uint)(ix0 + k) * 4) * Unsafe.Add(ref f0, k);
                for (int k = i; k < c1; k++) s1 += Vector128.LoadUnsafe(in s, (uint)(ix1 + k) * 4) * Unsafe.Add(ref f1, k);
                for (int k = i; k < c2; k++) s2 += Vector128.LoadUnsafe(in s, (uint)(ix2 + k) * 4) * Unsafe.Add(ref f2, k);
                for (int k = i; k < c3; k++) s3 += Vector128.LoadUnsafe(in s, (uint)(ix3 + k) * 4) * Unsafe.Add(ref f3, k);
                Vector128.StoreUnsafe(s0, ref d, (uint)(o) * 4);
                Vector128.StoreUnsafe(s1, ref d, (uint)(o + 1) * 4);
                Vector128.StoreUnsafe(s2, ref d, (uint)(o + 2) * 4);
                Vector128.StoreUnsafe(s3, ref d, (uint)(o + 3) * 4);
            }
        }
        // Handles the remaining outputs, or all of them when the stride is not 4.
        for (; o < n; o++)
        {
            int ix = start[o] - srcFirst, c = count[o];
            ref float f = ref Unsafe.Add(ref w, offset[o]);
            if (stride == 4)
            {
                var sum = Vector128.LoadUnsafe(in s, (uint)ix * 4) * Unsafe.Add(ref f, 0);
                for (int i = 1; i < c; i++) sum += Vector128.LoadUnsafe(in s, (uint)(ix + i) * 4) * Unsafe.Add(ref f, i);
                Vector128.StoreUnsafe(sum, ref d, (uint)o * 4);
            }
            else for (int k = 0; k < stride; k++)
            {
                float sum = Unsafe.Add(ref s, ix * stride + k) * Unsafe.Add(ref f, 0);
                for (int i = 1; i < c; i++) sum += Unsafe.Add(ref s, (ix + i) * stride + k) * Unsafe.Add(ref f, i);
                Unsafe.Add(ref d, o * stride + k) = sum;
            }
        }
    }

    /// <summary>
    /// Row j of the window starts at (firstRow + j) * rowStride and is weighted by `weights[j]`.
    /// Each `dst` column x sums that column over all the rows.
    /// </summary>
    public static void VerticalFilter(ReadOnlySpan<float> rows, int rowStride, int firstRow, ReadOnlySpan<float> weights, Span<float> dst)
    {
        // An empty weight list is rejected because weight 0 is read unconditionally. The last
        // check keeps the final row's read of `dst.Length` floats inside `rows`.
        if (weights.Length == 0 || firstRow < 0 || dst.Length > rowStride ||
            (long)(firstRow + weights.Length - 1) * rowStride + dst.Length > rows.Length) throw new ArgumentException("Weights read outside the intermediate rows.");
        ref float s = ref MemoryMarshal.GetReference(rows);
        ref float w = ref MemoryMarshal.GetReference(weights);
        ref float d = ref MemoryMarshal.GetReference(dst);
        int n = weights.Length;
        nuint baseOffset = (uint)firstRow * (uint)rowStride;
        int x = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            // Computes 32 columns per step in four 8-wide accumulators that share each weight; `p`
            // moves down one row per tap.
            for (; x + 32 <= dst.Length; x += 32)
            {
                nuint p = baseOffset + (uint)x;
                float wj = w;
                var s0 = Vector256.LoadUnsafe(in s, p) * wj;
                var s1 = Vector256.LoadUnsafe(in s, p + 8) * wj;
                var s2 = Vector256.LoadUnsafe(in s, p + 16) * wj;
                var s3 = Vector256.LoadUnsafe(in s, p + 24) * wj;
                for (int j = 1; j < n; j++)
                {
                    p += (uint)rowStride;
                    wj = Unsafe.Add(ref w, j);
                    s0 += Vector256.LoadUnsafe(in s, p) * wj;
                    s1 += Vector256.LoadUnsafe(in s, p + 8) * wj;
                    s2 += Vector256.LoadUnsafe(in s, p + 16) * wj;
                    s3 += Vector256.LoadUnsafe(in s, p + 24) * wj;
                }
                Vector256.StoreUnsafe(s0, ref d, (uint)x);
                Vector256.StoreUnsafe(s1, ref d, (uint)x + 8);
                Vector256.StoreUnsafe(s2, ref d, (uint)x + 16);
                Vector256.StoreUnsafe(s3, ref d, (uint)x + 24);
            }
            // With both vector widths accelerated, 45 columns split as 32 + 8 + 4 + 1: this loop
            // takes columns 32..39, the 128-bit loop takes column 40..43, and the scalar loop
            // takes the last one.
            for (; x + 8 <= dst.Length; x += 8)
            {
                var sum = Vector256.LoadUnsafe(in s, baseOffset + (uint)x) * w;
                for (int j = 1; j < n; j++)
                    sum += Vector256.LoadUnsafe(in s, baseOffset + (uint)j * (uint)rowStride + (uint)x) * Unsafe.Add(ref w, j);
                Vector256.StoreUnsafe(sum, ref d, (uint)x);
            }
        }
        if (Vector128.IsHardwareAccelerated)
        {
            for (; x + 4 <= dst.Length; x += 4)
            {
                var sum = Vector128.LoadUnsafe(in s, baseOffset + (uint)x) * w;
                for (int j = 1; j < n; j++)
                    sum += Vector128.LoadUnsafe(in s, baseOffset + (uint)j * (uint)rowStride + (uint)x) * Unsafe.Add(ref w, j);
                Vector128.StoreUnsafe(sum, ref d, (uint)x);
            }
        }
        for (; x < dst.Length; x++) // scalar tail, and the whole row where 128-bit SIMD is not accelerated
        {
            float sum = Unsafe.Add(ref s, baseOffset + (uint)x) * w;
            for (int j = 1; j < n; j++) sum += Unsafe.Add(ref s, baseOffset + (uint)j * (uint)rowStride + (uint)x) * Unsafe.Add(ref w, j);
            Unsafe.Add(ref d, x) = sum;
        }
    }
}
