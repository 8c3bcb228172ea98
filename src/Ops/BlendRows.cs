/*
 * The generic row routines behind BlendKernel.Row. Both read premultiplied float pixels of
 * colors + 1 values (the colors, then alpha), scale the overlay by the opacity and apply the
 * reference compositing formula: the source color is first mixed with its blend against the
 * backdrop, Cs' = (1 − αb)·Cs + αb·B(Cb, Cs), and the two are then weighted by the composition's
 * Porter-Duff factors Fa = Back + Over·αb and Fb = AlphaBack + AlphaOver·αs. Blend modes see
 * unpremultiplied colors. Each pixel is read before it is written, so destination may be backdrop.
 */
namespace OneImage.Kernels;

internal static partial class BlendKernel
{
    private static void SeparableRow<TBlend>(ReadOnlySpan<float> backdrop, ReadOnlySpan<float> overlay,
        Span<float> destination, int colors, float opacity,
        (float Back, float Over, float AlphaBack, float AlphaOver) factors) where TBlend : ISeparableBlend
    {
        int stride = colors + 1;
        int pixels = Math.Min(backdrop.Length, Math.Min(overlay.Length, destination.Length)) / stride;
        Span<float> blended = stackalloc float[stride];
        for (int p = 0; p < pixels; p++)
        {
            int o = p * stride;
            float ab = backdrop[o + colors], asrc = overlay[o + colors] * opacity;
            float fa = factors.Back + factors.Over * ab, fb = factors.AlphaBack + factors.AlphaOver * asrc;
            for (int c = 0; c < colors; c++)
            {
                float cb = backdrop[o + c], cs = overlay[o + c] * opacity;
                // Normal needs no unpremultiplying: αs·αb·Cs is αb·cs.
                float mixed = TBlend.IsNormal
                    ? cs
                    : (1 - ab) * cs + asrc * ab * TBlend.Blend(Unpremultiply(cb, ab), Unpremultiply(cs, asrc));
                blended[c] = fa * mixed + fb * cb;
            }
            blended[colors] = asrc * fa + ab * fb;
            blended.CopyTo(destination.Slice(o, stride));
        }
    }

    private static void NonSeparableRow<TBlend>(ReadOnlySpan<float> backdrop, ReadOnlySpan<float> overlay,
        Span<float> destination, int colors, float opacity,
        (float Back, float Over, float AlphaBack, float AlphaOver) factors) where TBlend : INonSeparableBlend
    {
        int stride = colors + 1;
        int pixels = Math.Min(backdrop.Length, Math.Min(overlay.Length, destination.Length)) / stride;
        for (int p = 0; p < pixels; p++)
        {
            int o = p * stride;
            float ab = backdrop[o + colors], asrc = overlay[o + colors] * opacity;
            float fa = factors.Back + factors.Over * ab, fb = factors.AlphaBack + factors.AlphaOver * asrc;
            // A gray pixel is blended as the RGB triple of its one value.
            int g = colors >= 3 ? 1 : 0, b = colors >= 3 ? 2 : 0;
            float br = backdrop[o], bg = backdrop[o + g], bb = backdrop[o + b];
            float sr = overlay[o] * opacity, sg = overlay[o + g] * opacity, sb = overlay[o + b] * opacity;
            TBlend.Blend(Unpremultiply(br, ab), Unpremultiply(bg, ab), Unpremultiply(bb, ab),
                Unpremultiply(sr, asrc), Unpremultiply(sg, asrc), Unpremultiply(sb, asrc),
                out var r, out var gg, out var bl);
            float both = asrc * ab;
            float outR = fa * ((1 - ab) * sr + both * r) + fb * br;
            float outG = fa * ((1 - ab) * sg + both * gg) + fb * bg;
            float outB = fa * ((1 - ab) * sb + both * bl) + fb * bb;
            // Channels past the third (none for RGB and gray) are composited as Normal.
            for (int c = 3; c < colors; c++)
                destination[o + c] = fa * overlay[o + c] * opacity + fb * backdrop[o + c];
            destination[o] = outR;
            if (colors >= 3) { destination[o + 1] = outG; destination[o + 2] = outB; }
            destination[o + colors] = asrc * fa + ab * fb;
        }
    }

    private static float Unpremultiply(float value, float alpha) => alpha > 0 ? value / alpha : 0;
}
