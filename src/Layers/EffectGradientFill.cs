/*
 * Maps each pixel to a position on a gradient and reads the gradient's channels there.
 * CreatePainter picks the layer's box or the document's and hands it to Painter. Painter's
 * constructor turns the fill's angle, scale and offsets into a center, a unit direction and
 * reciprocal lengths once. Position then projects a pixel according to the style, and Lookup
 * interpolates the gradient's shared table at that position. Describe writes the fill's settings
 * as named parameters under a prefix.
 */
namespace OneImage.Layers;

/// A gradient fill: a gradient walked along a line, by one of five shapes — a
/// straight blend, a back-and-forth one mirroring about its center, a radial one
/// rippling outward, a diamond, or an angle sweep round a center — stretched,
/// turned and shifted to fit. Where the shape's measure runs outside its ends the
/// end's color holds. Immutable once built.
public sealed class EffectGradientFill
{
    /// Builds a gradient fill. The scale stretches the gradient, one the fit to the
    /// box or the document; the angle turns it, in degrees, positive turning it
    /// counter-clockwise on screen; a reversed gradient runs the other way; aligning
    /// to the layer fits it to the layer's box; and the offsets shift its center off
    /// the box's, as fractions of its size, each within 100 in magnitude.
    public EffectGradientFill(
        EffectGradient gradient,
        EffectGradientStyle style = EffectGradientStyle.Linear,
        float angle = 90f,
        float scale = 1f,
        bool reverse = false,
        bool alignWithLayer = true,
        float offsetX = 0f,
        float offsetY = 0f)
    {
        ArgumentNullException.ThrowIfNull(gradient);
        // Scale bounds the line between a tenth of and ten times the fitted length, which keeps
        // the reciprocal lengths in Painter finite.
        if (scale < 0.1f || scale > 10f)
        {
            throw new ArgumentOutOfRangeException(nameof(scale), "Scale must be between 0.1 and 10.");
        }

        // Offsets are measured in box sizes, so 100 allows a shift of up to 100 widths or heights.
        if (!float.IsFinite(angle) || Math.Abs(offsetX) > 100f || Math.Abs(offsetY) > 100f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(angle), "Angle and offsets must be finite (offsets within 100).");
        }

