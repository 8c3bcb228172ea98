/*
 * Tests for path filling, stroking, clipping, path booleans and brushes. Each test draws on an
 * opaque white RGBA image from Blank and reads single pixels with At, so a green value of 0 means
 * red paint and 255 means untouched white. Area measures a path's outline after flattening it,
 * which lets the boolean and offset results be checked as numbers.
 */
using System.Numerics;
using OneImage;
using OneImage.Drawing;
using Xunit;
using Path = OneImage.Drawing.Path;

public class DrawingTests
{
    private static readonly Rgba32 White = new(255, 255, 255, 255);
    private static readonly Rgba32 Red = new(255, 0, 0, 255);

    private static Image Blank(int w, int h)
    {
        // The canvas is disposed when Blank returns, and the snapshot it returns stays usable
        // afterwards.
        using var c = new Canvas(w, h, PixelFormat.Rgba8);
        var px = new Rgba32[w * h];
        Array.Fill(px, White);
        c.CopyFrom<Rgba32>(px, new ImageRect(0, 0, w, h));
        return c.Snapshot();
    }

    /// <summary>
    /// Converts the whole image on each call and indexes it in row-major order.
    /// </summary>
    private static Rgba32 At(Image img, int x, int y) => img.ToArray<Rgba32>()[y * img.Width + x];

    /// <summary>
    /// Shoelace formula over each flattened contour, summed across contours; taking the absolute
    /// value removes the sign set by the winding direction.
    /// </summary>
    private static double Area(Path p)
    {
        double a = 0;
        foreach (var c in p.Flatten(0.05f))
            for (int i = 0; i < c.Points.Length; i++)
            {
                var u = c.Points[i];
                // The modulo wraps the last point back to the first, which closes the contour.
                var v = c.Points[(i + 1) % c.Points.Length];
                a += u.X * v.Y - v.X * u.Y;
            }
        return Math.Abs(a / 2);
    }

    // A pentagram: its center is wound twice, so only the nonzero rule fills it.
    private static Path Star()
    {
        var pts = new Vector2[5];
        for (int i = 0; i < 5; i++)
        {
            // The vertices step 144° apart around a circle of radius 18 centred at (20, 20),
            // starting at the top, so consecutive points skip one point of the star.
            var t = -Math.PI / 2 + i * 4 * Math.PI / 5;
            pts[i] = new Vector2(20 + 18 * (float)Math.Cos(t), 20 + 18 * (float)Math.Sin(t));
        }
        return Path.Polygon(pts);
    }

    [Theory]
    [InlineData(IntersectionRule.NonZero, 0)]
    [InlineData(IntersectionRule.EvenOdd, 255)]
    public void Fill_RuleDecidesTheDoublyWoundCenter(IntersectionRule rule, byte green)
    {
        var img = Blank(40, 40).Fill(Red, Star(), rule: rule);
        // (20, 21) lies in the central pentagon: NonZero paints it red, while EvenOdd leaves it
        // white.
        Assert.Equal(green, At(img, 20, 21).G);
        Assert.Equal(0, At(img, 20, 6).G);     // inside a point of the star
        Assert.Equal(255, At(img, 1, 38).G);   // outside
    }

    [Fact]
    public void Fill_AntialiasedEdgeIsPartialAndAliasedEdgeIsNot()
    {
        // The rectangle spans x from 2.5 to 7.5, so pixel column 2 is half covered; half-strength
        // red over white gives green near 127.
        var rect = Path.Rectangle(2.5f, 0, 5, 8);
        Assert.InRange(At(Blank(8, 8).Fill(Red, rect), 2, 4).G, (byte)120, (byte)135);
        Assert.Contains(At(Blank(8, 8).Fill(Red, rect, antialias: false), 2, 4).G, new byte[] { 0, 255 });
        // Pixel (4, 4) is fully covered, so Shift arithmetic must still give exact red.
        Assert.Equal(Red, At(Blank(8, 8).Fill(Red, rect, SrcOverArithmetic.Shift), 4, 4));
    }

    [Fact]
    public void Fill_WithClipPathPaintsOnlyTheOverlap()
    {
        var img = Blank(20, 20).Fill(Brush.Solid(Red), Path.Rectangle(0, 0, 20, 20), clip: Path.Rectangle(0, 0, 10, 20));
        Assert.Equal(Red, At(img, 5, 5));
        Assert.Equal(White, At(img, 15, 5));
    }

