/*
 * Small contracts of the tile engine: the per-tile map of TileReducer, a one-element sequence for
 * graph walks over a single root, and the decoder state that can drop its cached data.
 */
using System.Collections;

namespace OneImage;

/// <summary>Maps one tile's bytes (covering <paramref name="rect"/>, 128 pixels per stored row) to a partial result.</summary>
internal delegate TPartial TileMap<TPartial>(ImageRect rect, ReadOnlySpan<byte> tile);

/// <summary>A sequence holding a single item, without allocating an array for it.</summary>
internal readonly struct OneOrMany<T>(T one) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return one;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Decoder state that holds cached decoded data it can drop and rebuild on demand.</summary>
internal interface IReleasableDecoderState
{
    void ReleaseCached();
}

/// <summary>A decoder whose tiles are cheap to decode again, so the tile cache does not keep them.</summary>
internal interface ICheapTileDecoder
{
}
