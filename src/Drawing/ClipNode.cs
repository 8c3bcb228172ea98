/*
 * Mixes an upstream tile with a processed version of it according to a clip path's per-pixel
 * coverage. Each tile first gets a cheap test against the shared raster and is then rasterized
 * into pooled scratch buffers. No coverage returns the upstream tile, full coverage returns the
 * processed tile, and otherwise a copy of the upstream bytes is blended row by row. Runs of
 * partial coverage are mixed in a premultiplied float format, while fully covered runs are copied
 * byte for byte.
 */
using System.Numerics;
using OneImage.Kernels;

namespace OneImage.Drawing;

/// <summary>
/// <c>Clip</c> as a pipeline step: each tile mixes between the unchanged upstream tile and the
/// processed copy by the clip coverage. Tiles entirely outside the path's coverage pass through
/// unchanged, tiles entirely inside come from the processed input, and only the composite tiles
/// mix.
/// </summary>
internal sealed class ClipNode : Node
{
    private readonly RasterSource _source;
    private readonly bool _antialias;
    private readonly IntersectionRule _rule;
    private readonly PixelFormat _work;

    public ClipNode(Node original, Node processed, RasterSource source, bool antialias,
        IntersectionRule rule, OpDescriptor descriptor)
        : base(original.Width, original.Height, original.Format, descriptor,
            [original, processed])
    {
        _source = source;
        _antialias = antialias;
        _rule = rule;
        // Mixing happens in 32-bit premultiplied float with the node's color model, so color and
        // alpha interpolate together.
        _work = new PixelFormat(original.Format.Model, SampleType.F32, AlphaMode.Premultiplied);
    }

    public Raster Raster => _source.Raster;

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var raster = _source.Raster;
        // A tile the raster cannot reach needs no rasterizing and gets the upstream tile
        // unchanged.
        if (!raster.MayTouch(tx, ty))
        {
            return Inputs[0].GetTile(tx, ty, context);
        }

