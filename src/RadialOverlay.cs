/*
 * Blends a flat colour over a rectangular area of the input. The blend amount of each pixel rises
 * with distance from the area's centre (vignette) or falls with it (glow), is clamped to 0..1, and
 * is scaled by the colour's alpha. Tiles and rows outside the area are copied unchanged. Inside
 * the area, 8-bit images with no alpha or straight alpha are blended in place on bytes through
 * `BlendRowU8` and `BlendGeneral`. All other formats are converted to 32-bit float, composited,
 * and converted back. The constructor precomputes the centre, the distance factor `_a` and the
 * normalised colour that every tile then reads.
 */
using System.Numerics;
using OneImage.Kernels;

namespace OneImage;

/// <summary>Which end of the radial ramp is strongest: at the rim or in the middle.</summary>
internal enum RadialKind
{
    /// <summary>Strongest towards the rim, growing with the distance from the centre.</summary>
    Vignette,

    /// <summary>Strongest in the middle, fading out with the distance from the centre.</summary>
    Glow
}

/// <summary>
/// The vignette and glow overlays: a one-input effect that blends a flat colour over
/// its input with an alpha that is a function of each pixel's distance from a centre.
/// </summary>
/// <remarks>
/// <para>
/// The distance runs from the centre of an <paramref name="area"/>, which defaults to
/// the whole image and may be smaller. Pixels outside the area are left entirely alone.
/// </para>
/// <para>
/// The colour carries its own alpha, which scales the blend amount of every pixel; where
/// the pixel has an alpha too, the colour is composited over it.
/// </para>
/// </remarks>
internal sealed class RadialOverlayNode : Node
{
    private readonly RadialKind _kind;
    private readonly ImageRect _area;
    private readonly float _a;   // 0.9 / sqrt(r_x^2 + r_y^2) for a vignette, 0.95 / radius for a glow
    /// <summary>
    /// Centre of the area in image coordinates. Distances are measured from here, not from the
    /// area's corner.
    /// </summary>
    private readonly int _cx;
    private readonly int _cy;

    // One colour value per colour channel of the working model, each in 0..1, followed by
    // the colour's own alpha.
    private readonly float[] _color;
    /// <summary>
    /// Straight-alpha float format used only by the conversion path for formats the byte path does
    /// not take.
    /// </summary>
    private readonly PixelFormat _work;

    public RadialOverlayNode(Node input, RadialKind kind, Rgba32 color,
        double radiusX, double radiusY, ImageRect? area)
        : base(input.Width, input.Height, input.Format, Describe(kind, color, radiusX, radiusY, area), [input])
    {
        // `_color` is built with one or three colour entries, so only gray and RGB images can be
        // matched.
        if (input.Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
        {
            throw new ImageOperationException(
                $"{(kind == RadialKind.Vignette ? "Vignette" : "Glow")} is defined for gray and RGB " +
                $"images, not {input.Format.Model}.");
        }

        _kind = kind;
        _area = area ?? new ImageRect(0, 0, input.Width, input.Height);
        // Every later span and row test assumes the area lies within the image.
        if (!_area.IsInside(input.Width, input.Height))
        {
            throw new ArgumentOutOfRangeException(nameof(area), "The area must lie inside the image.");
        }

        // Integer halving: an even span takes the pixel just after its middle.
        _cx = _area.X + _area.Width / 2;
        _cy = _area.Y + _area.Height / 2;

        if (kind == RadialKind.Vignette)
        {
            // The radii fall back to half the area when not given.
            double rx = radiusX > 0 ? radiusX : _area.Width * 0.5;
            double ry = radiusY > 0 ? radiusY : _area.Height * 0.5;
            // Example: a 200 x 100 area with default radii has rx = 100 and ry = 50, so `_a` = 0.9
            // / 111.8, about 0.00805. The area's corner is 111.8 pixels away and gets 0.9, so the
            // vignette peaks below full strength there.
            _a = (float)(0.9 / Math.Sqrt(rx * rx + ry * ry));
        }
        else
        {
            // `radius_y` is not a parameter; the radius may reach no further than half
            // the area's width.
            double half = _area.Width * 0.5;
            double limit = radiusX > 0 ? Math.Min(radiusX, half) : half;
            // Example: a width of 200 and `radiusX` 150 give a limit of 100 and `_a` = 0.0095. The
            // amount is 1 at the centre, 0.05 at 100 pixels, and 0 from about 105 pixels on.
            _a = (float)(0.95 / limit);
        }

        // Components are normalised to 0..1. For gray images the colour is reduced to one value
        // with the Rec. 709 luma weights.
        float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
        _color = Format.Model == ColorModel.Gray
            ? [0.2126f * r + 0.7152f * g + 0.0722f * b, color.A / 255f]
            : [r, g, b, color.A / 255f];
        _work = new PixelFormat(input.Format.Model, SampleType.F32,
            input.Format.HasAlpha ? AlphaMode.Straight : AlphaMode.None);
    }

    private static OpDescriptor Describe(RadialKind kind, Rgba32 color, double radiusX, double radiusY,
        ImageRect? region)
    {
        // Two lowercase hex digits per component in RGBA order. For example, (255, 0, 16, 128)
        // becomes `#ff001080`.
        string hex = $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}";
        var parameters = new List<OpParameter> { new("color", hex), new("radius_x", radiusX) };
        if (kind == RadialKind.Vignette) parameters.Add(new OpParameter("radius_y", radiusY));
        // The area is recorded only when the caller passed one. A defaulted whole-image area
        // leaves no parameter.
        if (region is { } r) parameters.Add(new OpParameter("area", $"{r.X},{r.Y},{r.Width},{r.Height}"));
        return new OpDescriptor(kind == RadialKind.Vignette ? "vignette" : "glow", [..parameters]);
    }

