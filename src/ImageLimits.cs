/*
 * Rejects an image from its declared header values before any pixel memory is allocated, raising a
 * format error for impossible sizes and a limit error for sizes over budget. Check tests the frame
 * count, sends each frame through CheckFrame, keeps a running pixel sum and finally tests the
 * metadata byte total. CheckFrame applies the configurable per-axis and per-frame caps and then
 * ends in CheckEngine, whose fixed ceilings still hold under Unrestricted. The properties are
 * init-only, and the pixel defaults depend on whether the process runs in a browser.
 */
namespace OneImage;

/// <summary>Upper bounds a decode may not exceed, checked from the header alone.</summary>
/// <remarks>
/// Every decode entry point validates the header before it allocates, because a few header bytes
/// can name an enormous image.
/// </remarks>
public sealed class ImageLimits
{
    /// <summary>The engine's per-axis ceiling, which no decoder can meet or beat: <c>1 &lt;&lt; 24</c>.</summary>
    public const int EngineMaxDimension = 1 << 24;

    /// <summary>The engine's canvas budget: <c>1 &lt;&lt; 22</c> tiles of 128×128, i.e. 2³⁶ pixels.</summary>
    public const long EngineMaxTiles = 4L << 20;

    /// <summary>The default <see cref="MaxPixelsPerFrame"/>: 64 Mpx in a browser, 256 Mpx otherwise.</summary>
    /// <remarks>
    /// WebAssembly has a single contiguous 32-bit heap, so the whole process has to fit inside
    /// 4 GiB; the browser budget is kept smaller for that reason.
    /// </remarks>
    internal static long DefaultMaxPixelsPerFrame(bool browser) => browser ? 64L << 20 : 256L << 20;

    /// <summary>The default <see cref="MaxTotalPixels"/>: 128 Mpx in a browser, 1024 Mpx otherwise.</summary>
    /// <remarks>
    /// A per-frame cap does not bound a whole animation, so the sum over all frames has a budget of its own.
    /// </remarks>
    internal static long DefaultMaxTotalPixels(bool browser) => browser ? 128L << 20 : 1024L << 20;

    /// <summary>Validates a single frame's dimensions and pixel count.</summary>
    /// <param name="width">The proposed width in pixels.</param>
    /// <param name="height">The proposed height in pixels.</param>
    /// <exception cref="ImageFormatException"><paramref name="width"/> or <paramref name="height"/> is not positive.</exception>
    /// <exception cref="ImageLimitException">
    /// A dimension exceeds <see cref="MaxDimension"/>, <c>width * height</c> exceeds
    /// <see cref="MaxPixelsPerFrame"/>, or the frame cannot be represented by the engine at all.
    /// </exception>
    public void CheckFrame(long width, long height)
    {
        // Zero or negative sizes are malformed input rather than over budget, so they raise the
        // format error and are screened before any product is formed.
        if (width <= 0 || height <= 0)
        {
            throw new ImageFormatException($"Invalid image size {width}x{height}.");
        }

        // The per-axis test runs before the product so the multiplication stays within long: with
        // each side at most int.MaxValue, as under Unrestricted, the product is at most about
        // 4.6e18.
        if (width > MaxDimension || height > MaxDimension)
        {
            throw new ImageLimitException($"Image size {width}x{height} exceeds the dimension limit of {MaxDimension}.");
        }

        // With the non-browser default of 268435456 pixels, 16384×16384 equals the budget and
        // passes, while 16385×16384 throws even though both sides are under 65535.
        if (width * height > MaxPixelsPerFrame)
        {
            throw new ImageLimitException($"Image size {width}x{height} exceeds the limit of {MaxPixelsPerFrame} pixels per frame.");
        }

        // The caller's own limits are reported first; the engine ceilings apply even when every
        // configurable limit is lifted.
        CheckEngine(width, height);
    }

