namespace OneImage.Codecs.Tiff;

/// <summary>The compression scheme of a TIFF frame, read from its Compression tag (TiffFrame).</summary>
internal enum TiffCodec
{
    None,
    CcittRle,
    CcittG3,
    CcittG4,
    PackBits,
    Lzw,
    Deflate,
    Jpeg,
    OldJpeg,
}
