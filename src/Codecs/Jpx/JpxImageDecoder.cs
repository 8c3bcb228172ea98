/*
 * Hands Image.Load and Image.Identify to JpxCodec. ReadInfo keeps the file's bytes as the decoder
 * state and reports the size and a pixel format from the header: gray or RGB, with alpha for a
 * second or fourth component, 16 bits a sample above 8 bits of precision. DecodeFrame decodes the
 * whole image and writes the requested rows, scaling each sample to the output depth.
 */
namespace OneImage.Codecs.Jpx;

internal sealed class JpxImageDecoder : IImageDecoder
{
    public static JpxImageDecoder Instance { get; } = new();

    public DecoderCapabilities Capabilities => DecoderCapabilities.None;

    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        // Reads from the stream's start whatever its current position, and the byte array returned
        // in the ImageInfo is what DecodeFrame decodes later.
        source.Position = 0;
        byte[] data = ContainerIo.ReadArray(source, source.Length);
        JpxInfo info = JpxCodec.Identify(data, new JpxDecodeOptions { Limits = limits });
        // A palette image counts as three colour channels whatever its component count, so its
        // format is RGB.
        int channels = info.HasPalette ? 3 : info.Components;
        // With no bit depths listed, the 8-bit formats are chosen.
        bool wide = info.BitDepths.Length > 0 && info.BitDepths.Max() > 8;
        // The tuple is (colour, alpha, 16-bit); for example two components at 12 bits give (false,
        // true, true), which is GrayAlpha16.
        PixelFormat format = (channels >= 3, channels is 2 or >= 4, wide) switch
        {
            (false, false, false) => PixelFormat.Gray8,
            (false, false, true) => PixelFormat.Gray16,
            (false, true, false) => PixelFormat.GrayAlpha8,
            (false, true, true) => PixelFormat.GrayAlpha16,
            (true, false, false) => PixelFormat.Rgb8,
            (true, false, true) => PixelFormat.Rgb16,
            (true, true, false) => PixelFormat.Rgba8,
            _ => PixelFormat.Rgba16,
        };
        return new ImageInfo(JpxFormat.Instance, [new FrameInfo(info.Width, info.Height, format)], 0,
            ImageMetadata.Empty, data);
    }

    void IImageDecoder.DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(frameIndex, 0);
        var data = info.DecoderState as byte[] ?? throw new ImageOperationException("The image info was not produced by the JPEG 2000 decoder.");
        JpxImage image = JpxCodec.Decode(data, new JpxDecodeOptions { Limits = limits }, cancellationToken);
        // A damaged image is rejected rather than written with undecoded areas.
        if (image.Damaged) throw new ImageFormatException("The JPEG 2000 codestream is truncated or corrupt.");
        FrameInfo frame = info.Frames[0];
        ImageRect region = request.Region;
        // The region must lie inside the image and be exactly the sink's size, since rows are
        // written at sink indexes 0 to Height - 1.
        if (region.X < 0 || region.Y < 0 || region.X + region.Width > image.Width || region.Y + region.Height > image.Height
            || region.Width != sink.Width || region.Height != sink.Height)
            throw new ArgumentException("The requested region does not match the sink or the image.", nameof(request));

        int channels = frame.Format.ChannelCount;
        bool wide = frame.Format.Sample == SampleType.U16;
        // A gray image with alpha takes the alpha plane as its second channel.
        int[] planes = new int[channels];
        int[] maxima = new int[channels];
        for (int c = 0; c < channels; c++)
        {
            bool alpha = frame.Format.HasAlpha && c == channels - 1;
            // With no alpha plane recorded, the alpha channel falls back to the plane of its own
            // index; a channel past the last plane repeats the last plane.
            planes[c] = alpha && image.AlphaChannel >= 0 ? image.AlphaChannel : Math.Min(c, image.Planes.Length - 1);
            // For example, a 12-bit plane gives 4095.
            maxima[c] = (1 << image.BitDepths[planes[c]]) - 1;
        }

        byte[] row = new byte[region.Width * channels];
        ushort[] wideRow = new ushort[wide ? region.Width * channels : 0];
        for (int y = 0; y < region.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int offset = (region.Y + y) * image.Width + region.X;
            for (int x = 0, i = 0; x < region.Width; x++)
            {
                for (int c = 0; c < channels; c++, i++)
                {
                    int max = maxima[c];
                    // Samples above the plane's maximum are clamped first. The 16-bit path
                    // multiplies in long because v * 65535 can pass int's range; for example 2048
                    // of 4095 becomes 32775.
                    int v = Math.Min(image.Planes[planes[c]][offset + x], max);
                    if (wide) wideRow[i] = (ushort)(v * 65535L / max);
                    else row[i] = (byte)(v * 255 / max);
                }
            }

            // The 16-bit row goes out as its raw bytes in machine byte order.
            sink.WriteRows(y, wide ? System.Runtime.InteropServices.MemoryMarshal.AsBytes(wideRow.AsSpan()) : row, 1);
        }
    }
}
