namespace OneImage.Codecs.Jpeg;

/// <summary>The colour transform a JPEG frame's components are stored in (see JpegColorPlan).</summary>
internal enum JpegColorKind
{
    Gray,
    YCbCr,
    Rgb,
    Cmyk,
    Ycck,
}
