/*
 * Receives the rows of a decoded lossless image as packed ARGB words, top to bottom.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Row consumer for the lossless decoder's ARGB output.</summary>
internal interface IArgbRowSink
{
    /// <summary>Takes row <paramref name="y"/>; the span is only valid during the call.</summary>
    void WriteRow(int y, ReadOnlySpan<uint> argb);
}
