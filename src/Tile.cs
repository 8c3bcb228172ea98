/*
 * Manages pooled pixel tiles. Each Tile owns a byte buffer rented from an ITileStore and a
 * reference count that starts at one. Retain and TryRetain add references, and Release hands the
 * buffer back to its store when the count reaches zero. Tiles rented from a SpillTileStore also
 * carry a SpillEntry: their reads go through SpillSpan, which pages dropped bytes back in, and
 * their death is handed to the store instead of the buffer being returned here. Static counters
 * track rentals, returns and copies, and a shared zero tile per format never goes back anywhere.
 */
using System.Collections.Concurrent;

namespace OneImage;

/// <summary>
/// A square decode unit of an image: up to 128×128 pixels in one PixelFormat.
///
/// Tiles are the granular coordinate system for work, caching and streaming.
///
/// Every tile is born holding one reference. A holder retains the tiles it composites from,
/// so the bytes return to their store only once the last reference is released. Tiles of a
/// spilling store carry a <see cref="SpillEntry"/> and hand their end of life to that store.
/// </summary>
internal sealed class Tile
{
    /// <summary>
    /// Tile edge in pixels, so a full tile of a format is Size*Size*BytesPerPixel bytes: 65536
    /// bytes at 4 bytes per pixel. Shift must stay log2 of this value, and callers also compute
    /// tile indices with a literal &gt;&gt; 7.
    /// </summary>
    public const int Size = 128;

    /// <summary>log2(<see cref="Size"/>) — tile columns and rows are coordinate &gt;&gt; <see cref="Shift"/>.</summary>
    public const int Shift = 7;

    /// <summary>The tile edge in pixels, the row pitch of every tile; the same value as <see cref="Size"/>.</summary>
    public const int BasePixels = Size;

    // Lifetime accounting (instrumentation): a zero gap between rented and returned over a
    // workload shows that every tile allocation is accounted for.
    private static long s_rented, s_returned, s_copied;

    /// <summary>
    /// Interlocked.Read reads each 64-bit counter as a whole value, even on a 32-bit process.
    /// </summary>
    public static long RentedCount => Interlocked.Read(ref s_rented);
    public static long ReturnedCount => Interlocked.Read(ref s_returned);

    /// <summary>
    /// Tiles deep-copied by <see cref="CopyForWrite"/>.
    /// </summary>
    public static long CopyCount => Interlocked.Read(ref s_copied);

    /// <summary>
    /// Holds one shared zero tile per format, created lazily by Zero. Under a race GetOrAdd may run
    /// the factory more than once, but only one tile is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<PixelFormat, Tile> s_zero = new();
    /// <summary>
    /// Only RentSpilling's initializer sets this field. Null marks a resident tile and selects the
    /// plain paths in Span, EnterRead, Seal and Release.
    /// </summary>
    private Tile.SpillEntry? _spill;

    /// <summary>
    /// True while the tile holds its bytes in memory: false once the buffer was dropped or taken.
    /// </summary>
    internal bool HasBuffer => Volatile.Read(ref _buffer) != null;

    /// <summary>
    /// The spill entry, or null for a resident tile.
    /// </summary>
    internal SpillEntry? Spill => _spill;

    /// <summary>
    /// The tile's current bytes (null once dropped and not yet paged back in), read volatile.
    /// </summary>
    internal byte[]? CurrentBuffer => Volatile.Read(ref _buffer);

    /// <summary>
    /// Installs paged-in bytes as the storage behind this tile.
    /// </summary>
    internal void SetBuffer(byte[] buffer) => Volatile.Write(ref _buffer, buffer);

    /// <summary>Discards the bytes behind a still-referenced spilled tile (budget enforcement);
    /// the tile stays alive on its references alone.</summary>
    internal void DropBuffer() => Interlocked.Exchange(ref _buffer, null);

    /// <summary>Detaches the buffer from this tile and hands it to the caller.</summary>
    internal byte[]? TakeBuffer()
    {
        // Leaves _buffer null, so HasBuffer turns false afterwards.
        var taken = _buffer; _buffer = null; return taken;
    }

    /// <summary>
    /// Opens an epoch scope over a READ of this tile's contents, or an inert no-op for a resident
    /// tile — one predictable branch on the hot read paths.
    /// </summary>
    internal SpillEpochs.Scope EnterRead() => _spill != null ? SpillEpochs.Enter() : default;

