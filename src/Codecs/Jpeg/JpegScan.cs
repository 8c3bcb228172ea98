/*
 * Holds a scan's components, spectral band Ss..Se and approximation bits Ah, Al.
 */
namespace OneImage.Codecs.Jpeg;

internal sealed class JpegScan
{
    public JpegComponent[] Components = Array.Empty<JpegComponent>();
    public int Ss, Se, Ah, Al;
}
