/*
 * Turns a flattened path into the non-horizontal edges that can affect an image, plus an index of
 * which edges reach each 128-pixel tile row. Build and BuildScoped flatten the path relative to an
 * origin. Fill closes each figure and passes its edges to AddEdge, which drops edges that lie
 * wholly above, below or right of the image while tracking their clamped bounds. Bucket then
 * derives the tile range and fills the row index in three passes: count, prefix sum and scatter.
 * BuildScoped reuses per-thread spare regions and a flattening buffer, and Recycle hands a region
 * back for the next call.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Drawing;

/// <summary>
/// A flattened path's edges in image space, bucketed by tile row so that each tile row only
/// tests the edges that reach it. Edges are stored relative to (OriginX, OriginY).
/// </summary>
internal sealed class Raster
{
    /// <summary>
    /// TileSize and TileShift must agree, because 1 &lt;&lt; 7 is 128 and every shift by TileShift
    /// stands in for a division by TileSize.
    /// </summary>
    private const int TileSize = 128;
    private const int TileShift = 7;
    /// <summary>
    /// AddEdge throws before storing an edge that would pass this count, so the edge array never
    /// grows beyond it.
    /// </summary>
    private const int MaxEdges = 1 << 25;
    private const long MaxBucketEntries = 1L << 25; // total edge-row pairs across all tiles
    // The largest buffers are recycled only up to this size, so a process rendering at a fixed
    // resolution stops allocating; a very complex path gets its memory back after the render.
    private const int MaxKeptEdges = 16384;
    private const int MaxKeptItems = 32768;
    private const int MaxKeptPoints = 65536;
    /// <summary>
    /// Each thread has its own two slots, so no locking is needed. BuildScoped takes s_spare0
    /// before s_spare1, and Recycle refills them in the same order.
    /// </summary>
    [ThreadStatic] private static Raster? s_spare0, s_spare1;
    [ThreadStatic] private static FlatPath? s_flat;
    private int _count;
    /// <summary>
    /// Set when an edge was dropped or cut at the right border. Bucket then stretches MaxTileX to
    /// the last tile column.
    /// </summary>
    private bool _rightClipped;
    private Edge[] _edges = new Edge[16];
    private int[] _rowStart = []; // prefix sums over TilesY + 1
    /// <summary>
    /// Edge indices, stored row after row in the ranges that _rowStart gives.
    /// </summary>
    private int[] _rowItems = [];
    /// <summary>
    /// Per-row write cursor, used only while Bucket scatters indices into _rowItems.
    /// </summary>
    private int[] _fill = [];
    /// <summary>
    /// Image-space bounds of the kept edges, each clamped to the image. The extreme starting values
    /// make the first Min or Max call replace them.
    /// </summary>
    private double _minX = double.MaxValue, _maxX = double.MinValue, _minY = double.MaxValue, _maxY = double.MinValue;

    /// Highest tile column and row any edge reaches; -1 while there are no edges.
    public int MaxTileX { get; private set; } = -1;
    /// <summary>
    /// Together with MinTileX and MinTileY set to 0, the -1 makes the tile range empty until Bucket
    /// sets it.
    /// </summary>
    public int MaxTileY { get; private set; } = -1;

    private Raster(int width, int height)
    {
        Width = width;
        Height = height;
        // Example: a width of 300 gives (300 + 127) >> 7 = 3 tile columns, and a width of 0 gives
        // none.
        TilesX = (width + TileSize - 1) >> TileShift;
        TilesY = (height + TileSize - 1) >> TileShift;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int TilesX { get; private set; }
    public int TilesY { get; private set; }
    public int MinTileX { get; private set; }
    public int MinTileY { get; private set; }
    public bool UnionCoverage { get; private set; }
    /// <summary>
    /// Edges are stored relative to this origin, so adding OriginX and OriginY to an edge's
    /// coordinates gives image coordinates.
    /// </summary>
    public double OriginX { get; private set; }
    public double OriginY { get; private set; }
    public int EdgeCount => _count;

    public ReadOnlySpan<Edge> Edges => _edges.AsSpan(0, _count);

    /// <summary>
    /// Valid only after Bucket, for ty from 0 to TilesY - 1. The result lists the indices into
    /// Edges of every edge whose clamped y range meets that tile row.
    /// </summary>
    public ReadOnlySpan<int> RowEdges(int ty) => _rowItems.AsSpan(_rowStart[ty], _rowStart[ty + 1] - _rowStart[ty]);

    /// <summary>
    /// While there are no edges MaxTileX is -1, so this is false for every tile. It is also false
    /// for a row whose index range is empty.
    /// </summary>
    public bool MayTouch(int tx, int ty) =>
        tx >= MinTileX && tx <= MaxTileX && ty >= MinTileY && ty <= MaxTileY && _rowStart[ty + 1] > _rowStart[ty];

    /// <summary>A fill region built on fresh buffers of its own.</summary>
    public static Raster Build(Path path, System.Numerics.Matrix3x2 matrix, int width, int height, double tolerance)
    {
        // Uses a FlatPath of its own, so nothing is taken from or returned to the per-thread
        // spares.
        var flat = Flattener.FlattenRelative(path, matrix, tolerance, (0, 0, width, height),
            new FlatPath(1 << 24));
        var r = Fill(new Raster(width, height), flat);
        r.UnionCoverage = path.UnionCoverage;
        return r;
    }

    /// <summary>A transient fill region — recycled for the next draw on this thread (the regions
    /// are per render, so reusing their large arrays stops the rasterizer allocating per fill).</summary>
    public static Raster BuildScoped(Path path, System.Numerics.Matrix3x2 matrix, int width, int height,
        double tolerance)
    {
        // The flattened path and the fill region are the two large working buffers; both are
        // recycled per thread so a drawing stops allocating after the first few render calls.
        var flat = s_flat ?? new FlatPath(1 << 24);
        // The slot is cleared while the buffer is in use, so a nested call on the same thread
        // allocates its own buffer instead of sharing this one.
        s_flat = null;
        flat.Reset();
        try
        {
            Flattener.FlattenRelative(path, matrix, tolerance, (0, 0, width, height), flat);
            Raster r;
            // A spare region keeps its arrays from an earlier render; a new one starts at size 0
            // and is sized by Reset.
            if (s_spare0 != null)
            {
                r = s_spare0;
                s_spare0 = null;
            }
            else if (s_spare1 != null)
            {
                r = s_spare1;
                s_spare1 = null;
            }
            else
            {
                r = new Raster(0, 0);
            }

            // Reset clears the counts, bounds and tile range but keeps the arrays. Bucket clears
            // them only as far as TilesY needs.
            r.Reset(width, height);
            r = Fill(r, flat);
            r.UnionCoverage = path.UnionCoverage;
            return r;
        }
        finally
        {
            // Oversized buffers are dropped so a one-off huge path doesn't pin memory per thread.
            if (flat.Xy.Length <= 1 << 17)
            {
                // Runs in the finally block, so the buffer is kept for reuse even when flattening
                // or Fill throws.
                s_flat = flat;
            }
        }
    }

    /// <summary>
    /// After this call the region can be taken and Reset by a later BuildScoped on the same thread.
    /// When both slots are full, the instance is simply not kept.
    /// </summary>
    public void Recycle()
    {
        // The largest buffers dropped instead of being recycled, so a one-off enormous path
        // doesn't pin tens of megabytes for every thread afterwards.
        if (_edges.Length > MaxKeptEdges || _rowItems.Length > MaxKeptItems)
        {
            return;
        }

        if (s_spare0 == null)
        {
            s_spare0 = this;
            return;
        }

        s_spare1 ??= this;
    }

    private void Reset(int width, int height)
    {
        Width = width;
        Height = height;
        TilesX = (width + TileSize - 1) >> TileShift;
        TilesY = (height + TileSize - 1) >> TileShift;
        _count = 0;
        _minX = double.MaxValue;
        _maxX = double.MinValue;
        _minY = double.MaxValue;
        _maxY = double.MinValue;
        _rightClipped = false;
        UnionCoverage = false;
        MinTileX = 0;
        MaxTileX = -1;
        MinTileY = 0;
        MaxTileY = -1;
    }

    private static Raster Fill(Raster r, FlatPath flat)
    {
        r.OriginX = flat.OriginX;
        r.OriginY = flat.OriginY;
        var s = 0;
        for (var f = 0; f < flat.FigureCount; f++)
        {
            var e = flat.Ends[f];
            // Figures with fewer than three points are skipped. Starting from the last point makes
            // the first edge run from last to first, which closes the figure: points a, b, c give
            // the edges c→a, a→b and b→c.
            if (e - s >= 3)
            {
                double px = flat.Xy[2 * (e - 1)], py = flat.Xy[2 * (e - 1) + 1];
                for (var i = s; i < e; i++)
                {
                    double nx = flat.Xy[2 * i], ny = flat.Xy[2 * i + 1];
                    r.AddEdge(px, py, nx, ny);
                    px = nx;
                    py = ny;
                }
            }

            s = e;
        }

        r.Bucket();
        return r;
    }

    private void AddEdge(double x0, double y0, double x1, double y1)
    {
        // A horizontal edge spans no height, so it is never stored.
        if (y0 == y1)
        {
            return;
        }

        // Edges left of the image are kept; only edges wholly above, below or to the right of it
        // are dropped.
        var w = (double)Width;
        var h = (double)Height;
        var sy0 = y0 + OriginY;
        var sy1 = y1 + OriginY;
        var ey0 = Math.Min(sy0, sy1);
        var ey1 = Math.Max(sy0, sy1);
        if (ey1 <= 0 || ey0 >= h)
        {
            return; // edge is entirely above or below the image; contributes nothing
        }

        // An edge wholly right of the image is dropped, but the tile range must then reach the
        // right border of the image.
        var sx0 = x0 + OriginX;
        var sx1 = x1 + OriginX;
        var ex0 = Math.Min(sx0, sx1);
        var ex1 = Math.Max(sx0, sx1);
        if (ex0 >= w)
        {
            _rightClipped = true;
            return;
        }

        // The limit is checked before the array grows or the edge is stored.
        if (_count == MaxEdges)
        {
            throw new ImageLimitException(
                $"The path produces more than {MaxEdges} edges inside the image.");
        }

        if (_count == _edges.Length)
        {
            Array.Resize(ref _edges, _edges.Length * 2);
        }

        // A polygon edge that crosses the right border of the image extends the tile range to it:
        // without this the range stops short and a run of bounding pixels comes out blank.
        if (ex1 > w)
        {
            _rightClipped = true;
        }

        // The edge is stored relative to the origin, as float, while the bounds are in image
        // space, clamped. Example: ex1 = 700 with a width of 512 raises _maxX only to 512.
        _edges[_count++] = new Edge { X0 = (float)x0, Y0 = (float)y0, X1 = (float)x1, Y1 = (float)y1 };
        _minX = Math.Min(_minX, Math.Clamp(ex0, 0, w));
        _maxX = Math.Max(_maxX, Math.Clamp(ex1, 0, w));
        _minY = Math.Min(_minY, Math.Clamp(ey0, 0, h));
        _maxY = Math.Max(_maxY, Math.Clamp(ey1, 0, h));
    }

    private void Bucket()
    {
        // _rowStart has TilesY + 1 entries and is zeroed first, because a recycled region still
        // holds counts from its previous render.
        if (_rowStart.Length < TilesY + 1)
        {
            _rowStart = new int[TilesY + 1];
        }
        else
        {
            Array.Clear(_rowStart, 0, TilesY + 1);
        }

        if (_count == 0)
        {
            return; // no edge can reach a pixel; every row keeps its empty range
        }

        // The expression `- 1 >> TileShift` parses as (ceiling - 1) >> 7, so a maximum lying
        // exactly on a tile boundary stays in the tile before it: a _maxY of 256 gives 255 >> 7 =
        // 1.
        MinTileX = Math.Clamp((int)_minX >> TileShift, 0, TilesX - 1);
        MaxTileX = _rightClipped
            ? TilesX - 1
            : Math.Clamp((int)Math.Ceiling(_maxX) - 1 >> TileShift, MinTileX, TilesX - 1);
        MinTileY = Math.Clamp((int)_minY >> TileShift, 0, TilesY - 1);
        MaxTileY = Math.Clamp((int)Math.Ceiling(_maxY) - 1 >> TileShift, MinTileY, TilesY - 1);
        // First pass: each edge adds one to _rowStart[ty + 1] for every row it spans, and total
        // sums these counts.
        long total = 0;
        for (var i = 0; i < _count; i++)
        {
            RowRange(in _edges[i], out var r0, out var r1);
            total += r1 - r0 + 1;
            for (var ty = r0; ty <= r1; ty++)
            {
                _rowStart[ty + 1]++;
            }
        }

        // The limit is checked before _rowItems is allocated at this size.
        if (total > MaxBucketEntries)
        {
            throw new ImageLimitException(
                "The path crosses too many tile rows (more than 2^25 edge-row pairs).");
        }

        // The prefix sum turns counts into start offsets. Example: counts 2 and 1 for rows 0 and 1
        // give _rowStart = [0, 2, 3], so RowEdges(1) is _rowItems[2..3].
        for (var ty = 0; ty < TilesY; ty++)
        {
            _rowStart[ty + 1] += _rowStart[ty];
        }

        // _rowItems only ever grows, so a recycled region can hold more entries than total.
        if (_rowItems.Length < total)
        {
            _rowItems = new int[(int)total];
        }

        if (_fill.Length < TilesY)
        {
            _fill = new int[TilesY];
        }
        else
        {
            Array.Clear(_fill, 0, TilesY);
        }

        var fill = _fill;
        // Second pass: each index goes to its row's start plus that row's cursor. Indices within a
        // row therefore stay in increasing edge order.
        for (var i = 0; i < _count; i++)
        {
            RowRange(in _edges[i], out var r0, out var r1);
            for (var ty = r0; ty <= r1; ty++)
            {
                _rowItems[_rowStart[ty] + fill[ty]++] = i;
            }
        }
    }

    /// <summary>
    /// Example: an edge running from y 100 to y 300, with OriginY 0 and Height 400, gives rows 0
    /// through 2.
    /// </summary>
    private void RowRange(in Edge e, out int r0, out int r1)
    {
        var y0 = Math.Clamp(Math.Min((double)e.Y0, e.Y1) + OriginY, 0, Height);
        var y1 = Math.Clamp(Math.Max((double)e.Y0, e.Y1) + OriginY, 0, Height);
        // The Min keeps an edge that starts exactly at Height inside the last row.
        r0 = Math.Min((int)y0 >> TileShift, TilesY - 1);
        // Clamping to r0 keeps r1 >= r0, so each kept edge spans at least one row.
        r1 = Math.Clamp((int)Math.Ceiling(y1) - 1 >> TileShift, r0, TilesY - 1);
    }
}
