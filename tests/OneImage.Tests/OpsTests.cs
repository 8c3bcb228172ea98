/*
 * Checks the image operations of the OneImage library by running each one on small, known images
 * and comparing chosen pixels, channel counts or statistics with values worked out by hand. Each
 * test reloads its source image through the loading helpers, so no test changes the input of
 * another. Pixel reads go through a row-major Rgba32 copy of the whole image. The tests are
 * grouped as tone and color, filters, geometry, compositing and channels, palette, analysis, and
 * arguments that must be refused.
 */
using OneImage;
using Xunit;

public class OpsTests
{
    // grad.png: 16x12 RGB, pixel (x, y) = (16x, 20y, 100). rgba.png: 8x8 RGBA, (200, 100, 50) with alpha 32x + 3.
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "ops", name);
    private static Image Grad() => Image.Load(DataPath("grad.png"));
    private static Image Rgba() => Image.Load(DataPath("rgba.png"));
    // A 20x20 image of the single color (0, 20, 100).
    private static Image Flat() => Grad().Crop(0, 1, 1, 1).Resize(20, 20, Fit.Stretch);

    /// <summary>
    /// Copies the whole image on each call and indexes it row-major, so index y * Width + x; Grad
    /// at (3, 2) is element 35.
    /// </summary>
    private static Rgba32 At(Image image, int x, int y) => image.ToArray<Rgba32>()[y * image.Width + x];

    /// <summary>
    /// Every channel, alpha included, must be within the tolerance; the message shows both colors
    /// when the check fails.
    /// </summary>
    private static void Near(Rgba32 expected, Rgba32 actual, int tolerance = 1)
    {
        Assert.True(Math.Abs(expected.R - actual.R) <= tolerance && Math.Abs(expected.G - actual.G) <= tolerance
            && Math.Abs(expected.B - actual.B) <= tolerance && Math.Abs(expected.A - actual.A) <= tolerance,
            $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// An unweighted channel sum from 0 to 765, used only to compare brightness.
    /// </summary>
    private static int Luma(Rgba32 p) => p.R + p.G + p.B;

    // ---- tone and color ----

    [Fact]
    public void ColorMatrices_MapColors()
    {
        var source = Grad().ToArray<Rgba32>();
        Assert.Equal(source, Grad().ApplyColorMatrix(ColorMatrix.Identity).ToArray<Rgba32>());
        Assert.All(Grad().BlackWhite().ToArray<Rgba32>(), p => Assert.True(p.R == p.G && p.G == p.B));
        // Achromatopsia may round the three channels differently, so a difference of one is
        // allowed instead of the exact equality BlackWhite must meet.
        Assert.All(Grad().ColorBlindness(ColorBlindnessMode.Achromatopsia).ToArray<Rgba32>(), p => Assert.True(Math.Abs(p.R - p.G) <= 1 && Math.Abs(p.G - p.B) <= 1));
        // Tritanomaly keeps red nearly free of green: (0, 220, 100) gets a red of 0.033 x 220.
        Assert.Equal(7, At(Grad().ColorBlindness(ColorBlindnessMode.Tritanomaly), 0, 11).R, 1f);
        // Pixel (8, 6) of the gradient is (128, 120, 100).
        var sepia = At(Grad().Sepia(), 8, 6);
        Assert.True(sepia.R > sepia.G && sepia.G > sepia.B);
        Assert.NotEqual(source, Grad().Kodachrome().ToArray<Rgba32>());
        // Alpha at x = 3 is 32 * 3 + 3 = 99, and half of it is 49.5, so 50 within one.
        Assert.Equal(50, At(Rgba().Opacity(0.5f), 3, 3).A, 1f);
    }

    [Fact]
    public void Lomograph_And_Polaroid_DarkenCornersMoreThanCenter()
    {
        // Each effect is paired with its plain color matrix, so any extra darkening must come from
        // the corner falloff.
        foreach (var (effect, matrix) in new[] { (Grad().Resize(64, 64, Fit.Stretch).Lomograph(), ColorMatrix.Lomograph),
                     (Grad().Resize(64, 64, Fit.Stretch).Polaroid(), ColorMatrix.Polaroid) })
        {
            var plain = Grad().Resize(64, 64, Fit.Stretch).ApplyColorMatrix(matrix);
            // The corner loss is taken with its sign but the center change as an absolute value,
            // so the effect must darken the corner by more than it moves the center either way.
            Assert.True(Luma(At(plain, 0, 0)) - Luma(At(effect, 0, 0)) > Math.Abs(Luma(At(plain, 32, 32)) - Luma(At(effect, 32, 32))));
        }
    }

    [Fact]
    public void Grayscale_EqualizesChannels_AndCanChangeFormat()
    {
        Assert.All(Grad().Grayscale().ToArray<Rgba32>(), p => Assert.True(p.R == p.G && p.G == p.B));
        Assert.Equal(ColorModel.Gray, Grad().Grayscale(toGrayFormat: true).Format.Model);
        // Rows wider than 16 pixels take the vector path: (0, 20, 100) has Rec. 709 luma 21.5.
        Assert.All(Flat().ConvertTo(PixelFormat.Gray8).ToArray<Gray8>(), p => Assert.Equal(22, p.V));
    }

    [Theory]
    [InlineData(BrightnessContrastMode.Linear)]
    [InlineData(BrightnessContrastMode.PhotoshopLegacy)]
    [InlineData(BrightnessContrastMode.PhotoshopSmooth)]
    public void BrightnessContrast_BrightensAndStretches(BrightnessContrastMode mode)
    {
        // Pixel (8, 6) is (128, 120, 100); a brightness of 0.3 with no contrast must raise the sum
        // of its channels.
        Assert.True(Luma(At(Grad().BrightnessContrast(0.3, 0, false, mode), 8, 6)) > Luma(At(Grad(), 8, 6)));
        // More contrast pushes a dark pixel darker and a bright one brighter.
        var c = Grad().BrightnessContrast(0, 0.5, false, mode);
        // Red is 16 at x = 1 and 240 at x = 15, on either side of the middle.
        Assert.True(At(c, 1, 6).R < At(Grad(), 1, 6).R && At(c, 15, 6).R > At(Grad(), 15, 6).R);
    }

    [Fact]
    public void Exposure_Gamma_Levels_ShiftValues()
    {
        Assert.True(At(Grad().Exposure(1), 8, 6).R > At(Grad(), 8, 6).R);
        // Gamma 2 raises 64/255 to sqrt(0.251) = 0.501.
        Assert.Equal(128, At(Grad().Gamma(2), 4, 0).R, 1f);
        var levels = Grad().Levels(inBlack: 0.5);
        // Red at x = 7 is 112, below the new black point of 127.5, so it clips to 0.
        Assert.Equal(0, At(levels, 7, 0).R);
        // Red at x = 15 is 240: (240 / 255 - 0.5) / 0.5 = 0.882, which is 225.
        Assert.Equal(225, At(levels, 15, 11).R, 1f);
    }

    [Fact]
    public void Curves_FollowTheirPoints()
    {
        var inverted = Grad().Curves([new CurvePoint(0, 1), new CurvePoint(1, 0)], ColorChannel.Red);
        // Red at x = 5 is 80 and the two-point curve inverts it to 175.
        Assert.Equal(255 - 16 * 5, At(inverted, 5, 0).R, 1f);
        // The curve touches only the red channel, so green at row 3 keeps its 60.
        Assert.Equal(20 * 3, At(inverted, 5, 3).G);
        var natural = Grad().Curves([new CurvePoint(0, 0), new CurvePoint(1, 1)], ColorChannel.All, false, CurveInterpolation.Natural);
        // A natural curve through (0, 0) and (1, 1) is the identity within rounding.
        Near(At(Grad(), 9, 9), At(natural, 9, 9));
    }

    [Fact]
    public void HueSaturationLightness_Invert_Threshold_Posterize()
    {
        Assert.All(Grad().HueSaturationLightness(saturation: -1).ToArray<Rgba32>(), p => Assert.True(Math.Abs(p.R - p.G) <= 1 && Math.Abs(p.G - p.B) <= 1));
        // Pixel (3, 2) is (48, 40, 100); blue inverts to 155 and alpha stays 255.
        Assert.Equal(new Rgba32(255 - 48, 255 - 40, 155, 255), At(Grad().Invert(), 3, 2));
        Assert.All(Grad().Threshold().ToArray<Rgba32>(), p => Assert.True(p.R is 0 or 255 && p.R == p.G && p.G == p.B));
        Assert.All(Grad().Posterize(2).ToArray<Rgba32>(), p => Assert.True(p.R is 0 or 255 && p.G is 0 or 255 && p.B is 0 or 255));
        // The set allows both 127 and 128 for the middle level.
        Assert.All(Grad().Posterize(3, false, PosterizeMode.Buckets).ToArray<Rgba32>(), p => Assert.Contains((int)p.R, new[] { 0, 127, 128, 255 }));
    }

    [Fact]
    public void ChannelMixer_SwapsRedAndBlue()
    {
        // Each group of three weights gives one output channel from (R, G, B), so the first row
        // takes blue and the last takes red.
        var mixed = Grad().ChannelMixer([0, 0, 1, 0, 1, 0, 1, 0, 0]);
        // Pixel (2, 2) is (32, 40, 100), so red and blue trade places.
        Assert.Equal(new Rgba32(100, 40, 32, 255), At(mixed, 2, 2));
    }

    [Fact]
    public void AutoLevel_And_HistogramEqualization_StretchTheRange()
    {
        // Only the middle of the range: rows 3..8 hold G 60..160.
        var narrow = Grad().Crop(4, 3, 8, 6);
        // The equalization methods are run with two tiles, which on the 8x6 crop gives very small
        // regions.
        foreach (var image in new[] { narrow.AutoLevel(), narrow.HistogramEqualization(),
                     narrow.HistogramEqualization(HistogramEqualizationMethod.AdaptiveTileInterpolation, tiles: 2),
                     narrow.HistogramEqualization(HistogramEqualizationMethod.AdaptiveSlidingWindow, tiles: 2) })
        {
            var lumas = image.ToArray<Rgba32>().Select(Luma).ToArray();
            // Each output must span a wider range of channel sums than the cropped input.
            Assert.True(lumas.Max() - lumas.Min() > narrow.ToArray<Rgba32>().Select(Luma).Max() - narrow.ToArray<Rgba32>().Select(Luma).Min());
        }
    }

    [Fact]
    public void AdaptiveThreshold_GivesOnlyTheTwoColors()
    {
        var upper = new Rgba32(250, 0, 0, 255);
        var lower = new Rgba32(0, 0, 250, 255);
        // Every pixel must match one of the two colors exactly, never a blend of them.
        Assert.All(Grad().AdaptiveThreshold(upper, lower).ToArray<Rgba32>(), p => Assert.True(p == upper || p == lower));
    }

    // ---- filters ----

    public static TheoryData<string> FlatFilters => new() { "gauss", "box", "sharpen", "gsharpen", "median", "bokeh", "oil", "pixelate", "convolve" };

    /// <summary>
    /// Maps a theory name to a call; any name not listed, "convolve" among them, takes the 3x3
    /// binomial kernel.
    /// </summary>
    private static Image Filter(Image image, string name) => name switch
    {
        "gauss" => image.GaussianBlur(2),
        "box" => image.BoxBlur(3),
        "sharpen" => image.Sharpen(2),
        "gsharpen" => image.GaussianSharpen(1),
        "median" => image.Median(2),
        "bokeh" => image.BokehBlur(4),
        "oil" => image.OilPaint(),
        "pixelate" => image.Pixelate(4),
        _ => image.Convolve([1, 2, 1, 2, 4, 2, 1, 2, 1], 3, 3),
    };

    [Theory]
    [MemberData(nameof(FlatFilters))]
    public void Filters_KeepAFlatImageFlat(string name)
    {
        var result = Filter(Flat(), name);
        Assert.Equal((20, 20), (result.Width, result.Height));
        // The flat color must survive within one step, whatever the filter does at the edges.
        Assert.All(result.ToArray<Rgba32>(), p => Near(new Rgba32(0, 20, 100, 255), p));
    }

    [Theory]
    [InlineData("gauss")]
    [InlineData("box")]
    [InlineData("median")]
    [InlineData("convolve")]
    public void SymmetricFilters_KeepALinearRampInTheInterior(string name)
    {
        // Bilinear resizing without linear light keeps the gradient close to a straight ramp in
        // the sRGB values, so symmetric filters must leave its center nearly unchanged.
        var ramp = Grad().Resize(32, 24, Fit.Stretch, filter: ResamplingFilter.Bilinear, linear: false);
        var result = name switch
        {
            "gauss" => ramp.GaussianBlur(1.5, linear: false),
            "box" => ramp.BoxBlur(2, linear: false),
            "median" => ramp.Median(1),
            _ => ramp.Convolve([1, 2, 1, 2, 4, 2, 1, 2, 1], 3, 3, linear: false),
        };
        // The center (16, 12) is far from the edges, so edge handling does not reach it; two steps
        // of rounding are allowed.
        Near(At(ramp, 16, 12), At(result, 16, 12), 2);
    }

    [Fact]
    public void Convolve_KernelOverloads_Agree()
    {
        // A kernel that reads the right-hand neighbour shifts the image one pixel left.
        var shifted = Grad().Convolve(new float[,] { { 0, 0, 0 }, { 0, 0, 1 }, { 0, 0, 0 } }, linear: false);
        Assert.Equal(At(Grad(), 6, 4), At(shifted, 5, 4));
        // The flat nine-value kernel is read row by row, so it is the same kernel as the 3x3 array
        // above and the results must be equal.
        Assert.Equal(shifted.ToArray<Rgba32>(), Grad().Convolve([0, 0, 0, 0, 0, 1, 0, 0, 0], 3, 3, linear: false).ToArray<Rgba32>());
    }

    [Fact]
    public void Sobel_And_DetectEdges_FindOnlyChanges()
    {
        // A flat image has no gradient, so every edge response must be zero.
        Assert.All(Flat().Sobel().ToArray<Rgba32>(), p => Assert.Equal(0, p.R));
        Assert.All(Flat().DetectEdges().ToArray<Rgba32>(), p => Assert.Equal(0, p.R));
        // The gradient changes along both axes, so the center must give a response.
        Assert.True(At(Grad().Sobel(), 8, 6).R > 0);
        Assert.True(At(Grad().DetectEdges(EdgeDetector.Prewitt), 8, 6).R > 0);
    }

    [Fact]
    public void Pixelate_MakesUniformBlocks()
    {
        var p = Grad().Pixelate(4);
        // With blocks of 4, pixels (4, 4) and (7, 7) lie in the same block.
        Assert.Equal(At(p, 4, 4), At(p, 7, 7));
        // Pixel (3, 3) lies in the block before, whose color differs on the gradient.
        Assert.NotEqual(At(p, 3, 3), At(p, 4, 4));
    }

    [Fact]
    public void Vignette_And_Glow_ChangeCornersTowardTheColor()
    {
        var image = Grad().Resize(64, 64, Fit.Stretch);
        var vignette = image.Vignette();
        // The top-left corner can only darken if it is not already black, so a zero sum is also
        // accepted.
        Assert.True(Luma(At(vignette, 0, 0)) < Luma(At(image, 0, 0)) || Luma(At(image, 0, 0)) == 0);
        Assert.True(Luma(At(vignette, 63, 63)) < Luma(At(image, 63, 63)));
        // The glow is only required to change some pixel.
        var glow = image.Glow(new Rgba32(255, 255, 255), 16);
        Assert.NotEqual(image.ToArray<Rgba32>(), glow.ToArray<Rgba32>());
    }

    // ---- geometry ----

    [Fact]
    public void Resize_FitsAndKeepsColor()
    {
        // Resize with only a width keeps the 4:3 aspect, so 16x12 becomes 8x6.
        Assert.Equal((8, 6), (Grad().Resize(8).Width, Grad().Resize(8).Height));
        Assert.Equal((10, 10), (Grad().Resize(10, 10, Fit.Cover).Width, Grad().Resize(10, 10, Fit.Cover).Height));
        // Cover and Crop must produce the same pixels.
        Assert.Equal(Grad().Resize(10, 10, Fit.Cover).ToArray<Rgba32>(), Grad().Resize(10, 10, Fit.Crop).ToArray<Rgba32>());
        Assert.Equal(100, Grad().Resize(10, 10, Fit.Crop).ToArray<Rgba32>().Length);
        var small = Flat().Resize(7, 5, Fit.Stretch, filter: ResamplingFilter.Lanczos3);
        Assert.All(small.ToArray<Rgba32>(), p => Near(new Rgba32(0, 20, 100, 255), p));
        // The flat image is resized into a 10x10 rectangle at (5, 5) of a 30x30 red canvas.
        var into = Flat().ResizeInto(30, 30, new ImageRect(5, 5, 10, 10), background: new Rgba32(255, 0, 0, 255));
        Assert.Equal((30, 30), (into.Width, into.Height));
        // Point (10, 10) lies inside the placed rectangle, so it shows the image color and not the
        // red background.
        Near(new Rgba32(0, 20, 100, 255), At(into, 10, 10));
    }

    [Fact]
    public void Thumbnail_FromPathStreamBytesAndImage()
    {
        var bytes = File.ReadAllBytes(DataPath("grad.png"));
        // The stream starts at position 0, where the encoded file begins.
        using var stream = new MemoryStream(bytes);
        // All four overloads must give the same fitted 8x6 size.
        foreach (var thumb in new[] { Image.Thumbnail(DataPath("grad.png"), 8), Image.Thumbnail(stream, 8),
                     Image.Thumbnail(bytes, 8), Image.Thumbnail(Grad(), 8) })
            Assert.Equal((8, 6), (thumb.Width, thumb.Height));
    }

    [Fact]
    public void Crop_Pad_Flip_Orient()
    {
        Assert.Equal(At(Grad(), 5, 3), At(Grad().Crop(5, 3, 4, 4), 0, 0));
        var padded = Grad().Pad(2, 1, 3, 4, background: new Rgba32(9, 8, 7, 255));
        // The source is 16x12; 2 + 3 columns and 1 + 4 rows give 21x17.
        Assert.Equal((21, 17), (padded.Width, padded.Height));
        Assert.Equal(new Rgba32(9, 8, 7, 255), At(padded, 0, 0));
        // The first two arguments are the left and top padding, so the source origin moves to (2,
        // 1).
        Assert.Equal(At(Grad(), 0, 0), At(padded, 2, 1));
        // A horizontal flip sends column 15 to column 0 within the same row.
        Assert.Equal(At(Grad(), 15, 2), At(Grad().Flip(FlipAxis.Horizontal), 0, 2));
        Assert.Equal(At(Grad(), 3, 11), At(Grad().Flip(FlipAxis.Vertical), 3, 0));
        // Orientation 6 turns the image 90 degrees clockwise: the bottom-left pixel becomes the top-left.
        var turned = Grad().Orient(6);
        // A quarter turn swaps width and height.
        Assert.Equal((12, 16), (turned.Width, turned.Height));
        Assert.Equal(At(Grad(), 0, 11), At(turned, 0, 0));
        // The gradient file carries no orientation, so auto-orienting leaves it as it is.
        Assert.Equal(Grad().ToArray<Rgba32>(), Grad().AutoOrient().ToArray<Rgba32>());
    }

    [Fact]
    public void Rotate_And_Affine_MovePixels()
    {
        // A 90-degree rotation must match the orientation-6 quarter turn exactly.
        Assert.Equal(Grad().Orient(6).ToArray<Rgba32>(), Grad().Rotate(90).ToArray<Rgba32>());
        var rotated = Grad().Rotate(45);
        // A 45-degree turn of a 16x12 image needs a larger canvas to hold its corners.
        Assert.True(rotated.Width > 16 && rotated.Height > 12);
        // The corners outside the turned image take the background, opaque in an RGB image.
        Assert.Equal(new Rgba32(0, 0, 0, 255), At(rotated, 0, 0));
        // The identity matrix with an x offset of 2 and no expansion shifts the image two pixels
        // right; nearest sampling keeps the values exact.
        var moved = Grad().Affine(1, 0, 0, 1, 2, 0, expand: false, filter: ResamplingFilter.Nearest);
        Assert.Equal(At(Grad(), 3, 5), At(moved, 5, 5));
    }

    [Fact]
    public void Perspective_MatrixBuilderAndCorners()
    {
        // The identity matrix with nearest sampling must return the pixel exactly, hence a
        // tolerance of 0.
        Near(At(Grad(), 7, 7), At(Grad().Perspective(ProjectiveMatrix.Identity, filter: ResamplingFilter.Nearest), 7, 7), 0);
        var builder = new ProjectiveTransformBuilder().AppendTaper(TaperSide.Right, TaperCorner.Both, 0.5);
        var tapered = Grad().Perspective(builder, expand: false);
        Assert.Equal((16, 12), (tapered.Width, tapered.Height));
        // Tapering the right side at both corners pulls the top-right corner inward, so background
        // shows at (15, 0).
        Assert.Equal(new Rgba32(0, 0, 0, 255), At(tapered, 15, 0));
        // The four corners span 32x24, twice the source size.
        var quad = Grad().Perspective([(0, 0), (32, 0), (32, 24), (0, 24)]);
        Assert.Equal((32, 24), (quad.Width, quad.Height));
    }

    [Fact]
    public void Trim_And_EntropyCrop_RemoveFlatBorders()
    {
        // The gradient has no white pixel, so the white border is the only flat edge.
        var padded = Grad().Pad(5, 6, 7, 8, background: new Rgba32(255, 255, 255, 255));
        var trimmed = padded.Trim();
        // Trim must remove exactly the padding and return the 16x12 source.
        Assert.Equal((16, 12), (trimmed.Width, trimmed.Height));
        var cropped = padded.EntropyCrop();
        Assert.True(cropped.Width < padded.Width && cropped.Height < padded.Height);
    }

    // ---- compositing and channels ----

    [Fact]
    public void Composite_PlacesBlendsAndComposes()
    {
        var overlay = Grad().Crop(0, 0, 4, 4);
        // The 4x4 overlay placed at (3, 2) puts its pixel (1, 1) at (4, 3).
        Assert.Equal(At(overlay, 1, 1), At(Flat().Composite(overlay, 3, 2), 4, 3));
        // Dest composition keeps the destination, so the overlay has no effect.
        Assert.Equal(At(Flat(), 4, 3), At(Flat().Composite(overlay, 3, 2, alpha: AlphaComposition.Dest), 4, 3));
        // Multiplying by white changes nothing; Screen with black changes nothing.
        var white = Flat().Invert().Levels(outBlack: 1);
        Near(At(Grad(), 5, 5), At(Grad().Composite(white.Crop(0, 0, 16, 12), blend: BlendMode.Multiply), 5, 5));
        Near(At(Grad(), 5, 5), At(Grad().Composite(Flat().Levels(outWhite: 0).Crop(0, 0, 16, 12), blend: BlendMode.Screen), 5, 5));
        var half = Flat().Composite(white, SrcOverArithmetic.Shift, opacity: 0.5f);
        // Halfway from (0, 20, 100) to white is (127.5, 137.5, 177.5), so (128, 138, 178).
        Near(new Rgba32(128, 138, 178, 255), At(half, 0, 0), 2);
        // The positional overload at (0, 0) with opacity 0.5 must agree with the arithmetic
        // overload within one step.
        Near(At(half, 0, 0), At(Flat().Composite(white, 0, 0, 0.5f, false), 0, 0), 1);
    }

    [Fact]
    public void ApplyMask_TakesAlphaFromTheMask()
    {
        // Luminance of the gradient crop rises toward the bottom right, so the alpha taken from it
        // must too.
        var masked = Flat().AddAlpha().Crop(0, 0, 8, 8).ApplyMask(Grad().Crop(0, 0, 8, 8), MaskChannel.Luminance);
        Assert.True(At(masked, 7, 7).A > At(masked, 0, 0).A);
        var byAlpha = Flat().AddAlpha().Crop(0, 0, 8, 8).ApplyMask(Rgba());
        // Without a channel argument alpha is taken from the mask's alpha: 32 * 0 + 3 = 3 in
        // column 0.
        Assert.Equal(3, At(byAlpha, 0, 0).A, 1f);
        // Column 7 gives 32 * 7 + 3 = 227.
        Assert.Equal(227, At(byAlpha, 7, 0).A, 1f);
    }

    [Fact]
    public void SplitAndCombineChannels_RoundTrip()
    {
        var parts = Grad().SplitChannels();
        // An RGB image splits into three single-channel planes, green at index 1.
        Assert.Equal(3, parts.Length);
        // The Gray8 plane is also 16 wide, so (4, 5) is element 5 * 16 + 4 = 84.
        Assert.Equal(At(Grad(), 4, 5).G, parts[1].ToArray<Gray8>()[5 * 16 + 4].V);
        Assert.Equal(Grad().ToArray<Rgba32>(), Image.CombineChannels(parts).ToArray<Rgba32>());
    }

    [Fact]
    public void Alpha_AddRemoveFlatten()
    {
        // Alpha 0.5 is 127.5, so 128 within one step.
        Assert.Equal(128, At(Grad().AddAlpha(0.5), 0, 0).A, 1f);
        Assert.False(Rgba().RemoveAlpha().Format.HasAlpha);
        // Flattening (200, 100, 50) at alpha 3 over white is nearly white.
        Near(new Rgba32(255, 253, 252, 255), At(Rgba().Flatten(new Rgba32(255, 255, 255, 255)), 0, 0), 2);
        // At alpha 227 the color stays near (200, 100, 50), but the white shows through, hence the
        // wide tolerance.
        Near(new Rgba32(200, 100, 50, 255), At(Rgba().Flatten(new Rgba32(255, 255, 255, 255)), 7, 7), 25);
    }

    [Fact]
    public void Fill_And_Clear_CoverTheImage()
    {
        // Filling white at half strength gives the same (128, 138, 178) as compositing white at
        // half opacity.
        Near(new Rgba32(128, 138, 178, 255), At(Flat().Fill(new Rgba32(255, 255, 255, 255), 0.5f), 3, 3), 2);
        // Multiplying by white leaves the flat color unchanged.
        Near(new Rgba32(0, 20, 100, 255), At(Flat().Fill(new Rgba32(255, 255, 255, 255), blend: BlendMode.Multiply), 3, 3));
        // Clear replaces every pixel with the given color, alpha included.
        Assert.All(Rgba().Clear(new Rgba32(1, 2, 3, 4)).ToArray<Rgba32>(), p => Assert.Equal(new Rgba32(1, 2, 3, 4), p));
    }

    // ---- palette ----

    [Theory]
    [InlineData(Quantizer.Wu)]
    [InlineData(Quantizer.Octree)]
    public void Quantize_LimitsTheColorCount(Quantizer quantizer)
    {
        var colors = Grad().Quantize(4, quantizer: quantizer).ToArray<Rgba32>().Distinct().Count();
        // At least two colors must remain, and no more than the four asked for.
        Assert.InRange(colors, 2, 4);
        // The positional second argument is the dither method; error diffusion must still use at
        // most 8 colors.
        Assert.True(Grad().Quantize(8, OneImage.Dither.FloydSteinberg).ToArray<Rgba32>().Distinct().Count() <= 8);
    }

    [Theory]
    [InlineData(OneImage.Dither.FloydSteinberg)]
    [InlineData(OneImage.Dither.Bayer4x4)]
    [InlineData(OneImage.Dither.None)]
    public void Dither_UsesOnlyThePalette(Dither dither)
    {
        Rgba32[] palette = [new(255, 0, 0, 255), new(0, 0, 255, 255), new(0, 255, 0, 255)];
        // Every output pixel must be one of the three palette entries, whatever the dither method.
        Assert.All(Grad().Dither(palette, dither).ToArray<Rgba32>(), p => Assert.Contains(p, palette));
        var binary = Grad().BinaryDither().ToArray<Rgba32>();
        Assert.All(binary, p => Assert.True(p == new Rgba32(0, 0, 0, 255) || p == new Rgba32(255, 255, 255, 255)));
        // Both black and white must appear on the gradient.
        Assert.Equal(2, binary.Distinct().Count());
    }

    // ---- analysis ----

    [Fact]
    public void Histogram_And_Statistics_CountEveryPixel()
    {
        var histogram = Grad().Histogram();
        // 16 * 12 = 192 pixels.
        Assert.Equal(192, histogram.PixelCount);
        // Red 48 appears only in column 3, once per row, so 12 times.
        Assert.Equal(12, histogram[0, 16 * 3]);
        // Blue is 100 everywhere, so all 192 pixels fall in one bin.
        Assert.Equal(192, histogram[2, 100]);
        var stats = Grad().Statistics();
        // Red runs 0, 16, ... 240 over the columns, with mean 16 * 7.5 = 120.
        Assert.Equal(120, stats.Channels[0].Mean, 3);
        // Green runs 0, 20, ... 220 over the rows, with mean 20 * 5.5 = 110.
        Assert.Equal(110, stats.Channels[1].Mean, 3);
        Assert.Equal((0, 240), (stats.Channels[0].Min, stats.Channels[0].Max));
    }

    // ---- refused arguments ----

    public static TheoryData<Func<Image, Image>> Refused => new()
    {
        i => i.GaussianBlur(-1),
        i => i.BoxBlur(0),
        i => i.Median(0),
        i => i.Vignette(radiusX: -1),
        i => i.Composite(i, opacity: 1.5f),
        i => i.Composite(i, blend: (BlendMode)99),
        i => i.Flip((FlipAxis)7),
        i => i.Quantize(1),
        i => i.Dither([new Rgba32(0, 0, 0, 255)], (Dither)99),
        i => i.Levels(inBlack: 0.6, inWhite: 0.4),
        i => i.Pixelate(0),
        i => i.Rotate(double.NaN),
        i => i.Resize(8, filter: (ResamplingFilter)99),
        i => i.HistogramEqualization((HistogramEqualizationMethod)9),
        i => i.BokehBlur(gamma: 0),
        i => i.Opacity(2),
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void RefusedArguments_Throw(Func<Image, Image> op)
    {
        // Reading the pixels lies inside the checked call, so a check made only when pixels are
        // produced is caught as well; ThrowsAny also accepts derived types such as
        // ArgumentOutOfRangeException.
        Assert.ThrowsAny<ArgumentException>(() => op(Grad()).ToArray<Rgba32>());
    }

    [Fact]
    public void Composite_RefusesATransparentCompositionWithoutAlpha()
    {
        // The gradient has no alpha channel, so a composition that needs transparency must fail
        // with the library's own exception.
        Assert.Throws<ImageOperationException>(() => Grad().Composite(Grad(), alpha: AlphaComposition.Clear));
    }
}
