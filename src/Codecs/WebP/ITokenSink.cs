/*
 * Constraint for the token consumers the lossy encoder runs its macroblock levels through, either
 * gathering statistics or writing the bitstream. The consumers are structs bound as generic
 * arguments, so the scan is specialised per sink.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Consumer of the lossy encoder's coefficient tokens.</summary>
internal interface ITokenSink
{
}
