/*
 * One precinct's share of a sub-band: its first code-block, its block grid and its tag tree slots.
 */
namespace OneImage.Codecs.Jpx;

internal struct JpxPrecinctBand
{
    public int First;
    public int GridWidth;
    public int GridHeight;
    public int TagOffset;
}
