/*
 * Provides two kinds of per-pixel work on packed 8-bit data. DitherKernel spreads a pixel's four
 * bytes into float lanes on the 0-1 scale, adds a per-channel share, and rounds, clamps and packs
 * the result back into one uint. EqualizeKernel turns RGBA8 rows into BT.709 luma values on the
 * 0-255 scale. It first runs a 256-bit or a 128-bit vector loop over whole blocks of pixels, and
 * the scalar loop finishes whatever pixels remain. The divide flag chooses between dividing by 255
 * and multiplying by its reciprocal, and all three paths use the same formula for whichever is
 * chosen.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>Adds dither noise to packed 8-bit pixels.</summary>
internal static class DitherKernel
{
    /// <summary>Unpack a packed 8-bit pixel into four floats on the 0-1 scale.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector128<float> Unit(uint pixel) =>
        Vector128.ConvertToSingle(
            Vector128.AsInt32(Vector128.WidenLower(Vector128.WidenLower(
                Vector128.AsByte(Vector128.CreateScalar(pixel)))))) / Vector128.Create(255f);

    /// <summary>Add a share on the 0-1 scale to each channel of a pixel and pack it back,
    /// rounded and clamped to 8 bits.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint AddShare(uint pixel, Vector128<float> share)
    {
        // Scales back to 0-255, adds 0.5 and clamps before converting, so the truncating
        // conversion rounds to nearest and stays in range. For example, channel 100 with share
        // 0.01 gives 102.55 + 0.5, which becomes 103.
        var n = Vector128.ConvertToInt32Native(Vector128.Min(
            Vector128.Max((Unit(pixel) + share) * Vector128.Create(255f) + Vector128.Create(0.5f),
                          Vector128<float>.Zero), Vector128.Create(255f)));
        // Two narrowing steps take 32-bit lanes down to bytes; because the values are already
        // within 0-255, nothing is lost. Lane 0 then holds the four channels in their original
        // byte order.
        var w = Vector128.Narrow(n, n);
        return Vector128.ToScalar(Vector128.AsUInt32(Vector128.Narrow(w, w)));
    }
}

/// <summary>
/// Luma rows for histogram equalisation, with vector paths and a scalar fallback for the
/// rest of each row.
/// </summary>
internal static class EqualizeKernel
{
    // ITU-R BT.709 luma weights.
    private const float WeightR = 0.2126f;
    private const float WeightG = 0.7152f;
    private const float WeightB = 0.0722f;
    /// <summary>
    /// Multiplying by this reciprocal can differ in the last bit from dividing by 255, which is why
    /// the divide flag exists.
    /// </summary>
    private const float Inv255 = 1f / 255f;

    /// <summary>Compute one row of luma on the 0-255 scale from RGBA8 pixels.</summary>
    public static void LumaRgba8(ReadOnlySpan<byte> rgba, int width, Span<ushort> luma, bool divide)
    {
        // This check is the only bounds guard for the unchecked vector loads and stores in the
        // paths below.
        if (rgba.Length < width * 4 || luma.Length < width)
        {
            throw new ArgumentException("Buffers are smaller than the row.");
        }

        // x counts the pixels already written; the vector paths return how far they got.
        int x = 0;
        // Sixteen pixels per iteration on 256-bit hardware, eight on 128-bit; the scalar
        // loop takes the rest.
        if (Vector256.IsHardwareAccelerated && width >= 16)
        {
            x = Vector256Path(rgba, width, luma, divide);
        }
        else if (Vector128.IsHardwareAccelerated && width >= 8)
        {
            x = Vector128Path(rgba, width, luma, divide);
        }

        if (x < width)
        {
            // The scalar loop is handed spans that start at pixel x, so its own index starts from
            // 0.
            LumaRgba8Scalar(rgba[(x * 4)..], width - x, luma[x..], divide);
        }
    }

    /// <summary>The scalar path, written out straight: widen each channel to its 0-1
    /// value, weight it, and round the total on the 0-255 scale.</summary>
    public static void LumaRgba8Scalar(ReadOnlySpan<byte> rgba, int width, Span<ushort> luma, bool divide)
    {
        for (int x = 0; x < width; x++)
        {
            int o = x * 4;
            float r = rgba[o];
            float g = rgba[o + 1];
            float b = rgba[o + 2];

            // The alpha byte at offset 3 is never read.
            float total = divide
                ? (WeightR * (r / 255f)) + (WeightG * (g / 255f)) + (WeightB * (b / 255f))
                : (WeightR * (r * Inv255)) + (WeightG * (g * Inv255)) + (WeightB * (b * Inv255));

            // MathF.Round rounds halves to even. For example, gray 128 on all three channels gives
            // about 128, because the weights sum to 1.
            luma[x] = (ushort)MathF.Round(total * 255f);
        }
    }

    /// <summary>Sixteen pixels per iteration; returns how many pixels were done.</summary>
    private static int Vector256Path(ReadOnlySpan<byte> rgba, int width, Span<ushort> luma, bool divide)
    {
        // Raw references allow unchecked loads; the loop condition keeps every 32-byte load of 8
        // pixels inside the row.
        ref byte p = ref MemoryMarshal.GetReference(rgba);
        ref ushort o = ref MemoryMarshal.GetReference(luma);

        // Masks keep one byte per 32-bit lane after shifting.
        var mask = Vector256.Create(0xFFu);
        var vr = Vector256.Create(WeightR);
        var vg = Vector256.Create(WeightG);
        var vb = Vector256.Create(WeightB);
        var inv = Vector256.Create(Inv255);
        var k255 = Vector256.Create(255f);

        int x = 0;
        for (; x + 16 <= width; x += 16)
        {
            var a = Luma8(Vector256.AsUInt32(Vector256.LoadUnsafe(ref p, (nuint)(x * 4))),
                          mask, vr, vg, vb, inv, k255, divide);
            var b = Luma8(Vector256.AsUInt32(Vector256.LoadUnsafe(ref p, (nuint)((x + 8) * 4))),
                          mask, vr, vg, vb, inv, k255, divide);
            // Narrowing two vectors of 8 lanes gives 16 ushort values; luma never exceeds 255, so
            // the low 16 bits carry the whole value.
            Vector256.StoreUnsafe(Vector256.Narrow(Vector256.AsUInt32(a), Vector256.AsUInt32(b)),
                                  ref o, (nuint)x);
        }

        return x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> Luma8(Vector256<uint> px, Vector256<uint> mask,
        Vector256<float> wr, Vector256<float> wg, Vector256<float> wb, Vector256<float> inv,
        Vector256<float> k255, bool divide)
    {
        // Read as little-endian uints, R sits at bits 0-7, G at 8-15 and B at 16-23; alpha, in the
        // top byte, is dropped. For example, red 255 gives about 54.2, which rounds to 54.
        var r = Vector256.ConvertToSingle(Vector256.AsInt32(px & mask));
        var g = Vector256.ConvertToSingle(Vector256.AsInt32((px >> 8) & mask));
        var b = Vector256.ConvertToSingle(Vector256.AsInt32((px >> 16) & mask));

        Vector256<float> sum;
        if (divide)
        {
            sum = (wr * (r / k255)) + (wg * (g / k255)) + (wb * (b / k255));
        }
        else
        {
            sum = (wr * (r * inv)) + (wg * (g * inv)) + (wb * (b * inv));
        }

        return Vector256.ConvertToInt32Native(Vector256.Round(sum * k255));
    }

    /// <summary>Eight pixels per iteration; returns how many pixels were done.</summary>
    private static int Vector128Path(ReadOnlySpan<byte> rgba, int width, Span<ushort> luma, bool divide)
    {
        // Same scheme as Vector256Path, with 4 pixels per 16-byte load and 8 pixels per iteration.
        ref byte p = ref MemoryMarshal.GetReference(rgba);
        ref ushort o = ref MemoryMarshal.GetReference(luma);

        // Constants built once, outside the loop.
        var mask = Vector128.Create(0xFFu);
        var vr = Vector128.Create(WeightR);
        var vg = Vector128.Create(WeightG);
        var vb = Vector128.Create(WeightB);
        var inv = Vector128.Create(Inv255);
        var k255 = Vector128.Create(255f);

        int x = 0;
        for (; x + 8 <= width; x += 8)
        {
            var a = Luma4(Vector128.AsUInt32(Vector128.LoadUnsafe(ref p, (nuint)(x * 4))),
                          mask, vr, vg, vb, inv, k255, divide);
            var b = Luma4(Vector128.AsUInt32(Vector128.LoadUnsafe(ref p, (nuint)((x + 4) * 4))),
                          mask, vr, vg, vb, inv, k255, divide);
            // The two vectors of 4 lanes narrow into 8 ushort values, stored at pixel x.
            Vector128.StoreUnsafe(Vector128.Narrow(Vector128.AsUInt32(a), Vector128.AsUInt32(b)),
                                  ref o, (nuint)x);
        }

        return x;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> Luma4(Vector128<uint> px, Vector128<uint> mask,
        Vector128<float> wr, Vector128<float> wg, Vector128<float> wb, Vector128<float> inv,
        Vector128<float> k255, bool divide)
    {
        // Channel extraction, weighting and rounding match Luma8, lane for lane.
        var r = Vector128.ConvertToSingle(Vector128.AsInt32(px & mask));
        var g = Vector128.ConvertToSingle(Vector128.AsInt32((px >> 8) & mask));
        var b = Vector128.ConvertToSingle(Vector128.AsInt32((px >> 16) & mask));

        Vector128<float> sum;
        if (divide)
        {
            sum = (wr * (r / k255)) + (wg * (g / k255)) + (wb * (b / k255));
        }
        else
        {
            sum = (wr * (r * inv)) + (wg * (g * inv)) + (wb * (b * inv));
        }

        return Vector128.ConvertToInt32Native(Vector128.Round(sum * k255));
    }
}
