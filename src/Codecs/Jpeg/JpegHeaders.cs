/*
 * Holds the frame, a JFIF flag, the Adobe transform (-1 by default) and raw ICC, Exif, XMP and
 * IPTC bytes.
 */
namespace OneImage.Codecs.Jpeg;

internal sealed class JpegHeaders
{
    public JpegFrame? Frame;
    public bool Jfif;
    public int AdobeTransform = -1;
    public ReadOnlyMemory<byte> Icc;
    public ReadOnlyMemory<byte> Exif;
    public ReadOnlyMemory<byte> Xmp;
    public ReadOnlyMemory<byte> Iptc;
}
