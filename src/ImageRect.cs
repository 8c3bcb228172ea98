/*
 * Integer rectangle used as a crop region or bounding box, with derived edges, intersection,
 * translation and a containment test.
 */
namespace OneImage;

/// <summary>Axis-aligned integer rectangle — a crop region or a readable bounding box.</summary>
public readonly record struct ImageRect(int X, int Y, int Width, int Height)
{
    /// <summary>The x coordinate past the right edge (<c>X + Width</c>).</summary>
    public int Right => X + Width;

    /// <summary>The y coordinate past the bottom edge (<c>Y + Height</c>).</summary>
    public int Bottom => Y + Height;

    /// <value><see langword="true"/> when the rectangle has zero (or negative) width <i>or</i> height.</value>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The overlap with <paramref name="other"/>, or an empty rectangle when they do not touch.</summary>
    public ImageRect Intersect(ImageRect other)
    {
        // The overlap starts at the later left and top edges and ends at the earlier right and
        // bottom edges.
        int x = Math.Max(X, other.X);
        int y = Math.Max(Y, other.Y);
        int right = Math.Min(Right, other.Right);
        int bottom = Math.Min(Bottom, other.Bottom);
        // No overlap keeps the clamped corner with zero size; (0,0,10,10) and (20,5,5,5) give x 20
        // and right 10, so the result is (20,5,0,0). Rectangles that only share an edge also come
        // out empty.
        return right > x && bottom > y ? new ImageRect(x, y, right - x, bottom - y) : new ImageRect(x, y, 0, 0);
    }

    /// <summary>This rectangle translated by <paramref name="dx"/>, <paramref name="dy"/> pixels.</summary>
    public ImageRect Offset(int dx, int dy) => new(X + dx, Y + dy, Width, Height);

    /// <summary>Whether this rectangle lies entirely within a <paramref name="width"/> by <paramref name="height"/> area.</summary>
    public bool IsInside(int width, int height) =>
        X >= 0 && Y >= 0 && Width >= 0 && Height >= 0 &&
        (long)X + Width <= width && (long)Y + Height <= height;
}
