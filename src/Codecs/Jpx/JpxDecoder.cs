/*
 * Holds the caller's controls for a JPEG 2000 decode and a summary of what the headers declare.
 * The tile decoder reads the options for its limits: MaxWorkingBytes caps a tile's coefficient
 * buffers at 4 bytes per coefficient, 1 GiB by default. MaxCodeBlocksPerTile, 2,097,152 by
 * default, is charged for precincts as well as code-blocks. The tile decoder treats a
 * MaxDegreeOfParallelism below 1 as 1.
 */
using System.Buffers;

namespace OneImage.Codecs.Jpx;

/// <summary>Decoding controls for a JPEG 2000 image.</summary>
internal sealed class JpxDecodeOptions
{
    public ImageLimits Limits { get; init; } = ImageLimits.Default;

    /// <summary>Resolution levels to drop, halving each dimension per step.</summary>
    public int ReductionLevels { get; init; }

    /// <summary>Image-space region to decode, or everything when null.</summary>
    public ImageRect? Region { get; init; }

    /// <summary>
    /// When set, a damaged or truncated tile throws instead of returning true with partial pixels.
    /// </summary>
    public bool Strict { get; init; }

    /// <summary>Converts YCC output to RGB.</summary>
    public bool ConvertSycc { get; init; } = true;

    /// <summary>
    /// Expands palettised data into a direct-color image. Off, the caller gets the raw
    /// component planes and the palette separately.
    /// </summary>
    public bool ApplyPalette { get; init; } = true;

    /// <summary>
    /// Threads used within a tile for code-block decoding and the inverse wavelet transforms.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Min(4, Environment.ProcessorCount);

    /// <summary>
    /// The copy lists every property by hand, so a property left out of this list falls back to its
    /// default in the copy.
    /// </summary>
    internal JpxDecodeOptions WithDegree(int degree) => new()
    {
        Limits = Limits, ReductionLevels = ReductionLevels, Region = Region, Strict = Strict,
        ConvertSycc = ConvertSycc, ApplyPalette = ApplyPalette, MaxDegreeOfParallelism = degree,
        MaxComponents = MaxComponents, MaxWorkingBytes = MaxWorkingBytes,
        MaxCodeBlocksPerTile = MaxCodeBlocksPerTile,
    };

    /// <summary>
    /// All properties are init-only, so this shared instance cannot be changed by a caller.
    /// </summary>
    public static JpxDecodeOptions Default { get; } = new();

    /// <summary>
    /// Most components the image may declare. Each one drives per-tile work and a plane
    /// allocation, so a short SIZ marker claiming tens of thousands of them costs a lot for
    /// a few bytes of input.
    /// </summary>
    public int MaxComponents { get; init; } = 256;

    /// <summary>
    /// Working-memory ceiling for a tile's coefficient buffers, separate from the
    /// output-plane limit.
    /// </summary>
    public long MaxWorkingBytes { get; init; } = 1L << 30;

    /// <summary>Most code-blocks one tile may declare across its sub-bands.</summary>
    public int MaxCodeBlocksPerTile { get; init; } = 1 << 21;
}

/// <summary>What the headers said, before any coefficient was decoded.</summary>
internal sealed class JpxInfo
{
    public int Width { get; init; }

    public int Height { get; init; }

    public int Components { get; init; }

    public int Tiles { get; init; }

    /// <summary>Decomposition levels, which is the most a reduction can drop.</summary>
    public int MaxReduction { get; init; }

    public int Layers { get; init; }

    public JpxColorSpace ColorSpace { get; init; }

    public bool HasPalette { get; init; }

    public bool IsFileFormat { get; init; }

    /// <summary>Per-component bit depths; signedness is in <see cref="Signed"/>.</summary>
    public int[] BitDepths { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Parallel to BitDepths, with one entry per component.
    /// </summary>
    public bool[] Signed { get; init; } = Array.Empty<bool>();
}