    /// <summary>
    /// Marks this tile frozen in its spilling store: no writer changes its bytes again.
    /// A no-op for a resident tile.
    /// </summary>
    public void Seal() => _spill?.Store.Seal(this);

    /// <summary>
    /// Rents a tile owned by a spilling store: the bytes are rented from the store, the tile
    /// gets its spill entry, and the store then enforces its budget.
    /// </summary>
    private static Tile RentSpilling(int length, bool clear, SpillTileStore store)
    {
        // The buffer comes from the spilling store, and the rented count is incremented as in
        // Create, so RentedCount covers both paths.
        byte[] buffer = store.Rent(length, clear);
        Interlocked.Increment(ref s_rented);
        // EnforceBudget is called only after the tile and its spill entry are fully built.
        var tile = new Tile(buffer, length, store, refs: 1) { _spill = new SpillEntry(store) };
        store.EnforceBudget();
        return tile;
    }

    private readonly ITileStore _store;

    // The bytes behind this tile. Deliberately NOT `readonly`: the buffer is dropped, paged
    // back in, taken for a pointer consumer and swapped out at release.
    private byte[] _buffer;

    /// <summary>
    /// Starts at the constructor's refs argument: 1 for rented tiles and 1 &lt;&lt; 30 for the
    /// shared zero tile. Release frees the tile only on the decrement that reaches zero.
    /// </summary>
    private int _refs;
    /// <summary>
    /// CopyForWrite sets this to the object that the private copy belongs to.
    /// </summary>
    public object Owner { get; set; }
    public int Length { get; }
    internal int RefCount => Volatile.Read(ref _refs);

    /// <summary>
    /// Private, so tiles come only from Create, RentSpilling and Zero, which decide the store and
    /// the starting count.
    /// </summary>
    private Tile(byte[] buffer, int length, ITileStore store, int refs)
    {
        _buffer = buffer;
        Length = length;
        _store = store;
        _refs = refs;
    }

    public Span<byte> Span
    {
        get
        {
            // _spill is read once into a local. A spilling tile always goes through SpillSpan so
            // dropped bytes can be paged back in, while a resident tile slices its buffer
            // directly.
            var spill = _spill;
            if (spill is not null) return SpillSpan();
            return _buffer.AsSpan(0, Length);
        }
    }

    /// <summary>
    /// Returns a spilling tile's bytes, paging them back in when they were dropped. A read of a
    /// sealed tile outside any epoch scope marks the entry as read unscoped, and retries until
    /// the buffer it read is still the tile's buffer.
    /// </summary>
    private Span<byte> SpillSpan()
    {
        var entry = _spill!;
        byte[]? buffer;
        while (true)
        {
            // A null buffer means the bytes were dropped, and PageIn reloads them for this tile.
            buffer = Volatile.Read(ref _buffer) ?? entry.Store.PageIn(this);
            // An unsealed tile, or a read inside an epoch scope, needs no further check and leaves
            // after the first pass.
            if (!entry.Sealed || SpillEpochs.InScope) break;

            // A read is starting on a sealed tile with nothing in scope.
            Interlocked.Exchange(ref entry.Unscoped, 1);
            // Unscoped is set before _buffer is read again. If the buffer is still the same array,
            // the read proceeds on it; otherwise the loop reads or pages in the new one.
            if (Volatile.Read(ref _buffer) == buffer) break;
            // The buffer changed meanwhile: read again.
        }
        // Touched is set on every read path, scoped or not, so the store's spill policy sees the
        // read.
        entry.Touched = true;
        return buffer.AsSpan(0, Length);
    }

    /// <summary>Bytes a tile of this format carries.</summary>
    public static int ByteSize(PixelFormat format) => Size * Size * format.BytesPerPixel;

    /// <summary>
    /// Rents a tile holding one reference from the given store: a spilling store attaches its
    /// spill entry, and a null store falls back to the current store.
    /// </summary>
    public static Tile Rent(int length, bool clear, ITileStore store)
        => store is SpillTileStore spilling ? RentSpilling(length, clear, spilling) : store != null ? Create(length, clear, store) : Rent(length, clear);

    /// <inheritdoc cref="Rent(int, bool, ITileStore)"/>
    public static Tile Rent(int length, bool clear = true) => Create(length, clear, TileStores.Current);

