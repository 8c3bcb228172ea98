/*
 * Validates JPEG encode options and the first frame's size, then writes that frame through a
 * JpegEncodeSession; later frames in the request are not used here.
 */
using System.IO;
using System.Threading;

namespace OneImage.Codecs.Jpeg;

static class JpegEncoderCore
{
    /// <summary>
    /// Validate the JPEG options and write the first frame through an encode session.
    /// </summary>
    public static void Encode(ImageEncodeRequest request, Stream destination, CancellationToken ct)
    {
        // Null options fall back to defaults; options of any other type are rejected.
        if (request.Options is not null and not JpegEncoderOptions) throw new ArgumentException("JPEG encoding needs JpegEncoderOptions.", nameof(request));
        var options = request.Options is JpegEncoderOptions o ? o : new JpegEncoderOptions();
        if (options.Quality is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(request), "JPEG quality must be 1..100.");
        if (options.RestartInterval is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(request), "JPEG restart interval must be 0..65535.");
        var first = request.Frames[0];
        // JPEG frame headers store width and height as 16-bit values, so 65535 is the largest
        // size.
        if (first.Width > 65535 || first.Height > 65535)
            throw new ImageOperationException("JPEG cannot represent images larger than 65535 pixels in either dimension.");

        using var session = new JpegEncodeSession(first, request.Metadata, options, destination, first.Degree, ct);
        session.Run();
    }
}
