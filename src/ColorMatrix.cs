/*
 * Holds an immutable 5x4 affine colour transform as twenty floats and builds the matrices that the
 * colour matrix step applies. Entries are read row major at index row*4+column. Rows 0 to 3 are
 * the weights of input R, G, B and A, the columns are output R, G, B and A, and row 4 is the
 * constant added to each output. The indexer, equality, hashing, multiplication and the parameter
 * string all flatten the properties into a stack span through CopyTo, and FromSpan rebuilds a
 * matrix from such a span.
 */
namespace OneImage;

using System.Globalization;

/// <summary>A 5x4 color matrix together with common presets (sepia, opacity, color blindness views).</summary>
/// <remarks>A pixel vector [R G B A 1] is multiplied by the matrix, where the fifth row is the translation.</remarks>
public readonly struct ColorMatrix : IEquatable<ColorMatrix>
{
    /// <summary>Creates a matrix from its 20 entries, row major.</summary>
    public ColorMatrix(
        float m11, float m12, float m13, float m14,
        float m21, float m22, float m23, float m24,
        float m31, float m32, float m33, float m34,
        float m41, float m42, float m43, float m44,
        float m51, float m52, float m53, float m54)
    {
        // The parameter order is the flat order, so the nth argument ends up at index n-1 of what
        // CopyTo writes.
        M11 = m11; M12 = m12; M13 = m13; M14 = m14;
        M21 = m21; M22 = m22; M23 = m23; M24 = m24;
        M31 = m31; M32 = m32; M33 = m33; M34 = m34;
        M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        M51 = m51; M52 = m52; M53 = m53; M54 = m54;
    }

    /// <summary>The identity matrix: colors pass through unchanged.</summary>
    public static ColorMatrix Identity => new(
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1,
        0, 0, 0, 0);

    public float M11 { get; } public float M12 { get; }
    public float M13 { get; } public float M14 { get; }
    public float M21 { get; } public float M22 { get; }
    public float M23 { get; } public float M24 { get; }
    public float M31 { get; } public float M32 { get; }
    public float M33 { get; } public float M34 { get; }
    public float M41 { get; } public float M42 { get; }
    public float M43 { get; } public float M44 { get; }
    public float M51 { get; } public float M52 { get; }
    public float M53 { get; } public float M54 { get; }

    /// <summary>
    /// Every output colour is 1.5*(R+G+B) - 1, and alpha passes through. Black maps to -1, mid-gray
    /// (0.5 each) to 1.25 and white to 3.5, and the matrix itself does not clamp. The zero crossing
    /// is at a channel sum of 2/3.
    /// </summary>
    public static ColorMatrix BlackWhite => new(
        1.5f, 1.5f, 1.5f, 0, 1.5f, 1.5f, 1.5f, 0, 1.5f, 1.5f, 1.5f, 0,
        0, 0, 0, 1, -1, -1, -1, 0);

    /// <summary>
    /// These weights and offsets are used exactly as given. Alpha passes through because M44 is 1
    /// and the rest of the alpha column is 0.
    /// </summary>
    public static ColorMatrix Kodachrome => new(
        1.1401526f, -0.041965187f, -0.041965187f, 0, -0.11794539f, 0.871806f, -0.11794539f, 0, -0.011609921f, -0.011609826f, 0.9558832f, 0, 0, 0, 0, 1, -0.041944027f, 0.022855982f, 0.039056003f, 0);

    /// <summary>
    /// Same layout as the preset above: fixed colour weights and offsets, with alpha passed
    /// through.
    /// </summary>
    public static ColorMatrix Lomograph => new(
        2.1520066f, -0.042493507f, -0.042493507f, 0, -0.13788776f, 1.9834623f, -0.13788776f, 0, -0.011108165f, -0.011108165f, 1.6859719f, 0, 0, 0, 0, 1, -0.3058949f, -0.1888549f, -0.2620049f, 0);

    /// <summary>
    /// Same layout again: fixed colour weights and offsets, with alpha passed through.
    /// </summary>
    public static ColorMatrix Polaroid => new(
        1.538f, -0.062f, -0.262f, 0, -0.022f, 1.578f, -0.022f, 0, 0.216f, -0.16f, 1.5831f, 0, 0, 0, 0, 1, 0.02f, -0.05f, -0.05f, 0);

    /// <summary>Reads one entry by row and column, rows running from 0 through 4 because the fifth row carries the translation.</summary>
    public float this[int row, int column]
    {
        get
        {
            // Casting to uint turns a negative index into a huge value, so one comparison rejects
            // both negative and too-large rows. For example, [4, 3] passes and reads index 19,
            // which is M54.
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)row, 5u);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)column, 4u);
            // The entries live in twenty properties rather than an array, so they are flattened
            // onto the stack before being indexed.
            Span<float> values = stackalloc float[20];
            CopyTo(values);
            return values[(row * 4) + column];
        }
    }

    /// <summary>Whether the matrix leaves colors untouched, letting the pipeline skip the step.</summary>
    public bool IsIdentity => Equals(Identity);

    /// <summary>The classic sepia matrix blended by the amount: 0 leaves the original and 1 is full sepia.</summary>
    public static ColorMatrix Sepia(float amount = 1)
    {
        // The pattern also rejects NaN, since NaN matches neither bound.
        if (amount is not (>= 0 and <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Must be between 0 and 1.");
        }

        // After this line, amount is the weight kept for the original colours. Input 1 gives 0 and
        // the classic sepia weights. Input 0 gives 1, so M11 = 0.393 + 0.607 = 1, M12 = 0.349 -
        // 0.349 = 0 and so on, which yields the identity.
        amount = 1 - amount;
        return new(
            m11: 0.393f + (0.607f * amount), m12: 0.349f - (0.349f * amount), m13: 0.272f - (0.272f * amount), m14: 0,
            m21: 0.769f - (0.769f * amount), m22: 0.686f + (0.314f * amount), m23: 0.534f - (0.534f * amount), m24: 0,
            m31: 0.189f - (0.189f * amount), m32: 0.168f - (0.168f * amount), m33: 0.131f + (0.869f * amount), m34: 0,
            m41: 0, m42: 0, m43: 0, m44: 1,
            m51: 0, m52: 0, m53: 0, m54: 0);
    }

    /// <summary>Scales the alpha channel by the amount, keeping the color channels: 0 is fully transparent and 1 leaves the image as is.</summary>
    public static ColorMatrix Opacity(float amount)
    {
        if (amount is not (>= 0 and <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(amount), "Must be between 0 and 1.");
        }

        // Only M44 differs from the identity, so output alpha is amount times input alpha. With
        // 0.5, a pixel of alpha 0.8 ends at 0.4.
        return new(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, amount,
            0, 0, 0, 0);
    }

    /// <summary>An approximation of how the image looks with the given deficiency: a tool for checking accessibility, not a clinical simulation.</summary>
    public static ColorMatrix ColorBlindness(ColorBlindnessMode mode) => mode switch
    {
        ColorBlindnessMode.Achromatomaly => Simulation(0.618f, 0.163f, 0.163f, 0.320f, 0.775f, 0.320f, 0.062f, 0.062f, 0.516f),
        ColorBlindnessMode.Achromatopsia => Simulation(0.299f, 0.299f, 0.299f, 0.587f, 0.587f, 0.587f, 0.114f, 0.114f, 0.114f),
        ColorBlindnessMode.Deuteranomaly => Simulation(0.800f, 0.258f, 0, 0.200f, 0.742f, 0.142f, 0, 0, 0.858f),
        ColorBlindnessMode.Deuteranopia => Simulation(0.625f, 0.700f, 0, 0.375f, 0.300f, 0.300f, 0, 0, 0.700f),
        ColorBlindnessMode.Protanomaly => Simulation(0.817f, 0.333f, 0, 0.183f, 0.667f, 0.125f, 0, 0, 0.875f),
        ColorBlindnessMode.Protanopia => Simulation(0.567f, 0.558f, 0, 0.433f, 0.442f, 0.242f, 0, 0, 0.758f),
        ColorBlindnessMode.Tritanomaly => Simulation(0.967f, 0, 0, 0.033f, 0.733f, 0.183f, 0, 0.267f, 0.817f),
        ColorBlindnessMode.Tritanopia => Simulation(0.950f, 0, 0, 0.050f, 0.433f, 0.475f, 0, 0.567f, 0.525f),
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>Concatenates two matrices, applying <paramref name="first"/> and then <paramref name="second"/>; matrices are row-major so the math has the pixel vector premultiplied.</summary>
    public static ColorMatrix Multiply(ColorMatrix first, ColorMatrix second)
    {
        // Both operands and the result are flattened onto the stack, so the product is plain index
        // arithmetic with no heap allocation.
        Span<float> a = stackalloc float[20];
        Span<float> b = stackalloc float[20];
        Span<float> result = stackalloc float[20];
        first.CopyTo(a);
        second.CopyTo(b);
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                // The translation row of the result is the first matrix's translation passed
                // through the second matrix's weights, plus the second matrix's own translation.
                // The weight rows carry no constant term, so they start from 0.
                var sum = row == 4 ? b[16 + column] : 0f;
                for (var k = 0; k < 4; k++)
                {
                    // Example: Opacity(0.5) * Opacity(0.5) gives M44 = 0.5 * 0.5 = 0.25 and zero
                    // translation.
                    sum += (a[(row * 4) + k] * b[(k * 4) + column]);
                }

                result[(row * 4) + column] = sum;
            }
        }

        return FromSpan(result);
    }

    /// <summary>
    /// Order is left to right: a * b applies a first, then b.
    /// </summary>
    public static ColorMatrix operator *(ColorMatrix left, ColorMatrix right) => Multiply(left, right);

    public static bool operator ==(ColorMatrix left, ColorMatrix right) => left.Equals(right);

    public static bool operator !=(ColorMatrix left, ColorMatrix right) => !left.Equals(right);

    /// <summary>Compares the twenty entries exactly.</summary>
    public bool Equals(ColorMatrix other)
    {
        Span<float> a = stackalloc float[20];
        Span<float> b = stackalloc float[20];
        CopyTo(a);
        other.CopyTo(b);
        // The comparison is element by element with no tolerance. Matrices that differ only by
        // rounding are unequal, and IsIdentity holds only for exact ones and zeros.
        return a.SequenceEqual(b);
    }

    public override bool Equals(object? obj) => obj is ColorMatrix m && Equals(m);

    public override int GetHashCode()
    {
        Span<float> values = stackalloc float[20];
        CopyTo(values);

        // Hashes the same twenty values that Equals compares, in the same order.
        var hash = new HashCode();
        foreach (var value in values)
        {
            hash.Add(value);
        }

        return hash.ToHashCode();
    }

    /// <summary>Writes the twenty entries, row major, to a span of at least twenty floats.</summary>
    internal void CopyTo(Span<float> destination)
    {
        // A destination shorter than twenty floats throws at the first index past its end.
        destination[0] = M11; destination[1] = M12; destination[2] = M13; destination[3] = M14;
        destination[4] = M21; destination[5] = M22; destination[6] = M23; destination[7] = M24;
        destination[8] = M31; destination[9] = M32; destination[10] = M33; destination[11] = M34;
        destination[12] = M41; destination[13] = M42; destination[14] = M43; destination[15] = M44;
        destination[16] = M51; destination[17] = M52; destination[18] = M53; destination[19] = M54;
    }

    /// <summary>Rebuilds a matrix from a twenty float span, the inverse of <see cref="CopyTo"/>.</summary>
    internal static ColorMatrix FromSpan(ReadOnlySpan<float> v) => new(
        v[0], v[1], v[2], v[3],
        v[4], v[5], v[6], v[7],
        v[8], v[9], v[10], v[11],
        v[12], v[13], v[14], v[15],
        v[16], v[17], v[18], v[19]);

    internal string ToParameter()
    {
        Span<float> values = stackalloc float[20];
        CopyTo(values);
        var parts = new string[20];
        for (var i = 0; i < parts.Length; i++)
        {
            // The R format writes a value that parses back to the same float. The invariant
            // culture keeps the decimal separator a point, so it cannot be confused with the comma
            // that separates entries.
            parts[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
        }

        return string.Join(',', parts);
    }

    /// <summary>
    /// Embeds a 3x3 colour block with alpha passed through and no translation. The arguments are
    /// row major, each row holding one input channel's weights into R, G and B. For Achromatopsia
    /// all three entries of each row are equal, so every output channel gets the same sum and the
    /// image turns gray.
    /// </summary>
    private static ColorMatrix Simulation(
        float m11, float m12, float m13,
        float m21, float m22, float m23,
        float m31, float m32, float m33) => new(
        m11, m12, m13, 0,
        m21, m22, m23, 0,
        m31, m32, m33, 0,
        0, 0, 0, 1,
        0, 0, 0, 0);
}
