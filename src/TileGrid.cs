/*
 * Holds a fixed array of tile slots in row-major order, one per 128x128 cell; an empty slot means
 * the tile comes from the backing node or is all zero. Each present tile is a reference the grid
 * owns. Cloning retains every tile again, and tiles are released either explicitly through
 * ReleaseAll or, once Arm has been called, by a finalizer object that only the grid refers to.
 * GridSourceNode exposes such a grid as a node.
 */
namespace OneImage;

/// <summary>A sparse grid of 128x128 tiles over an optional backing node.</summary>
sealed class TileGrid
{
    public TileGrid(int width, int height, PixelFormat format, Node? backing = null)
    {
        // Limits are checked before the slot array is allocated.
        ImageLimits.CheckEngine(width, height);
        Width = width;
        Height = height;
        Format = format;
        Backing = backing;
        // Rounds up to whole tiles: a width of 300 gives (300 + 127) >> 7 = 3 columns, the last
        // one partly used.
        TilesX = (width + 128 - 1) >> 7;
        TilesY = (height + 128 - 1) >> 7;
        Tiles = new Tile[TilesX * TilesY];
    }

    /// <summary>A grid sharing the same tiles, each retained once more.</summary>
    public TileGrid Clone() => new(this);

    TileGrid(TileGrid other)
    {
        Width = other.Width;
        Height = other.Height;
        Format = other.Format;
        Backing = other.Backing;
        TilesX = other.TilesX;
        TilesY = other.TilesY;
        // The slot array is copied so the clone can change its slots independently, and every tile
        // gains a reference for the clone to own.
        Tiles = (Tile[])other.Tiles.Clone();
        foreach (var tile in Tiles)
            tile?.Retain();
    }

    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public Node? Backing { get; }
    public int TilesX { get; }
    public int TilesY { get; }
    public Tile[] Tiles { get; }
    public bool Shared { get; set; }
    /// <summary>Releases every present tile and nulls the slots.</summary>
    public void ReleaseAll() => TileGridReleaser.ReleaseTiles(Tiles);

    public bool Armed => _releaser != null;

    /// <summary>
    /// The releaser holds the same array as Tiles, so slots already nulled by ReleaseAll are not
    /// released again by the finalizer.
    /// </summary>
    public void Arm() => _releaser ??= new TileGridReleaser(Tiles);

    TileGridReleaser? _releaser;
}
/// <summary>A node whose tiles come from a <see cref="TileGrid"/>; missing tiles come from the grid's backing node, or are zero without one.</summary>
sealed class GridSourceNode : Node
{
    readonly TileGrid _grid;

    public GridSourceNode(TileGrid grid)
        : base(grid.Width, grid.Height, grid.Format, new OpDescriptor("canvas", [new OpParameter("width", (long)grid.Width), new OpParameter("height", (long)grid.Height)]), [])
        => _grid = grid;

    public override bool Cacheable => false; // the tiles already are the cache.

    public override bool DirectStorage => _grid.Backing is null; // the tiles are the data.

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // Slots are indexed row-major, ty * TilesX + tx.
        if (_grid.Tiles[ty * _grid.TilesX + tx] is { } tile)
        {
            tile.Retain();
            // Keeps the grid, and with it any armed releaser, reachable until the tile is
            // retained, so a finalizer cannot release the tile in between.
            GC.KeepAlive(_grid);
            return tile;
        }
        return _grid.Backing is null ? Tile.Zero(Format).Retain() : _grid.Backing.GetTile(tx, ty, context);
    }
}
/// <summary>Releases a grid's tiles when the last reference to this object is collected.</summary>
sealed class TileGridReleaser
{
    readonly Tile?[] _tiles;

    public TileGridReleaser(Tile?[] tiles) => _tiles = tiles;

    ~TileGridReleaser() => ReleaseTiles(_tiles);

    /// <summary>Releases every present tile once, nulling its slot atomically.</summary>
    public static void ReleaseTiles(Tile?[] tiles)
    {
        // Interlocked.Exchange lets ReleaseAll and the finalizer overlap while each tile is still
        // released at most once.
        for (var i = 0; i < tiles.Length; i++)
            Interlocked.Exchange(ref tiles[i], null)?.Release();
    }
}
