/*
 * Shares decoded TIFF blocks among concurrent readers under a byte budget. The cache maps a key to
 * an Entry whose own lock serializes the decode of that key, while the cache-wide lock guards only
 * the map, the LRU list and the byte count. Each block is reference counted: the cache holds one
 * reference, each caller of GetOrCompute receives another that it must Release, and the pooled
 * buffer returns to the pool when the count reaches zero. Locks are always taken entry gate first
 * and cache gate second; code that holds the cache gate never waits for an entry gate.
 */
namespace OneImage.Codecs.Tiff;

/// <summary>
/// A decoded block held in shared memory. The cache owns one reference and every reader takes
/// its own for as long as it predicts from the bytes, so eviction can never yank the rows out
/// from under a reader. The buffer returns to the pool only when the last reference drops.
/// </summary>
internal sealed class TiffBlock
{
    private byte[]? _data;
    /// <summary>
    /// Starts at 1, which is the reference owned by the cache that creates the block.
    /// </summary>
    private int _refs = 1;

    public TiffBlock(byte[] pooled) => _data = pooled;

    /// <summary>
    /// This is null once the last reference has been released, so read it only while holding a
    /// reference.
    /// </summary>
    public byte[] Data => _data!;

    /// <summary>
    /// Adds a reference; fails once the block has been dropped so a reader takes a fresh
    /// lookup instead of an abandoned buffer.
    /// </summary>
    public bool TryAcquire()
    {
        int seen = Volatile.Read(ref _refs);
        // The count is incremented only from a positive value; once it reaches zero it stays
        // there, because the loop never writes over a zero.
        while (seen > 0)
        {
            int current = Interlocked.CompareExchange(ref _refs, seen + 1, seen);
            if (current == seen) return true;
            seen = current;
        }
        return false;
    }

    public void Release()
    {
        // Only the caller that brings the count to zero returns the buffer. clearArray is false,
        // so the next renter receives the old bytes.
        if (Interlocked.Decrement(ref _refs) != 0) return;
        byte[] buffer = _data!;
        _data = null;
        Pools<byte>.Pool.Return(buffer, clearArray: false);
    }
}

/// <summary>
/// A byte budget of decoded blocks shared by the readers of one file, keyed by plane plus
/// block number. Simultaneous misses on one block decode it once - the decode runs under the
/// block's own gate, so different blocks proceed in parallel. Eviction is a byte-budget LRU
/// over the decoded blocks: a file beyond the budget decodes blocks again instead of pinning
/// them all. References keep a block's buffer alive past eviction.
/// </summary>
internal sealed class TiffBlockCache
{
    private readonly long _budget;
    /// <summary>
    /// Sum of Size over the entries that hold a block; guarded by _gate.
    /// </summary>
    private long _used;
    private readonly object _gate = new();
    private readonly Dictionary<long, Entry> _map = new();
    /// <summary>
    /// The front is the most recently used entry. Entries still decoding sit in the list with no
    /// block and a size of 0, so eviction can drop them too.
    /// </summary>
    private readonly LinkedList<Entry> _lru = new();

    public TiffBlockCache(long budgetBytes) => _budget = budgetBytes;

    /// <summary>
    /// The shared block for a key, decoding it once under the block's own gate: concurrent
    /// readers wait for the first decode instead of repeating it, and decodes of different
    /// blocks overlap. Returns holding a reference the caller releases.
    /// </summary>
    public TiffBlock GetOrCompute<TState>(long key, TState state,
        Func<TState, byte[]> compute, Func<TState, int> length)
    {
        while (true)
        {
            Entry entry;
            lock (_gate)
            {
                if (_map.TryGetValue(key, out Entry? found))
                {
                    entry = found;
                    // A hit moves the entry to the front even while another caller is still
                    // decoding its block.
                    if (entry.Node is { } node && !ReferenceEquals(node, _lru.First))
                    {
                        _lru.Remove(node);
                        _lru.AddFirst(node);
                    }
                }
                else
                {
                    entry = new Entry(key);
                    entry.Node = _lru.AddFirst(entry);
                    _map[key] = entry;
                }
            }
            // The entry gate is taken only after _gate is released, which keeps the lock order
            // one-way.
            lock (entry.Gate)
            {
                if (entry.Block is { } shared)
                {
                    // A failed acquire means the count already reached zero, so the entry has left
                    // the map and the next pass creates a new one.
                    if (shared.TryAcquire()) return shared;
                    continue; // leftover from an eviction race; look the key up afresh
                }
                TiffBlock decoded;
                try
                {
                    // compute runs under this entry's gate only, so later callers for the same key
                    // wait here and then find Block set.
                    decoded = new TiffBlock(compute(state));
                }
                catch
                {
                    // A failed decode removes the entry, which holds no block yet. Callers already
                    // waiting on its gate then decode again themselves and, finding Node null, get
                    // an uncached block.
                    lock (_gate) Drop(entry);
                    throw;
                }
                // The budget is charged length(state), not the array's length.
                long size = length(state);
                decoded.TryAcquire(); // one for this caller, before publishing the cache's own
                lock (_gate)
                {
                    if (entry.Node is not null) // survived eviction while it decoded
                    {
                        entry.Block = decoded;
                        entry.Size = size;
                        _used += entry.Size;
                        // Once the budget is crossed the coldest blocks go, down to this one.
                        while (_used > _budget && _lru.Last is { } oldest && !ReferenceEquals(oldest.Value, entry))
                            Drop(oldest.Value);
                    }
                    else decoded.Release(); // evicted while it decoded; served uncached
                }
                return decoded;
            }
        }
    }

    /// <summary>
    /// Drops every entry. Blocks still held by readers stay valid until their last Release, and
    /// decodes in flight finish uncached.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            while (_lru.Last is { } node) Drop(node.Value);
        }
    }

    /// <summary>
    /// Returns at once for an entry that was already dropped, so a second drop neither subtracts
    /// its size again nor releases the cache's reference twice.
    /// </summary>
    private void Drop(Entry e)
    {
        if (e.Node is not { } node) return;
        _lru.Remove(node);
        e.Node = null;
        _map.Remove(e.Key);
        if (e.Block is { } decoded)
        {
            _used -= e.Size;
            decoded.Release(); // the buffer returns to the pool once readers let go
        }
    }

    /// <summary>
    /// One per key. Gate serializes that key's decode, and Block, Size and Node change only under
    /// the locks described above.
    /// </summary>
    private sealed class Entry
    {
        public Entry(long key) { Key = key; Gate = new(); }
        public long Key { get; }
        public object Gate { get; }
        public TiffBlock? Block { get; set; }
        public long Size { get; set; }
        // The list node while the entry is in the LRU; null once evicted.
        public LinkedListNode<Entry>? Node { get; set; }
    }
}
