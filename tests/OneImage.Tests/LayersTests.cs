/*
 * Tests for layered documents: a Document builds pixel, fill, adjustment and group layers under
 * Root, and Snapshot().Render() flattens them into an Image. Each test sets layer properties
 * (visibility, opacity, blend mode, clipping, masks, styles) and then checks single pixels read
 * back through At. At copies the whole image on every call and indexes it in row-major order. A
 * layer may join only a tree of the document that created it, and only while it has no parent.
 */
using OneImage;
using OneImage.Drawing;
using OneImage.Layers;
using Xunit;

namespace OneImage.Tests;

public class LayersTests
{
    private static readonly Rgba32 Red = new(255, 0, 0, 255);
    private static readonly Rgba32 Blue = new(0, 0, 255, 255);

    private static Rgba32 At(Image image, int x, int y) => image.ToArray<Rgba32>()[y * image.Width + x];

    /// <summary>
    /// The 16x16 blue square sits at (8, 8), so it covers pixels 8 to 23 on both axes. Point (10,
    /// 10) is blue while the square is visible and red from the back layer when it is not. The
    /// square goes out to the caller so tests can edit it after building.
    /// </summary>
    private static Document RedDocumentWithBlueSquare(out PixelLayer square)
    {
        var doc = new Document(64, 64, PixelFormat.Rgba8);
        var back = doc.Root.Add(doc.CreatePixelLayer("back"));
        back.Pixels.Clear(Red);
        var canvas = new Canvas(16, 16, PixelFormat.Rgba8);
        canvas.Clear(Blue);
        square = doc.Root.Add(doc.CreatePixelLayer(canvas, 8, 8, "square"));
        return doc;
    }