    /// <summary>Validates a whole decoded-image's metadata.</summary>
    /// <param name="info">The header summary to validate.</param>
    /// <exception cref="ArgumentNullException"><paramref name="info"/> is <see langword="null"/>.</exception>
    /// <exception cref="ImageFormatException"><paramref name="info"/> is malformed (no frames, zero or negative dimensions).</exception>
    /// <exception cref="ImageLimitException">
    /// <paramref name="info"/> exceeds any one of the configured limits: too many frames, a
    /// per-frame dimension or pixel-count ceiling, the total-pixel budget, or the metadata budget.
    /// </exception>
    public void Check(ImageInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        // No frames means a malformed image, not an over-budget one, so this is a format error.
        if (info.Frames.Count == 0)
        {
            throw new ImageFormatException("Image has no frames.");
        }

        if (info.Frames.Count > MaxFrames)
        {
            throw new ImageLimitException($"Frame count {info.Frames.Count} exceeds the limit of {MaxFrames}.");
        }

        long total = 0;
        foreach (FrameInfo frame in info.Frames)
        {
            CheckFrame(frame.Width, frame.Height);
            // The cast widens before multiplying, and the sum is tested after each frame so the
            // loop stops at the first frame over budget; at the 1024 Mpx default, four 256 Mpx
            // frames reach exactly the limit and pass, and a fifth throws.
            total += (long)frame.Width * frame.Height;
            if (total > MaxTotalPixels)
            {
                throw new ImageLimitException($"Total pixel count exceeds the limit of {MaxTotalPixels}.");
            }
        }

        // Reached only once every frame has passed, so a pixel failure is reported ahead of a
        // metadata one.
        if (info.Metadata.TotalBytes > MaxMetadataBytes)
        {
            throw new ImageLimitException($"Metadata of {info.Metadata.TotalBytes} bytes exceeds the limit of {MaxMetadataBytes}.");
        }
    }

    /// <summary>Rejects dimensions the engine cannot represent, not just ones a caller dislikes.</summary>
    /// <remarks>
    /// The canvas budget is checked in 128×128 tiles, so it is exact rather than approximate.
    /// </remarks>
    internal static void CheckEngine(long width, long height)
    {
        // (n + 127) >> 7 is the count of 128-pixel tiles covering n, rounded up, so 129 gives 2.
        // Short-circuiting forms the tile product only when both sides are at most 2^24, so it
        // stays within 2^34. Width 2^24 needs 131072 tile columns: height 4096 (32 rows) gives
        // exactly 2^22 tiles and passes, while 4097 (33 rows) throws.
        if (width > EngineMaxDimension || height > EngineMaxDimension ||
            ((width + 127) >> 7) * ((height + 127) >> 7) > EngineMaxTiles)
        {
            throw new ImageLimitException($"Image size {width}x{height} exceeds what the engine can represent.");
        }
    }

    /// <summary>The per-frame pixel budget; 64 Mpx in a browser, 256 Mpx otherwise.</summary>
    /// <value>
    /// The check is on the <i>product</i>, not on each axis independently.
    /// </value>
    public long MaxPixelsPerFrame { get; init; } = DefaultMaxPixelsPerFrame(OperatingSystem.IsBrowser());

    /// <summary>Largest single frame dimension in pixels. Default <c>65535</c>.</summary>
    public int MaxDimension { get; init; } = 65535;

    /// <summary>Largest number of frames an image may declare. Default <c>1000</c>.</summary>
    /// <value>
    /// A GIF can declare a great many frames in very few bytes; every real animation is far below this.
    /// </value>
    public int MaxFrames { get; init; } = 1000;

    /// <summary>Combined pixel budget across every frame; 128 Mpx in a browser, 1024 Mpx otherwise.</summary>
    /// <value>
    /// Bounds an animation's total decode work independently of its frame count or per-frame size.
    /// </value>
    public long MaxTotalPixels { get; init; } = DefaultMaxTotalPixels(OperatingSystem.IsBrowser());

    /// <summary>Byte budget for retained container metadata (16 MiB).</summary>
    /// <value>Applied through <see cref="Check"/>'s <see cref="ImageInfo.Metadata"/> total.</value>
    public long MaxMetadataBytes { get; init; } = 16L << 20;

    /// <summary>The largest decoded-to-compressed expansion ratio this tool permits; 1100× by default.</summary>
    public double MaxExpansionRatio { get; init; } = 1100.0;

    /// <summary>The default, browser-aware set of limits.</summary>
    /// <remarks>Every property can be set individually with an object initializer to produce a tighter or looser variant.</remarks>
    public static ImageLimits Default { get; } = new();

    /// <summary>Lifts every configurable limit; only the engine's own ceilings still apply.</summary>
    public static ImageLimits Unrestricted { get; } = new()
    {
        MaxPixelsPerFrame = long.MaxValue,
        MaxDimension = int.MaxValue,
        MaxFrames = int.MaxValue,
        MaxTotalPixels = long.MaxValue,
        MaxMetadataBytes = long.MaxValue,
        MaxExpansionRatio = double.PositiveInfinity,
    };
}
