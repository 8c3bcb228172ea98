/*
 * Holds caps on what one JBIG2 decode may use, and a per-decode accumulator that enforces them.
 * Jbig2Limits is a set of init-only values with a shared Default instance. Jbig2Work pairs it with
 * the general ImageLimits and a cancellation token. It keeps running totals of decoded pixels,
 * symbol instances and retained dictionary bytes, and it checks single symbol sizes, region sizes
 * and pixel density against coded bytes.
 */
namespace OneImage.Codecs.Jbig2;

// Hard caps on everything a JBIG2 stream can ask for (a few bytes buy gigabytes of bitmaps).
internal sealed class Jbig2Limits
{
    public int MaxSegments { get; init; } = 131_072;
    public int MaxReferredSegments { get; init; } = 65_536;
    public int MaxSymbolsPerDictionary { get; init; } = 1_048_576;
    public long MaxSymbolPixels { get; init; } = 16_777_216;
    public long MaxRetainedBytes { get; init; } = 128 * 1024 * 1024;
    public long MaxInstances { get; init; } = 33_554_432;
    public long MaxDecodedPixels { get; init; } = 512L * 1024 * 1024;
    public int MaxHuffmanTableLines { get; init; } = 65_536;
    public long MaxPixelsPerCodedByte { get; init; } = 1_048_576;
    public int MaxPatterns { get; init; } = 65_536;
    public long MaxHalftoneCells { get; init; } = 16_777_216;

    public static Jbig2Limits Default { get; } = new();
}

// Per-decode resource accounting.
internal sealed class Jbig2Work(
    ImageLimits limits, Jbig2Limits jbig2, CancellationToken cancellationToken)
{
    private long _pixels, _instances, _retained;

    public ImageLimits Limits { get; } = limits;

    public Jbig2Limits Jbig2 { get; } = jbig2;

    public CancellationToken Cancellation { get; } = cancellationToken;

    public void ChargePixels(long width, long height)
    {
        long add = width * height;
        // Each charge is added before the check, so a rejected charge stays in the total. A
        // negative total means the long sum wrapped, and it is rejected as well.
        _pixels += add;
        if (_pixels > Jbig2.MaxDecodedPixels || _pixels < 0)
        {
            throw new ImageLimitException($"The JBIG2 data asks for more than {Jbig2.MaxDecodedPixels} decoded pixels in total.");
        }
    }

    public void ChargeInstances(long count)
    {
        _instances += count;
        if (_instances > Jbig2.MaxInstances || _instances < 0)
        {
            throw new ImageLimitException($"The JBIG2 data asks for more than {Jbig2.MaxInstances} symbol instances.");
        }
    }

    public void ChargeRetained(long bytes)
    {
        _retained += bytes;
        if (_retained > Jbig2.MaxRetainedBytes || _retained < 0)
        {
            throw new ImageLimitException($"The JBIG2 dictionaries hold more than {Jbig2.MaxRetainedBytes} bytes of bitmaps.");
        }
    }

    public void CheckSymbol(long width, long height)
    {
        if (width < 0 || height < 0)
        {
            throw new ImageFormatException("A JBIG2 symbol has a negative size.");
        }
        // The per-side tests run first, so the area is computed only when both sides are within
        // MaxDimension. With the default cap, 4096×4096 passes exactly and 4097×4096 fails.
        if (width > Limits.MaxDimension || height > Limits.MaxDimension || width * height > Jbig2.MaxSymbolPixels)
        {
            throw new ImageLimitException($"A JBIG2 symbol of {width}x{height} pixels exceeds the limits.");
        }
    }

    public void CheckRegion(long width, long height)
    {
        if (width < 0 || height < 0)
        {
            throw new ImageFormatException("A JBIG2 region has a negative size.");
        }
        // A region with a zero side skips the frame check.
        if (width == 0 || height == 0)
        {
            return;
        }
        Limits.CheckFrame(width, height);
    }

    // A region must not declare far more pixels than its coded data can describe — the
    // one-bit-symbols-to-megapixels amplification a few hundred bytes of input pay for.
    public void CheckDensity(long width, long height, long codedBytes)
    {
        // A codedBytes of 0 or less counts as one byte. With the default, 100 coded bytes allow up
        // to 104,857,600 pixels, so a 20000×10000 region (200,000,000 pixels) is refused.
        if (width * height > Jbig2.MaxPixelsPerCodedByte * Math.Max(codedBytes, 1))
        {
            throw new ImageLimitException("A JBIG2 region declares far more pixels than its coded data can describe.");
        }
    }
}
