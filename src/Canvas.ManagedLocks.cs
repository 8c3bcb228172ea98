/*
 * Locks a rectangle of a canvas and serves its pixels row by row from a staging array of T.
 * Disposing the lock writes that array back to the canvas through Commit, except for read-only
 * locks, and then returns the array to the pool. Both row methods share the same staging array.
 * Dispose clears it so that it runs only once.
 */
namespace OneImage;

/// <summary>
/// A lock on a rectangle of the image, accessed row by row through a pooled staging buffer of
/// pixels of type <typeparamref name="T"/>. Disposing the lock writes the buffer back to the
/// image unless the lock was taken for reading only.
/// </summary>
public sealed partial class PixelLock<T> : IDisposable where T : unmanaged, IPixel<T>
{
    private readonly Canvas _canvas;
    private readonly LockAccess _access;
    private readonly Tile _tile;
    private readonly int _tileOffsetBytes;
    private T[]? _staging;

    internal PixelLock(Canvas canvas, ImageRect rect, LockAccess access,
        Tile tile, int tileOffsetBytes, T[] staging)
    {
        _canvas = canvas;
        Rect = rect;
        _access = access;
        _tile = tile;
        _tileOffsetBytes = tileOffsetBytes;
        _staging = staging;
    }

    /// <summary>Rectangle of the image covered by the lock.</summary>
    public ImageRect Rect { get; }

    /// <summary>Width of the locked rectangle in pixels.</summary>
    public int Width => Rect.Width;

    /// <summary>Height of the locked rectangle in pixels.</summary>
    public int Height => Rect.Height;

    /// <summary>Pixels of row <paramref name="row"/> for writing; in a read-only lock throws <see cref="ImageOperationException"/>.</summary>
    public Span<T> GetRow(int row)
    {
        // Writable rows are refused on read-only locks because Dispose never commits those, so any
        // edits made through them would be lost without notice.
        if (_access == LockAccess.Read)
            throw new ImageOperationException("The lock was taken for reading; use ReadRow.");
        return RowCore(row);
    }

    /// <summary>Pixels of row <paramref name="row"/>, read-only.</summary>
    public ReadOnlySpan<T> ReadRow(int row) => RowCore(row);

    /// <summary>
    /// Releases the lock: unless it was taken for reading only, commits the staging buffer back to
    /// the image, then returns the buffer to the pool. Runs only once.
    /// </summary>
    public void Dispose()
    {
        var staging = _staging;
        if (staging is null)
            return;
        // The field is cleared before committing, so a second Dispose returns at once even if
        // Commit throws, and the array is not returned to the pool twice.
        _staging = null;
        try
        {
            // Only the first Width*Height elements are committed, whatever the array's length. For
            // example, a 4×3 rectangle commits 12 pixels.
            if (_access != LockAccess.Read)
                _canvas.Commit<T>(Rect, staging.AsSpan(0, Rect.Width * Rect.Height));
        }
        finally
        {
            // This sits in finally so that the array goes back to the pool even when Commit
            // throws.
            Pools<T>.Pool.Return(staging);
        }
    }
}
