/*
 * One piece of a code-block's compressed data, chained in header order through Next (-1 ends it).
 */
namespace OneImage.Codecs.Jpx;

internal struct JpxChunk
{
    public int Next;
    public int Offset;
    public int Length;
    public int Segment;
    public int Passes;
}
