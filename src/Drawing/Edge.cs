namespace OneImage.Drawing;

/// <summary>
/// One non-horizontal polygon edge of a <see cref="Raster"/>, from (X0, Y0) to (X1, Y1), relative to
/// the raster's origin. Its direction in y gives its winding: downward +1, upward -1.
/// </summary>
internal struct Edge
{
    public float X0, Y0, X1, Y1;
}
