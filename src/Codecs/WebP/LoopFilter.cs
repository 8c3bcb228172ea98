/*
 * Runs the loop filter over one macroblock row of the decoder's planes. Strengths for four
 * segments times two flag values are fetched once from the decoder. Each macroblock picks its
 * entry by segment and FilterI4. The simple filter is given only the luma plane; the normal filter
 * also gets U and V.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.WebP;

/// <summary>
/// Reconstruction loop filter (RFC 6386 §15), applied one macroblock row
/// at a time.
/// </summary>
internal sealed class LoopFilter
{
    private readonly VP8Decoder _d;
    /// <summary>
    /// Indexed by segment * 2 + j, where j = 1 is the strength requested with the flag set.
    /// </summary>
    private readonly int[] _limits = new int[2 * 4];
    private readonly int[] _ilevels = new int[2 * 4];
    private readonly int[] _hevs = new int[2 * 4];

    public LoopFilter(VP8Decoder d)
    {
        _d = d;
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                d.FilterStrength(i, j != 0, out _limits[i * 2 + j], out _ilevels[i * 2 + j], out _hevs[i * 2 + j]);
            }
        }
    }

    /// <summary>Filters one macroblock row of the planes.</summary>
    public void FilterRow(int mby, int slot)
    {
        var d = _d;
        int mbw = d.MbWidth;
        var plane = d.PlaneY;
        var pu = d.PlaneU;
        var pv = d.PlaneV;
        int stride = d.YStride;
        int uvStride = d.UvStride;
        bool simple = d.FilterType == 1;

        for (int mbx = 0; mbx < mbw; mbx++)
        {
            int index = mby * mbw + mbx;
            int fi = d.FilterSegment[index] * 2 + d.FilterI4[index];
            int limit = _limits[fi];
            // A zero limit leaves the macroblock unfiltered.
            if (limit == 0)
            {
                continue;
            }

            bool inner = d.FilterInner[index] != 0;
            // slot chooses which row of the plane buffers to use, at 16 luma or 8 chroma rows per
            // macroblock. mby only picks the state index and tells whether a top edge exists; with
            // slot 1, mbx 2 and stride 100, yOff = 1600 + 32.
            int yOff = slot * 16 * stride + mbx * 16;
            if (simple)
            {
                WebPLoopFilterKernel.FilterSimple(plane, yOff, stride,
                    mbx > 0, mby > 0, inner, limit);
            }
            else
            {
                int uvOff = slot * 8 * uvStride + mbx * 8;
                WebPLoopFilterKernel.FilterNormal(plane, yOff, stride, pu, pv, uvOff, uvStride,
                    mbx > 0, mby > 0, inner, limit, _ilevels[fi], _hevs[fi]);
            }
        }
    }
}
