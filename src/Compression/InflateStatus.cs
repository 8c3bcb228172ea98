/*
 * Why an inflate call returned.
 */
namespace OneImage.Compression;

internal enum InflateStatus
{
    NeedInput,
    NeedOutput,
    FinalBlock,
    Done,
}
