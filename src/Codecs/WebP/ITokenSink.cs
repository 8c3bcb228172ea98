/*
 * Constraint for the token consumers the lossy encoder runs its macroblock levels through, either
 * gathering statistics or writing the bitstream. The consumers are structs bound as generic
 * arguments, so the scan is specialised per sink.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Consumer of the lossy encoder's coefficient tokens.</summary>
internal interface ITokenSink
{
    /// <summary>Takes one tree bit coded with coefficient probability <paramref name="probIndex"/> (0..1055).</summary>
    void Put(int bit, int probIndex);

    /// <summary>Takes one bit coded with a fixed probability (signs and extra bits).</summary>
    void PutFixed(int bit, int prob);
}