    [Fact]
    public void Draw_LineCoversItsWidthOnly()
    {
        // A width of 4 centred on y = 10 covers y from 8 to 12; the line starts at x = 2, so
        // column 0 lies before it.
        var img = Blank(20, 20).DrawLine(Pen.Solid(Red, 4), new Vector2(2, 10), new Vector2(18, 10));
        Assert.Equal(Red, At(img, 10, 9));
        Assert.Equal(Red, At(img, 10, 11));
        Assert.Equal(White, At(img, 10, 14));
        Assert.Equal(White, At(img, 0, 10));   // butt cap stops at the end
    }

    [Theory]
    [InlineData(StrokeCap.Butt, 255)]
    [InlineData(StrokeCap.Square, 0)]
    [InlineData(StrokeCap.Round, 0)]
    public void Draw_CapsReachPastTheEnd(StrokeCap cap, byte green)
    {
        var pen = new Pen(Brush.Solid(Red), 6, cap: cap);
        var img = Blank(30, 20).DrawLine(pen, new Vector2(10, 10), new Vector2(20, 10));
        // The pen's half width is 3 and pixel 8 lies 1.5 before the start at x = 10; only square
        // and round caps extend that far.
        Assert.Equal(green, At(img, 8, 10).G);
    }

    [Theory]
    [InlineData(StrokeJoin.Miter, 0)]
    [InlineData(StrokeJoin.Round, 255)]
    public void Draw_MiterJoinFillsTheOuterCorner(StrokeJoin join, byte green)
    {
        var pen = new Pen(Brush.Solid(Red), 8, join: join);
        var img = Blank(40, 40).DrawPolyline(pen, [new Vector2(5, 20), new Vector2(20, 20), new Vector2(20, 35)]);
        // The outer corner of the turn lies 4 px up and right of the vertex.
        Assert.Equal(green, At(img, 23, 16).G);
    }

    [Fact]
    public void Draw_DashesLeaveGaps()
    {
        var pen = new Pen(Brush.Solid(Red), 2, dash: [4, 4]);
        var img = Blank(40, 10).DrawLine(pen, new Vector2(0, 5), new Vector2(40, 5));
        // A 4-on, 4-off pattern from x = 0 puts x = 2 and x = 10 in dashes and x = 6 in a gap.
        Assert.Equal(Red, At(img, 2, 5));
        Assert.Equal(White, At(img, 6, 5));
        Assert.Equal(Red, At(img, 10, 5));
        // A closed figure that starts in a gap keeps it: the last dash runs to the start, not round it.
        var closed = Blank(40, 40).Draw(new Pen(Brush.Solid(Red), 2, dash: [120, 10], dashOffset: 125), Path.Rectangle(5, 5, 30, 30));
        Assert.Equal(White, At(closed, 7, 5));
        Assert.Equal(Red, At(closed, 20, 5));
    }

    [Fact]
    public void Draw_ShapesStrokeTheirOutlines()
    {
        var pen = Pen.Solid(Red, 2);
        var img = Blank(40, 40);
        Assert.Equal(Red, At(img.DrawRectangle(pen, 5, 5, 30, 30), 5, 20));
        Assert.Equal(White, At(img.DrawRectangle(pen, 5, 5, 30, 30), 20, 20));
        // The circle of radius 10 centred at (20, 20) crosses x = 30, and the 2-wide stroke covers
        // column 29.
        Assert.Equal(Red, At(img.DrawEllipse(pen, 20, 20, 10, 10), 29, 20));
        // The triangle's closing edge runs from (35, 35) to (5, 5) through (20, 20).
        Assert.Equal(Red, At(img.DrawPolygon(pen, [new(5, 5), new(35, 5), new(35, 35)]), 20, 20));
        Assert.Equal(Red, At(img.DrawBeziers(pen, [new(5, 20), new(15, 20), new(25, 20), new(35, 20)]), 20, 20));
        Assert.Equal(Red, At(img.Draw(Red, 2, Path.Polyline([new(5, 30), new(35, 30)])), 20, 30));
    }

