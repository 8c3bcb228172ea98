/*
 * Tone and gray row kernels for interleaved pixel rows. ApplyLut8 and ApplyLut16 check their
 * arguments, map the first colors channels of each pixel through per-channel tables and copy the
 * rest. GrayscaleRow8 weights red, green and blue either as encoded bytes or through the
 * fixed-point sRGB linearization tables built once in the static fields, followed by the
 * sixteen-bit encode table. UnpackRow spreads a byte row into float planes in straight alpha and
 * records the row's layout. QuantizeRow then rounds the planes to the output precision, and
 * PackRow checks that layout before interleaving the planes back into bytes.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// Row kernels for the tonal operations. <see cref="ApplyLut8"/> and
/// <see cref="ApplyLut16"/> map the color channels through per-channel lookup
/// tables and copy the remaining channels. <see cref="GrayscaleRow8"/> reduces
/// RGB or RGBA rows to gray, from either linearized or encoded sample values.
/// <see cref="UnpackRow"/>, <see cref="QuantizeRow"/> and <see cref="PackRow"/>
/// move rows between interleaved bytes and float planes in straight alpha.
/// </summary>
internal static class ToneKernel
{
    /// <summary>
    /// Maps 256-entry tables over eight-bit samples, with one table per color channel; colors must
    /// be 1 or 3, and channels past colors are copied unchanged.
    /// </summary>
    public static void ApplyLut8(ReadOnlySpan<byte> src, Span<byte> dst,
        int width, int channels, int colors, byte[][] tables)
    {
        // Every later access uses Unsafe.Add without bounds checks, so these length checks are
        // what keep the loops inside src, dst and the first colors tables.
        if (channels < colors || colors is not (1 or 3)
            || src.Length < width * channels || dst.Length < width * channels || tables.Length < colors)
        {
            throw new ArgumentException("Invalid lookup arguments.");
        }

        // Every table in the array is checked, including any beyond colors, so each byte index
        // below is in range.
        foreach (byte[] table in tables)
        {
            if (table.Length != 256) { throw new ArgumentException("Tables must have 256 entries."); }
        }

        ref byte srcStart = ref MemoryMarshal.GetReference(src);
        ref byte dstStart = ref MemoryMarshal.GetReference(dst);
        if (colors == 3)
        {
            ref byte tableRed = ref MemoryMarshal.GetArrayDataReference(tables[0]);
            ref byte tableGreen = ref MemoryMarshal.GetArrayDataReference(tables[1]);
            ref byte tableBlue = ref MemoryMarshal.GetArrayDataReference(tables[2]);
            if (channels == 4)
            {
                // Little-endian RGBA: pixel x is word x, with alpha in the top byte.
                ref uint srcWords = ref Unsafe.As<byte, uint>(ref srcStart);
                ref uint dstWords = ref Unsafe.As<byte, uint>(ref dstStart);
                for (int x = 0; x < width; x++)
                {
                    uint word = Unsafe.Add(ref srcWords, x);
                    uint red = Unsafe.Add(ref tableRed, (int)(word & 0xFFu));
                    uint green = Unsafe.Add(ref tableGreen, (int)(word >> 8 & 0xFFu));
                    uint blue = Unsafe.Add(ref tableBlue, (int)(word >> 16 & 0xFFu));
                    // The mask keeps the source alpha byte, and each looked-up value is shifted
                    // back to the byte position it came from.
                    Unsafe.Add(ref dstWords, x) = word & 0xFF00_0000u | red | green << 8 | blue << 16;
                }
            }
            else
            {
                // This loop walks a fixed three-byte stride.
                for (int x = 0; x < width; x++)
                {
                    int offset = x * 3;
                    Unsafe.Add(ref dstStart, offset) = Unsafe.Add(ref tableRed, Unsafe.Add(ref srcStart, offset));
                    Unsafe.Add(ref dstStart, offset + 1) = Unsafe.Add(ref tableGreen, Unsafe.Add(ref srcStart, offset + 1));
                    Unsafe.Add(ref dstStart, offset + 2) = Unsafe.Add(ref tableBlue, Unsafe.Add(ref srcStart, offset + 2));
                }
            }
        }
        else
        {
            ref byte table = ref MemoryMarshal.GetArrayDataReference(tables[0]);
            // A single-channel row is a straight table lookup per byte. Wider rows map channel 0
            // and copy the remaining channels.
            if (channels == 1)
            {
                for (int i = 0; i < width; i++)
                {
                    Unsafe.Add(ref dstStart, i) = Unsafe.Add(ref table, Unsafe.Add(ref srcStart, i));
                }
            }
            else
            {
                for (int x = 0; x < width; x++)
                {
                    int offset = x * channels;
                    Unsafe.Add(ref dstStart, offset) = Unsafe.Add(ref table, Unsafe.Add(ref srcStart, offset));
                    for (int channel = 1; channel < channels; channel++)
                    {
                        Unsafe.Add(ref dstStart, offset + channel) = Unsafe.Add(ref srcStart, offset + channel);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The sixteen-bit form works like ApplyLut8 but accepts any colors from 1 to 3; each sample is
    /// two bytes, so the byte lengths are checked against width × channels × 2.
    /// </summary>
    public static void ApplyLut16(ReadOnlySpan<byte> src, Span<byte> dst,
        int width, int channels, int colors, ushort[][] tables)
    {
        if (channels < colors || colors is < 1 or > 3
            || src.Length < width * channels * 2 || dst.Length < width * channels * 2 || tables.Length < colors)
        {
            throw new ArgumentException("Invalid lookup arguments.");
        }

        foreach (ushort[] table in tables)
        {
            // With 65536 entries, any ushort sample is a valid index, which is what allows the
            // unchecked table read below.
            if (table.Length != 65536) { throw new ArgumentException("Tables must have 65536 entries."); }
        }

        ReadOnlySpan<ushort> source = SpanCast.As<ushort>(src);
        Span<ushort> target = SpanCast.As<ushort>(dst);
        for (int x = 0; x < width; x++)
        {
            int offset = x * channels;
            for (int channel = 0; channel < colors; channel++)
            {
                ushort value = source[offset + channel];
                target[offset + channel] = Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(tables[channel]), value);
            }

            // Channels from colors up to channels (alpha or extra channels) are copied unchanged.
            for (int channel = colors; channel < channels; channel++)
            {
                target[offset + channel] = source[offset + channel];
            }
        }
    }

    /// <summary>
    /// Fixed-point luminance weights per byte value. Each entry is weight × linearized value on a
    /// 0–65535 scale with four extra fraction bits, so that three entries can be summed before
    /// rounding.
    /// </summary>
    private static readonly uint[] s_weightR = BuildWeights(0.2126);
    private static readonly uint[] s_weightG = BuildWeights(0.7152);
    private static readonly uint[] s_weightB = BuildWeights(0.0722);

    private static uint[] BuildWeights(double weight)
    {
        uint[] table = new uint[256];
        for (int value = 0; value < 256; value++)
        {
            double linear = value / 255.0;
            // This is the sRGB decoding curve: a linear segment below 0.04045 and the 2.4 power
            // above it.
            linear = linear <= 0.04045 ? linear / 12.92 : DeterministicMath.Pow((linear + 0.055) / 1.055, 2.4);
            // Worked numbers for value 255 (linear 1.0): red 0.2126 × 1048560 rounds to 222924,
            // green to 749930 and blue to 75706. The sum is 1048560, and (1048560 + 8) >> 4 =
            // 65535, so white maps to the top of the sixteen-bit range.
            table[value] = (uint)Math.Floor(weight * linear * 65535.0 * 16.0 + 0.5);
        }

        return table;
    }

    // The eight-bit sRGB encoding of every sixteen-bit linear value.
    private static readonly byte[] s_encode16 = BuildEncode16();

    /// <summary>
    /// This is the sRGB encoding curve: a linear segment up to 0.0031308 and a 1/2.4 power above
    /// it. The approximate power is used only when approximate is set and TryPowApprox reports
    /// success; otherwise Pow is used.
    /// </summary>
    private static double EncodeSrgb(double linear, bool approximate)
    {
        if (linear <= 0.0031308)
        {
            return linear * 12.92;
        }

        double power;
        if (!approximate || !DeterministicMath.TryPowApprox(linear, 0.4166666666666667, out power))
        {
            power = DeterministicMath.Pow(linear, 0.4166666666666667);
        }

        return 1.055 * power - 0.055;
    }

    /// <summary>
    /// Builds the sixteen-bit-domain encoding table. Values whose rounding
    /// lands too close to a boundary are evaluated again with the exact power.
    /// </summary>
    private static byte[] BuildEncode16()
    {
        byte[] table = new byte[65536];
        for (int value = 0; value < table.Length; value++)
        {
            double linear = value / 65535.0;
            // The + 0.5 followed by Math.Floor rounds the encoded value to the nearest of 0–255.
            // At linear 1.0 the result is 255.5, which floors to 255.
            double scaled = EncodeSrgb(linear, true) * 255.0 + 0.5;
            double fraction = scaled - Math.Floor(scaled);
            // A fraction this close to 0 or 1 means the value sits on a rounding boundary, where a
            // small error in the approximate power could move it to the neighbouring byte.
            if (fraction < 1e-9 || fraction > 0.999999999)
            {
                scaled = EncodeSrgb(linear, false) * 255.0 + 0.5;
            }

            table[value] = (byte)Math.Floor(scaled);
        }

        return table;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Luma8(int r, int g, int b)
    {
        // + binds tighter than >>, so this is (sum + 8) >> 4, which rounds away the four fraction
        // bits. The & 0xFF keeps any int argument inside the 256-entry tables.
        uint s = unchecked(s_weightR[r & 0xFF] + s_weightG[g & 0xFF] + s_weightB[b & 0xFF] + 8 >> 4);
        // Rounding can carry the sum just past 65535, so the index is clamped to the last entry of
        // the encode table.
        return s_encode16[s > 65535 ? 65535 : (int)s];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte LumaEncoded8(int r, int g, int b)
    {
        // The weights 13933, 46871 and 4732 sum to 65536 and are the luminance coefficients scaled
        // by 65536; adding 32768 before >> 16 rounds to nearest. For white this gives 255 × 65536
        // + 32768, which shifts down to 255.
        return (byte)(unchecked(r * 13933 + g * 46871 + b * 4732 + 32768) >> 16);
    }

    /// <summary>
    /// Converts one interleaved RGB or RGBA row to gray. With
    /// <paramref name="toGray"/> the output holds one gray channel plus the
    /// alpha channel; otherwise the gray value is written to all three color
    /// channels and alpha is copied. <paramref name="linear"/> selects the
    /// luminance of the linearized values instead of the weighted sum of the
    /// encoded values.
    /// </summary>
    public static void GrayscaleRow8(ReadOnlySpan<byte> src, Span<byte> dst,
        int width, int channels, bool toGray, bool linear)
    {
        // With toGray, RGB becomes one channel and RGBA becomes gray plus alpha (3 → 1, 4 → 2).
        int outChannels = toGray ? channels - 2 : channels;
        // The unsigned compare accepts only 3 or 4 channels, because any other value makes
        // channels − 3 either negative (a huge uint) or greater than 1.
        if ((uint)(channels - 3) > 1 || src.Length < width * channels || dst.Length < width * outChannels)
        {
            throw new ArgumentException("Invalid grayscale arguments.");
        }

        int x = 0;
        // This vector path serves only encoded RGBA rows of the same width. It handles eight
        // pixels per step and leaves x at the first pixel it did not reach, so the scalar loop
        // below finishes the remaining width % 8 pixels.
        if (!linear && !toGray && channels == 4 && Vector256.IsHardwareAccelerated)
        {
            ReadOnlySpan<uint> source = SpanCast.As<uint>(src);
            Span<uint> target = SpanCast.As<uint>(dst);
            Vector256<uint> byteMask = Vector256.Create(0xFFu);
            for (; x + 7 < width; x += 8)
            {
                Vector256<uint> pixels = Vector256.Create(source.Slice(x, 8));
                Vector256<uint> r = pixels & byteMask;
                Vector256<uint> g = (pixels >> 8) & byteMask;
                Vector256<uint> b = (pixels >> 16) & byteMask;
                // These are the same weights and rounding as LumaEncoded8, and the largest sum
                // (255 × 65536 + 32768) fits in a uint lane. The gray value is then replicated
                // into the red, green and blue bytes.
                Vector256<uint> i = (r * 13933u + g * 46871u + b * 4732u + Vector256.Create(32768u)) >> 16;
                Vector256<uint> alpha = pixels & Vector256.Create(0xFF00_0000u);
                (alpha | i | (i << 8) | (i << 16)).CopyTo(target.Slice(x, 8));
            }
        }

        // Linear RGBA rows are processed per 32-bit word, with the table lookups from Luma8
        // inlined. Because this loop runs x to width, the scalar loop below does nothing after it.
        if (linear && !toGray && channels == 4)
        {
            ref uint pxRef = ref Unsafe.As<byte, uint>(ref MemoryMarshal.GetReference(src));
            ref uint outRef = ref Unsafe.As<byte, uint>(ref MemoryMarshal.GetReference(dst));
            ref uint weightRRef = ref MemoryMarshal.GetArrayDataReference(s_weightR);
            ref uint weightGRef = ref MemoryMarshal.GetArrayDataReference(s_weightG);
            ref uint weightBRef = ref MemoryMarshal.GetArrayDataReference(s_weightB);
            ref byte e16Ref = ref MemoryMarshal.GetArrayDataReference(s_encode16);
            for (; x < width; x++)
            {
                // r in bits 0-7, g in 8-15, b in 16-23
                uint pixel = Unsafe.Add(ref pxRef, x);
                uint idx = unchecked(Unsafe.Add(ref weightRRef, (int)(pixel & 0xFFu))
                    + Unsafe.Add(ref weightGRef, (int)((pixel >> 8) & 0xFFu))
                    + Unsafe.Add(ref weightBRef, (int)((pixel >> 16) & 0xFFu)) + 8 >> 4);
                uint y = Unsafe.Add(ref e16Ref, (int)Math.Min(idx, 65535));
                Unsafe.Add(ref outRef, x) = pixel & 0xFF00_0000u | y * 0x0101_0101u;
            }
        }

        // This loop handles every pixel when no word path applies, and only the tail after the
        // vector path.
        for (; x < width; x++)
        {
            int offset = x * channels;
            byte gray = linear
                ? Luma8(src[offset], src[offset + 1], src[offset + 2])
                : LumaEncoded8(src[offset], src[offset + 1], src[offset + 2]);
            if (toGray)
            {
                // With toGray the output stride is outChannels, not channels, so the write offset
                // is computed separately from the read offset.
                int outOffset = x * outChannels;
                dst[outOffset] = gray;
                if (channels == 4)
                {
                    dst[outOffset + 1] = src[offset + 3];
                }
            }
            else
            {
                dst[offset] = gray;
                dst[offset + 1] = gray;
                dst[offset + 2] = gray;
                if (channels == 4)
                {
                    dst[offset + 3] = src[offset + 3];
                }
            }
        }
    }

    /// <summary>
    /// Unpacks a byte row into one float plane per color channel and the
    /// alpha plane (plane 3). Premultiplied input is converted to straight
    /// alpha here.
    /// </summary>
    public static void UnpackRow(ReadOnlySpan<byte> src, PixelFormat f, ref ToneRow row)
    {
        int channels = f.ChannelCount;
        int color = f.ColorChannels;
        int width = row.Width;
        // The interleaved float buffer lives on the stack and holds channels × width samples.
        Span<float> full = stackalloc float[channels * width];
        ConvertKernel.Unpack(src[..(width * f.BytesPerPixel)], f.Sample, full);
        for (int c = 0; c < color; c++)
        {
            // Planes 0 to color − 1 receive the color samples. Alpha always goes to plane 3,
            // whatever the color count, and is read from interleaved position color.
            Span<float> plane = row.Plane(c);
            for (int x = 0; x < plane.Length; x++)
            {
                plane[x] = full[x * channels + c];
            }
        }

        if (f.HasAlpha)
        {
            Span<float> alpha = row.Plane(3);
            for (int x = 0; x < alpha.Length; x++)
            {
                alpha[x] = full[x * channels + color];
            }

            // Division by alpha happens only after the alpha plane is filled, because
            // Unpremultiply reads it.
            if (f.Alpha == AlphaMode.Premultiplied)
            {
                Unpremultiply(ref row, color);
            }
        }

        // PackRow compares Colors and HasAlpha against its output format, so these fields must be
        // set here before a row is packed.
        row.Colors = color;
        row.HasAlpha = f.HasAlpha;
        row.Sample = f.Sample;
    }

    /// <summary>
    /// Packs a row to a complete output row, the complement of
    /// <see cref="UnpackRow"/>: the color planes are multiplied by alpha when
    /// the output is premultiplied.
    /// </summary>
    public static void PackRow(ref ToneRow row, PixelFormat f, Span<byte> dst)
    {
        int channels = f.ChannelCount;
        int color = f.ColorChannels;
        int width = row.Width;
        // A row whose color count or alpha presence differs from the output format is rejected
        // before anything is written.
        if (row.Colors != color || row.HasAlpha != f.HasAlpha)
        {
            throw new InvalidOperationException("Row layout does not match the output format.");
        }

        Span<float> full = stackalloc float[channels * width];
        bool premultiply = f.Alpha == AlphaMode.Premultiplied;
        Span<float> alpha = f.HasAlpha ? row.Plane(3) : default;
        for (int c = 0; c < color; c++)
        {
            Span<float> plane = row.Plane(c);
            for (int x = 0; x < plane.Length; x++)
            {
                // Straight-alpha planes are multiplied back by alpha here, which undoes the
                // division done in UnpackRow.
                full[x * channels + c] = premultiply ? plane[x] * alpha[x] : plane[x];
            }
        }

        if (f.HasAlpha)
        {
            for (int x = 0; x < alpha.Length; x++)
            {
                full[x * channels + color] = alpha[x];
            }
        }

        // Only width × BytesPerPixel bytes of dst are written.
        Span<byte> destination = dst[..(width * f.BytesPerPixel)];
        ConvertKernel.Pack(full, f.Sample, destination);
    }

    /// <summary>
    /// Rounds every plane to the precision of the output sample type. For a
    /// premultiplied output the alpha is rounded first and the colors are
    /// rounded in premultiplied space; otherwise the alpha is rounded only
    /// when it changed.
    /// </summary>
    public static void QuantizeRow(ref ToneRow row, PixelFormat f, bool alphaChanged)
    {
        // The premultiplied rounding is used only when the row actually carries alpha.
        bool premultiply = f.Alpha == AlphaMode.Premultiplied && row.HasAlpha;
        // F32 rounding leaves values unchanged, so without premultiplication there is nothing to
        // do.
        if (f.Sample == SampleType.F32 && !premultiply)
        {
            return;
        }

        if (premultiply)
        {
            // Alpha is rounded first so that the color division below uses the same alpha that
            // PackRow will multiply by.
            Span<float> alpha = row.Plane(3);
            for (int x = 0; x < alpha.Length; x++)
            {
                alpha[x] = Round(alpha[x], f.Sample);
            }

            for (int c = 0; c < row.Colors; c++)
            {
                Span<float> plane = row.Plane(c);
                for (int x = 0; x < plane.Length; x++)
                {
                    // Each color is rounded as color × alpha and then divided back, so that
                    // multiplying by alpha when packing lands on a representable value. For U8
                    // with alpha 0.5 (rounded to 128/255) and color 0.3, the premultiplied value
                    // becomes 38/255, and the stored color becomes 0.296875. Zero alpha gives a
                    // color of 0.
                    plane[x] = alpha[x] > 0 ? Round(plane[x] * alpha[x], f.Sample) / alpha[x] : 0;
                }
            }
        }
        else
        {
            for (int c = 0; c < row.Colors; c++)
            {
                Span<float> plane = row.Plane(c);
                for (int x = 0; x < plane.Length; x++)
                {
                    plane[x] = Round(plane[x], f.Sample);
                }
            }

            // Without premultiplication, alpha is rounded only when the caller reports it changed;
            // otherwise it is left as unpacked.
            if (row.HasAlpha && alphaChanged)
            {
                Span<float> alpha = row.Plane(3);
                for (int x = 0; x < alpha.Length; x++)
                {
                    alpha[x] = Round(alpha[x], f.Sample);
                }
            }
        }
    }

    private static void Unpremultiply(ref ToneRow row, int colors)
    {
        Span<float> alpha = row.Plane(3);
        for (int c = 0; c < colors; c++)
        {
            Span<float> plane = row.Plane(c);
            for (int x = 0; x < plane.Length; x++)
            {
                // Zero alpha sets the color to 0 instead of dividing by zero.
                plane[x] = alpha[x] > 0 ? plane[x] / alpha[x] : 0;
            }
        }
    }

    /// <summary>
    /// Rounds every value to the precision of the given sample type.
    /// </summary>
    public static void RoundSpan(Span<float> values, SampleType sample)
    {
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = Round(values[i], sample);
        }
    }

    /// <summary>
    /// Stores a normalized sample as eight bits, rounded and clamped.
    /// </summary>
    public static byte StoreU8(float x)
    {
        float r = x * 255.0f + 0.5f;
        // Adding 0.5 before truncation rounds to nearest; for example, 0.5 gives 128. Negative
        // values and NaN fail r > 0 and store 0, and anything from 255 up stores 255.
        return r > 0 ? r >= 255f ? byte.MaxValue : (byte)r : (byte)0;
    }

    /// <summary>Stores a normalized sample as sixteen bits, rounded and clamped.</summary>
    public static ushort StoreU16(float x)
    {
        float r = x * 65535.0f + 0.5f;
        // This uses the same round-and-clamp rule as StoreU8 on a 0–65535 scale.
        return r > 0 ? r >= 65535f ? ushort.MaxValue : (ushort)r : (ushort)0;
    }

    // Rounds one value through its output sample type.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Round(float x, SampleType sample) => sample switch
    {
        SampleType.U8 => StoreU8(x) / 255f,
        SampleType.U16 => StoreU16(x) / 65535f,
        SampleType.F16 => (float)(Half)x,
        _ => x,
    };
}
