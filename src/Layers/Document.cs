/*
 * A document owns a layer tree under its root group and the render cache its snapshots share.
 * Layer edits reach it through Invalidate, which marks the cache's tiles under the area as pending;
 * pixel and mask edits, which go straight into canvases, are found at snapshot time by diffing each
 * canvas's tile grid against the one seen last. Snapshot freezes the tree into LayerStates, and if
 * anything is pending it moves to a new revision and stamps the pending tiles with it, so earlier
 * snapshots keep their tiles and later ones redraw only what changed.
 */
using OneImage.Drawing;

namespace OneImage.Layers;

/// <summary>
/// A layered image: a tree of layers under <see cref="Root"/>, rendered through
/// <see cref="Snapshot"/>. The Create methods make layers of this document, detached until
/// added to a group, e.g. <c>doc.Root.Add(doc.CreatePixelLayer("ink"))</c>.
/// </summary>
public sealed class Document : IDisposable
{
    /// <summary>The bytes of rendered tiles the cache keeps before evicting the oldest.</summary>
    private const long CacheBudget = 64L << 20;

    private readonly RenderCache _cache;
    private readonly bool[] _pending;
    private readonly int _tilesX;
    private bool _anyPending;
    private long _revision;

    /// <param name="linear">Blend layers in linear light rather than in the format's encoding.</param>
    public Document(int width, int height, PixelFormat format, bool linear = false)
    {
        ImageLimits.CheckEngine(width, height);
        Width = width;
        Height = height;
        Format = format;
        Linear = linear;
        _tilesX = (width + Tile.Size - 1) / Tile.Size;
        int tiles = _tilesX * ((height + Tile.Size - 1) / Tile.Size);
        _pending = new bool[tiles];
        _cache = new RenderCache(tiles, CacheBudget, null!);
        Root = new GroupLayer(this, "root");
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public bool Linear { get; }
    public ImageRect Bounds => new(0, 0, Width, Height);

    /// <summary>The top group; every layer shown hangs below it.</summary>
    public GroupLayer Root { get; }

    /// <summary>Metadata given to every rendered image, such as its color profile.</summary>
    public ImageMetadata Metadata { get; set; } = ImageMetadata.Empty;

    /// <summary>An empty pixel layer the size of the document.</summary>
    public PixelLayer CreatePixelLayer(string? name = null) =>
        new(this, name!, Width, Height, 0, 0);

    /// <summary>A pixel layer showing <paramref name="canvas"/> at (x, y); the layer owns the canvas from now on.</summary>
    public PixelLayer CreatePixelLayer(Canvas canvas, int x = 0, int y = 0, string? name = null) =>
        new(this, name!, canvas, x, y);

    public FillLayer CreateFillLayer(Brush brush, string? name = null) => new(this, name!, brush);

    public AdjustmentLayer CreateAdjustmentLayer(Adjustment adjustment, string? name = null) =>
        new(this, name!, adjustment);

    public GroupLayer CreateGroup(string? name = null) => new(this, name!);

    /// <summary>Freezes the layers as they are now; later edits don't reach the snapshot.</summary>
    public DocumentSnapshot Snapshot()
    {
        var layers = Capture(Root);
        if (_anyPending)
        {
            _revision++;
            _cache.MarkChanged(_pending, _revision);
            Array.Clear(_pending);
            _anyPending = false;
        }
        return new DocumentSnapshot(this, layers, _revision, _cache, Tile.Zero(Format), Linear, Metadata, null!);
    }

    /// <summary>Disposes every layer and drops the cached tiles.</summary>
    public void Dispose()
    {
        Root.Dispose();
        _cache.Clear();
    }

    internal Canvas CreateCanvas(int width, int height, PixelFormat format) => new(width, height, format);

    /// <summary>Marks the rendered tiles under <paramref name="area"/> as changed for the next snapshot.</summary>
    internal void Invalidate(ImageRect area)
    {
        var r = area.Intersect(Bounds);
        if (r.IsEmpty) return;
        for (int ty = r.Y / Tile.Size; ty <= (r.Bottom - 1) / Tile.Size; ty++)
            for (int tx = r.X / Tile.Size; tx <= (r.Right - 1) / Tile.Size; tx++)
                _pending[ty * _tilesX + tx] = true;
        _anyPending = true;
    }

    /// <summary>
    /// Reports each tile of <paramref name="grid"/> that isn't the same tile in <paramref name="old"/>,
    /// placed at (x, y) and grown by <paramref name="reach"/>; everything when there's no old grid
    /// of the same size.
    /// </summary>
    internal static void DiffGrids(TileGrid? old, TileGrid grid, int x, int y, int reach, Action<ImageRect> dirty)
    {
        if (ReferenceEquals(old, grid)) return;
        if (old is null || old.TilesX != grid.TilesX || old.TilesY != grid.TilesY)
        {
            dirty(Layer.Widen(new ImageRect(x, y, grid.Width, grid.Height), reach));
            return;
        }
        for (int ty = 0; ty < grid.TilesY; ty++)
        {
            for (int tx = 0; tx < grid.TilesX; tx++)
            {
                int i = ty * grid.TilesX + tx;
                if (ReferenceEquals(old.Tiles[i], grid.Tiles[i])) continue;
                var tile = new ImageRect(tx * Tile.Size, ty * Tile.Size, Tile.Size, Tile.Size)
                    .Intersect(new ImageRect(0, 0, grid.Width, grid.Height));
                dirty(Layer.Widen(tile.Offset(x, y), reach));
            }
        }
    }

    private LayerState[] Capture(GroupLayer group)
    {
        var states = new LayerState[group.ChildList.Count];
        for (int i = 0; i < states.Length; i++) states[i] = Capture(group.ChildList[i]);
        return states;
    }

    private LayerState Capture(Layer layer)
    {
        Node node = null!;
        TileGrid grid = null!;
        LayerState[]? children = null;
        switch (layer)
        {
            case PixelLayer p:
                grid = p.Pixels.SnapshotGrid();
                DiffGrids(p.LastGrid, grid, p.X, p.Y, p.Reach, Invalidate);
                if (!ReferenceEquals(grid, p.LastGrid) || p.LastNode is null)
                {
                    p.LastGrid = grid;
                    p.LastNode = new GridSourceNode(grid);
                }
                node = p.LastNode;
                break;
            case FillLayer f:
                node = f.ContentNode();
                break;
            case GroupLayer g when g.Style is { Any: true } && !g.Bounds.IsEmpty:
                // A styled group's effects take their shape from its children, flattened on
                // their own and placed at the group's bounds.
                children = Capture(g);
                var flat = new DocumentSnapshot(this, children, 0, new RenderCache(_pending.Length, CacheBudget, null!),
                    Tile.Zero(Format), Linear, Metadata, null!);
                node = new ExtendNode(new DocumentNode(flat), -g.Bounds.X, -g.Bounds.Y, g.Bounds.Width, g.Bounds.Height,
                    EdgeMode.Constant, new Rgba32(0, 0, 0, 0));
                break;
        }
        var mask = layer.Mask?.Capture(r => Invalidate(Layer.Widen(r, layer.Reach)));
        var group = layer as GroupLayer;
        return new LayerState(
            layer.Kind, layer.Visible, layer.EffectiveOpacity, layer.BlendMode, layer.ClipToBelow, layer.Bounds,
            node, grid, mask!, group?.PassThrough ?? false, group is null ? [] : children ?? Capture(group),
            (layer as AdjustmentLayer)?.Adjustment!, FxPlan.Create(layer.Style, layer.Opacity, layer.FillOpacity)!);
    }
}
