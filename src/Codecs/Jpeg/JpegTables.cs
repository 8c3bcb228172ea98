/*
 * Holds four slots each of quantization, DC and AC Huffman tables, the restart interval, and three
 * 16-byte arrays, two of them preset to constants.
 */
namespace OneImage.Codecs.Jpeg;

internal sealed class JpegTables
{
    public readonly int[][] Quant = new int[4][];
    public readonly JpegHuffmanTable[] Dc = new JpegHuffmanTable[4];
    public readonly JpegHuffmanTable[] Ac = new JpegHuffmanTable[4];
    public int RestartInterval;

    public readonly byte[] DcL = new byte[16];
    public readonly byte[] DcU = { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
    public readonly byte[] AcKx = { 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 };
}
