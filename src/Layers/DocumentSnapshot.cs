/*
 * Freezes a document's layers at one revision and renders them tile by tile through a cache shared
 * across snapshots. DocumentSnapshot.Render wraps the snapshot in a DocumentNode. The node's
 * ComputeTile first asks RenderCache for a tile valid at the snapshot's revision; otherwise it
 * runs a TileJob and offers the result back through Put. MarkChanged stamps tiles with the
 * revision at which they changed, and TryGet and Put compare that stamp with each tile's computed
 * revision to skip stale tiles. RenderCache guards its arrays with one lock and counts computed
 * and reused tiles with interlocked operations.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OneImage.Layers;

/// <summary>
/// Copies width, height and format from the document at construction. All other state is handed in
/// already built, and every property is read-only afterwards, with Arithmetic settable only at
/// initialization.
/// </summary>
public sealed class DocumentSnapshot
{
    internal DocumentSnapshot(Document document, LayerState[] layers, long revision, RenderCache cache, Tile background, bool linear, ImageMetadata metadata, SpillTileStore store)
    {
        Width = document.Width;
        Height = document.Height;
        Format = document.Format;
        Revision = revision;
        Layers = layers;
        Cache = cache;
        Background = background;
        Linear = linear;
        Metadata = metadata;
        Store = store;
    }

    public int Width { get; }

    public int Height { get; }

    public PixelFormat Format { get; }

    public long Revision { get; }

    internal LayerState[] Layers { get; }

    internal RenderCache Cache { get; }

    internal Tile Background { get; }

    internal bool Linear { get; }

    internal SrcOverArithmetic Arithmetic { get; init; }

    internal ImageMetadata Metadata { get; }

    internal SpillTileStore Store { get; }

    public Image Render()
    {
        // Each call builds a new node over the same snapshot, so repeated renders go through the
        // same shared cache. A zero TimeSpan is passed, and the snapshot's metadata is attached to
        // the result.
        return Image.FromNode(new DocumentNode(this), default(TimeSpan)).WithMetadata(Metadata);
    }
}

/// <summary>
/// Per-layer settings as captured for a snapshot, with nested layers in Children. Nothing changes
/// after construction, and Fx defaults to null.
/// </summary>
internal sealed class LayerState
{
    public LayerState(LayerKind kind, bool visible, float opacity, BlendMode blend, bool clip, ImageRect bounds, Node node, TileGrid grid, MaskState mask, bool passThrough, LayerState[] children, Adjustment adjustment, FxPlan fx = null)
    {
        Kind = kind;
        Visible = visible;
        Opacity = opacity;
        Blend = blend;
        Clip = clip;
        Bounds = bounds;
        Node = node;
        Grid = grid;
        Mask = mask;
        PassThrough = passThrough;
        Children = children;
        Adjustment = adjustment;
        Fx = fx;
    }

    public LayerKind Kind { get; }

    public bool Visible { get; }

    public float Opacity { get; }

    public BlendMode Blend { get; }

    public bool Clip { get; }

    public ImageRect Bounds { get; }

    public Node Node { get; }

    public TileGrid Grid { get; }

    public MaskState Mask { get; }

    public bool PassThrough { get; }

    public LayerState[] Children { get; }

    public Adjustment Adjustment { get; }

    public FxPlan Fx { get; }
}

internal sealed class DocumentNode : Node
{
    private readonly DocumentSnapshot _snapshot;

    public DocumentNode(DocumentSnapshot snapshot)
        : base(snapshot.Width, snapshot.Height, snapshot.Format,
            new OpDescriptor("document", new OpParameter[]
            {
                new OpParameter("revision", snapshot.Revision),
                new OpParameter("layers", (long)snapshot.Layers.Length),
            }),
            Array.Empty<Node>())
    {
        _snapshot = snapshot;
    }

    public override bool Cacheable => false;

    protected override bool PipelinePrivate => false;

    /// <summary>
    /// The index is row-major: tile (2, 1) in a grid 4 tiles wide is index 6. A hit returns a tile
    /// the cache has already retained for the caller. A miss computes the tile, counts it and
    /// offers it to the cache along with the background tile, which Put charges no cost for when
    /// the job returned that same tile.
    /// </summary>
    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        int index = ty * TilesX + tx;
        RenderCache cache = _snapshot.Cache;
        Tile cached = cache.TryGet(index, _snapshot.Revision);
        if (cached != null)
        {
            return cached;
        }

        Tile tile = new TileJob(_snapshot, TileRect(tx, ty), context.Nested).Run();
        cache.CountComputed();
        cache.Put(index, tile, _snapshot.Revision, _snapshot.Background);
        return tile;
    }
}

/// <summary>
/// Keeps one slot per tile index, each with the revision it was computed at, the last revision it
/// was marked changed at, and its cost. Without a spill store, slots are evicted in insertion order
/// once the summed cost passes the budget. With a store, tiles are copied into it and are not
/// evicted here.
/// </summary>
internal sealed class RenderCache
{
    private readonly Tile[] _tiles;
    private readonly long[] _computedAt;
    private readonly long[] _changedAt;
    private readonly int[] _cost;
    private readonly long _budget;
    private readonly SpillTileStore _store;
    private readonly object _gate = new object();
    private readonly Queue<int> _order = new Queue<int>();
    private long _bytes;
    private long _computed;
    private long _reused;

    public RenderCache(int tileCount, long budget, SpillTileStore store)
    {
        _tiles = new Tile[tileCount];
        _computedAt = new long[tileCount];
        _changedAt = new long[tileCount];
        _cost = new int[tileCount];
        _budget = budget;
        _store = store;
    }

    public long Computed => Interlocked.Read(ref _computed);

    public long Reused => Interlocked.Read(ref _reused);

    public void CountComputed()
    {
        Interlocked.Increment(ref _computed);
    }

    public Tile TryGet(int index, long snapshotRevision)
    {
        lock (_gate)
        {
            Tile tile = _tiles[index];
            // A tile is reused only if no change is newer than both its computed revision and the
            // snapshot. Computed at 7, changed at 5 and snapshot 6 gives 5 <= min(7, 6), a hit;
            // snapshot 4 misses, and a change at 8 misses for every snapshot. TryRetain must
            // succeed so the caller gets its own reference.
            if (tile != null && _changedAt[index] <= Math.Min(_computedAt[index], snapshotRevision) && tile.TryRetain())
            {
                Interlocked.Increment(ref _reused);
                return tile;
            }
        }

        return null;
    }

    public void Put(int index, Tile tile, long snapshotRevision, Tile shared)
    {
        Tile spilled = null;
        bool isShared = ReferenceEquals(tile, shared);
        // The copy into the store is made before the lock is taken, and the background tile is
        // never copied.
        if (_store != null && !isShared)
        {
            spilled = Tile.Rent(tile.Length, false, _store);
            tile.Span.CopyTo(spilled.Span);
            spilled.Seal();
        }

        lock (_gate)
        {
            // Drops the offer if this snapshot predates the slot's last change, or if the slot
            // holds a still-valid tile computed at a later revision. A dropped copy is released,
            // while the caller's tile is left alone.
            if (_changedAt[index] > snapshotRevision
                || (_tiles[index] != null && _computedAt[index] > snapshotRevision && _changedAt[index] <= _computedAt[index]))
            {
                spilled?.Release();
                return;
            }

            // The cache keeps its own reference: either the spilled copy or an extra retain on the
            // caller's tile.
            Tile stored = spilled ?? tile.Retain();
            Tile previous = _tiles[index];
            _tiles[index] = stored;
            _computedAt[index] = snapshotRevision;
            if (previous != null)
            {
                _bytes -= _cost[index];
                previous.Release();
            }

            // The background tile costs 0, so it never counts toward the budget.
            _cost[index] = isShared ? 0 : stored.Length;
            _bytes += _cost[index];
            _order.Enqueue(index);
            if (_store == null)
            {
                // Eviction is first-in, first-out. With budget 100 and tiles of length 40, the
                // third Put brings the total to 120 and evicts the oldest slot, leaving 80. The
                // queue gets one entry per Put, so stale or repeated indices are dequeued too; the
                // slot just written is skipped and its entry discarded.
                while (_bytes > _budget && _order.TryDequeue(out int victim))
                {
                    Tile evicted = _tiles[victim];
                    if (evicted != null && victim != index)
                    {
                        _tiles[victim] = null;
                        _bytes -= _cost[victim];
                        evicted.Release();
                    }
                }

                if (_order.Count > 4 * _tiles.Length)
                {
                    CompactOrder();
                }
            }
            else if (_order.Count > 4 * _tiles.Length)
            {
                _order.Clear();
            }
        }
    }

    // Keeps the first queued entry of each index that still holds a tile, in queue order.
    private void CompactOrder()
    {
        bool[] seen = new bool[_tiles.Length];
        int count = _order.Count;
        for (int i = 0; i < count; i++)
        {
            int entry = _order.Dequeue();
            if (_tiles[entry] != null && !seen[entry])
            {
                seen[entry] = true;
                _order.Enqueue(entry);
            }
        }
    }

    /// <summary>
    /// Only stamps revisions; cached tiles stay until a TryGet or Put compares them against the
    /// stamp.
    /// </summary>
    public void MarkChanged(bool[] changed, long revision)
    {
        lock (_gate)
        {
            for (int i = 0; i < changed.Length; i++)
            {
                if (changed[i])
                {
                    _changedAt[i] = revision;
                }
            }
        }
    }

    /// <summary>
    /// Releases every held tile and resets the cost total and the queue. The change and computed
    /// stamps and the counters are kept.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            for (int i = 0; i < _tiles.Length; i++)
            {
                _tiles[i]?.Release();
                _tiles[i] = null;
            }

            _bytes = 0L;
            _order.Clear();
        }
    }
}

/// <summary>
/// Serves one existing tile: ComputeTile ignores the coordinates and returns that tile with a fresh
/// reference for the caller to release.
/// </summary>
internal sealed class HeldTileNode : Node
{
    private readonly Tile _tile;

    public HeldTileNode(Tile tile, ImageRect rect, PixelFormat format)
        : base(rect.Width, rect.Height, format, new OpDescriptor("tile", Array.Empty<OpParameter>()), Array.Empty<Node>())
    {
        _tile = tile;
    }

    public override bool Cacheable => false;

    public override bool DirectStorage => true;

    protected override bool PipelinePrivate => false;

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        return _tile.Retain();
    }
}
