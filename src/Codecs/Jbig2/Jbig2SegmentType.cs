/*
 * The segment types of a JBIG2 segment header (T.88 §7.3), by their type numbers.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>
/// Values are the header's type numbers. Within each kind the Immediate form is two above
/// Intermediate, and ImmediateLossless is one above Immediate, for example 36, 38, 39.
/// </summary>
internal enum Jbig2SegmentType
{
    SymbolDictionary = 0,
    IntermediateTextRegion = 4,
    ImmediateTextRegion = 6,
    ImmediateLosslessTextRegion = 7,
    PatternDictionary = 16,
    IntermediateHalftoneRegion = 20,
    ImmediateHalftoneRegion = 22,
    ImmediateLosslessHalftoneRegion = 23,
    IntermediateGenericRegion = 36,
    ImmediateGenericRegion = 38,
    ImmediateLosslessGenericRegion = 39,
    IntermediateRefinementRegion = 40,
    ImmediateRefinementRegion = 42,
    ImmediateLosslessRefinementRegion = 43,
    PageInformation = 48,
    EndOfPage = 49,
    EndOfStripe = 50,
    EndOfFile = 51,
    Tables = 53,
}
