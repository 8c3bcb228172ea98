/*
 * Inverts colour channels through three paths chosen by format. Unsigned 8- and 16-bit samples
 * without alpha take a bitwise complement, and 32-bit floats without alpha take 1 - v. Every other
 * format takes a float round trip through ConvertKernel, which subtracts each colour channel from
 * 1, or from alpha when alpha is premultiplied, and leaves alpha unchanged. The output is
 * source.Length bytes, so destination must be at least that long.
 */
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

// Inverts the color channels of a pixel run; alpha is left as it is.
internal static class InvertKernel
{
    public static void Invert(ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat format)
    {
        // 8/16-bit without alpha: complementing the raw bits is the inversion.
        if (!format.HasAlpha && format.Sample is SampleType.U8 or SampleType.U16)
        {
            ComplementBytes(source, destination[..source.Length]);
            return;
        }
        // 32-bit float without alpha: 1 - v straight from the float view.
        if (!format.HasAlpha && format.Sample is SampleType.F32)
        {
            OneMinusFloats(SpanCast.As<float>(source), SpanCast.As<float>(destination[..source.Length]));
            return;
        }
        InvertScalar(source, destination, format);
    }

    public static void InvertScalar(ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat format)
    {
        int channels = format.ChannelCount, color = format.ColorChannels, bpp = format.BytesPerPixel;
        int pixels = source.Length / bpp, count = pixels * channels;
        // The rented array may be longer than count, so only its first count floats are used.
        var buffer = Pools<float>.Pool.Rent(count);
        try
        {
        var tmp = buffer.AsSpan(0, count);
        ConvertKernel.Unpack(source, format.Sample, tmp);
        for (int i = 0; i < pixels; i++)
        {
            int basei = i * channels;
            // A premultiplied colour c = a*u inverts to a - c = a*(1 - u), which stays
            // premultiplied. With a 0.5 and c 0.2 the result is 0.3, turning 0.4 into 0.6
            // unpremultiplied. Alpha is read at index color, right after the colour channels.
            float a = format.Alpha == AlphaMode.Premultiplied ? tmp[basei + color] : 1f;
            for (int c = 0; c < color; c++) tmp[basei + c] = a - tmp[basei + c];
        }
        ConvertKernel.Pack(tmp, format.Sample, destination[..source.Length]);
        }
        finally { Pools<float>.Pool.Return(buffer); }
    }

    private static void ComplementBytes(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        int i = 0;
        // Blocks of 32 bytes go first, then 16, then single bytes: 50 bytes run as one 32-byte
        // block, one 16-byte block and two scalar bytes.
        if (Vector256.IsHardwareAccelerated)
        {
            for (; i + 32 <= src.Length; i += 32)
                Vector256.OnesComplement(Vector256.Create(src.Slice(i, 32))).CopyTo(dst.Slice(i, 32));
        }
        if (Vector128.IsHardwareAccelerated)
        {
            for (; i + 16 <= src.Length; i += 16)
                Vector128.OnesComplement(Vector128.Create(src.Slice(i, 16))).CopyTo(dst.Slice(i, 16));
        }
        for (; i < src.Length; i++) dst[i] = (byte)~src[i];
    }

    private static void OneMinusFloats(ReadOnlySpan<float> src, Span<float> dst)
    {
        int i = 0;
        // The floats follow the same tiers: blocks of 8, then 4, then one at a time.
        if (Vector256.IsHardwareAccelerated)
        {
            var one = Vector256.Create(1.0f);
            for (; i + 8 <= src.Length; i += 8)
                (one - Vector256.Create(src.Slice(i, 8))).CopyTo(dst.Slice(i, 8));
        }
        if (Vector128.IsHardwareAccelerated)
        {
            var one = Vector128.Create(1.0f);
            for (; i + 4 <= src.Length; i += 4)
                (one - Vector128.Create(src.Slice(i, 4))).CopyTo(dst.Slice(i, 4));
        }
        for (; i < src.Length; i++) dst[i] = 1f - src[i];
    }
}
