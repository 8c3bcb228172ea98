/*
 * Carries out a fill on one tile. The constructor classifies the brush and settings once, and
 * Paint then walks each tile row using the span limits and coverage held in RasterScratch. Solid
 * SrcOver fills of suitable 8-bit formats are handled by the byte loops PaintRgba8, PaintRgb8 or
 * PaintShift. Everything else goes through PaintGeneral, which copies the precomputed Replace
 * bytes into fully covered runs and sends the other runs to BlendRun. BlendRun decodes, converts
 * to premultiplied float, blends, mixes by coverage and writes back, using slices of the
 * RasterScratch as its run buffers.
 */
using System.Runtime.CompilerServices;
using OneImage.Kernels;

namespace OneImage.Drawing;

/* What a fill does to one tile of output, decided once per call rather than per
   pixel. The general path decodes a run into the working format - premultiplied
   float channels - blends the source over it by mode, opacity and composition,
   and moves each pixel toward that result by its coverage. Solid SrcOver fills of
   8-bit RGB(A) without the linear step skip the span buffers and work on bytes,
   and where the result does not depend on the backdrop, fully covered runs take
   precomputed storage-format bytes. */
internal sealed class FillPlan
{
    // Solid SrcOver fills of Rgba8, Rgb8 and premultiplied Rgba8 without the
    // linear step run without the span machinery: coverage folds straight into
    // per-pixel byte arithmetic. The Shift variants use an integer coverage -
    // source alpha product and the shift kernels.
    private enum Fast { None, Rgba8, Rgb8, Rgba8Shift, Rgb8Shift, Rgba8PremultipliedShift }
    /// <summary>
    /// Set only in the constructor and read by Paint to pick the row loop; it stays None for
    /// non-solid brushes and for every other format, blend, composition or linear setting.
    /// </summary>
    private readonly Fast _fast;
    /// <summary>
    /// Set only for non-solid brushes; solid fills use Replace instead.
    /// </summary>
    private readonly bool _opaqueReplace;
    private readonly byte _cr, _cg, _cb;
    private readonly float _alpha255;   // alpha * 255, the scale of the shift path
    private readonly float _fr, _fg, _fb;   // the color as 0-255 floats
    /// <summary>
    /// The color's alpha on a 0-1 scale times opacity: a color alpha of 128 at opacity 0.5 gives
    /// about 0.25.
    /// </summary>
    private readonly float _alpha;
    /// <summary>
    /// Marks the linear-8 variant. Its runs are decoded into the float _surface and encoded back
    /// through LinearLightKernel rather than converted in place.
    /// </summary>
    private readonly bool _lin8;
    /// <summary>
    /// Same model and alpha mode as the storage format but with F32 samples; it is the linear-8
    /// intermediate.
    /// </summary>
    private readonly PixelFormat _surface;

