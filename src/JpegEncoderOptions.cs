namespace OneImage;

/// <summary>
/// Per-encoder options for JPEG.
/// </summary>
public sealed class JpegEncoderOptions : ImageEncoderOptions
{
    /// <summary>
    /// Gets or sets the quantisation quality, 1 through 100 (libjpeg scaling). Default 75.
    /// </summary>
    public int Quality { get; set; } = 75;

    /// <summary>Gets or sets the chroma subsampling of colour output.</summary>
    public JpegSubsampling Subsampling { get; set; }

    /// <summary>Gets or sets whether to write a progressive JPEG. Default false.</summary>
    public bool Progressive { get; set; }

    /// <summary>
    /// Gets or sets whether to fit per-stream Huffman tables to the written stream instead of
    /// emitting the Annex K tables. Default true.
    /// </summary>
    public bool OptimizeHuffman { get; set; } = true;

    /// <summary>Gets or sets the restart interval in MCUs; 0 disables restart markers. Default 0.</summary>
    public int RestartInterval { get; set; }
}
