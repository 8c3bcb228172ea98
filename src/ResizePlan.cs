/*
 * Turns a source size and a requested width, height, fit mode and upscale flag into three sizes:
 * the size to resample to, the crop taken from that, and the canvas it is padded onto. Compute
 * first rewrites the request, filling in a missing dimension from the source aspect ratio. Each
 * fit branch then compares aspect ratios by cross-multiplying in long arithmetic. Check rejects
 * sizes too large for an int, and Place gives an inner rectangle's offset inside an outer one for
 * an anchor.
 */
namespace OneImage;

/// <summary>
/// A resolved resize: the resample target, the crop applied afterwards, and the size the image is
/// padded up to.
/// </summary>
internal readonly record struct ResizePlan(int ResampleWidth, int ResampleHeight,
    int CropWidth, int CropHeight, int PadWidth, int PadHeight)
{
    public bool NeedsCrop => CropWidth != ResampleWidth || CropHeight != ResampleHeight;
    public bool NeedsPad => PadWidth != CropWidth || PadHeight != CropHeight;

    public static ResizePlan Compute(int sw, int sh, int? width, int? height, Fit fit, bool upscale)
    {
        if (width == null && height == null) throw new ArgumentException("Give a width, a height or both.");
        if (width is <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be positive.");
        if (height is <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Height must be positive.");
        if (!Enum.IsDefined(fit)) throw new ArgumentOutOfRangeException(nameof(fit));

        long w, h, resampleW, resampleH;
        // Taken before BoxPad is rewritten and before a missing size turns other fits into
        // Stretch.
        bool aspectFilled = fit is Fit.Cover or Fit.Crop;

        // BoxPad is just Pad inside an implicit box.
        if (fit == Fit.BoxPad) (fit, upscale) = (Fit.Pad, false);

        // Without both sizes only the aspect-filling fits keep their fit; the others stretch.
        if (!aspectFilled && (width == null || height == null)) fit = Fit.Stretch;

        // With a missing size the image keeps its aspect ratio when scaled to the size given.
        if (fit == Fit.Stretch || width == null || height == null)
        {
            // Example: 800x600 with only width 400 gives h = Scale(600, 400, 800) = 480800 / 1600
            // = 300.
            w = width ?? Scale(sw, height!.Value, sh);
            h = height ?? Scale(sh, width!.Value, sw);
        }
        else
        {
            w = width.Value;
            h = height.Value;
        }

        switch (fit)
        {
            case Fit.Stretch:
                // Without upscaling, each axis is clamped to the source on its own, so the aspect
                // ratio may change.
                resampleW = upscale ? w : Math.Min(w, sw);
                resampleH = upscale ? h : Math.Min(h, sh);
                return Check(resampleW, resampleH, resampleW, resampleH, resampleW, resampleH);

            case Fit.Min:
                // The size stays unchanged when the box exceeds the source on either axis;
                // otherwise the image is scaled to cover the box. Example: 800x600 into 300x300
                // gives 400x300.
                if (w > sw || h > sh) return Check(sw, sh, sw, sh, sw, sh);
                resampleW = w * sh < h * sw ? Scale(sw, h, sh) : w;
                resampleH = w * sh < h * sw ? h : Scale(sh, w, sw);
                return Check(resampleW, resampleH, resampleW, resampleH, resampleW, resampleH);

            case Fit.Cover:
            case Fit.Crop:
            {
                // When w*sh >= h*sw the box is relatively wider, so the width is matched and the
                // height overflows. Example: 800x600 into 300x300 resamples to 400x300 and crops
                // to 300x300.
                resampleW = w * sh >= h * sw ? w : Scale(sw, h, sh);
                resampleH = w * sh >= h * sw ? Scale(sh, w, sw) : h;
                // Without upscaling, a matched side larger than the source falls back to the
                // source size, and the crop becomes the smaller of box and image.
                if (!upscale && (w * sh >= h * sw ? w : h) > (w * sh >= h * sw ? sw : sh))
                    (resampleW, resampleH) = (sw, sh);
                return Check(resampleW, resampleH, Math.Min(w, resampleW), Math.Min(h, resampleH), Math.Min(w, resampleW), Math.Min(h, resampleH));
            }

            default: // Max, Pad
            {
                // The size the image fits into at most: the requested size unless upscaling is off.
                resampleW = w * sh <= h * sw ? w : Math.Min(w, Scale(sw, h, sh));
                resampleH = w * sh <= h * sw ? Math.Min(h, Scale(sh, w, sw)) : h;
                if (!upscale && (w * sh <= h * sw ? w : h) > (w * sh <= h * sw ? sw : sh))
                    (resampleW, resampleH) = (sw, sh);
                return fit == Fit.Pad
                    ? Check(resampleW, resampleH, resampleW, resampleH, w, h)
                    : Check(resampleW, resampleH, resampleW, resampleH, resampleW, resampleH);
            }
        }
    }

    public static (int X, int Y) Place(Anchor anchor, int outerW, int outerH, int innerW, int innerH)
    {
        var (ax, ay) = anchor switch
        {
            Anchor.TopLeft => (0, 0),
            Anchor.Top => (1, 0),
            Anchor.TopRight => (2, 0),
            Anchor.Left => (0, 1),
            Anchor.Right => (2, 1),
            Anchor.BottomLeft => (0, 2),
            Anchor.Bottom => (1, 2),
            Anchor.BottomRight => (2, 2),
            _ => (1, 1),
        };
        // ax and ay of 0, 1 or 2 give none, half or all of the slack. Half rounds toward zero, so
        // a slack of 75 centers at 37, and unlisted anchors center.
        return ((outerW - innerW) * ax / 2, (outerH - innerH) * ay / 2);
    }

    /// <summary>Round <c>size * numerator / denominator</c>, never below 1.</summary>
    private static long Scale(long size, long numerator, long denominator) =>
        Math.Max(1L, (size * numerator * 2 + denominator) / (2 * denominator));

    private static ResizePlan Check(long rw, long rh, long cw, long ch, long pw, long ph)
    {
        // Crop sizes need no test, since no branch makes them larger than the resample size.
        if (Math.Max(Math.Max(rw, rh), Math.Max(pw, ph)) > int.MaxValue)
            throw new ImageLimitException("Resize target is too large.");
        return new ResizePlan((int)rw, (int)rh, (int)cw, (int)ch, (int)pw, (int)ph);
    }
}
