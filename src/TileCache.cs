/*
 * Keeps decoded tiles in a dictionary for lookup and in a doubly linked list ordered from most to
 * least recently used. All changes to the list, the map and the byte count happen under one lock.
 * A lookup moves a hit to the front and hands out an extra retained reference. An addition pushes
 * the tile to the front and then evicts from the tail until the byte total fits the budget.
 * GetOrCompute adds a per-key in-flight record, so concurrent misses for one key run a single
 * computation while the other callers wait and retry.
 */
namespace OneImage;

/// <summary>A byte-budgeted LRU of decoded tiles keyed by node id and tile position. <see cref="Global"/> serves in-memory nodes, <see cref="Streaming"/> serves file sources with its own smaller budget. A budget of 0 caches nothing.</summary>
sealed class TileCache
{
    /// <summary>
    /// Guards the map, the in-flight table, the linked list, the byte total and the budget;
    /// in-flight records use their own monitors for waiting.
    /// </summary>
    readonly object _gate = new();
    readonly Dictionary<Key, Entry> _map = new();
    /// <summary>
    /// Keys being computed by GetOrCompute; an entry exists only between claiming a key and the
    /// finally block that removes it.
    /// </summary>
    readonly Dictionary<Key, InFlight> _inFlight = new();
    /// <summary>
    /// The tail is the least recently used entry and the next to be evicted; both ends are null
    /// when the cache is empty.
    /// </summary>
    Entry? _head, _tail; // head = MRU

    /// <param name="budget">LRU byte budget; 0 caches nothing.</param>
    public TileCache(long budget) => _budget = budget;

    long _budget;

