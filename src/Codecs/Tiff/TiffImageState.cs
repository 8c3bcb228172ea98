namespace OneImage.Codecs.Tiff;

/// <summary>
/// The decoder state an ImageInfo carries for TIFF: the parsed file, its frames, the decoded-block
/// cache shared by every reader of the file and the count of blocks decoded.
/// </summary>
internal sealed class TiffImageState(TiffFile file, TiffFrame[] frames) : IReleasableDecoderState
{
    private const long CacheBudgetBytes = 64L << 20;

    public TiffFile File { get; } = file;

    public TiffFrame[] Frames { get; } = frames;

    public TiffBlockCache Cache { get; } = new(CacheBudgetBytes);

    public long BlocksDecoded;

    /// <summary>Drops the cached blocks; they are decoded again when read.</summary>
    public void ReleaseCached() => Cache.Clear();
}
