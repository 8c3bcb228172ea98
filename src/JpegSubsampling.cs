namespace OneImage;

/// <summary>Chroma subsampling of colour JPEG output; anything but 4:4:4, 4:2:2 and 4:4:0 writes 4:2:0.</summary>
public enum JpegSubsampling
{
    /// <summary>2x2 luma per chroma sample (the default).</summary>
    Yuv420,
    /// <summary>No chroma subsampling.</summary>
    Yuv444,
    /// <summary>Chroma halved horizontally.</summary>
    Yuv422,
    /// <summary>Chroma halved vertically.</summary>
    Yuv440,
}
