/*
 * Holds what a PNG header parse yields: dimensions, channel layout, pixel formats, the per-frame
 * descriptors used by the row reader, and optional color metadata. ApngCache lets one
 * animated-frame work state be reused between reads by handing it to a single taker at a time.
 */
using OneImage.Kernels;

namespace OneImage;

public sealed class PngInfo
{
    internal int Width, Height, Channels;
    internal PixelFormat Natural, CanvasFormat;
    internal PngUnpackContext Unpack = new();
    internal PngFrameDesc[] Frames = [];
    internal ApngCache Cache = new();

    internal PngInfo() { }

    public int ColorType { get; internal set; }
    public int BitDepth { get; internal set; }
    public bool Interlaced { get; internal set; }
    public bool IsAnimated { get; internal set; }

    // Color metadata. Gamma is stored exponent x 100000; Chromaticities carries the eight
    // cHRM values as numerators over 100000; SrgbIntent and CicP mirror sRGB and cICP directly.
    public uint? Gamma { get; internal set; }
    public IReadOnlyList<int>? Chromaticities { get; internal set; }
    public int? SrgbIntent { get; internal set; }
    public IReadOnlyList<int>? CicP { get; internal set; }
}

// Restart cache for APNG. Frame N composites onto the previous displayed state,
// so independent frame reads must restore the canvas input first. The cache holds one
// snapshot and one decode canvas (4 bytes/pixel); taking it out with Interlocked.Exchange
// means concurrent readers never share mutable canvas or blend buffers.
internal sealed class ApngCache
{
    private ApngWork? _work;
    public ApngWork? Take() => Interlocked.Exchange(ref _work, null);
    /// <summary>
    /// Replaces whatever is stored; a work object put back while another is already stored simply
    /// overwrites it.
    /// </summary>
    public void Put(ApngWork work) => Interlocked.Exchange(ref _work, work);
}

internal sealed class ApngWork
{
    public byte[]? Snapshot;
    /// <summary>
    /// Starts at -1, which matches no frame array index.
    /// </summary>
    public int Index = -1;
    public byte[] Canvas = [];
}