        this.Gradient = gradient;
        this.Style = style;
        this.Angle = angle;
        this.Scale = scale;
        this.Reverse = reverse;
        this.AlignWithLayer = alignWithLayer;
        this.OffsetX = offsetX;
        this.OffsetY = offsetY;
    }

    /// The gradient walked along the line.
    public EffectGradient Gradient { get; }

    /// The shape the gradient is walked with.
    public EffectGradientStyle Style { get; }

    /// The angle the line turns through, in degrees.
    public float Angle { get; }

    /// The scale the gradient stretches to, one its fit.
    public float Scale { get; }

    /// Whether the gradient runs the other way.
    public bool Reverse { get; }

    /// Whether the fit is the layer's box; false fits the whole document.
    public bool AlignWithLayer { get; }

    /// How far the center shifts across the box, a fraction of its width.
    public float OffsetX { get; }

    /// How far the center shifts down the box, a fraction of its height.
    public float OffsetY { get; }

    internal void Describe(List<OpParameter> p, string prefix)
    {
        p.Add(new OpParameter(prefix + "gradient", this.Gradient.Label()));
        // The style enum's name is lowercased, so Radial is written "radial".
        p.Add(new OpParameter(prefix + "gradient-style", this.Style.ToString().ToLowerInvariant()));
        // Float settings are widened to double for the parameter list.
        p.Add(new OpParameter(prefix + "gradient-angle", (double)this.Angle));
        p.Add(new OpParameter(prefix + "gradient-scale", (double)this.Scale));
        p.Add(new OpParameter(prefix + "gradient-reverse", this.Reverse));
        p.Add(new OpParameter(prefix + "gradient-align", this.AlignWithLayer));
        p.Add(new OpParameter(prefix + "gradient-offset-x", (double)this.OffsetX));
        p.Add(new OpParameter(prefix + "gradient-offset-y", (double)this.OffsetY));
    }

    /// A live walker along the line, fit to the box or, when it doesn't align, to
    /// the whole document.
    internal Painter CreatePainter(ImageRect box, ImageRect document) =>
        new(this, this.AlignWithLayer ? box : document);

    internal sealed class Painter
    {
        private readonly EffectGradientFill _fill;
        /// <summary>
        /// The line's center in pixel coordinates, after the offsets.
        /// </summary>
        private readonly float _cx, _cy;
        /// <summary>
        /// The unit direction (cos, −sin) of the angle.
        /// </summary>
        private readonly float _dx, _dy;
        /// <summary>
        /// The inverse of the line's full length, so Position multiplies instead of dividing for
        /// each pixel.
        /// </summary>
        private readonly float _invLength;

        // the shapes measured from the center reach their end at half the line's length
        private readonly float _invRadius;

        // the angle the line runs at, in radians
        private readonly float _angle;

        public Painter(EffectGradientFill fill, ImageRect box)
        {
            this._fill = fill;

            // Width and height are floored at 0.001, so an empty box still gives finite lengths.
            var w = Math.Max(box.Width, 0.001);
            var h = Math.Max(box.Height, 0.001);
            var theta = fill.Angle * Math.PI / 180;
            var c = Math.Cos(theta);
            var s = Math.Sin(theta);
            this._dx = (float)c;
            this._dy = (float)-s; // screen y runs down, so a positive angle tips the +x end in -screen-y

            // Example: a box at x 10 with width 200 and OffsetX 0.25 puts the center at 10 + 100 +
            // 50 = 160.
            this._cx = (float)(box.X + (w / 2d) + (fill.OffsetX * w));
            this._cy = (float)(box.Y + (h / 2d) + (fill.OffsetY * h));

            // the line's length is the box measured along the direction, to the nearer
            // pair of sides, stretched by the scale; the radius is half of it
            var far = Math.Min(Math.Abs(c) > 1e-9 ? w / Math.Abs(c) : double.MaxValue,
                               Math.Abs(s) > 1e-9 ? h / Math.Abs(s) : double.MaxValue);
            // Example at 90°: the cosine is about 6e-17, below 1e-9, so only the height counts and
            // far = h. At 45° on a 100 × 100 box, both sides give about 141.4. The scale then
            // stretches this.
            var reach = fill.Scale * far;
            // Flooring at 1e-6 keeps the reciprocal finite.
            this._invLength = (float)(1d / Math.Max(reach, 1e-6));
            // Twice the inverse length, so the center-based styles reach 1 at half the line's
            // length from the center.
            this._invRadius = (float)(2d / Math.Max(reach, 1e-6));
            this._angle = (float)theta;
        }

        /// The walker's position where it reads color `t` — zero to one along the
        /// line, stretched about the center past the ends.
        public float Position(int x, int y)
        {
            // Pixels are measured from the center by their integer coordinates.
            var px = x - this._cx;
            var py = y - this._cy;

            // along the line, where zero is the center, positive it and negative against
            var along = (px * this._dx) + (py * this._dy);
            float proj;
            switch (this._fill.Style)
            {
                // Linear: the center reads 0.5. At 90° on a box of height 200, a pixel 100 above
                // the center gives along = 100 and t = 0.5 + 100 / 200 = 1.
                case EffectGradientStyle.Linear: proj = 0.5f + (along * this._invLength); break;

                // the same line, mirrored about the center to hold the travel to one way
                case EffectGradientStyle.Reflected: proj = MathF.Abs(along) * this._invRadius; break;

                // how far from the center, measured along both directions
                case EffectGradientStyle.Radial: proj = MathF.Sqrt((px * px) + (py * py)) * this._invRadius; break;

                // across on the line as well, warping the radial spread into a diamond
                case EffectGradientStyle.Diamond:
                    // The component perpendicular to the direction; adding its magnitude to
                    // along's gives equal-value lines shaped as diamonds.
                    var across = (-px * this._dy) + (py * this._dx);
                    proj = (MathF.Abs(along) + MathF.Abs(across)) * this._invRadius;
                    break;

                // the angle on the line's clock face, as a fraction of a full turn
                default:
                    // Atan2(−py, px) measures counter-clockwise on screen from +x, so the line's
                    // own direction reads 0 and values grow going clockwise. At 90°, a pixel
                    // straight to the right reads (π/2) / 2π = 0.25.
                    var swept = (this._angle - MathF.Atan2(-py, px)) / (2f * MathF.PI);
                    // Subtracting the floor wraps any turn into 0 up to, but not including, 1.
                    proj = swept - MathF.Floor(swept);
                    break;
            }

            // Reversal comes after the style, so every style flips the same way; an angle-sweep
            // value then lies above 0 and up to 1.
            return this._fill.Reverse ? 1f - proj : proj;
        }

        /// The gradient's four channels at `t`, between its lookup-table entries; a
        /// non-finite `t` the gradient's own end.
        public void Lookup(float t, Span<float> o)
        {
            // The negated comparison also catches NaN and sends it to 0; positive infinity falls
            // to the next branch and becomes 1.
            if (!(t > 0f))
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }

            var x = t * EffectGradient.TableSize;
            var i = (int)x;
            // At t = 1, x = 4096; capping i at 4095 leaves f = 1, so entry 4096 is read through
            // the blend instead of past the table.
            if (i >= EffectGradient.TableSize)
            {
                i = EffectGradient.TableSize - 1;
            }

            // f blends entry i with entry i + 1. For example, t = 0.5 gives x = 2048 exactly, f =
            // 0, and entry 2048 unchanged.
            var f = x - i;
            var table = this._fill.Gradient.Table;
            var a = i * 4;
            for (var k = 0; k < 4; ++k)
            {
                // o must hold at least four slots: red, green, blue, then opacity.
                o[k] = table[a + k] + ((table[a + 4 + k] - table[a + k]) * f);
            }
        }
    }
}
