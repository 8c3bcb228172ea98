/*
 * Per-thread counters of the blocks the decoder inverse-transformed at full size and at reduced
 * size. A worker thread's counts are merged into the caller's thread when it is joined.
 */
namespace OneImage.Codecs.Jpeg;

internal static class JpegDiagnostics
{
    [ThreadStatic] public static long FullBlocks;
    [ThreadStatic] public static long ReducedBlocks;
}
