/*
 * Keeps, per thread, at most one reusable LZW decoder per variant, one TIFF LZW encoder, one
 * inflater and one deflater. Renting takes the thread's instance and empties its slot, so a second
 * rent before the return builds a new object instead of sharing state. A reused object is
 * reconfigured through Reset, and Return puts it back, replacing whatever the slot holds.
 */
namespace OneImage.Compression;

using System;
using System.Buffers;

/// <summary>
/// Per-thread pools of codec state so per-frame decode/encode doesn't
/// reallocate dictionaries and tables on every call.
/// </summary>
internal static class CodecCache
{
    [ThreadStatic] private static LzwDecoder? t_gifDecoder;
    [ThreadStatic] private static LzwDecoder? t_tiffDecoder;
    [ThreadStatic] private static LzwEncoder? t_tiffEncoder;
    [ThreadStatic] private static Inflater? t_inflater;
    [ThreadStatic] private static Deflater? t_deflater;

    /// <summary>
    /// GIF and TIFF decoders live in separate slots; any variant other than Tiff uses the GIF slot.
    /// </summary>
    public static LzwDecoder RentLzwDecoder(LzwVariant variant, int minCodeSize, long maxOutputBytes, double maxExpansionRatio)
    {
        LzwDecoder? d;
        if (variant == LzwVariant.Tiff)
        {
            d = t_tiffDecoder;
            t_tiffDecoder = null;
        }
        else
        {
            d = t_gifDecoder;
            t_gifDecoder = null;
        }
        if (d is null)
            return new LzwDecoder(variant, minCodeSize, maxOutputBytes, maxExpansionRatio);
        d.Reset(minCodeSize, maxOutputBytes, maxExpansionRatio);
        return d;
    }

    /// <summary>
    /// The variant must match the one used to rent, since it alone decides which slot receives the
    /// decoder.
    /// </summary>
    public static void Return(LzwDecoder d, LzwVariant variant)
    {
        if (variant == LzwVariant.Tiff)
            t_tiffDecoder = d;
        else
            t_gifDecoder = d;
    }

    public static LzwEncoder RentTiffLzwEncoder(IBufferWriter<byte> sink)
    {
        LzwEncoder? e = t_tiffEncoder;
        t_tiffEncoder = null;
        // The encoder is always the TIFF variant with a code size of 8.
        if (e is null)
            return new LzwEncoder(sink, LzwVariant.Tiff, 8);
        e.Reset(sink, 8);
        return e;
    }

    public static void Return(LzwEncoder e) => t_tiffEncoder = e;

    public static Inflater RentInflater(bool zlibWrapped, long maxOutputBytes, double maxExpansionRatio)
    {
        Inflater? i = t_inflater;
        t_inflater = null;
        if (i is null)
            return new Inflater(zlibWrapped, maxOutputBytes, maxExpansionRatio);
        i.Reset(zlibWrapped, maxOutputBytes, maxExpansionRatio);
        return i;
    }

    public static void Return(Inflater i) => t_inflater = i;

    public static Deflater RentDeflater(IBufferWriter<byte> sink, int level, bool zlibWrapper)
    {
        Deflater? d = t_deflater;
        t_deflater = null;
        if (d is null)
            return new Deflater(sink, level, zlibWrapper);
        d.Reset(sink, level, zlibWrapper);
        return d;
    }

    public static void Return(Deflater d) => t_deflater = d;
}
