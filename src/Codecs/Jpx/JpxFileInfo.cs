namespace OneImage.Codecs.Jpx;

/// <summary>Everything a JP2 file (or its JPH form) can record besides the codestream.</summary>
internal sealed class JpxFileInfo
{
    /// <summary>True for a file (which has a codestream box); false for a bare codestream.</summary>
    public bool IsFile;

    /// <summary>The codestream: the codestream box's payload, or the whole input for a bare codestream.</summary>
    public ReadOnlyMemory<byte> Codestream;

    /// <summary>Resolved from the colour specification boxes.</summary>
    public JpxColorSpace ColorSpace;

    /// <summary>The ICC profile of a method-2 colour specification box, if any.</summary>
    public ReadOnlyMemory<byte> Icc;

    /// <summary>True if the file has a palette box; the palette arrays below are then non-empty.</summary>
    public bool HasPalette;

    /// <summary>Columns of the palette box: (bits, signed) per column.</summary>
    public (int Bits, bool Signed)[] PaletteColumns = [];

    /// <summary>Palette values: [row][column].</summary>
    public ushort[][] PaletteValues = [];

    /// <summary>
    /// Component mapping records: (component, MTYP — 0 direct or 1 palette, PCOL). Empty when the
    /// file has no component mapping box.
    /// </summary>
    public (int Component, int Mtyp, int Pcol)[] ComponentMap = [];

    /// <summary>Channel definition records: (channel index, TYP — 0 colour/1 opacity/2 premult, ASSOC).</summary>
    public (int Channel, int Typ, int Assoc)[] ChannelDefinitions = [];
}
