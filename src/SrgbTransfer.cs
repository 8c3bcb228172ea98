/*
 * Converts sRGB values to and from linear light either through precomputed float tables, which
 * Decode8 indexes directly and Encode interpolates, or through the piecewise formulas in DecodeOne
 * and EncodeOne, which the span methods apply in place. FromBase64 turns base64 text into such a
 * table.
 */
namespace OneImage;

internal static partial class SrgbTransfer
{
    internal static float[] Decode8Table => s_decode8;

    internal static float[] EncodeTable => s_encode;

    public static void Decode8(System.ReadOnlySpan<byte> src, System.Span<float> dst)
    {
        for (int i = 0; i < src.Length; i++)
        {
            dst[i] = s_decode8[src[i]];
        }
    }

    public static void Decode(System.Span<float> values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = DecodeOne(values[i]);
        }
    }

    public static void Encode(System.Span<float> values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            float value = values[i];
            // The test is negated so that NaN, zero and negatives all map to 0 before the table is
            // read.
            if (!(value > 0f))
            {
                values[i] = 0f;
            }
            else if (value >= 1f)
            {
                values[i] = 1f;
            }
            else
            {
                // The table steps by 1/16384. Because value is below 1, index is at most 16383, so
                // index + 1 needs 16385 entries. For 0.25, scaled is 4096 and fraction is 0.
                float scaled = value * 16384f;
                int index = (int)scaled;
                float fraction = scaled - index;
                values[i] = s_encode[index] + (s_encode[index + 1] - s_encode[index]) * fraction;
            }
        }
    }

    public static void EncodeExact(System.Span<float> values)
    {
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = EncodeOne(values[i]);
        }
    }

    public static float DecodeOne(float v)
    {
        float magnitude = System.MathF.Abs(v);
        float result = magnitude <= 0.04045f
            ? magnitude / 12.92f
            : DeterministicMath.PowF((magnitude + 0.055f) / 1.055f, 2.4f);
        // The curve is mirrored for negatives, so -0.5 decodes to minus the result for 0.5.
        return v < 0f ? -result : result;
    }

    public static float EncodeOne(float v)
    {
        float magnitude = System.MathF.Abs(v);
        float result = magnitude <= 0.0031308f
            ? magnitude * 12.92f
            : 1.055f * DeterministicMath.PowF(magnitude, 0.41666666f) - 0.055f;
        return v < 0f ? -result : result;
    }

    private static float[] FromBase64(string data, int count)
    {
        byte[] bytes = System.Convert.FromBase64String(data);
        // Each float takes four bytes, which the loop below reads as little-endian regardless of
        // host byte order.
        if (bytes.Length != count * 4)
        {
            throw new System.InvalidOperationException("sRGB table data has the wrong size.");
        }

        float[] table = new float[count];
        for (int i = 0; i < count; i++)
        {
            table[i] = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(System.MemoryExtensions.AsSpan(bytes, i * 4));
        }
        return table;
    }
}
