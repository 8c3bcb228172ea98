/*
 * Holds what BmpDecoder.ParseDib reads from a bitmap's headers: where the info header starts, its
 * size, whether the bitmap sits inside an icon, the image size and row order, the bit depth and
 * compression, the colour masks, the palette, the pixel data offset and an embedded ICC profile.
 * ReadInfo keeps it as the DecoderState of the ImageInfo, and DecodeRows, DecodeRle and
 * RowConverter read it back when the pixels are decoded.
 */
namespace OneImage;

/// <summary>The parsed headers of one Windows bitmap, shared by the BMP and icon decoders.</summary>
internal sealed class BmpState
{
    /// <summary>Stream offset of the info header.</summary>
    public long DibOffset { get; set; }

    /// <summary>Size in bytes of the info header, from 12 (core) to 124 (V5).</summary>
    public int HeaderSize { get; set; }

    /// <summary>True for a bitmap stored in an icon, whose DIB height also counts the AND mask.</summary>
    public bool IsIcon { get; set; }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Image height in pixels, without the AND mask rows of an icon.</summary>
    public int Height { get; set; }

    /// <summary>True when the rows are stored top first (negative height in the header).</summary>
    public bool TopDown { get; set; }

    /// <summary>Bits per pixel: 1, 4, 8, 16, 24 or 32.</summary>
    public int Bpp { get; set; }

    /// <summary>Compression code: 0 none, 1 RLE 8, 2 RLE 4, 3 and 6 colour masks.</summary>
    public int Compression { get; set; }

    /// <summary>Colour masks of 16- and 32-bit pixels; MaskA is 0 when there is no alpha.</summary>
    public uint MaskR { get; set; }

    public uint MaskG { get; set; }

    public uint MaskB { get; set; }

    public uint MaskA { get; set; }

    /// <summary>Output pixel format: Rgba8 when an alpha mask was found, otherwise Rgb8.</summary>
    public PixelFormat Format { get; set; }

    /// <summary>Number of palette entries read from the file.</summary>
    public int PaletteCount { get; set; }

    /// <summary>256 palette entries of 4 bytes each, in red, green, blue, alpha order.</summary>
    public byte[] Palette { get; } = new byte[256 * 4];

    /// <summary>Stream offset of the first byte of pixel data.</summary>
    public long DataOffset { get; set; }

    /// <summary>The embedded ICC profile of a V5 header, or null when there is none.</summary>
    public byte[]? Icc { get; set; }
}