    /// <summary>
    /// Plain-store rental: no spill entry and no budget step, just one reference and one count in
    /// RentedCount.
    /// </summary>
    private static Tile Create(int length, bool clear, ITileStore store)
    {
        byte[] buffer = store.Rent(length, clear);
        Interlocked.Increment(ref s_rented);
        return new Tile(buffer, length, store, refs: 1);
    }

    /// <summary>
    /// A shared all-zero (transparent) tile for the given format, for compositing edge
    /// tiles that no decoder covered. It has no store and a huge reference count, so it
    /// never returns to a pool.
    /// </summary>
    public static Tile Zero(PixelFormat format) => s_zero.GetOrAdd(format, f => new Tile(new byte[ByteSize(f)], ByteSize(f), null!, refs: 1 << 30));

    /// <summary>
    /// Returns a private, writable copy of this tile owned by <paramref name="owner"/>, used
    /// to deduplicate an aliasing input into an exclusive read/write destination. The
    /// copy carries one reference; the shared tile keeps every reference it had.
    /// </summary>
    public Tile CopyForWrite(object owner, ITileStore? store = null)
    {
        // A null store falls back to TileStores.Current. The copy reads this tile's Span, which
        // first pages the bytes in when the source is a spilled tile.
        var copy = Rent(Length, clear: false, store);
        Span.CopyTo(copy.Span);
        copy.Owner = owner;
        // Counted so that CopyCount shows how often an aliasing input forced a deep copy.
        Interlocked.Increment(ref s_copied);
        return copy;
    }

    /// <summary>
    /// Increments without checking for zero, unlike TryRetain. It therefore fits callers that
    /// already hold a reference, such as StreamingSession handing out a published row's tile under
    /// its lock.
    /// </summary>
    public Tile Retain()
    {
        Interlocked.Increment(ref _refs);
        return this;
    }

    /// <summary>
    /// Increments the reference count only while it is above zero: no new reference can take
    /// hold of a tile that has died.
    /// </summary>
    public bool TryRetain()
    {
        // Compare-and-swap loop. With refs at 2 it tries 2→3; if another thread has meanwhile
        // changed the count to 1, observed is 1 and it retries 1→2. Once it reads 0 the loop ends
        // and returns false.
        int refs = Volatile.Read(ref _refs);
        while (refs > 0)
        {
            int observed = Interlocked.CompareExchange(ref _refs, refs + 1, refs);
            if (observed == refs) return true;
            refs = observed;
        }
        return false;
    }

    /// <summary>
    /// Decrements the reference count; at zero the bytes return to the store — unless the tile
    /// came from a spilling store, which then handles the dead tile itself.
    /// </summary>
    public void Release()
    {
        // Only the decrement that reaches exactly zero frees the tile. The shared zero tile has a
        // null store, so it is skipped even at zero and never counted as returned.
        if (Interlocked.Decrement(ref _refs) == 0 && _store != null)
        {
            Interlocked.Increment(ref s_returned);
            // A spilling tile's buffer and file slot are handled by its store's OnDead, so the
            // buffer is not returned here.
            if (_spill != null)
            {
                _spill.Store.OnDead(this);
                return;
            }
            byte[] buffer = _buffer;
            // The tile is detached from the array before the array goes back to the pool, so the
            // tile no longer points at pooled bytes that another renter may receive.
            _buffer = Array.Empty<byte>();
            _store.Return(buffer);
        }
    }

    /// <summary>
    /// The spill policy's per-tile entry, created only on tiles of a spilling store.
    /// <c>Sealed</c> and <c>Touched</c> are volatile.
    /// </summary>
    internal sealed class SpillEntry(SpillTileStore store)
    {
        /// <summary>The backing store.</summary>
        public SpillTileStore Store { get; } = store;

        /// <summary>The tile's slot in the spill file, or -1.</summary>
        public long Slot = -1;

        /// <summary>Frozen: no writer changes the bytes again.</summary>
        public volatile bool Sealed;

        /// <summary>Set to 1 once the sealed tile was read outside any epoch scope.</summary>
        public int Unscoped;

        public bool Queued;
        public bool Dead;

        /// <summary>Set on every read of the tile's bytes.</summary>
        public volatile bool Touched;
    }
}
