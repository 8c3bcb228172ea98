/*
 * Holds a pattern image and lays it over pixels in a repeating grid. EffectPattern checks the raw
 * bytes and keeps its own copy. EffectPatternFill adds scale, anchoring and phase, and FillRow
 * maps each pixel of a row back into the pattern through a floor and a wrapping modulo, writing
 * four float channels. Describe records the fill's settings as named parameters.
 */
namespace OneImage.Layers;

/// A pattern: a small image of unpremultiplied pixels, four bytes each — red,
/// green, blue and opacity. Immutable once built.
public sealed class EffectPattern
{
    /// The most pixels a pattern image holds; larger ones are rejected.
    public const int MaxPixels = 16_777_216;

    private readonly byte[] _rgba;

    /// Builds a pattern from its dimensions, its pixels in row-major,
    /// left-to-right order as bare bytes, and an optional id the operation
    /// log names it by.
    public EffectPattern(int width, int height, ReadOnlySpan<byte> rgba, string? id = null)
    {
        // The products are taken in long so width × height × 4 can't overflow int. At the limit,
        // 2^24 pixels need 67,108,864 bytes.
        if (width < 1 || height < 1 || ((long)width * height) > MaxPixels
            || rgba.Length != ((long)width * height * 4L))
        {
            throw new ArgumentException(
                $"A pattern needs a positive size of at most 2^24 pixels and width x height x 4 bytes.");
        }

        this.Width = width;
        this.Height = height;
        this.Id = id;
        // The bytes are copied, so later changes to the caller's buffer don't reach the pattern.
        this._rgba = rgba.ToArray();
    }

    /// How many pixels across the pattern is.
    public int Width { get; }

    /// How many pixels down the pattern is.
    public int Height { get; }

    /// An optional name the operation log speaks the pattern by.
    public string? Id { get; }

    /// The pixels, in row-major, left-to-right order as bare bytes.
    public ReadOnlySpan<byte> Pixels => this._rgba;
}

/// A pattern fill: a small image laid over the picture, repeating in both
/// directions. Immutable once built.
public sealed class EffectPatternFill
{
    /// Builds a pattern fill. The scale enlarges the pattern, one its own size,
    /// below one shrinking it; the phase shifts the grid, in pixels. Linking with
    /// the layer anchors the pattern at the layer's corner instead of the
    /// document's, so it moves with the layer.
    public EffectPatternFill(EffectPattern pattern, float scale = 1f, bool linkWithLayer = true,
                             float phaseX = 0f, float phaseY = 0f)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        // A scale of 0.01 up to 10 keeps 1 / Scale in FillRow between 0.1 and 100.
        if (scale < 0.01f || scale > 10f)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), "Scale must be between 0.01 and 10.");
        }

        if (Math.Abs(phaseX) > 30_000f || Math.Abs(phaseY) > 30_000f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(phaseX), "A pattern shift must be a number within 30000 pixels.");
        }


        this.Pattern = pattern;
        this.Scale = scale;
        this.LinkWithLayer = linkWithLayer;
        this.PhaseX = phaseX;
        this.PhaseY = phaseY;
    }

    /// The pattern laid down.
    public EffectPattern Pattern { get; }

    /// The scale the pattern stretches to, one its own size.
    public float Scale { get; }

    /// Whether the pattern is anchored at the layer's corner rather than the
    /// document's.
    public bool LinkWithLayer { get; }

    /// How far the grid shifts across, in pixels.
    public float PhaseX { get; }

    /// How far the grid shifts down, in pixels.
    public float PhaseY { get; }

    internal void Describe(List<OpParameter> p, string prefix)
    {
        // Names the pattern by its id or, without one, by its size, such as "64x32".
        p.Add(new OpParameter(prefix + "pattern",
            this.Pattern.Id ?? $"{this.Pattern.Width}x{this.Pattern.Height}"));
        p.Add(new OpParameter(prefix + "pattern-scale", (double)this.Scale));
        p.Add(new OpParameter(prefix + "pattern-link", this.LinkWithLayer));
        p.Add(new OpParameter(prefix + "pattern-phase-x", (double)this.PhaseX));
        p.Add(new OpParameter(prefix + "pattern-phase-y", (double)this.PhaseY));
    }

    /// Writes the pattern's color for `rgba.Length / 4` consecutive pixels starting
    /// at image pixel (x, y) — red, green, blue and opacity, each on the 0-to-1
    /// scale; the pattern wraps in both directions.
    internal void FillRow(ImageRect box, int x, int y, Span<float> rgba)
    {
        var pw = this.Pattern.Width;
        var ph = this.Pattern.Height;
        var p = this.Pattern.Pixels;
        // When linked, the box's position joins the phase; when unlinked, only the phase shifts
        // the grid.
        var phaseX = (this.LinkWithLayer ? box.X : 0) + this.PhaseX;
        var phaseY = (this.LinkWithLayer ? box.Y : 0) + this.PhaseY;
        // The inverse scale maps image pixels back to pattern pixels. Scale 2 gives 0.5, so each
        // pattern pixel covers two image pixels.
        var inv = 1d / this.Scale;
        var count = rgba.Length / 4;

        // the tile row is the same for every pixel, and sampling at scale one
        // reads straight through with no division
        var sy = Mod((int)Math.Floor((y - phaseY) * inv), ph);

        for (var i = 0; i < count; ++i)
        {
            // Example at scale 1: if x + i − phaseX = −3 on a pattern 8 wide, the floor is −3 and
            // Mod gives column 5. At scale 2, an offset of 5 gives floor(2.5) = column 2.
            var sx = this.Scale == 1f
                ? Mod((int)Math.Floor(x + i - phaseX), pw)
                : Mod((int)Math.Floor((x + i - phaseX) * inv), pw);
            // The byte index of the sampled pixel, four bytes per pixel, row by row.
            var s = (sy * pw + sx) * 4;
            // Each byte is scaled onto 0 to 1, so 255 gives 1 and 0 gives 0.
            rgba[i * 4] = p[s] * (1f / 255f);
            rgba[i * 4 + 1] = p[s + 1] * (1f / 255f);
            rgba[i * 4 + 2] = p[s + 2] * (1f / 255f);
            rgba[i * 4 + 3] = p[s + 3] * (1f / 255f);
        }
    }

    private static int Mod(int v, int m)
    {
        // C#'s % keeps the dividend's sign, so −3 % 8 is −3, which is shifted to 5; m is a pattern
        // dimension and is always at least 1.
        var r = v % m;
        return r < 0 ? r + m : r;
    }
}
