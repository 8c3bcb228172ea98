/*
 * Plain data for a JPEG frame and its components: image size, sampling maxima, MCU counts and
 * coding flags, and for each component its sampling factors, table selectors, block counts and DC
 * predictor.
 */
namespace OneImage.Codecs.Jpeg;

internal sealed class JpegComponent
{
    public int Index;
    public int Id;
    public int H;
    public int V;
    public int Tq;
    public int BlocksPerLine;
    public int BlockRows;
    public int WidthInBlocks;
    public int HeightInBlocks;

    public int[]? Quant;
    public int DcTable;
    public int AcTable;
    public int DcPred;
}

internal sealed class JpegFrame
{
    public int Marker;
    public bool Progressive;
    public bool Arithmetic;
    public int Precision;
    public int Width;
    public int Height;
    public int Hmax;
    public int Vmax;
    public int McusX;
    public int McusY;
    public JpegComponent[] Components = Array.Empty<JpegComponent>();
}