    /// <summary>Byte budget; lowering it evicts at once. Returned tiles stay valid while held.</summary>
    public long Budget
    {
        get { lock (_gate) return _budget; }
        // Eviction runs inside the same lock, so a lower budget has taken effect before the setter
        // returns.
        set { lock (_gate) { _budget = value; Evict(); } }
    }
    public long Bytes { get { lock (_gate) return _bytes; } }
    /// <summary>
    /// Sum of the Length of every cached tile, kept in step with the map by Add, RemoveNodes and
    /// Evict.
    /// </summary>
    long _bytes;
    long _hits, _misses;
    /// <summary>Cumulative hits/misses of <see cref="TryGet"/>/<see cref="GetOrCompute{TState}"/> since construction.</summary>
    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);
    /// <summary>Cached tile count.</summary>
    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>Cached tile count for one node: an O(n) walk under the cache lock.</summary>
    public int CountFor(long node)
    {
        lock (_gate)
        {
            var n = 0;
            for (var e = _head; e is not null; e = e.Next)
                if (e.Key.Node == node)
                    n++;
            return n;
        }
    }

    /// <summary>Returns a retained tile or null.</summary>
    public Tile? TryGet(long node, int tx, int ty)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(new Key(node, tx, ty), out var e))
            {
                MoveToFront(e);
                Interlocked.Increment(ref _hits);
                // The caller gets its own reference, so when eviction releases the cache's
                // reference the returned tile stays usable.
                return e.Tile.Retain();
            }
        }
        // The miss is counted after leaving the lock; the counters are interlocked, so they do not
        // need the lock.
        Interlocked.Increment(ref _misses);
        return null;
    }

    /// <summary>Cache hit, else run <paramref name="compute"/> once per key across concurrent callers: other callers wait for the running computation and then retry; a failed computation caches nothing, so the next caller computes again.</summary>
    public Tile GetOrCompute<TState>(long node, int tx, int ty, TState state, Func<TState, Tile> compute, CancellationToken cancellationToken)
    {
        var key = new Key(node, tx, ty);
        // Loops because a woken waiter finds either a cached tile or, when the computation failed
        // or its tile was evicted at once, no entry and no in-flight record, and then claims the
        // key itself.
        while (true)
        {
            InFlight? wait = null, mine = null;
            lock (_gate)
            {
                if (_map.TryGetValue(key, out var e))
                {
                    MoveToFront(e);
                    Interlocked.Increment(ref _hits);
                    return e.Tile.Retain();
                }
                // Exactly one caller per key installs an InFlight record and becomes the computer;
                // every other caller receives the existing record in wait.
                if (!_inFlight.TryGetValue(key, out wait))
                    _inFlight[key] = mine = new InFlight();
            }
            if (mine is not null)
                try
                {
                    Interlocked.Increment(ref _misses);
                    // Compute runs outside the lock so other keys stay available; if it throws,
                    // nothing is added and the finally block still frees the key.
                    var tile = compute(state);
                    // Add keeps its own retained reference, while the caller is handed the
                    // reference that compute produced.
                    Add(node, tx, ty, tile);
                    return tile;
                }
                finally
                {
                    // The key leaves the in-flight table before waiters are woken, so a retrying
                    // waiter sees either the cached tile or a free key.
                    lock (_gate)
                        _inFlight.Remove(key);
                    lock (mine)
                    {
                        mine.Done = true;
                        Monitor.PulseAll(mine);
                    }
                }
            // Waits in 20 ms slices so cancellation is noticed even without a pulse; this lock is
            // taken only after _gate was released, so the two locks never nest.
            lock (wait!)
                while (!wait.Done)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Monitor.Wait(wait, 20);
                }
        }
    }

    /// <summary>Retains its own reference and evicts down to the budget. Ignored when the key already exists.</summary>
    public void Add(long node, int tx, int ty, Tile tile)
    {
        lock (_gate)
        {
            var key = new Key(node, tx, ty);
            if (_map.ContainsKey(key))
                return; // lost a race - keep the original; the caller's tile uncached.
            // The cache's reference is separate from the caller's, so the caller still owns its
            // own reference.
            var e = new Entry(key, tile.Retain());
            _map[key] = e;
            PushFront(e);
            // Bytes are charged before eviction, so a tile larger than the whole budget is added
            // and then evicted straight away, together with everything behind it.
            _bytes += tile.Length;
            Evict();
        }
    }

    /// <summary>Drops all tiles of one node.</summary>
    public void RemoveNode(long node) => RemoveNodes(node, null);

    /// <summary>Drops the tiles of one node and of a set of nodes in one sweep.</summary>
    public void RemoveNodes(long single, HashSet<long>? many)
    {
        lock (_gate)
            for (var e = _head; e is not null;)
            {
                // Next is read before Unlink, because Unlink clears the entry's links.
                var next = e.Next;
                if (e.Key.Node == single || (many is not null && many.Contains(e.Key.Node)))
                {
                    Unlink(e);
                    _map.Remove(e.Key);
                    _bytes -= e.Tile.Length;
                    // Releases only the cache's reference; holders of retained tiles keep theirs.
                    e.Tile.Release();
                }
                e = next;
            }
    }

    /// <summary>Drops all tiles by evicting against a zero budget, then restores the budget.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            // The budget is swapped and restored within one lock, so no concurrent Add or Budget
            // read ever sees the zero value.
            var saved = _budget;
            _budget = 0;
            Evict();
            _budget = saved;
        }
    }

    void Evict()
    {
        // Evicts from the least recently used end and stops when the total fits or the list is
        // empty.
        while (_bytes > _budget && _tail is { } e)
        {
            Unlink(e);
            _map.Remove(e.Key);
            _bytes -= e.Tile.Length;
            e.Tile.Release();
        }
    }

    void PushFront(Entry e)
    {
        e.Next = _head;
        e.Prev = null;
        if (_head is not null)
            _head.Prev = e;
        _head = e;
        // The tail is set only when the list was empty, because the entry is then both ends.
        _tail ??= e;
    }

    void Unlink(Entry e)
    {
        if (e.Prev is not null)
            e.Prev.Next = e.Next;
        else
            _head = e.Next;
        if (e.Next is not null)
            e.Next.Prev = e.Prev;
        else
            _tail = e.Prev;
        // Clearing the links keeps a detached entry from reaching its former neighbors.
        e.Prev = e.Next = null;
    }

    void MoveToFront(Entry e)
    {
        // An entry already at the head is the most recent, so it is left in place.
        if (!ReferenceEquals(_head, e))
        {
            Unlink(e);
            PushFront(e);
        }
    }

    /// <summary>The shared cache for in-memory nodes (256 MB).</summary>
    public static TileCache Global { get; } = new(268435456L);

    /// <summary>The shared cache for file sources (8 MB), kept apart so file tiles never evict the in-memory working set.</summary>
    public static TileCache Streaming { get; } = new(8388608L);

    /// <summary>Node identity, not tile content: the key holds the node id, never a Node reference.</summary>
    readonly record struct Key(long Node, int Tx, int Ty);
    sealed class Entry
    {
        public Entry(Key key, Tile tile) { Key = key; Tile = tile; }
        public Key Key { get; }
        public Tile Tile { get; }
        public Entry? Prev { get; set; }
        public Entry? Next { get; set; }
    }
    /// <summary>
    /// Done is read and written only under a lock on this record, and the same monitor carries the
    /// pulse to waiters.
    /// </summary>
    sealed class InFlight { public bool Done; }
}
