/*
 * The set of formats a load or save may use, and the default limits. Load reads the longest
 * header any format needs and takes the first format whose Matches accepts it; Save(path) takes
 * the first format listing the path's extension. Default holds every format of the library.
 */
namespace OneImage;

/// <summary>
/// The formats and limits used by load and save calls.
/// </summary>
public sealed class ImageConfiguration
{
    /// <summary>
    /// Creates a configuration of the given formats, tried in order.
    /// </summary>
    public ImageConfiguration(params IEnumerable<IImageFormat> formats)
    {
        ArgumentNullException.ThrowIfNull(formats);
        Formats = [.. formats];
        HeaderLength = Formats.Count == 0 ? 0 : Formats.Max(static f => f.HeaderLength);
    }

    /// <summary>Gets the configuration holding every format of the library.</summary>
    public static ImageConfiguration Default { get; } = new(
        PngFormat.Instance, JpegFormat.Instance, GifFormat.Instance, BmpFormat.Instance,
        TiffFormat.Instance, WebPFormat.Instance, JpxFormat.Instance, Jbig2Format.Instance);

    /// <summary>Gets the formats, in the order they are tried.</summary>
    public IReadOnlyList<IImageFormat> Formats { get; }

    /// <summary>Gets the limits used when the options give none.</summary>
    public ImageLimits Limits { get; init; } = ImageLimits.Default;

    /// <summary>Gets the number of leading bytes detection reads: the longest any format needs.</summary>
    public int HeaderLength { get; }

    /// <summary>Returns the first format that recognizes <paramref name="header"/>, or null.</summary>
    public IImageFormat? Detect(ReadOnlySpan<byte> header)
    {
        foreach (var format in Formats)
            if (format.Matches(header)) return format;
        return null;
    }

    /// <summary>Returns the first format listing the extension of <paramref name="path"/>, or null.</summary>
    public IImageFormat? FindByExtension(string path)
    {
        var extension = System.IO.Path.GetExtension(path);
        if (extension.Length == 0) return null;
        foreach (var format in Formats)
            foreach (var e in format.Extensions)
                if (string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)) return format;
        return null;
    }
}
