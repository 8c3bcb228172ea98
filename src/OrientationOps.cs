/*
 * Maps an Exif orientation value to the horizontal flip and clockwise rotation it implies, with
 * flags for the identity case and for rotations that swap width and height.
 */
namespace OneImage;

/// <summary>The horizontal flip and clockwise rotation that belong to an Exif orientation value.</summary>
internal readonly record struct OrientationOps(bool FlipHorizontal, int RotateClockwise)
{
    /// <summary>
    /// Anything outside 2..8, including 1, yields no flip and no rotation.
    /// </summary>
    public static OrientationOps For(int orientation) => orientation switch
    {
        2 => new OrientationOps(true, 0),
        3 => new OrientationOps(false, 180),
        4 => new OrientationOps(true, 180),
        5 => new OrientationOps(true, 270),
        6 => new OrientationOps(false, 90),
        7 => new OrientationOps(true, 90),
        8 => new OrientationOps(false, 270),
        _ => new OrientationOps(false, 0),
    };

    public bool IsIdentity => !FlipHorizontal && RotateClockwise == 0;

    public bool SwapsAxes => RotateClockwise is 90 or 270;
}
