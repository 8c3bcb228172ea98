/*
 * Engine-wide settings read by the renderers: how many threads a render may use by default and how
 * many bytes a whole decoded frame may take to stay resident for streaming reads (FramePlanes).
 */
namespace OneImage.Engine;

internal static class ImageEngine
{
    /// <summary>Largest whole frame, in bytes, that FramePlanes stages in memory: 256 MiB.</summary>
    public static long RegionCacheBytes => 256L << 20;

    /// <summary>The degree of parallelism for a request: <paramref name="maxDegree"/> when positive, else one per processor.</summary>
    public static int ResolveDegree(int maxDegree) => maxDegree > 0 ? maxDegree : Environment.ProcessorCount;
}
