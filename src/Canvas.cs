/*
 * An editable image held as a grid of 128x128 tiles. Missing tiles read as zero, or from the node
 * the canvas was made from. Writes go through Commit, which copies a tile first when a snapshot
 * still shares it (copy-on-write), so snapshots never see later edits. SnapshotGrid hands out the
 * same grid until the next edit, letting layered documents find the changed tiles by reference.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>How a <see cref="PixelLock{T}"/> uses the locked pixels.</summary>
public enum LockAccess
{
    Read,
    Write,
    ReadWrite,
}

/// <summary>A mutable, tiled pixel surface; <see cref="Snapshot"/> and <see cref="View"/> read it as an <see cref="Image"/>.</summary>
public sealed class Canvas : IDisposable
{
    private readonly TileGrid _grid;
    private TileGrid? _published;

    /// <summary>A transparent (all-zero) canvas.</summary>
    public Canvas(int width, int height, PixelFormat format) => _grid = new TileGrid(width, height, format, null);

    internal Canvas(Node source) => _grid = new TileGrid(source.Width, source.Height, source.Format, source);

    public int Width => _grid.Width;
    public int Height => _grid.Height;
    public PixelFormat Format => _grid.Format;

    /// <summary>Fills the whole canvas with one colour.</summary>
    public void Clear(Rgba32 color)
    {
        var bpp = Format.BytesPerPixel;
        Span<byte> pixel = stackalloc byte[bpp];
        Converter(PixelFormat.Rgba8, Format)(SpanCast.AsBytes(new ReadOnlySpan<Rgba32>(in color)), PixelFormat.Rgba8, pixel, Format, 1);
        lock (_grid)
        {
            for (int i = 0; i < _grid.Tiles.Length; i++)
            {
                var tile = Tile.Rent(Tile.ByteSize(Format), clear: false);
                var span = tile.Span;
                for (int o = 0; o < span.Length; o += bpp) pixel.CopyTo(span.Slice(o, bpp));
                tile.Owner = this;
                Interlocked.Exchange(ref _grid.Tiles[i], tile)?.Release();
            }
            _published = null;
        }
    }

    /// <summary>Writes <paramref name="pixels"/>, rows of <paramref name="rect"/> packed one after another, into the canvas.</summary>
    public void CopyFrom<T>(ReadOnlySpan<T> pixels, ImageRect rect) where T : unmanaged, IPixel<T>
    {
        if (!rect.IsInside(Width, Height))
            throw new ArgumentOutOfRangeException(nameof(rect), "Rectangle lies outside the canvas.");
        if (pixels.Length < (long)rect.Width * rect.Height)
            throw new ArgumentException("Fewer pixels than the rectangle holds.", nameof(pixels));
        Commit(rect, pixels);
    }

    /// <summary>
    /// Locks <paramref name="rect"/> for row access in pixels of type <typeparamref name="T"/>;
    /// disposing the lock writes the rows back unless it is read-only.
    /// </summary>
    public PixelLock<T> Lock<T>(ImageRect rect, LockAccess access = LockAccess.ReadWrite) where T : unmanaged, IPixel<T>
    {
        if (!rect.IsInside(Width, Height) || rect.IsEmpty)
            throw new ArgumentOutOfRangeException(nameof(rect), "Rectangle lies outside the canvas.");
        var staging = Pools<T>.Pool.Rent(rect.Width * rect.Height);
        var rows = staging.AsSpan(0, rect.Width * rect.Height);
        if (access == LockAccess.Write) rows.Clear();
        else Render.ReadRegion(new GridSourceNode(_grid), rect, SpanCast.AsBytes(rows), 0, T.Format, RenderContext.Create(1, default));
        int tx = rect.X >> Tile.Shift, ty = rect.Y >> Tile.Shift;
        var tile = _grid.Tiles[ty * _grid.TilesX + tx] ?? Tile.Zero(Format);
        int offset = ((rect.Y & (Tile.Size - 1)) * Tile.Size + (rect.X & (Tile.Size - 1))) * Format.BytesPerPixel;
        return new PixelLock<T>(this, rect, access, tile, offset, staging);
    }

    /// <summary>A live view: renders the canvas as it is when the image is read.</summary>
    public Image View() => Image.FromNode(new GridSourceNode(_grid));

    /// <summary>An image of the canvas as it is now; later edits do not reach it.</summary>
    public Image Snapshot() => Image.FromNode(new GridSourceNode(SnapshotGrid()));

    /// <summary>A frozen copy of the tile grid, the same object until the canvas changes.</summary>
    internal TileGrid SnapshotGrid()
    {
        lock (_grid)
        {
            if (_published is null)
            {
                _published = _grid.Clone();
                _published.Shared = true;
                _published.Arm();
            }
            return _published;
        }
    }

    /// <summary>Writes packed rows of <paramref name="rect"/> in <typeparamref name="T"/>'s format into the tiles.</summary>
    internal void Commit<T>(ImageRect rect, ReadOnlySpan<T> pixels) where T : unmanaged, IPixel<T>
    {
        var source = SpanCast.AsBytes(pixels);
        var from = T.Format;
        int sbpp = from.BytesPerPixel, dbpp = Format.BytesPerPixel;
        var convert = Converter(from, Format);
        lock (_grid)
        {
            for (int ty = rect.Y >> Tile.Shift; ty <= (rect.Bottom - 1) >> Tile.Shift; ty++)
            {
                for (int tx = rect.X >> Tile.Shift; tx <= (rect.Right - 1) >> Tile.Shift; tx++)
                {
                    var part = rect.Intersect(new ImageRect(tx * Tile.Size, ty * Tile.Size, Tile.Size, Tile.Size));
                    var tile = Writable(tx, ty).Span;
                    for (int y = part.Y; y < part.Bottom; y++)
                    {
                        var src = source.Slice(((y - rect.Y) * rect.Width + part.X - rect.X) * sbpp, part.Width * sbpp);
                        var dst = tile.Slice(((y & (Tile.Size - 1)) * Tile.Size + (part.X & (Tile.Size - 1))) * dbpp, part.Width * dbpp);
                        convert(src, from, dst, Format, part.Width);
                    }
                }
            }
            _published = null;
        }
    }

    /// <summary>The tile at (tx, ty), owned by this canvas alone: made or copied first when needed.</summary>
    private Tile Writable(int tx, int ty)
    {
        ref var slot = ref _grid.Tiles[ty * _grid.TilesX + tx];
        var tile = slot;
        if (tile is not null && tile.RefCount == 1) return tile;
        Tile copy;
        if (tile is not null)
            copy = tile.CopyForWrite(this);
        else if (_grid.Backing is { } backing)
        {
            var source = backing.GetTile(tx, ty, RenderContext.Create(1, default));
            copy = source.CopyForWrite(this);
            source.Release();
        }
        else
        {
            copy = Tile.Rent(Tile.ByteSize(Format));
            copy.Owner = this;
        }
        slot = copy;
        tile?.Release();
        return copy;
    }

    private static ConvertRowKernel Converter(PixelFormat from, PixelFormat to) => from == to
        ? static (source, _, destination, format, width) => source[..(width * format.BytesPerPixel)].CopyTo(destination)
        : KernelRegistry.Get<ConvertRowKernel>("convert");

    public void Dispose()
    {
        lock (_grid) _grid.ReleaseAll();
    }
}

public sealed partial class PixelLock<T>
{
    private Span<T> RowCore(int row)
    {
        var staging = _staging ?? throw new ObjectDisposedException(nameof(PixelLock<T>));
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, Rect.Height);
        return staging.AsSpan(row * Rect.Width, Rect.Width);
    }
}
