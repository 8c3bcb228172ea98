namespace OneImage.Codecs.Tiff;

/// <summary>
/// Decodes one JPEG stream of a JPEG-compressed TIFF block into width x height samples of the
/// given component count, converting YCbCr to RGB when asked (TiffJpegSeam.DecodeJpeg).
/// </summary>
internal delegate void JpegBlockDecoder(ReadOnlySpan<byte> data, int width, int height, int components,
    bool ycbcrToRgb, Span<byte> destination);
