/*
 * Per-tile bookkeeping: each tile's marker set, sized by component count, plus the codestream byte
 * ranges of its tile-parts.
 */
namespace OneImage.Codecs.Jpx;

// One tile-part: the byte ranges of its data in the codestream.
internal sealed class JpxTilePart
{
    public int DataOffset;           // start of the packed data in the codestream
    public int DataLength;
    public int PptStart;
    public int PptEnd;
    public int PpmLength;
    /// <summary>
    /// Starts at -1, unlike the other offsets.
    /// </summary>
    public int PpmOffset = -1;
}

// Everything a decoder needs for one tile: markers it found in its headers, and the packet data they describe. A tile's data arrives as one piece or as several tile-parts.
internal sealed class JpxTileEntry(int components)
{
    public JpxMarkerSet Set { get; } = new(components);

    public List<JpxTilePart> Parts { get; } = [];
}
