/*
 * Hands Image.Load and Image.Identify to Jbig2Codec for standalone JBIG2 files. ReadInfo keeps the
 * file's bytes as the decoder state and takes the page size from the first page-information
 * segment of a sequential file; a random-access file, or a page whose height is not yet known,
 * is decoded for its size. DecodeFrame writes the page as 8-bit gray, black pixels (bit 1) as 0.
 */
namespace OneImage.Codecs.Jbig2;

internal sealed class Jbig2ImageDecoder : IImageDecoder
{
    public static Jbig2ImageDecoder Instance { get; } = new();

    public DecoderCapabilities Capabilities => DecoderCapabilities.None;

    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        source.Position = 0;
        byte[] data = ContainerIo.ReadArray(source, source.Length);
        if (data.Length < 9) throw new ImageFormatException("The JBIG2 file header is truncated.");
        // Flag bit 0 marks the sequential layout; bit 1 clear adds a four-byte page count.
        int offset = (data[8] & 0x02) == 0 ? 13 : 9;
        int width, height;
        if ((data[8] & 0x01) == 0 || offset > data.Length
            || !Jbig2Codec.TryReadPageSize(data.AsSpan(offset), out width, out height) || height == 0)
        {
            Jbig2Page page = Jbig2Codec.DecodeFile(data, limits: limits);
            (width, height) = (page.Width, page.Height);
        }

        return new ImageInfo(Jbig2Format.Instance, [new FrameInfo(width, height, PixelFormat.Gray8)], 0,
            ImageMetadata.Empty, data);
    }

    void IImageDecoder.DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(frameIndex, 0);
        var data = info.DecoderState as byte[] ?? throw new ImageOperationException("The image info was not produced by the JBIG2 decoder.");
        Jbig2Page page = Jbig2Codec.DecodeFile(data, limits: limits, cancellationToken: cancellationToken);
        ImageRect region = request.Region;
        if (region.X < 0 || region.Y < 0 || region.X + region.Width > page.Width || region.Y + region.Height > page.Height
            || region.Width != sink.Width || region.Height != sink.Height)
            throw new ArgumentException("The requested region does not match the sink or the image.", nameof(request));

        byte[] row = new byte[region.Width];
        for (int y = 0; y < region.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = (region.Y + y) * page.Stride;
            for (int x = 0; x < region.Width; x++)
            {
                int px = region.X + x;
                row[x] = ((page.Data[start + (px >> 3)] >> (7 - (px & 7))) & 1) != 0 ? (byte)0 : (byte)255;
            }

            sink.WriteRows(y, row, 1);
        }
    }
}