    [Fact]
    public void PixelLayersRenderAndALaterEditShowsOnlyInTheNextSnapshot()
    {
        // The first snapshot is taken before Visible changes and still renders blue at (10, 10).
        // So a snapshot keeps the layer state from when it was taken, not from when it is
        // rendered.
        using var doc = RedDocumentWithBlueSquare(out var square);
        var first = doc.Snapshot();
        square.Visible = false;
        var second = doc.Snapshot();

        Assert.Equal(Red, At(first.Render(), 0, 0));
        Assert.Equal(Blue, At(first.Render(), 10, 10));
        Assert.Equal(Red, At(second.Render(), 10, 10));

        // A unique temp name keeps parallel runs apart, and the PNG round trip shows the rendered
        // pixels survive saving.
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "layers-" + Guid.NewGuid() + ".png");
        first.Render().Save(path);
        Assert.Equal(Blue, At(Image.Load(path), 10, 10));
        File.Delete(path);
    }

    [Fact]
    public void FillLayerUnderAnAdjustmentLayerIsAdjusted()
    {
        using var doc = new Document(32, 32, PixelFormat.Rgba8);
        doc.Root.Add(doc.CreateFillLayer(Brush.Solid(new Rgba32(0, 255, 0, 255))));
        // Inverting opaque green (0, 255, 0) gives (255, 0, 255), and alpha stays 255.
        doc.Root.Add(doc.CreateAdjustmentLayer(new Adjustment("invert", img => img.Invert())));

        Assert.Equal(new Rgba32(255, 0, 255, 255), At(doc.Snapshot().Render(), 5, 5));
    }

    [Fact]
    public void OpacityFillOpacityAndBlendModeWeightTheLayer()
    {
        // Opacity and fill opacity multiply to a weight of 0.25. Blue over red then gives R ≈ 255
        // × 0.75 = 191 and B ≈ 255 × 0.25 = 64, and the ranges allow for rounding.
        using var doc = RedDocumentWithBlueSquare(out var square);
        square.Opacity = 0.5f;
        square.FillOpacity = 0.5f;
        var quarter = At(doc.Snapshot().Render(), 10, 10);
        Assert.InRange(quarter.R, 185, 195);
        Assert.InRange(quarter.B, 60, 68);

        square.Opacity = 1;
        square.FillOpacity = 1;
        // Multiplying red (255, 0, 0) by blue (0, 0, 255) channel by channel gives 0 in every
        // channel, so the result is opaque black.
        square.BlendMode = BlendMode.Multiply;
        Assert.Equal(new Rgba32(0, 0, 0, 255), At(doc.Snapshot().Render(), 10, 10));
    }

    [Fact]
    public void ClippedLayerShowsOnlyInsideTheLayerBelow()
    {
        // Clipping limits the red top layer to the 16x16 blue layer beneath it. At (40, 40)
        // nothing lies below, so the pixel is fully transparent.
        var doc = new Document(64, 64, PixelFormat.Rgba8);
        var canvas = new Canvas(16, 16, PixelFormat.Rgba8);
        canvas.Clear(Blue);
        doc.Root.Add(doc.CreatePixelLayer(canvas, 8, 8));
        var top = doc.Root.Add(doc.CreatePixelLayer());
        top.Pixels.Clear(Red);
        top.ClipToBelow = true;

        var image = doc.Snapshot().Render();
        Assert.Equal(Red, At(image, 10, 10));
        Assert.Equal(0, At(image, 40, 40).A);
        doc.Dispose();
    }

    [Fact]
    public void MaskHidesTheLayerUntilEditedOrRemoved()
    {
        using var doc = RedDocumentWithBlueSquare(out var square);
        // A new mask leaves the layer fully shown. Clearing it to black hides the square so the
        // red back layer shows through, and removing the mask brings the square back.
        var mask = square.AddMask();
        Assert.Equal(Blue, At(doc.Snapshot().Render(), 10, 10));

        mask.Pixels.Clear(new Rgba32(0, 0, 0, 255));
        Assert.Equal(Red, At(doc.Snapshot().Render(), 10, 10));

        square.RemoveMask();
        Assert.Null(square.Mask);
        Assert.Equal(Blue, At(doc.Snapshot().Render(), 10, 10));
    }

    [Fact]
    public void GroupRendersItsChildrenUnderItsOwnVisibility()
    {
        // With pass-through off the child renders inside the group. Hiding the group hides the
        // child too, and since no other layer exists the pixel becomes transparent.
        using var doc = new Document(32, 32, PixelFormat.Rgba8);
        var group = doc.Root.Add(doc.CreateGroup("g"));
        group.Add(doc.CreatePixelLayer()).Pixels.Clear(Blue);
        group.PassThrough = false;
        Assert.Equal(Blue, At(doc.Snapshot().Render(), 3, 3));

        group.Visible = false;
        Assert.Equal(0, At(doc.Snapshot().Render(), 3, 3).A);
    }

    /// <summary>
    /// Supplies one instance of each of the ten effect types. The pattern is 2x1 with four bytes
    /// per pixel.
    /// </summary>
    public static TheoryData<LayerEffect> Effects()
    {
        var gradient = new EffectGradientFill(new EffectGradient(
            [new GradientColorStop(0, 0.5f, new RgbaFloat(1, 1, 0, 1)), new GradientColorStop(1, 0.5f, new RgbaFloat(0, 1, 1, 1))],
            [new GradientOpacityStop(0, 0.5f, 1), new GradientOpacityStop(1, 0.5f, 1)]));
        var pattern = new EffectPatternFill(new EffectPattern(2, 1, new byte[] { 255, 255, 255, 255, 0, 255, 0, 255 }));
        return new TheoryData<LayerEffect>
        {
            new DropShadowEffect { Opacity = 1 },
            new InnerShadowEffect { Opacity = 1 },
            new OuterGlowEffect { Opacity = 1 },
            new InnerGlowEffect { Opacity = 1 },
            new StrokeEffect { Color = Red },
            new ColorOverlayEffect { Color = Red },
            new GradientOverlayEffect { Fill = gradient },
            new PatternOverlayEffect { Fill = pattern },
            new SatinEffect { Opacity = 1, Blend = BlendMode.Normal, Color = Red },
            new BevelEmbossEffect(),
        };
    }

    /// <summary>
    /// The 24x24 layer at (20, 20) leaves room around it for outside effects. Each effect must
    /// change at least one pixel compared with the unstyled render.
    /// </summary>
    [Theory]
    [MemberData(nameof(Effects))]
    public void EachEffectShowsInTheRender(LayerEffect effect)
    {
        using var doc = new Document(64, 64, PixelFormat.Rgba8);
        var canvas = new Canvas(24, 24, PixelFormat.Rgba8);
        canvas.Clear(new Rgba32(0, 0, 200, 255));
        var layer = doc.Root.Add(doc.CreatePixelLayer(canvas, 20, 20));
        var plain = doc.Snapshot().Render().ToArray<Rgba32>();

        layer.Style = new LayerStyle([effect]);
        var styled = doc.Snapshot().Render().ToArray<Rgba32>();

        Assert.NotEqual(plain, styled);
    }

    /// <summary>
    /// The square covers pixels 22 to 41. A 3-pixel outside stroke reaches 19 to 21, so (20, 30) is
    /// red while (22, 30) stays navy. A styled group must match the styled bare layer in both
    /// pass-through settings.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StyleOnAGroupTakesTheShapeOfItsChildren(bool passThrough)
    {
        var navy = new Rgba32(0, 0, 128, 255);
        Rgba32[] Render(bool grouped, LayerEffect effect)
        {
            using var doc = new Document(64, 64, PixelFormat.Rgba8);
            var canvas = new Canvas(20, 20, PixelFormat.Rgba8);
            canvas.Clear(navy);
            var square = doc.CreatePixelLayer(canvas, 22, 22);
            Layer styled = square;
            if (grouped)
            {
                var group = doc.Root.Add(doc.CreateGroup());
                group.PassThrough = passThrough;
                group.Add(square);
                styled = group;
            }
            else doc.Root.Add(square);
            styled.Style = new LayerStyle([effect]);
            return doc.Snapshot().Render().ToArray<Rgba32>();
        }

        var stroke = new StrokeEffect { Color = Red, Size = 3, Position = StrokePosition.Outside };
        var ringed = Render(true, stroke);
        Assert.Equal(Render(false, stroke), ringed);
        Assert.Equal(Red, ringed[30 * 64 + 20]);
        Assert.Equal(navy, ringed[30 * 64 + 22]);

        // The overlay takes the children's shape: (30, 30) inside turns red and (20, 30) outside
        // stays transparent.
        var overlaid = Render(true, new ColorOverlayEffect { Color = Red });
        Assert.Equal(Red, overlaid[30 * 64 + 30]);
        Assert.Equal(0, overlaid[30 * 64 + 20].A);
    }

    /// <summary>
    /// The 2x2 pattern tiles from the layer corner at (31, 30), not from the canvas origin.
    /// Anchored at the origin, (31, 30) would fall on pattern column 31 mod 2 = 1 instead of the
    /// first pixel.
    /// </summary>
    [Fact]
    public void LinkedPatternStartsAtTheLayerCorner()
    {
        using var doc = new Document(64, 64, PixelFormat.Rgba8);
        var canvas = new Canvas(8, 8, PixelFormat.Rgba8);
        canvas.Clear(Blue);
        var layer = doc.Root.Add(doc.CreatePixelLayer(canvas, 31, 30));
        var pattern = new EffectPattern(2, 2, new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 0, 255 });
        layer.Style = new LayerStyle([new PatternOverlayEffect { Fill = new EffectPatternFill(pattern) }]);

        var image = doc.Snapshot().Render();
        Assert.Equal(Red, At(image, 31, 30));
        Assert.Equal(new Rgba32(0, 255, 0, 255), At(image, 32, 30));
        Assert.Equal(Blue, At(image, 31, 31));
    }

    [Fact]
    public void DescribeListsTheLayerTree()
    {
        using var doc = new Document(16, 16, PixelFormat.Rgba8);
        var group = doc.Root.Add(doc.CreateGroup("g"));
        group.Add(doc.CreateFillLayer(Brush.Solid(Red), "fill"));

        // The root reports itself as a group, and the fill layer sits two levels down with its
        // name given as a "name" parameter.
        var d = doc.Root.Describe();
        Assert.Equal("group", d.Kind);
        Assert.Equal("fill", d.Children[0].Children[0].Kind);
        Assert.Contains(new OpParameter("name", "fill"), d.Children[0].Children[0].Parameters);
    }

    [Fact]
    public void ForeignOrParentedLayersAreRefused()
    {
        using var doc = new Document(16, 16, PixelFormat.Rgba8);
        using var other = new Document(16, 16, PixelFormat.Rgba8);
        var layer = doc.Root.Add(doc.CreatePixelLayer());

        // The group is created by other and added successfully; only adding doc's layer into it
        // throws. The second call throws because the layer already has Root as its parent.
        Assert.Throws<ArgumentException>(() => other.Root.Add(other.CreateGroup()).Add(doc.CreatePixelLayer()));
        Assert.Throws<ArgumentException>(() => doc.Root.Add(doc.CreateGroup()).Add(layer));
    }
}
