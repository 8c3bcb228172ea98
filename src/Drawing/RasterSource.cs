/*
 * Defers Raster.Build for the path, transform, size and tolerance until Raster is first read.
 * ExecutionAndPublication runs the build on one thread, and every reader receives the same
 * instance.
 */
using System.Numerics;

namespace OneImage.Drawing;

/// <summary>
/// Builds a path's raster on first use, once, and shares it between threads.
/// </summary>
internal sealed class RasterSource
{
    private readonly Lazy<Raster> _raster;

    public RasterSource(Path path, Matrix3x2 transform, int width, int height, double tolerance)
    {
        _raster = new Lazy<Raster>(() => Raster.Build(path, transform, width, height, tolerance),
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public Raster Raster => _raster.Value;
}
