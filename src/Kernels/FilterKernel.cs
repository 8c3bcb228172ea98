/*
 * Computes each output element of a row as a weighted sum of source elements at fixed offsets,
 * either from independent taps or from a center tap plus pairs of taps that share one weight; also
 * clamps float rows to [0, 1]. The summing routines first run Check, which bounds each offset by
 * the source length minus the output length. The vector paths rely on that bound to read through
 * unchecked references. They process four vectors per pass over the taps, then single vectors,
 * then a scalar remainder. They fall back to the Scalar-suffixed loops when Vector is not
 * accelerated or the output is shorter than one vector.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OneImage.Kernels;

/// <summary>
/// Row kernels behind the resampling filters. The routines accumulate weighted taps over a
/// row with <c>System.Numerics.Vector</c>, four vectors at a time, then one vector at a time,
/// with a scalar tail of the remaining elements; the <c>Scalar</c>-suffixed routines are
/// the plain loops used when vectors are not accelerated.
/// </summary>
internal static class FilterKernel
{
    /// <summary>
    /// Clamps a row of float channels to <c>[0, 1]</c>.
    /// </summary>
    public static void Clamp01(Span<float> values)
    {
        int width = Vector<float>.Count;
        int index = 0;

        // Whole vectors are clamped in place, Max before Min; the remaining Length % Count
        // elements go through the scalar loop.
        for (; index + width <= values.Length; index += width)
        {
            Vector<float> vector = new Vector<float>(values.Slice(index, width));
            Vector.Min(Vector.Max(vector, Vector<float>.Zero), Vector<float>.One).CopyTo(values.Slice(index, width));
        }

        for (; index < values.Length; index++)
        {
            float value = values[index];
            // Both comparisons are false for NaN, so this loop writes 0 for it; 1.5 becomes 1 and
            // -0.2 becomes 0.
            values[index] = value > 0 ? (value < 1 ? value : 1) : 0;
        }
    }

    /// <summary>
    /// Accumulates a set of single taps: <c>dst[i] = sum of src[offsets[t] + i] * weights[t]</c>
    /// in tap order.
    /// </summary>
    public static void SumTaps(
        ReadOnlySpan<float> src, ReadOnlySpan<int> offsets, ReadOnlySpan<float> weights,
        Span<float> dst)
    {
        // Every offset must lie in [0, src.Length - dst.Length], so offset + index stays below
        // src.Length for every output index, which permits the unchecked reads below. A 20-element
        // source with a 16-element output accepts offsets 0 to 4.
        Check(src.Length, offsets, weights.Length, dst.Length);

        // A row shorter than one vector would skip both vector loops, so it goes straight to the
        // plain loop.
        if (!Vector.IsHardwareAccelerated || dst.Length < Vector<float>.Count)
        {
            SumTapsScalar(src, offsets, weights, dst);
            return;
        }

        int width = Vector<float>.Count;
        int count = dst.Length;
        int taps = offsets.Length;

        // Raw references avoid per-element bounds checks, so staying in range depends entirely on
        // Check.
        ref float source = ref MemoryMarshal.GetReference(src);
        ref float destination = ref MemoryMarshal.GetReference(dst);
        ref int first = ref MemoryMarshal.GetReference(offsets);
        ref float weight = ref MemoryMarshal.GetReference(weights);

        int index = 0;

        // Each tap's weight is broadcast once and applied to four consecutive vectors, keeping
        // four independent accumulators per pass over the taps.
        for (; index + 4 * width <= count; index += 4 * width)
        {
            Vector<float> totalA = default, totalB = default, totalC = default, totalD = default;

            // Taps are added in list order in every path, as in SumTapsScalar. With no taps, every
            // output element is 0.
            for (int tap = 0; tap < taps; tap++)
            {
                Vector<float> w = new Vector<float>(Unsafe.Add(ref weight, tap));
                ref float pixel = ref Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index);

                totalA += Vector.LoadUnsafe(ref pixel) * w;
                totalB += Vector.LoadUnsafe(ref pixel, (nuint)width) * w;
                totalC += Vector.LoadUnsafe(ref pixel, (nuint)(2 * width)) * w;
                totalD += Vector.LoadUnsafe(ref pixel, (nuint)(3 * width)) * w;
            }

            Vector.StoreUnsafe(totalA, ref destination, (uint)index);
            Vector.StoreUnsafe(totalB, ref destination, (uint)(index + width));
            Vector.StoreUnsafe(totalC, ref destination, (uint)(index + 2 * width));
            Vector.StoreUnsafe(totalD, ref destination, (uint)(index + 3 * width));
        }

        // Covers what remains after the four-vector blocks, one vector at a time.
        for (; index + width <= count; index += width)
        {
            Vector<float> total = default;

            for (int tap = 0; tap < taps; tap++)
            {
                total += Vector.LoadUnsafe(ref Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index)) *
                    new Vector<float>(Unsafe.Add(ref weight, tap));
            }

            Vector.StoreUnsafe(total, ref destination, (uint)index);
        }

        // Scalar remainder of fewer than Count elements, using the same tap order.
        for (; index < count; index++)
        {
            float total = 0;

            for (int tap = 0; tap < taps; tap++)
            {
                total += Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index) * Unsafe.Add(ref weight, tap);
            }

            Unsafe.Add(ref destination, index) = total;
        }
    }

    /// <summary>
    /// Scalar counterpart of <see cref="SumTaps"/>, used when vectors are not accelerated
    /// or the row is shorter than one vector.
    /// </summary>
    public static void SumTapsScalar(
        ReadOnlySpan<float> src, ReadOnlySpan<int> offsets, ReadOnlySpan<float> weights,
        Span<float> dst)
    {
        // Check repeats here because this method is public and can be called directly; its span
        // indexing also bounds-checks every read.
        Check(src.Length, offsets, weights.Length, dst.Length);

        for (int index = 0; index < dst.Length; index++)
        {
            float total = 0;

            for (int tap = 0; tap < offsets.Length; tap++)
            {
                total += src[offsets[tap] + index] * weights[tap];
            }

            dst[index] = total;
        }
    }

    /// <summary>
    /// Accumulates symmetric tap pairs: <c>(src[offsetsA[t] + i] + src[offsetsB[t] + i]) * weights[t]</c>
    /// per tap, in tap order, starting from the center tap weighted by
    /// <paramref name="centerWeight"/>.
    /// </summary>
    public static void SumPairs(
        ReadOnlySpan<float> src, int center, float centerWeight,
        ReadOnlySpan<int> offsetsA, ReadOnlySpan<int> offsetsB,
        ReadOnlySpan<float> weights, Span<float> dst)
    {
        // Check compares each offset list only with the weights, so the two lists are compared
        // with each other here first.
        if (offsetsA.Length != offsetsB.Length)
        {
            throw new ArgumentException("Offset lists differ in length.");
        }

        Check(src.Length, offsetsA, weights.Length, dst.Length);
        Check(src.Length, offsetsB, weights.Length, dst.Length);
        // A one-element span over center lets Check confirm that center + index stays inside the
        // source for every output index.
        Check(src.Length, new ReadOnlySpan<int>(in center), 1, dst.Length);

        if (!Vector.IsHardwareAccelerated || dst.Length < Vector<float>.Count)
        {
            SumPairsScalar(src, center, centerWeight, offsetsA, offsetsB, weights, dst);
            return;
        }

        int width = Vector<float>.Count;
        int count = dst.Length;
        int taps = offsetsA.Length;

        ref float source = ref MemoryMarshal.GetReference(src);
        ref float destination = ref MemoryMarshal.GetReference(dst);
        ref int first = ref MemoryMarshal.GetReference(offsetsA);
        ref int second = ref MemoryMarshal.GetReference(offsetsB);
        ref float weight = ref MemoryMarshal.GetReference(weights);

        // The center weight is broadcast once, and every accumulator starts from the center tap
        // before the pairs are added.
        Vector<float> center4 = new Vector<float>(centerWeight);

        int index = 0;

        for (; index + 4 * width <= count; index += 4 * width)
        {
            ref float x = ref Unsafe.Add(ref source, center + index);
            Vector<float> totalA = Vector.LoadUnsafe(ref x) * center4;
            Vector<float> totalB = Vector.LoadUnsafe(ref x, (nuint)width) * center4;
            Vector<float> totalC = Vector.LoadUnsafe(ref x, (nuint)(2 * width)) * center4;
            Vector<float> totalD = Vector.LoadUnsafe(ref x, (nuint)(3 * width)) * center4;

            // For a five-tap symmetric kernel, center 2 with offsetsA {1, 0} and offsetsB {3, 4}
            // gives dst[i] = src[i+2]·c + (src[i+1] + src[i+3])·w0 + (src[i] + src[i+4])·w1, one
            // multiply per pair instead of two.
            for (int tap = 0; tap < taps; tap++)
            {
                Vector<float> w = new Vector<float>(Unsafe.Add(ref weight, tap));
                ref float left = ref Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index);
                ref float right = ref Unsafe.Add(ref source, Unsafe.Add(ref second, tap) + index);

                totalA += (Vector.LoadUnsafe(ref left) + Vector.LoadUnsafe(ref right)) * w;
                totalB += (Vector.LoadUnsafe(ref left, (nuint)width) + Vector.LoadUnsafe(ref right, (nuint)width)) * w;
                totalC += (Vector.LoadUnsafe(ref left, (nuint)(2 * width)) + Vector.LoadUnsafe(ref right, (nuint)(2 * width))) * w;
                totalD += (Vector.LoadUnsafe(ref left, (nuint)(3 * width)) + Vector.LoadUnsafe(ref right, (nuint)(3 * width))) * w;
            }

            Vector.StoreUnsafe(totalA, ref destination, (uint)index);
            Vector.StoreUnsafe(totalB, ref destination, (uint)(index + width));
            Vector.StoreUnsafe(totalC, ref destination, (uint)(index + 2 * width));
            Vector.StoreUnsafe(totalD, ref destination, (uint)(index + 3 * width));
        }

        // Single-vector remainder, followed by a scalar tail for the last elements.
        for (; index + width <= count; index += width)
        {
            Vector<float> total = Vector.LoadUnsafe(ref Unsafe.Add(ref source, center + index)) * center4;

            for (int tap = 0; tap < taps; tap++)
            {
                total += (Vector.LoadUnsafe(ref Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index)) +
                    Vector.LoadUnsafe(ref Unsafe.Add(ref source, Unsafe.Add(ref second, tap) + index))) *
                    new Vector<float>(Unsafe.Add(ref weight, tap));
            }

            Vector.StoreUnsafe(total, ref destination, (uint)index);
        }

        for (; index < count; index++)
        {
            float total = Unsafe.Add(ref source, center + index) * centerWeight;

            for (int tap = 0; tap < taps; tap++)
            {
                total += (Unsafe.Add(ref source, Unsafe.Add(ref first, tap) + index) +
                    Unsafe.Add(ref source, Unsafe.Add(ref second, tap) + index)) * Unsafe.Add(ref weight, tap);
            }

            Unsafe.Add(ref destination, index) = total;
        }
    }

    /// <summary>
    /// Scalar counterpart of <see cref="SumPairs"/>, used when vectors are not accelerated
    /// or the row is shorter than one vector.
    /// </summary>
    public static void SumPairsScalar(
        ReadOnlySpan<float> src, int center, float centerWeight,
        ReadOnlySpan<int> offsetsA, ReadOnlySpan<int> offsetsB,
        ReadOnlySpan<float> weights, Span<float> dst)
    {
        // Both Checks compare against weights.Length, so they also force offsetsA and offsetsB to
        // be the same length.
        Check(src.Length, offsetsA, weights.Length, dst.Length);
        Check(src.Length, offsetsB, weights.Length, dst.Length);
        Check(src.Length, new ReadOnlySpan<int>(in center), 1, dst.Length);

        for (int index = 0; index < dst.Length; index++)
        {
            float total = src[center + index] * centerWeight;

            for (int tap = 0; tap < offsetsA.Length; tap++)
            {
                total += (src[offsetsA[tap] + index] + src[offsetsB[tap] + index]) * weights[tap];
            }

            dst[index] = total;
        }
    }

    /// <summary>
    /// Shared bounds test for all summing routines, run before any element is read.
    /// </summary>
    private static void Check(int sourceLength, ReadOnlySpan<int> offsets, int weightCount, int count)
    {
        if (offsets.Length != weightCount)
        {
            throw new ArgumentException("Offsets and weights differ in length.");
        }

        // If the output is longer than the source, limit is negative and every offset fails.
        long limit = (long)sourceLength - count;

        foreach (int offset in offsets)
        {
            if (offset < 0 || offset > limit)
            {
                throw new ArgumentException("A tap reaches outside the source row.");
            }
        }
    }
}