    [Fact]
    public void Clip_OperationsShowInsideThePathOnly()
    {
        var img = Blank(20, 20).Clip(Path.Rectangle(0, 0, 10, 20), i => i.Fill(Red, Path.Rectangle(0, 0, 20, 20)));
        Assert.Equal(Red, At(img, 5, 5));
        Assert.Equal(White, At(img, 15, 5));
    }

    [Fact]
    public void PathBoolean_OperationsGiveTheirAreas()
    {
        var a = Path.Rectangle(0, 0, 10, 10);
        var b = Path.Rectangle(5, 0, 10, 10);
        // The squares overlap in a 5x10 strip: union 150, intersection 50, difference 50, xor 100.
        Assert.Equal(150, Area(a.Union(b)), 1);
        Assert.Equal(50, Area(a.Intersect(b)), 1);
        Assert.Equal(50, Area(a.Subtract(b)), 1);
        Assert.Equal(100, Area(a.Xor(b)), 1);
        Assert.Equal(50, Area(a.Boolean(BooleanOperation.Intersection, b)), 1);
    }

    [Fact]
    public void PathBoolean_OffsetGrowsAndShrinks()
    {
        var a = Path.Rectangle(0, 0, 10, 10);
        // Growing the 10x10 square by 1 with mitred corners gives 12x12 = 144; shrinking by 1
        // gives 8x8 = 64.
        Assert.Equal(144, Area(a.Offset(1, StrokeJoin.Miter)), 0);
        Assert.Equal(64, Area(a.Offset(-1)), 0);
        // The square is traced twice; Resolve must give one region of area 100, not the 200 the
        // double trace would measure.
        Assert.Equal(100, Area(Path.Polygon([new(0, 0), new(10, 0), new(10, 10), new(0, 10), new(0, 0), new(10, 0), new(10, 10), new(0, 10)]).Resolve()), 1);
    }

    private static readonly ColorStop[] Stops = [new(0, new Rgba32(0, 0, 0, 255)), new(1, new Rgba32(255, 255, 255, 255))];

    /// <summary>
    /// Each row gives a brush kind, a pixel to sample and the red value expected there.
    /// </summary>
    public static TheoryData<string, int, int, byte> Brushes => new()
    {
        { "linear", 20, 0, 255 }, { "linear", 0, 0, 0 },
        { "radial", 0, 0, 0 }, { "radial", 20, 0, 255 },
        { "conical", 0, 0, 0 },
        { "matrix", 10, 0, 127 },
        { "hatch", 0, 1, 255 }, { "hatch", 0, 2, 0 },
        { "image", 1, 0, 200 },
        { "elliptic", 0, 0, 0 },
        { "pattern", 1, 0, 255 },
    };

    [Theory]
    [MemberData(nameof(Brushes))]
    public void Brush_PaintsWhatItDescribes(string kind, int x, int y, byte red)
    {
        var src = Blank(2, 2).Fill(new Rgba32(200, 0, 0, 255), Path.Rectangle(0, 0, 2, 2));
        Brush brush = kind switch
        {
            "linear" => Brush.LinearGradient(new(0, 0), new(20, 0), Stops),
            "radial" => Brush.RadialGradient(new(0, 0), 20, Stops),
            "conical" => Brush.RadialGradient(new(0, 0), 20, new(0, 0), 0, Stops),
            "matrix" => Brush.LinearGradient(new(0, 0), new(10, 0), Stops, Matrix3x2.CreateScale(2, 1)),
            "hatch" => Brush.Hatch(HatchStyle.Horizontal, new Rgba32(255, 0, 0, 255), new Rgba32(0, 0, 0, 255)),
            "image" => Brush.FromImage(src),
            "elliptic" => Brush.EllipticGradient(new(0, 0), new(20, 0), 1, Stops),
            _ => Brush.Pattern(new Rgba32(255, 0, 0, 255), new Rgba32(0, 0, 0, 255), new bool[,] { { false, true } }),
        };
        var img = Blank(24, 24).Fill(brush, Path.Rectangle(0, 0, 24, 24));
        // The ±12 tolerance allows for sampling at pixel centres and rounding in interpolation.
        Assert.InRange((int)At(img, x, y).R, red - 12, red + 12);
    }
}
