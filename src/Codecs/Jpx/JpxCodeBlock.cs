/*
 * One code-block: its place in the band, and the packet state that persists across layers.
 */
namespace OneImage.Codecs.Jpx;

internal struct JpxCodeBlock
{
    public int X0;
    public int Y0;
    public int Width;
    public int Height;
    public int Lblock;
    public int FirstChunk;
    public int LastChunk;
    public bool Included;
    public int ZeroBitPlanes;
    public int Passes;
    public int SegPasses;
    public int Segment;
}
