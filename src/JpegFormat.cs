/*
 * Exposes JPEG through one shared instance that serves as format descriptor, decoder and encoder.
 * Matches checks the first three bytes. ReadInfo rewinds the stream and parses only the headers to
 * report size, pixel format and metadata, adding an EXIF orientation when it is valid. DecodeFrame
 * and Encode check their arguments and hand the work to the codec cores in Codecs.Jpeg. Both
 * reading paths set Position to 0, so the source stream must be seekable.
 */
using System.Diagnostics.CodeAnalysis;

namespace OneImage;

/// <summary>
/// JPEG, covering baseline and progressive, grayscale, colour and CMYK.
/// </summary>
[SuppressMessage("Naming", "CA1724:The type name conflicts",
    Justification = "JpegFormat matches the .NET Core JpegFormat.")]
public sealed class JpegFormat : IImageFormat, IImageDecoder, IImageEncoder
{
    /// <summary>
    /// Rgb8, Gray8 and Cmyk8 are the only pixel formats offered to encode requests, through
    /// SupportedFormats.
    /// </summary>
    private static readonly PixelFormat[] s_encodable =
        [PixelFormat.Rgb8, PixelFormat.Gray8, PixelFormat.Cmyk8];

    /// <summary>
    /// Private, so Instance is the only object of this type; it also registers the TIFF JPEG seam.
    /// </summary>
    private JpegFormat()
    {
        // Hands the JPEG decoder to JPEG-compressed TIFF.
        Codecs.Tiff.TiffJpegSeam.DecodeJpeg ??= Codecs.Jpeg.JpegDecoderCore.DecodeTiffBlock;
    }

    /// <summary>
    /// Gets the shared instance.
    /// </summary>
    public static JpegFormat Instance { get; } = new();

    /// <summary>
    /// Gets the extensions this format is normally written with.
    /// </summary>
    public IReadOnlyList<string> Extensions { get; } = [".jpg", ".jpeg", ".jpe", ".jfif"];

    /// <summary>
    /// Gets the name of this format.
    /// </summary>
    public string Name => "jpeg";

    /// <summary>
    /// Gets the mime type of this format.
    /// </summary>
    public string MimeType => "image/jpeg";

    /// <summary>
    /// Gets the number of bytes of leading header used to identify this format.
    /// </summary>
    public int HeaderLength => 3;

    /// <summary>
    /// Gets the decoder implementation for this format.
    /// </summary>
    public IImageDecoder Decoder => this;

    /// <summary>
    /// Gets the encoder implementation for this format.
    /// </summary>
    public IImageEncoder Encoder => this;

    /// <summary>
    /// Gets the capabilities of the decoder.
    /// </summary>
    public DecoderCapabilities Capabilities => DecoderCapabilities.Region | DecoderCapabilities.Scale;

    /// <summary>
    /// Gets a value indicating whether the format supports animation.
    /// </summary>
    public bool SupportsMultipleFrames => false;

    /// <summary>
    /// Gets the pixel formats the encoder accepts.
    /// </summary>
    public IReadOnlyList<PixelFormat> SupportedFormats { get; } = s_encodable;

    /// <summary>
    /// Returns true when <paramref name="header" /> starts with the SOI marker followed by the
    /// first byte of another marker.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> header) =>
        header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;

    /// <summary>
    /// Gets header information without decoding samples.
    /// </summary>
    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(limits);
        // Rewinds so that parsing starts at the file's first byte whatever the current position;
        // setting Position throws on a stream that cannot seek.
        source.Position = 0;
        using Codecs.Jpeg.JpegReader reader = new(source);
        Codecs.Jpeg.JpegHeaders headers = Codecs.Jpeg.JpegParser.ReadHeaders(reader, limits,
            new Codecs.Jpeg.JpegTables(), collectMetadata: true);
        // Relies on the header pass having produced a frame header; the null-forgiving operator
        // adds no check.
        Codecs.Jpeg.JpegFrame frame = headers.Frame!;
        // The colour plan picks the reported pixel format from the frame and headers, given the
        // sample precision.
        Codecs.Jpeg.JpegColorPlan plan = Codecs.Jpeg.JpegColorPlan.Decide(frame, headers);
        ImageMetadata metadata = new() { IccProfile = headers.Icc, Exif = headers.Exif, Xmp = headers.Xmp, Iptc = headers.Iptc };
        // Orientation is recorded only for EXIF values 1 through 8; a missing or out-of-range tag
        // leaves the metadata without one.
        if (metadata.TryReadExif(out ExifData exif) && exif.Orientation is >= 1 and <= 8)
        {
            // Rebuilds the metadata from the same four blocks plus Orientation.
            metadata = new ImageMetadata { IccProfile = headers.Icc, Exif = headers.Exif, Xmp = headers.Xmp, Iptc = headers.Iptc, Orientation = exif.Orientation.Value };
        }

        // Reports exactly one frame, consistent with SupportsMultipleFrames being false.
        return new ImageInfo(this, [new FrameInfo(frame.Width, frame.Height,
            plan.Format(frame.Precision), default)], 0, metadata, null);
    }

    /// <summary>
    /// Decodes a single frame from the source stream and feeds it to the row sink.
    /// </summary>
    internal void DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(limits);
        // JPEG holds a single frame, so any index other than 0 throws.
        ArgumentOutOfRangeException.ThrowIfNotEqual(frameIndex, 0);
        source.Position = 0;
        // info is only null-checked; the core decoder gets everything else from the stream and the
        // request.
        Codecs.Jpeg.JpegDecoderCore.Decode(source, in request, sink, limits, cancellationToken);
    }

    /// <summary>
    /// Encodes frames from the given request and writes them to the destination stream.
    /// </summary>
    public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destination);
        Codecs.Jpeg.JpegEncoderCore.Encode(request, destination, cancellationToken);
    }

    /// <summary>
    /// Routes calls made through the IImageDecoder interface to the public DecodeFrame.
    /// </summary>
    void IImageDecoder.DecodeFrame(Stream source, ImageInfo info, int frameIndex, in DecodeRequest request,
        IRowSink sink, ImageLimits limits, CancellationToken cancellationToken) =>
        DecodeFrame(source, info, frameIndex, in request, sink, limits, cancellationToken);

}