    /// <inheritdoc />
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var output = TileRect(tx, ty);
        var input = Inputs[0];
        int bytesPerPixel = Format.BytesPerPixel;

        // A tile that does not touch the area is its input unchanged.
        if (output.X >= _area.Right || output.Right <= _area.X ||
            output.Y >= _area.Bottom || output.Bottom <= _area.Y)
        {
            // Returns the input's own tile rather than a copy, so no result tile is rented on this
            // path.
            return input.GetTile(tx, ty, context);
        }

        int channels = _work.ChannelCount;
        int colorChannels = _work.ColorChannels;
        bool hasAlpha = _work.HasAlpha;

        // The byte path is for u8 images whose alpha is absent or straight. Every other
        // format blends in F32 and converts back.
        bool fast = input.Format.Sample == SampleType.U8 && input.Format.Alpha != AlphaMode.Premultiplied;

        var source = input.GetTile(tx, ty, context);
        var result = Tile.Rent(Tile.ByteSize(Format));

        // The float row is needed only on the conversion path, so the byte path rents a
        // one-element placeholder.
        float[] row = Pools<float>.Pool.Rent(fast ? 1 : output.Width * channels);
        // Holds the per-column amounts for `BlendRowU8`. Its span never exceeds the tile width.
        float[] amounts = Pools<float>.Pool.Rent(output.Width);
        try
        {
            // Absolute columns of this tile that lie inside the area, as a half-open range.
            int spanX0 = Math.Max(output.X, _area.X);
            int spanX1 = Math.Min(output.Right, _area.Right);
            for (int y = 0; y < output.Height; y++)
            {
                var sourceRow = source.Span.Slice(y * 128 * bytesPerPixel, output.Width * bytesPerPixel);
                var destinationRow = result.Span.Slice(y * 128 * bytesPerPixel, output.Width * bytesPerPixel);

                int absoluteY = output.Y + y;
                if (absoluteY < _area.Y || absoluteY >= _area.Bottom)
                {
                    sourceRow.CopyTo(destinationRow);
                    continue;
                }

                float dy = absoluteY - _cy;
                if (fast)
                {
                    // Copying the whole row first means `BlendRowU8` only has to rewrite the span
                    // inside the area, in place.
                    sourceRow.CopyTo(destinationRow);
                    BlendRowU8(destinationRow, output.X, spanX0, spanX1, dy, amounts);
                }
                else
                {
                    ConvertKernel.ConvertRow(sourceRow, Format,
                        SpanCast.AsBytes<float>(row.AsSpan(0, output.Width * channels)), _work, output.Width);
                    for (int x = spanX0; x < spanX1; x++)
                    {
                        float dx = x - _cx;
                        float distance = MathF.Sqrt(dx * dx + dy * dy);
                        float amount = _kind == RadialKind.Vignette
                            ? distance * _a
                            : 1f - distance * _a;
                        // Example: a vignette pixel at 0.9 with a colour alpha of 0.5 gets an
                        // amount of 0.45.
                        amount = MathF.Max(0f, MathF.Min(amount, 1f)) * _color[^1];

                        // The flat colour composited over the pixel: each component
                        // contributes `amount * colour` and keeps the pixel's own share
                        // weighted by its alpha.
                        int p = (x - output.X) * channels;
                        float mine = hasAlpha ? row[p + colorChannels] : 1f;
                        // Source-over compositing with the colour's coverage as `amount`. For
                        // example, amount 0.5 over a transparent pixel gives alpha 0.5 and exactly
                        // the overlay colour.
                        float outAlpha = amount + mine * (1f - amount);
                        // If both the amount and the pixel alpha are 0, the divisor is 0, so the
                        // colour channels are left as they were.
                        if (outAlpha > 0)
                        {
                            float rest = mine * (1f - amount);
                            for (int c = 0; c < colorChannels; c++)
                            {
                                row[p + c] = (_color[c] * amount + row[p + c] * rest) / outAlpha;
                            }
                        }
                        if (hasAlpha) row[p + colorChannels] = outAlpha;
                    }

                    ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(row.AsSpan(0, output.Width * channels)), _work,
                        destinationRow, Format, output.Width);
                    // Columns outside the area keep their input bytes exactly.
                    if (spanX0 > output.X || spanX1 < output.Right)
                    {
                        // The first slice covers columns before `spanX0` and the second covers
                        // those from `spanX1` to the row end. Together they undo the round trip
                        // outside the area.
                        sourceRow.Slice(0, (spanX0 - output.X) * bytesPerPixel).CopyTo(destinationRow);
                        sourceRow.Slice((spanX1 - output.X) * bytesPerPixel)
                            .CopyTo(destinationRow[((spanX1 - output.X) * bytesPerPixel)..]);
                    }
                }
            }

