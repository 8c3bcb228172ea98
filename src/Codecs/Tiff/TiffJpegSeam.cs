/*
 * Decodes JPEG-compressed TIFF blocks through a decoder delegate that the host assigns to
 * DecodeJpeg. When shared JPEG tables exist, they are joined with each block so the decoder reads
 * one continuous stream.
 */
namespace OneImage.Codecs.Tiff;

internal static class TiffJpegSeam
{
    internal static JpegBlockDecoder? DecodeJpeg { get; set; }

    internal static bool IsAvailable => DecodeJpeg != null;

    public static void DecodeBlock(
        byte[]? tables, ReadOnlySpan<byte> data, int width, int height, int components,
        bool ycbcrToRgb, Span<byte> destination)
    {
        // Reading the property once makes the null check and the call use the same delegate.
        JpegBlockDecoder? decode = DecodeJpeg;
        if (decode == null)
            throw new ImageFormatException("JPEG-compressed TIFF is not supported yet: no JPEG decoder is available.");

        // Tables shorter than four bytes are ignored, and the block is decoded on its own.
        if (tables == null || tables.Length < 4)
        {
            decode(data, width, height, components, ycbcrToRgb, destination);
            return;
        }

        // JPEG tables are an abbreviated stream: SOI [tables] EOI, then the image.
        // Drop the tables' closing EOI and the data stream's opening SOI, then let
        // the real decoder read one continuous stream.
        byte[] merged = Merge(tables, data);
        decode(merged, width, height, components, ycbcrToRgb, destination);
    }

    internal static byte[] Merge(ReadOnlySpan<byte> tables, ReadOnlySpan<byte> data)
    {
        // Each marker is stripped only when present; for example, 100 bytes of tables ending FF D9
        // and 500 bytes of data starting FF D8 merge into 98 + 498 = 596 bytes.
        if (tables.Length >= 2 && tables[^2] == 0xFF && tables[^1] == 0xD9)
            tables = tables[..^2];
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8)
            data = data[2..];
        byte[] stream = new byte[tables.Length + data.Length];
        tables.CopyTo(stream);
        data.CopyTo(stream.AsSpan(tables.Length));
        return stream;
    }
}
