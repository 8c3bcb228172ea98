namespace OneImage;

/// <summary>The compression the TIFF encoder writes.</summary>
public enum TiffCompression
{
    /// <summary>Uncompressed strips.</summary>
    None,
    /// <summary>LZW (the default), optionally with the horizontal predictor.</summary>
    Lzw,
    /// <summary>Zlib-wrapped Deflate, optionally with the horizontal predictor.</summary>
    Deflate,
    /// <summary>PackBits run-length coding.</summary>
    PackBits,
}
