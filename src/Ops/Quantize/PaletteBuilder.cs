/*
 * Gathers pixel statistics over row strips, then builds the palette for the chosen quantizer. Wu
 * hands both steps to ColorQuantizer. Octree keeps a count and per-channel sums in 32768 bins for
 * pixels at or above the alpha threshold. The fixed sets only note whether any pixel fell below
 * that threshold, and Build uses whatever AddRows has gathered so far.
 */
using OneImage.Kernels;

namespace OneImage.Ops.Quantize;

/// <summary>Accumulates the palette histogram over row strips.</summary>
internal sealed class PaletteBuilder
{
    readonly Quantizer _kind;
    readonly int _maxColors, _threshold;
    readonly bool _reserveTransparent;
    readonly ColorQuantizer? _wu;
    readonly long[]? _count, _sumR, _sumG, _sumB;
    long _transparent;
    public PaletteBuilder(Quantizer kind, int maxColors, QuantizeAlpha alpha, int alphaThreshold = 128, bool reserveTransparent = false)
    {
        _kind = kind; _maxColors = maxColors; _threshold = alphaThreshold; _reserveTransparent = reserveTransparent;
        switch (kind)
        {
            case Quantizer.Wu: _wu = new(maxColors, alpha, alphaThreshold, reserveTransparent); break;
            case Quantizer.Octree: _count = new long[Octree.Bins]; _sumR = new long[Octree.Bins]; _sumG = new long[Octree.Bins]; _sumB = new long[Octree.Bins]; break;
        }
    }
    public void AddRows(ReadOnlySpan<byte> rgba)
    {
        if (_wu is not null) { _wu.AddRows(rgba); return; }
        int p = rgba.Length >> 2;
        if (_count is null) // WebSafe/Werner only need to know whether any pixel falls below the alpha threshold
        {
            // The slice drops any trailing partial pixel, and the check stops once one transparent
            // pixel has been found.
            if (_transparent == 0 && QuantizeKernels.HasAlphaBelow(rgba[..(p * 4)], (byte)_threshold)) _transparent = 1;
            return;
        }
        for (int i = 0; i < p; i++)
        {
            int r = rgba[i * 4], g = rgba[i * 4 + 1], b = rgba[i * 4 + 2];
            if (rgba[i * 4 + 3] < _threshold) _transparent++;
            else { int k = Octree.Bin(r, g, b); _count![k]++; _sumR![k] += r; _sumG![k] += g; _sumB![k] += b; }
        }
    }
    public QuantizedPalette Build()
    {
        if (_wu is not null) return _wu.BuildPalette();
        // An entry is reserved for transparency when a pixel fell below the threshold or the caller asked for one.
        bool capable = _transparent > 0 || _reserveTransparent;
        byte[] rgba;
        if (_kind == Quantizer.Octree)
            rgba = Octree.Reduce(_count!, _sumR!, _sumG!, _sumB!, Math.Max(1, _maxColors - (capable ? 1 : 0)));
        else
        {
            // Any kind other than WebSafe that reaches here takes the Werner set; the entries are
            // fully opaque.
            var pal = _kind == Quantizer.WebSafe ? KnownPalettes.WebSafe : KnownPalettes.Werner;
            rgba = new byte[pal.Count * 4];
            for (int i = 0; i < pal.Count; i++) { var c = pal[i]; rgba[i * 4] = c.R; rgba[i * 4 + 1] = c.G; rgba[i * 4 + 2] = c.B; rgba[i * 4 + 3] = 255; }
        }
        int n = rgba.Length / 4;
        // The transparent entry is the zero-filled tail, transparent black.
        int transparent = -1;
        if (capable) { Array.Resize(ref rgba, (n + 1) * 4); transparent = n++; }
        return new(rgba, n, transparent, QuantizeAlpha.Binary, _threshold, null);
    }
}
