namespace OneImage.Layers;

/// <summary>
/// What a layer effect reads of its layer: the box its fills align to, the document's rectangle,
/// and the layer's shape as alpha over any region of the document.
/// </summary>
internal interface IFxSource
{
    /// <summary>The rectangle gradients and patterns align with.</summary>
    ImageRect Box { get; }

    /// <summary>The whole document, which unaligned fills span.</summary>
    ImageRect Document { get; }

    /// <summary>
    /// Writes the layer's alpha over <paramref name="region"/>, row by row with the region's
    /// width as stride, into the first Width × Height entries of <paramref name="dest"/>.
    /// </summary>
    void ReadAlpha(ImageRect region, float[] dest);
}
