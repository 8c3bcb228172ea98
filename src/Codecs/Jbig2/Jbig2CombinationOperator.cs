/*
 * How a region's pixels combine with the page or region below, in the order of the segment flags.
 */
namespace OneImage.Codecs.Jbig2;

internal enum Jbig2CombinationOperator
{
    Or,
    And,
    Xor,
    Xnor,
}
