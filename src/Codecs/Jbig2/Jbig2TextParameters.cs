/*
 * Carries a text region's settings and inputs from the segment parser to Jbig2TextRegion.Decode,
 * each set once through its init accessor.
 */
namespace OneImage.Codecs.Jbig2;

internal sealed class Jbig2TextParameters
{
    public bool Huffman { get; init; }
    public bool Refine { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Holds the segment's unsigned 32-bit instance count without loss.
    /// </summary>
    public long InstanceCount { get; init; }
    public int LogStrips { get; init; }
    public required IReadOnlyList<Jbig2Bitmap> Symbols { get; init; }
    public int SymbolCodeLength { get; init; }
    /// <summary>
    /// Set only in Huffman mode, as the region's own symbol ID code table.
    /// </summary>
    public Jbig2HuffmanTable? SymbolCodes { get; init; }
    public int DefaultPixel { get; init; }
    public Jbig2CombinationOperator CombinationOperator { get; init; }
    public bool Transposed { get; init; }
    public int ReferenceCorner { get; init; }
    /// <summary>
    /// Signed, in the range -16 to 15.
    /// </summary>
    public int DeltaSOffset { get; init; }
    public Jbig2HuffmanTable? HuffFs { get; init; }
    public Jbig2HuffmanTable? HuffDs { get; init; }
    public Jbig2HuffmanTable? HuffDt { get; init; }
    public Jbig2HuffmanTable? HuffRdw { get; init; }
    public Jbig2HuffmanTable? HuffRdh { get; init; }
    public Jbig2HuffmanTable? HuffRdx { get; init; }
    public Jbig2HuffmanTable? HuffRdy { get; init; }
    public Jbig2HuffmanTable? HuffRsize { get; init; }
    public int RefinementTemplate { get; init; }
    /// <summary>
    /// Keeps the -1 offsets when the segment carries none.
    /// </summary>
    public sbyte[] RefinementAt { get; init; } = [-1, -1, -1, -1];
}