        var rect = TileRect(tx, ty);
        var scratch = RasterScratch.Rent();
        try
        {
            // Rasterize fills the scratch spans and coverage; false means the path leaves this
            // tile uncovered.
            if (!TileRasterizer.Rasterize(raster, tx, ty, rect.Width, rect.Height, scratch,
                _antialias, _rule))
            {
                return Inputs[0].GetTile(tx, ty, context);
            }
            // With full coverage the processed tile is returned as it is, with no copy.
            if (IsFull(scratch, rect))
            {
                return Inputs[1].GetTile(tx, ty, context);
            }
            var original = Inputs[0].GetTile(tx, ty, context);
            Tile processed;
            // If fetching the processed tile throws, the original already fetched is released
            // before rethrowing.
            try { processed = Inputs[1].GetTile(tx, ty, context); }
            catch { original.Release(); throw; }
            var result = Tile.Rent(original.Length);
            try
            {
                // The result starts as the original, so pixels outside the coverage keep their
                // exact bytes.
                original.Span.CopyTo(result.Span);
                Blend(result.Span, processed.Span, rect, scratch);
                return result;
            }
            catch
            {
                result.Release();
                throw;
            }
            finally
            {
                // Both inputs are released on every path; the result belongs to the caller unless
                // blending threw.
                original.Release();
                processed.Release();
            }
        }
        finally
        {
            // The scratch goes back to the pool even when a tile fetch throws.
            RasterScratch.Return(scratch);
        }
    }

    private static bool IsFull(RasterScratch s, ImageRect rect)
    {
        // A tile counts as full only if every row's span runs from column 0 to the width and every
        // coverage value in it reaches 1.
        for (int r = 0; r < rect.Height; r++)
        {
            if (s.SpanStart[r] != 0 || s.SpanEnd[r] != rect.Width)
            {
                return false;
            }
            // Coverage rows sit at a fixed stride of 128 floats.
            var cov = s.Coverage.AsSpan(r * 128, rect.Width);
            for (int i = 0; i < cov.Length; i++)
            {
                if (cov[i] < 1F)
                {
                    return false;
                }
            }
        }
        return true;
    }

    private void Blend(Span<byte> result, ReadOnlySpan<byte> processed, ImageRect rect,
        RasterScratch s)
    {
        int bpp = Format.BytesPerPixel;
        int ch = _work.ChannelCount;
        // One rent holds three regions of 128 × channel-count floats: the original run, the
        // processed run and the mixed result.
        var buffer = Pools<float>.Pool.Rent(3 * 128 * ch);
        try
        {
            for (int r = 0; r < rect.Height; r++)
            {
                // Only columns between the row's span start and end are visited; the rest keep the
                // original bytes.
                int left = s.SpanStart[r], right = s.SpanEnd[r], x = left;
                var cov = s.Coverage.AsSpan(r * 128, 128);
                // Tile rows are addressed with a stride of 128 pixels.
                int rowByte = r * 128 * bpp;
                while (x < right)
                {
                    // Coverage 0 passes the pixel through; ≥ 1 takes the processed bytes
                    // verbatim (the conversions would not be the identity, and a result must be
                    // bit-identical wherever coverage is untouched); strictly in between mixes.
                    float c = cov[x];
                    if (c <= 0F) { x++; continue; }
                    // Example row [0, 0.5, 0.5, 1, 1, 0]: column 0 is skipped, columns 1–2 are
                    // mixed as one run, 3–4 are copied as one run, and 5 is skipped.
                    int from = x;
                    int to = from + 1;
                    if (c >= 1F)
                    {
                        while (to < right && cov[to] >= 1F) to++;
                        processed.Slice(rowByte + from * bpp, (to - from) * bpp)
                            .CopyTo(result.Slice(rowByte + from * bpp, (to - from) * bpp));
                    }
                    else
                    {
                        while (to < right && cov[to] > 0F && cov[to] < 1F) to++;
                        MixRun(result.Slice(rowByte + from * bpp, (to - from) * bpp),
                            processed.Slice(rowByte + from * bpp, (to - from) * bpp),
                            cov.Slice(from, to - from), buffer, ch);
                    }
                    x = to;
                }
            }
        }
        finally
        {
            Pools<float>.Pool.Return(buffer);
        }
    }

    private void MixRun(Span<byte> pixels, ReadOnlySpan<byte> processed,
        ReadOnlySpan<float> cov, float[] buffer, int ch)
    {
        int count = cov.Length;
        var a = buffer.AsSpan(0, count * ch);
        var b = buffer.AsSpan(128 * ch, count * ch);
        var d = buffer.AsSpan(2 * 128 * ch, count * ch);
        // Both runs are converted into float regions of the shared buffer. A run lies within one
        // 128-column coverage row, so it always fits a region.
        ConvertKernel.ConvertRow(pixels, Format, SpanCast.AsBytes(a), _work, count);
        ConvertKernel.ConvertRow(processed, Format, SpanCast.AsBytes(b), _work, count);
        for (int x = 0; x < count; x++)
        {
            float c = cov[x];
            for (int k = 0; k < ch; k++)
            {
                // Linear mix per channel: original 0.2, processed 1.0 and coverage 0.25 give 0.2 +
                // 0.8 × 0.25 = 0.4.
                d[x * ch + k] = a[x * ch + k] + (b[x * ch + k] - a[x * ch + k]) * c;
            }
        }
        // The mixed floats are converted back to the node's pixel format, overwriting the original
        // run in place.
        ConvertKernel.ConvertRow(SpanCast.AsBytes(d), _work, pixels, Format, count);
    }

    /// <summary>
    /// The parameter array is built only when the lambda runs; any rule other than NonZero prints
    /// as evenodd.
    /// </summary>
    public static OpDescriptor Describe(Path path, Matrix3x2 m, bool antialias,
        IntersectionRule rule) =>
        new("clip", () => new OpParameter[]
        {
            new("rule", rule == IntersectionRule.NonZero ? "nonzero" : "evenodd"),
            new("antialias", antialias), new("m11", (double)m.M11), new("m12", (double)m.M12),
            new("m21", (double)m.M21), new("m22", (double)m.M22), new("m31", (double)m.M31),
            new("m32", (double)m.M32), new("path", FillNode.DescribePath(path)),
        });
}
