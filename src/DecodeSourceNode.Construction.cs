/*
 * The public ways to make a decode source: a whole frame, optionally at a downscale denominator.
 */
namespace OneImage;

internal sealed partial class DecodeSourceNode
{
    /// <summary>A source over the whole of frame <paramref name="frame"/>.</summary>
    public DecodeSourceNode(DecodeSession session, int frame) : this(session, frame, 1)
    {
    }

    /// <summary>A source over the whole frame decoded at 1/<paramref name="scale"/> of its size.</summary>
    public DecodeSourceNode(DecodeSession session, int frame, int scale)
        : this(session, frame, scale, FullRegion(session, frame, scale, 0, 0), 0, 0, 0)
    {
    }
}