    private FillPlan(PixelFormat format, Brush brush, FillSettings s, float[]? solidWork, bool linear8)
    {
        Format = format;
        _lin8 = linear8;
        _surface = new PixelFormat(format.Model, SampleType.F32, format.Alpha);
        // Work is always premultiplied float, so blending and the coverage mix act on
        // premultiplied channels whatever the storage alpha mode.
        Work = new PixelFormat(format.Model, SampleType.F32, AlphaMode.Premultiplied);
        Brush = brush;
        Settings = s;
        // Non-solid brushes return early, with _fast left at None and SolidWork empty.
        if ((Solid = brush.TryGetSolid(out var c)) == false)
        {
            // Replace needs a constant source pixel, so only solid brushes get it.
            // opaqueReplace is about the settings alone; AllOpaqueAndCovered then
            // checks each row's brush alpha and coverage before using it.
            _opaqueReplace = s.Blend == BlendMode.Normal
                             && s.Composition == AlphaComposition.Src
                             && s.Opacity >= 1f;
            SolidWork = Array.Empty<float>();
            return;
        }
        var wc = Work.ChannelCount;
        // When no Work color is passed in, the brush color is converted from Rgba8; CreateLinear8
        // always passes one in.
        if (solidWork is null)
        {
            solidWork = new float[wc];
            InlineArray4<byte> rgba = default;
            rgba[0] = c.R; rgba[1] = c.G; rgba[2] = c.B; rgba[3] = c.A;
            var buf = SpanCast.AsBytes<float>(solidWork.AsSpan());
            ConvertKernel.ConvertRow(
                ((ReadOnlySpan<byte>)rgba)[..4], PixelFormat.Rgba8, buf, Work, 1);
        }
        SolidWork = solidWork;
        // The last Work channel is alpha, so this is the effective alpha of a fully covered pixel:
        // alpha 1 at opacity 0.5 gives 0.5, too low for the opaque SrcOver replace below.
        var opacity = solidWork[wc - 1] * s.Opacity;

        // Solid SrcOver without the linear step picks a byte path by format; the
        // Shift paths also need the shift arithmetic.
        var srcOver = s.Blend == BlendMode.Normal && s.Composition == AlphaComposition.SrcOver;
        // Shift arithmetic is tested first, so Rgba8 with Shift gets Rgba8Shift rather than Rgba8;
        // premultiplied Rgba8 has only the Shift path.
        if (srcOver && !s.Linear && s.Arithmetic == SrcOverArithmetic.Shift && format == PixelFormat.Rgba8)
            _fast = Fast.Rgba8Shift;
        else if (srcOver && !s.Linear && s.Arithmetic == SrcOverArithmetic.Shift && format == PixelFormat.Rgb8)
            _fast = Fast.Rgb8Shift;
        else if (srcOver && !s.Linear && s.Arithmetic == SrcOverArithmetic.Shift
                 && format == PixelFormat.Rgba8Premultiplied)
            _fast = Fast.Rgba8PremultipliedShift;
        else if (srcOver && !s.Linear && format == PixelFormat.Rgba8) _fast = Fast.Rgba8;
        else if (srcOver && !s.Linear && format == PixelFormat.Rgb8) _fast = Fast.Rgb8;
        _cr = c.R; _cg = c.G; _cb = c.B;
        _fr = c.R; _fg = c.G; _fb = c.B;
        _alpha = c.A / 255f * s.Opacity;
        // On the 0-255 scale: color alpha 255 at opacity 0.5 gives 127.5.
        _alpha255 = c.A * s.Opacity;
        // Clear, Normal Src and an opaque SrcOver give a fully covered pixel that
        // does not depend on the backdrop, so the color - scaled by opacity for
        // Src - is stored once in the storage format.
        float[]? replaceWork = null;
        // Clear leaves replaceWork at zero in every channel, so fully covered pixels become zero.
        if (s.Composition == AlphaComposition.Clear)
            replaceWork = new float[wc];
        else if (s.Blend == BlendMode.Normal && s.Composition == AlphaComposition.Src)
        {
            replaceWork = new float[wc];
            // Each premultiplied channel, alpha included, is scaled, which is the same color at
            // reduced alpha.
            for (var i = 0; i < wc; i++) replaceWork[i] = solidWork[i] * s.Opacity;
        }
        else if (srcOver && opacity >= 1f)
            replaceWork = solidWork;
        if (replaceWork is not null)
        {
            Replace = new byte[format.BytesPerPixel];
            // The float color goes to the float surface and is then encoded, the same route
            // BlendRun's output takes in this variant.
            if (_lin8)
            {
                Span<byte> surf = stackalloc byte[_surface.BytesPerPixel];
                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(replaceWork.AsSpan()),
                    Work, surf, _surface, 1);
                EncodeStorage(surf, Replace, 1);
            }
            else
            {
                ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(replaceWork.AsSpan()),
                    Work, Replace, format, 1);
            }
        }
    }

    public PixelFormat Format { get; }
    public PixelFormat Work { get; }
    public Brush Brush { get; }
    public FillSettings Settings { get; }
    public bool Solid { get; }

    /// <summary>The solid color in Work - read borrowed, not mutated.</summary>
    public float[] SolidWork { get; }

    /// <summary>
    /// The storage-format bytes of this fill's paint where out == src * scale,
    /// computed once here instead of reconstructed per row. Null means the paint
    /// depends on the backdrop.
    /// </summary>
    public byte[]? Replace { get; }

    public static FillPlan Create(PixelFormat format, Brush brush, FillSettings settings,
        float[]? solidWork = null)
        => new(format, brush, settings, solidWork, false);

    /// <summary>
    /// Only 8-bit RGB or gray formats that are not premultiplied qualify.
    /// </summary>
    public static bool CanBlendLinear8(PixelFormat format)
        => format.Sample == SampleType.U8 && format.Alpha != AlphaMode.Premultiplied
           && format.Model is ColorModel.Rgb or ColorModel.Gray;

    /// <summary>
    /// The linear-8 variant: runs are decoded through the linear-light kernel into
    /// a float surface, blended there and encoded back into the storage format.
    /// Callers check CanBlendLinear8 first.
    /// </summary>
    public static FillPlan CreateLinear8(PixelFormat format, Brush brush, FillSettings settings,
        float[] solidWork)
        => new(format, brush, settings, solidWork, linear8: true);

    /// <summary>
    /// Builds a premultiplied Work color in linear light: each 8-bit channel goes through the
    /// ToLinear8 table and is multiplied by alpha, and alpha itself is stored last as a 0-1 value.
    /// For gray, the color is first reduced to one gray byte by the Rgba8 to GrayAlpha8 conversion.
    /// </summary>
    public static float[] LinearSolid8(Rgba32 color, PixelFormat format)
    {
        var work = new PixelFormat(format.Model, SampleType.F32, AlphaMode.Premultiplied);
        var w = new float[work.ChannelCount];
        var alpha = color.A / 255f;
        if (format.Model == ColorModel.Gray)
        {
            InlineArray4<byte> rgba = default;
            rgba[0] = color.R; rgba[1] = color.G; rgba[2] = color.B; rgba[3] = color.A;
            Span<byte> gray = stackalloc byte[2];
            ConvertKernel.ConvertRow(((ReadOnlySpan<byte>)rgba)[..4], PixelFormat.Rgba8,
                gray, PixelFormat.GrayAlpha8, 1);
            w[0] = SrgbTables.ToLinear8[gray[0]] * alpha;
        }
        else
        {
            w[0] = SrgbTables.ToLinear8[color.R] * alpha;
            w[1] = SrgbTables.ToLinear8[color.G] * alpha;
            w[2] = SrgbTables.ToLinear8[color.B] * alpha;
        }
        w[^1] = alpha;
        return w;
    }

    /// <summary>
    /// Writes float surface pixels back to storage bytes, using the Work color-channel count and
    /// whether the storage format has alpha.
    /// </summary>
    private void EncodeStorage(ReadOnlySpan<byte> surface, Span<byte> storage, int n)
        => LinearLightKernel.Encode(SpanCast.As<float>(surface), Work.ColorChannels,
            Format.HasAlpha, storage, n);

    /// <summary>
    /// Tile and coverage rows are both 128 pixels apart, and only tw pixels of each tile row are
    /// addressed. A fast plan handles a whole row; other plans fall through to PaintGeneral.
    /// </summary>
    public void Paint(Span<byte> tile, int tw, int th, int originX, int originY,
        RasterScratch s)
    {
        var bpp = Format.BytesPerPixel;
        for (var ty = 0; ty < th; ty++)
        {
            int lo = s.SpanStart[ty], hi = s.SpanEnd[ty];
            // Rows with an empty span are skipped.
            if (lo >= hi) continue;
            var cov = ((ReadOnlySpan<float>)s.Coverage).Slice(ty * 128, 128);
            var row = tile.Slice(ty * 128 * bpp, tw * bpp);
            switch (_fast)
            {
                case Fast.Rgba8: PaintRgba8(row, cov, lo, hi); continue;
                case Fast.Rgb8: PaintRgb8(row, cov, lo, hi); continue;
                case Fast.Rgba8Shift:
                case Fast.Rgb8Shift:
                case Fast.Rgba8PremultipliedShift:
                    PaintShift(row, cov, lo, hi); continue;
            }
            // originY + ty is the absolute row the brush samples at.
            PaintGeneral(row, cov, lo, hi, originX, originY + ty, s);
        }
    }

    // SrcOver of the solid color over a straight Rgba8 backdrop: full effective
    // alpha replaces the pixel, and opaque and transparent backdrops take
    // shortcuts before the general straight-alpha formula.
    private void PaintRgba8(Span<byte> row, ReadOnlySpan<float> cov, int lo, int hi)
    {
        for (var x = lo; x < hi; x++)
        {
            var c = cov[x];
            // Uncovered pixels are left untouched.
            if (c <= 0f) continue;
            var a = c * _alpha;
            var px = row.Slice(x * 4, 4);
            // Coverage times alpha at 1 or more gives the color itself at full alpha.
            if (a >= 1f)
            {
                px[0] = _cr; px[1] = _cg; px[2] = _cb; px[3] = 255;
                continue;
            }
            var da = px[3];
            float oa, effective;
            // An opaque backdrop stays opaque, and the channel weight is simply a.
            if (da == 255)
            {
                oa = 255f;
                effective = a;
            }
            else if (da == 0)
            {
                // Over a transparent backdrop the color replaces the pixel, with alpha a rounded
                // to a byte: a of 0.5 gives 128.
                px[0] = _cr; px[1] = _cg; px[2] = _cb;
                px[3] = (byte)(a * 255f + 0.5f);
                continue;
            }
            else
            {
                // Straight-alpha over: the output alpha is a + da(1 - a), and the color weight is
                // a divided by that. With a of 0.5 and da of 128, denom is about 0.751, which
                // gives alpha byte 192 and moves each channel about 0.666 of the way to the color.
                var da0 = da * (1f / 255f);
                var denom = a + da0 * (1f - a);
                oa = denom * 255f;
                effective = a / denom;
            }
            // The result lies between the backdrop and the color, so adding 0.5 before the byte
            // cast rounds to nearest.
            px[0] = (byte)(px[0] + (_fr - px[0]) * effective + 0.5f);
            px[1] = (byte)(px[1] + (_fg - px[1]) * effective + 0.5f);
            px[2] = (byte)(px[2] + (_fb - px[2]) * effective + 0.5f);
            px[3] = (byte)(oa + 0.5f);
        }
    }

    // The Shift variants: coverage times source alpha as an integer, the color
    // premultiplied by it through Div255, and the format's shift kernel.
    private void PaintShift(Span<byte> row, ReadOnlySpan<float> cov, int lo, int hi)
    {
        // Rgb8Shift pixels are 3 bytes wide; both Rgba8 forms are 4.
        var bpp = _fast == Fast.Rgb8Shift ? 3 : 4;
        for (var x = lo; x < hi; x++)
        {
            var c = cov[x];
            if (c <= 0f) continue;
            // Coverage 0.5 with color alpha 255 at full opacity gives (int)(127.5 + 0.5) = 128.
            // Math.Min caps the product at 255, and a product that rounds to zero is skipped.
            var a = Math.Min(255, (int)(c * _alpha255 + 0.5f));
            if (a <= 0) continue;
            var px = row.Slice(x * bpp, bpp);
            var r = ShiftOverKernel.Div255(_cr * a);
            var g = ShiftOverKernel.Div255(_cg * a);
            var b = ShiftOverKernel.Div255(_cb * a);
            // Each format has its own kernel, and each kernel writes its result back into the same
            // pixel.
            if (_fast == Fast.Rgba8Shift)
                ShiftOverKernel.StraightPixel(px, r, g, b, a, px);
            else if (_fast == Fast.Rgb8Shift)
                ShiftOverKernel.OpaquePixel(px, r, g, b, a, px);
            else
                ShiftOverKernel.PremultipliedPixel(px, r, g, b, a, px);
        }
    }

    // The opaque-backdrop form of that formula: with no backdrop alpha, each
    // channel moves toward the color by coverage times alpha.
    private void PaintRgb8(Span<byte> row, ReadOnlySpan<float> cov, int lo, int hi)
    {
        for (var x = lo; x < hi; x++)
        {
            var c = cov[x];
            if (c <= 0f) continue;
            var a = c * _alpha;
            var px = row.Slice(x * 3, 3);
            // An effective alpha of 1 or more copies the color outright.
            if (a >= 1f)
            {
                px[0] = _cr; px[1] = _cg; px[2] = _cb;
                continue;
            }
            // Each channel moves a of the way to the color: backdrop 0, color 200 and a of 0.25
            // give byte 50.
            px[0] = (byte)(px[0] + (_fr - px[0]) * a + 0.5f);
            px[1] = (byte)(px[1] + (_fg - px[1]) * a + 0.5f);
            px[2] = (byte)(px[2] + (_fb - px[2]) * a + 0.5f);
        }
    }

    /// <summary>
    /// Splits [lo, hi) into runs. Zero-coverage pixels are skipped, fully covered runs are copied
    /// from Replace when it exists, and each other stretch of positive coverage goes to BlendRun.
    /// With coverage 0, 1, 1, 0.5, 0 and a Replace, pixels 1 and 2 are copied and pixel 3 is
    /// blended alone.
    /// </summary>
    private void PaintGeneral(Span<byte> row, ReadOnlySpan<float> cov, int lo, int hi,
        int originX, int y, RasterScratch s)
    {
        var bpp = Format.BytesPerPixel;
        var x = lo;
        while (x < hi)
        {
            if (cov[x] <= 0f) { x++; continue; }
            if (Replace is not null && cov[x] >= 1f)
            {
                var end = x;
                while (end < hi && cov[end] >= 1f) end++;
                if (bpp == 4)
                    // Four-byte pixels fill the run as one 32-bit pattern.
                    SpanCast.As<uint>(row.Slice(x * 4, (end - x) * 4))
                        .Fill(BitConverter.ToUInt32(Replace));
                else
                    for (var p = x; p < end; p++) Replace.CopyTo(row.Slice(p * bpp, bpp));
                x = end;
                continue;
            }
            var end2 = x + 1;
            // A partial run ends at zero coverage and, when Replace exists, at the next fully
            // covered pixel so the copy path can take it; without Replace, fully covered pixels
            // stay in the run.
            while (end2 < hi && cov[end2] > 0f
                   && (Replace is null || cov[end2] < 1f))
                end2++;
            BlendRun(row, cov, x, end2, originX, y, s);
            x = end2;
        }
    }

    /// <summary>
    /// Blends pixels x0 to x1 of one row. On the ordinary path decBuf is the row itself, already in
    /// storage format. On the linear-8 path decBuf is LinearBytes, which is filled by decoding.
    /// decoded records whether decBuf holds the run yet.
    /// </summary>
    private void BlendRun(Span<byte> row, ReadOnlySpan<float> cov, int x0, int x1,
        int originX, int y, RasterScratch s)
    {
        var n = x1 - x0;
        var wc = Work.ChannelCount;
        var len = n * wc;
        var bpp = Format.BytesPerPixel;
        var span = row.Slice(x0 * bpp, n * bpp);
        PixelFormat decFmt = Format;
        var decBuf = span;
        if (_lin8)
        {
            decFmt = _surface;
            decBuf = s.LinearBytes.AsSpan(0, n * _surface.BytesPerPixel);
        }
        var decoded = !_lin8;
        Span<float> brushRow = default;
        if (!Solid)
        {
            // Brush colors are straight RGBA float, four per pixel.
            brushRow = s.BrushRow.AsSpan(0, n * 4);
            if (Brush.ReadsBackdrop)
            {
                if (!decoded)
                {
                    LinearLightKernel.Decode(span, Work.ColorChannels, Format.HasAlpha,
                        SpanCast.As<float>(decBuf), n);
                    decoded = true;
                }
                // Backdrop shaders get their usual straight color, read borrowed:
                // RGBA convert and an unpremultiply, never the whole-row copy.
                var straight = s.Straight.AsSpan(0, n * 4);
                ConvertKernel.ConvertRow(decBuf, decFmt,
                    SpanCast.AsBytes<float>(straight), PixelFormat.RgbaF32, n);
                Brush.FillRow(originX + x0, y, straight, brushRow);
            }
            else
            {
                Brush.FillRow(originX + x0, y, brushRow);
            }
            // When every pixel is fully covered and every brush alpha is 1, the result is exactly
            // the brush color, so the run is written straight from brushRow.
            if (_opaqueReplace && AllOpaqueAndCovered(cov.Slice(x0, n), brushRow))
            {
                // Out == brush color in the storage format, sampling and opacity
                // included: what the general path computes, minus the decode, the
                // blend and the re-encode of the surroundings.
                if (_lin8)
                {
                    ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(brushRow),
                        PixelFormat.RgbaF32, decBuf, decFmt, n);
                    EncodeStorage(decBuf, span, n);
                }
                else if (Format == PixelFormat.Rgba8)
                    BrushKernel.RgbaF32ToRgba8(brushRow, decBuf);
                else
                    ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(brushRow),
                        PixelFormat.RgbaF32, decBuf, Format, n);
                return;
            }
        }
        if (!decoded)
            LinearLightKernel.Decode(span, Work.ColorChannels, Format.HasAlpha,
                SpanCast.As<float>(decBuf), n);
        var back = s.Back.AsSpan(0, len);
        var over = s.Over.AsSpan(0, len);
        var result = s.Result.AsSpan(0, len);
        // back holds the backdrop in premultiplied float and is also needed for the coverage mix
        // below.
        ConvertKernel.ConvertRow(decBuf, decFmt, SpanCast.AsBytes<float>(back), Work, n);

        // over holds the source: SolidWork repeated per pixel, or the brush row converted to
        // premultiplied Work.
        if (Solid)
            for (var i = 0; i < n; i++) SolidWork.CopyTo(over.Slice(i * wc, wc));
        else
            ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(brushRow), PixelFormat.RgbaF32,
                SpanCast.AsBytes<float>(over), Work, n);

        var st = Settings;
        // The blend is computed for every pixel of the run; fully covered pixels keep the result
        // unchanged.
        BlendKernel.Row(st.Blend, back, over, result, Work.ColorChannels, st.Opacity, st.Composition);

        for (var i = 0; i < n; i++)
        {
            var c = cov[x0 + i];
            // Partial coverage mixes linearly between backdrop and blend result: backdrop 0.2,
            // result 0.8 and coverage 0.25 give 0.35.
            if (c >= 1f) continue;
            var p = i * wc;
            for (var ch = 0; ch < wc; ch++)
            {
                var b = back[p + ch];
                result[p + ch] = b + (result[p + ch] - b) * c;
            }
        }

        // On the ordinary path this conversion writes into the row directly; the linear-8 path
        // then encodes its surface into storage.
        ConvertKernel.ConvertRow(SpanCast.AsBytes<float>(result), Work, decBuf, decFmt, n);
        if (_lin8) EncodeStorage(decBuf, span, n);
    }

    /// <summary>
    /// True only if every pixel has coverage of at least 1 and a brush alpha, the fourth float, of
    /// at least 1; an empty run gives true.
    /// </summary>
    private static bool AllOpaqueAndCovered(ReadOnlySpan<float> cov, ReadOnlySpan<float> rgba)
    {
        for (var i = 0; i < cov.Length; i++)
            if (cov[i] < 1f || rgba[i * 4 + 3] < 1f) return false;
        return true;
    }
}
