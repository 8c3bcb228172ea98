/*
 * Converts pairs of pixels between alpha-multiplied float RGBA and 8-bit RGBA with AVX2,
 * optionally remapping channels through a 4098-entry table by linear interpolation. Each
 * conversion runs Check, pins its spans and handles two pixels per 256-bit register. It broadcasts
 * each pixel's alpha across that pixel's four lanes, divides or multiplies the color by it, passes
 * the color through Lookup, and puts the alpha lane back with a blend. Convert and ToRgba call
 * HasNaN before storing a pair, so an unusable quotient ends the loop early. The returned count
 * tells the caller where its scalar code must resume.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Kernels;

/// <summary>
/// AVX2 color conversion routines. Two pixels of four float channels move through one
/// <see cref="Vector256{Single}"/> register at a time; table lookups use gathers.
///
/// <para>Each routine returns the number of pixels it converted (an even count) and leaves
/// the rest to the caller. <see cref="Convert"/> and <see cref="ToRgba"/> also stop at the
/// first pair whose normalized values hold a NaN in a pixel with positive alpha, so the
/// caller's scalar path can handle it.</para>
/// </summary>
internal static class FilterColorKernel
{
    /// <summary>Number of entries of a lookup table: 4096 steps over <c>[0, 1]</c> plus the entries read by interpolation at the top end.</summary>
    public const int TableLength = 4098;

    /// <summary>Whether <see cref="Avx2"/> is available; otherwise the scalar tail does all work.</summary>
    public static bool IsSupported => Avx2.IsSupported;

    /// <summary>
    /// Float to float color conversion: divide color by alpha, clamp to at most 1, run it
    /// through the lookup table, multiply by alpha again and keep the original alpha.
    /// Pixels without positive alpha become zero. <c>dst</c> may alias <c>src</c>.
    /// </summary>
    public static unsafe int Convert(
        ReadOnlySpan<float> src, Span<float> dst, int pixels, ReadOnlySpan<float> table)
    {
        // Counts are in whole pixels of four floats each. The table must hold exactly TableLength
        // entries because Lookup can read up to index 4097.
        Check(src.Length / 4, dst.Length / 4, pixels, table.Length);
        // Each pair is loaded in full before it is stored to the same offset, so passing one span
        // as both src and dst converts in place.
        fixed (float* from = &src.GetPinnableReference())
        fixed (float* to = &dst.GetPinnableReference())
        fixed (float* lut = &table.GetPinnableReference())
        {
            Vector256<float> one = Vector256.Create(1f);
            int done = 0;
            // Only whole pairs are handled: with 7 pixels the loop stops at 6 and returns 6,
            // leaving the last pixel to the caller.
            while (done + 2 <= pixels)
            {
                float* srcp = from + done * 4;
                float* dstp = to + done * 4;

                Vector256<float> sample = Avx.LoadVector256(srcp);
                // Control 0xFF copies element 3 of each 128-bit half, the pixel's alpha, into all
                // four lanes of that pixel.
                Vector256<float> alpha = Avx.Shuffle(sample, sample, 0xFF);
                // Lanes are all ones for alpha above zero; zero, negative and NaN alpha give
                // all-zero lanes.
                Vector256<float> nonZero = Avx.Compare(alpha, Vector256<float>.Zero, FloatComparisonMode.OrderedGreaterThanNonSignaling);
                // For alpha 0 the reciprocal is infinite and the quotient may be NaN, but such
                // lanes are excluded from the NaN test and zeroed at the store.
                Vector256<float> pm = Avx.Multiply(sample, Avx.Divide(one, alpha));

                // The test runs before this pair is written, so the returned count points at the
                // first pair the caller must redo.
                if (HasNaN(pm, nonZero))
                {
                    break;                                      // Unsafe block: handled by the caller's scalar path.
                }

                // Min caps quotients at 1, and blend mask 0x88 takes lanes 3 and 7 from alpha. For
                // example, (0.25, 0.5, 0.1, 0.5) becomes (Lookup(0.5)·0.5, 0.5, Lookup(0.2)·0.5,
                // 0.5), because Lookup returns 1 for inputs of 1.
                Vector256<float> color = Avx.Blend(Avx.Multiply(Lookup(Avx.Min(pm, one), lut), alpha), alpha, 0x88);
                Avx.Store(dstp, Avx.And(color, nonZero));         // Pixels without positive alpha are cleared.
                done += 2;
            }

            return done;
        }
    }

    /// <summary>
    /// Float to rgba32 conversion: divide color by alpha clamped to at most 1, clamp the
    /// color to at most 1, optionally run it through <paramref name="table"/>, store the
    /// clamped alpha, clamp all channels to [0, 1] and scale to 0..255 with rounding.
    /// Pass <paramref name="table"/> empty to skip the lookup.
    /// </summary>
    public static unsafe int ToRgba(
        ReadOnlySpan<float> src, Span<Rgba32> dst, int pixels, ReadOnlySpan<float> table)
    {
        // An empty table is checked as if it had TableLength entries; its pointer is dereferenced
        // only when useTable is set.
        Check(
            src.Length / 4, dst.Length, pixels,
            table.IsEmpty ? TableLength : table.Length);

        bool useTable = !table.IsEmpty;
        fixed (float* from = &src.GetPinnableReference())
        fixed (Rgba32* to = &dst.GetPinnableReference())
        fixed (float* lut = &table.GetPinnableReference())
        {
            Vector256<float> one = Vector256.Create(1f);
            Vector256<float> maxValue = Vector256.Create(255f);
            Vector256<float> rounder = Vector256.Create(0.5f);

            int done = 0;
            while (done + 2 <= pixels)
            {
                Vector256<float> sample = Avx.LoadVector256(from + done * 4);
                Vector256<float> alpha = Avx.Shuffle(sample, sample, 0xFF);
                Vector256<float> nonZero = Avx.Compare(alpha, Vector256<float>.Zero, FloatComparisonMode.OrderedGreaterThanNonSignaling);

                // Alpha above 1 counts as 1, both as divisor and as stored alpha, so alpha 2 with
                // color 0.8 keeps color 0.8 rather than 0.4.
                Vector256<float> clampA = Avx.Min(alpha, one);
                Vector256<float> pm = Avx.Multiply(sample, Avx.Divide(one, clampA));

                if (HasNaN(pm, nonZero))
                {
                    break;                                      // Unsafe block: handled by the caller's scalar path.
                }

                // Unlike Convert, the color is not multiplied by alpha again, so the bytes hold
                // straight color.
                Vector256<float> value = Avx.Min(pm, one);
                if (useTable)
                {
                    value = Lookup(value, lut);
                }

                value = Avx.Blend(value, clampA, 0x88);
                // Without a table the color is only capped from above, so this lower bound removes
                // negative values; with a table it also bounds whatever the entries hold.
                value = Avx.Min(Avx.Max(value, Vector256<float>.Zero), one);

                // Adding 0.5 before truncating rounds halves upward: 0.5·255 = 127.5 becomes 128.
                // The mask then zeroes all four bytes, alpha included, of a pixel whose alpha is
                // not positive.
                Vector256<int> ints = Avx2.And(
                    Avx.ConvertToVector256Int32WithTruncation(Avx.Add(Avx.Multiply(value, maxValue), rounder)),
                    nonZero.AsInt32());

                // Both packs work within each 128-bit half, so afterwards bytes 0 to 3 of each
                // half hold that half's pixel. The values already lie in 0 to 255, so saturation
                // changes nothing.
                Vector256<short> words = Avx2.PackSignedSaturate(ints, ints);
                Vector256<uint> packed = Avx2.PackUnsignedSaturate(words, words).AsUInt32();

                // The low four bytes of both lanes are wanted; combine the 128-bit halves
                // and store the resulting 8 bytes (2 pixels) in one go.
                Vector128<uint> low = packed.GetLower();
                Vector128<uint> high = packed.GetUpper();
                // UnpackLow places the first uint of the low half beside that of the high half,
                // and the 64-bit store writes exactly those two pixels.
                Sse2.StoreScalar((double*)(to + done), Sse2.UnpackLow(low, high).AsDouble());

                done += 2;
            }

            return done;
        }
    }

    /// <summary>
    /// RGBA32 to float conversion: scale to [0, 1], optionally run the channels through
    /// <paramref name="table"/>, multiply the color by alpha and keep alpha. Pass
    /// <paramref name="table"/> empty to skip the lookup.</summary>
    public static unsafe int FromRgba(
        ReadOnlySpan<Rgba32> src, Span<float> dst, int pixels, ReadOnlySpan<float> table)
    {
        Check(src.Length, dst.Length / 4, pixels,
            table.IsEmpty ? TableLength : table.Length);

        bool useTable = !table.IsEmpty;
        fixed (Rgba32* from = &src.GetPinnableReference())
        fixed (float* to = &dst.GetPinnableReference())
        fixed (float* lut = &table.GetPinnableReference())
        {
            Vector256<float> maxValue = Vector256.Create(255f);

            int done = 0;
            while (done + 2 <= pixels)
            {
                // Reads 8 bytes, the channels of two pixels, and zero-extends them into eight
                // ints.
                Vector256<int> words = Avx2.ConvertToVector256Int32(
                    (byte*)(from + done));

                // Dividing by 255 maps byte 0 to exactly 0 and byte 255 to exactly 1, so no
                // clamping is needed before Lookup.
                Vector256<float> sample = Avx.Divide(Avx.ConvertToVector256Single(words), maxValue);
                Vector256<float> alpha = Avx.Shuffle(sample, sample, 0xFF);
                // The table remaps values before alpha is applied. The alpha lane is looked up
                // too, but the blend below replaces it.
                Vector256<float> value = useTable ? Lookup(sample, lut) : sample;

                // Alpha 0 yields zero color without a mask, and byte input is always finite, so no
                // NaN test is made.
                Avx.Store(to + done * 4, Avx.Blend(Avx.Multiply(value, alpha), alpha, 0x88));
                done += 2;
            }

            return done;
        }
    }

    /// <summary>
    /// RGBA32 to float conversion followed by the lookup of <see cref="Convert"/> in one
    /// pass: scale to [0, 1], clamp the color to at most 1, run it through
    /// <paramref name="table"/>, multiply by alpha and keep alpha. Pixels with zero alpha
    /// become zero.</summary>
    public static unsafe int FromRgbaConvert(
        ReadOnlySpan<Rgba32> src, Span<float> dst, int pixels, ReadOnlySpan<float> table)
    {
        Check(src.Length, dst.Length / 4, pixels, table.Length);
        fixed (Rgba32* from = &src.GetPinnableReference())
        fixed (float* to = &dst.GetPinnableReference())
        fixed (float* lut = &table.GetPinnableReference())
        {
            Vector256<float> one = Vector256.Create(1f);
            Vector256<float> maxValue = Vector256.Create(255f);

            int done = 0;
            while (done + 2 <= pixels)
            {
                Vector256<int> words = Avx2.ConvertToVector256Int32(
                    (byte*)(from + done));

                Vector256<float> sample = Avx.Divide(Avx.ConvertToVector256Single(words), maxValue);
                Vector256<float> alpha = Avx.Shuffle(sample, sample, 0xFF);
                Vector256<float> nonZero = Avx.Compare(alpha, Vector256<float>.Zero, FloatComparisonMode.OrderedGreaterThanNonSignaling);
                // Multiplying by alpha and then by its reciprocal repeats the arithmetic of
                // FromRgba without a table followed by Convert, so one pass gives the values of
                // those two calls. Alpha 0 gives 0·infinity here, which the mask below clears.
                Vector256<float> pm = Avx.Multiply(Avx.Multiply(sample, alpha), Avx.Divide(one, alpha));
                Vector256<float> value = Lookup(Avx.Min(pm, one), lut);

                Avx.Store(to + done * 4,
                    Avx.And(Avx.Blend(Avx.Multiply(value, alpha), alpha, 0x88), nonZero));
                done += 2;
            }

            return done;
        }
    }

    /// <summary>
    /// Runs before any span is pinned, so the unchecked pointer loads and stores that follow stay
    /// within the spans.
    /// </summary>
    private static void Check(int srcPixels, int dstPixels, int pixels, int tableLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pixels);
        if (srcPixels < pixels || dstPixels < pixels || tableLength != TableLength)
        {
            throw new ArgumentException("The buffers do not fit the pixel count.");
        }
    }

    /// <summary>Whether any lane selected by <paramref name="pos"/> holds NaN.</summary>
    private static bool HasNaN(Vector256<float> x, Vector256<float> pos)
    {
        // MoveMask gathers the sign bit of each lane, which is set in every all-ones compare lane,
        // so any selected NaN lane makes the result nonzero.
        Vector256<float> isNaN = Avx.Compare(x, x, FloatComparisonMode.UnorderedNonSignaling);
        // x is NaN iff it compares unordered with itself.
        return Avx.MoveMask(Avx.And(isNaN, pos)) != 0;
    }

    /// <summary>
    /// Looks <paramref name="v"/> up in the table: interpolates linearly between the two
    /// entries around <c>v * 4096</c>, each pair fetched by one 64-bit gather element.
    /// Values of at least 1 give 1; values not above 0, and NaN, give 0.
    /// </summary>
    private static unsafe Vector256<float> Lookup(Vector256<float> v, float* table)
    {
        Vector256<float> zero = Vector256<float>.Zero;
        Vector256<float> one = Vector256.Create(1f);

        // NaN is false in both ordered comparisons, so it is neither positive nor saturated and
        // ends as 0.
        Vector256<float> positive = Avx.Compare(v, zero, FloatComparisonMode.OrderedGreaterThanNonSignaling);
        Vector256<float> saturated = Avx.Compare(v, one, FloatComparisonMode.OrderedGreaterThanOrEqualNonSignaling);

        // With scale 4096, v = 0.5 gives index 2048 and frac 0, while v = 0.00025 gives scaled
        // 1.024, index 1 and frac 0.024.
        Vector256<float> scale = Vector256.Create(TableLength - 2f);
        Vector256<float> scaled = Avx.Multiply(v, scale);
        // Clamping before truncation keeps indices in [0, 4096]. The x86 max returns its second
        // operand when the first is NaN, so NaN becomes index 0. Index 4096 reads entries 4096 and
        // 4097, which is why TableLength is 4098.
        Vector256<int> index = Avx.ConvertToVector256Int32WithTruncation(
            Avx.Min(Avx.Max(scaled, zero), scale));

        Vector256<float> frac = Avx.Subtract(scaled, Avx.ConvertToVector256Single(index));

        Vector128<int> index0 = index.GetLower();
        Vector128<int> index1 = index.GetUpper();

        // With scale 4, each 64-bit gather element starting at an index fetches table[i] and
        // table[i + 1] together. The unpacks send lanes 0, 1, 4 and 5 to the first gather and
        // lanes 2, 3, 6 and 7 to the second, and the shuffles below restore lane order.
        Vector256<float> pair0 = Avx2.GatherVector256(
            (double*)table, Sse2.UnpackLow(index0.AsInt64(), index1.AsInt64()).AsInt32(), 4).AsSingle();
        Vector256<float> pair1 = Avx2.GatherVector256(
            (double*)table, Sse2.UnpackHigh(index0.AsInt64(), index1.AsInt64()).AsInt32(), 4).AsSingle();

        // low = table[index] and high = table[index + 1], back in lane order.
        Vector256<float> low = Avx.Shuffle(pair0, pair1, 0x88);
        Vector256<float> high = Avx.Shuffle(pair0, pair1, 0xDD);

        // Interpolates linearly, for example table[1] + 0.024·(table[2] − table[1]). Lanes at or
        // above 1 are set to exactly 1, whatever the table holds.
        Vector256<float> value = Avx.BlendVariable(
            Avx.Add(low, Avx.Multiply(Avx.Subtract(high, low), frac)), one, saturated);

        // Clears lanes at or below zero, so negative inputs, whose frac is negative, never return
        // an extrapolated value.
        return Avx.And(value, positive);
    }
}
