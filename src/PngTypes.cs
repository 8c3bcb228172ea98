/*
 * PngTypes: the small shared PNG types that the decoder, encoder, row reader and pixel kernels
 * hand each other: the unpack mode and context chosen from IHDR/PLTE/tRNS, an (A)PNG frame
 * description, the row target and row reader callbacks, and the encoder's filter and color modes.
 */
namespace OneImage;

/// <summary>How a decoded PNG row is turned into the output pixel format.</summary>
internal enum PngUnpackMode : byte { Copy, Swap16, LowGray, Palette, Rgb8Key, Gray16ToRgba, Rgb16Key }

/// <summary>The conversion state for PNG rows: mode, bit depth, tRNS key and palette (RGBA, 256 entries).</summary>
internal sealed class PngUnpackContext
{
    public PngUnpackMode Mode;
    public int BitDepth;
    public int KeyR = -1, KeyG, KeyB;
    public bool HasAlphaSample;
    public bool PaletteHasAlpha;
    public byte[] Palette = new byte[1024];
}

/// <summary>One frame of an (A)PNG: its region, timing, disposal and blending, and where its data starts.</summary>
internal struct PngFrameDesc
{
    public int Width, Height, X, Y;
    public ushort DelayNum, DelayDen;
    public byte Dispose, Blend;
    public long DataOffset;
    public bool IsFdat;
}

/// <summary>Receives decoded, unpacked rows in batches.</summary>
internal interface IPngRowTarget
{
    void Rows(int y, ReadOnlySpan<byte> rows, int count);
}

/// <summary>Reads <paramref name="count" /> source rows starting at <paramref name="y" /> into <paramref name="destination" />.</summary>
internal delegate void PngRowReader(int y, int count, Span<byte> destination);

/// <summary>PNG row filter selection for encoding.</summary>
public enum PngFilterMode { Adaptive, None, Sub, Up, Average, Paeth }

/// <summary>PNG color type selection for encoding.</summary>
public enum PngColorMode { Auto, Truecolor, Indexed }