            return result;
        }
        catch
        {
            result.Release();
            throw;
        }
        finally
        {
            // The input tile is released on every path. The result tile is kept for the caller on
            // success.
            source.Release();
            Pools<float>.Pool.Return(row);
            Pools<float>.Pool.Return(amounts);
        }
    }

    /// <summary>
    /// Blends one row's part of the area in place on `u8` bytes. Opaque pixels take
    /// `p + (c - p) * amount` directly; pixels with a partial alpha go through
    /// <see cref="BlendGeneral"/>.
    /// </summary>
    private void BlendRowU8(Span<byte> row, int rowX, int x0, int x1, float dy, float[] amounts)
    {
        // Interleaved channels, each 0..1 from here on.
        int channels = Format.ChannelCount;
        int colorChannels = Format.ColorChannels;
        bool hasAlpha = Format.HasAlpha;
        float alpha = _color[^1];
        float a = _a;
        bool vignette = _kind == RadialKind.Vignette;
        // Every pixel in the row shares the same vertical distance, so its square is computed
        // once.
        float dy2 = dy * dy;

        // A glow fades to nothing at `1 / a` from the centre, so only the columns within
        // that reach are walked.
        if (!vignette)
        {
            float radius = 1 / a;
            if (MathF.Abs(dy) >= radius) return; // the glow is zero on this row
            // Example: `a` = 0.02 gives a radius of 50. At dy = 30, sqrt(2500 - 900) = 40, so the
            // reach is 41 and columns cx-41 to cx+41 are walked. The `+ 1` keeps the cut-off
            // column from being lost to truncation.
            int reach = (int)MathF.Sqrt(radius * radius - dy2) + 1;
            x0 = Math.Max(x0, _cx - reach);
            x1 = Math.Min(x1, _cx + reach + 1);
        }

        int length = x1 - x0;
        // An area span that misses the glow's reach on this row leaves nothing to blend.
        if (length <= 0) return;
        int x = 0;

        // The blend amount of every pixel in the span, straight from the distance and
        // scaled by the colour's alpha.
        int lanes = Vector<float>.Count;
        // Each pass fills `Vector<float>.Count` amounts at once. Adding `Vector<int>.Indices`
        // gives lane `k` the distance term of column `x0 + x + k`, and the formula matches the
        // scalar tail below.
        var vA = new Vector<float>(a);
        var ones = Vector<float>.One;
        var vAlpha = new Vector<float>(alpha);
        var vDy2 = new Vector<float>(dy2);
        for (; x + lanes <= length; x += lanes)
        {
            var dx = Vector.ConvertToSingle(new Vector<int>(x0 - _cx + x) + Vector<int>.Indices);
            var d = Vector.SquareRoot(dx * dx + vDy2);
            (Vector.Min(Vector.Max(vignette ? d * vA : ones - d * vA, Vector<float>.Zero), ones) * vAlpha)
                .CopyTo(amounts.AsSpan(x, lanes));
        }
        // Computes the columns left over when the span length is not a multiple of the lane count.
        for (; x < length; x++)
        {
            float ddx = x0 - _cx + x;
            float distance = MathF.Sqrt(ddx * ddx + dy2);
            amounts[x] = MathF.Max(0f,
                MathF.Min(vignette ? distance * a : 1f - distance * a, 1f)) * alpha;
        }

        // With one byte per channel, a column offset times `channels` is a byte offset within the
        // row.
        int offset = (x0 - rowX) * channels;
        if (colorChannels == 3)
        {
            // The colour is scaled to 0..255 once, so the opaque mix below works directly on byte
            // values.
            float cr = _color[0] * 255f, cg = _color[1] * 255f, cb = _color[2] * 255f;
            var p = row.Slice(offset, length * channels);
            for (int i = 0; i < length; i++)
            {
                float amount = amounts[i];
                if (amount <= 0f) continue;
                int j = i * channels;
                // A pixel that is not fully opaque takes the general composite; an
                // opaque one mixes straight towards the colour.
                if (hasAlpha && p[j + 3] != 255) BlendGeneral(p.Slice(j, channels), amount, colorChannels, hasAlpha);
                else
                {
                    float q = p[j], s = p[j + 1], t = p[j + 2];
                    // Adding 0.5 before truncating rounds to nearest. For example, 100 towards 200
                    // at amount 0.337 gives 133.7, which becomes 134.
                    p[j] = (byte)(q + ((cr - q) * amount + 0.5f));
                    p[j + 1] = (byte)(s + ((cg - s) * amount + 0.5f));
                    p[j + 2] = (byte)(t + ((cb - t) * amount + 0.5f));
                }
            }
        }
        else
        {
            for (int i = 0; i < length; i++)
            {
                float amount = amounts[i];
                if (amount <= 0f) continue;
                var p = row.Slice((x0 - rowX + i) * channels, channels);
                // Pixels without alpha count as opaque, so they take the direct mix.
                float mine = hasAlpha ? p[colorChannels] * (1 / 255f) : 1f;
                if (mine == 1f)
                {
                    // Fully opaque: the blend is `p + (c - p) * amount`.
                    for (int c = 0; c < colorChannels; c++)
                    {
                        float q = p[c];
                        p[c] = (byte)(q + ((_color[c] * 255f - q) * amount + 0.5f));
                    }
                    continue;
                }
                BlendGeneral(p, amount, colorChannels, hasAlpha);
            }
        }
    }

    /// <summary>
    /// Composites the overlay colour with the given amount over one `u8` pixel, taking
    /// the pixel's own alpha into account.
    /// </summary>
    private void BlendGeneral(Span<byte> p, float amount, int colors, bool hasAlpha)
    {
        // Example: a transparent pixel at amount 0.4 gets alpha 0.4 and exactly the overlay
        // colour. Its alpha byte becomes 102.
        float alpha = hasAlpha ? p[colors] * (1 / 255f) : 1f;
        float outAlpha = amount + alpha * (1f - amount);
        if (outAlpha > 0)
        {
            float rest = alpha * (1f - amount);
            for (int c = 0; c < colors; c++)
            {
                float v = (_color[c] * amount + p[c] * (1 / 255f) * rest) / outAlpha * 255f;
                p[c] = (byte)(v + 0.5f);
            }
        }
        if (hasAlpha) p[colors] = (byte)(outAlpha * 255f + 0.5f);
    }
}
