/*
 * Plain data carriers passed between JBIG2 segment handlers: a parsed segment header with its
 * referred-to segment numbers and data span, a symbol dictionary's symbols and two context byte
 * arrays, and a positioned bitmap with its combination operator.
 */
namespace OneImage.Codecs.Jbig2;

internal readonly struct Jbig2SegmentHeader(
    uint number, int type, uint page, uint[] referred, int dataStart, long dataLength)
{
    public uint Number { get; } = number;
    public int Type { get; } = type;
    public uint Page { get; } = page;
    public uint[] Referred { get; } = referred;
    public int DataStart { get; } = dataStart;
    public long DataLength { get; } = dataLength;
}

// What a symbol dictionary passes on.
internal sealed class Jbig2SymbolDictionaryResult
{
    public required Jbig2Bitmap[] Symbols { get; init; }
    /// <summary>
    /// Stays null unless it is set.
    /// </summary>
    public byte[] GenericContexts { get; init; } = null!;
    public byte[] RefinementContexts { get; init; } = null!;
}

internal sealed class Jbig2AuxiliaryRegion
{
    public required Jbig2Bitmap Bitmap { get; init; }
    public long X { get; init; }
    public long Y { get; init; }
    public Jbig2CombinationOperator Operator { get; init; }
}
