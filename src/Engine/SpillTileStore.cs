/*
 * A tile store that keeps its tiles under a byte budget: sealed tiles (no writer changes them
 * again) are written once to a temporary spill file and their buffers dropped when the resident
 * bytes pass the budget; a later read pages them back in (Tile.SpillSpan → PageIn). A tile read
 * since the last sweep gets a second chance. Dropped buffers are left to the collector, never
 * pooled, so a reader that still holds the old array keeps valid bytes; a dead tile's buffer goes
 * back to the pool only when no read happened outside an epoch scope (SpillEpochs).
 */
using System.Collections.Concurrent;

namespace OneImage;

internal sealed class SpillTileStore : ITileStore, IDisposable
{
    private readonly ITileStore _inner = PooledTileStore.Instance;
    private readonly ConcurrentQueue<Tile> _sealed = new();
    private readonly Dictionary<int, Stack<long>> _freeSlots = new();
    private readonly object _fileLock = new();
    private readonly long _budget;
    private FileStream? _file;
    private long _fileEnd;
    private long _resident;

    public SpillTileStore(long budget) => _budget = budget;

    /// <summary>Bytes of the store's tiles currently held in memory.</summary>
    public long ResidentBytes => Interlocked.Read(ref _resident);

    public byte[] Rent(int length, bool clear)
    {
        Interlocked.Add(ref _resident, length);
        return _inner.Rent(length, clear);
    }

    public void Return(byte[] buffer) => _inner.Return(buffer);

    /// <summary>Freezes the tile and queues it as a candidate for spilling.</summary>
    public void Seal(Tile tile)
    {
        var entry = tile.Spill!;
        entry.Sealed = true;
        Enqueue(tile, entry);
    }

    private void Enqueue(Tile tile, Tile.SpillEntry entry)
    {
        lock (entry)
        {
            if (entry.Queued || entry.Dead) return;
            entry.Queued = true;
        }
        _sealed.Enqueue(tile);
    }

    /// <summary>
    /// Spills sealed tiles, oldest first, until the resident bytes fit the budget again; a tile
    /// touched since it was queued goes to the back of the queue once.
    /// </summary>
    public void EnforceBudget()
    {
        int chances = _sealed.Count;
        while (Interlocked.Read(ref _resident) > _budget && _sealed.TryDequeue(out var tile))
        {
            var entry = tile.Spill!;
            lock (entry) entry.Queued = false;
            if (entry.Dead || !tile.HasBuffer) continue;
            if (entry.Touched && chances-- > 0)
            {
                entry.Touched = false;
                Enqueue(tile, entry);
                continue;
            }
            SpillOut(tile, entry);
        }
    }

    private void SpillOut(Tile tile, Tile.SpillEntry entry)
    {
        lock (_fileLock)
        {
            var buffer = tile.CurrentBuffer;
            if (buffer == null || entry.Dead) return;
            if (entry.Slot < 0)
            {
                entry.Slot = TakeSlot(tile.Length);
                var file = File();
                file.Position = entry.Slot;
                file.Write(buffer, 0, tile.Length);
            }
            tile.DropBuffer();
            Interlocked.Add(ref _resident, -tile.Length);
        }
    }

    /// <summary>Reads a dropped tile's bytes back from the spill file and installs them.</summary>
    public byte[] PageIn(Tile tile)
    {
        var entry = tile.Spill!;
        byte[] buffer;
        lock (_fileLock)
        {
            var current = tile.CurrentBuffer;
            if (current != null) return current;
            buffer = Rent(tile.Length, clear: false);
            var file = File();
            file.Position = entry.Slot;
            file.ReadExactly(buffer, 0, tile.Length);
            tile.SetBuffer(buffer);
        }
        Enqueue(tile, entry);
        EnforceBudget();
        return buffer;
    }

    /// <summary>Takes a dead tile's buffer and file slot back.</summary>
    public void OnDead(Tile tile)
    {
        var entry = tile.Spill!;
        lock (entry) entry.Dead = true;
        lock (_fileLock)
        {
            var buffer = tile.TakeBuffer();
            if (buffer != null)
            {
                Interlocked.Add(ref _resident, -tile.Length);
                if (Volatile.Read(ref entry.Unscoped) == 0) _inner.Return(buffer);
            }
            if (entry.Slot >= 0)
            {
                if (!_freeSlots.TryGetValue(tile.Length, out var free)) _freeSlots[tile.Length] = free = new Stack<long>();
                free.Push(entry.Slot);
                entry.Slot = -1;
            }
        }
    }

    private long TakeSlot(int length)
    {
        if (_freeSlots.TryGetValue(length, out var free) && free.Count > 0) return free.Pop();
        long slot = _fileEnd;
        _fileEnd += length;
        return slot;
    }

    private FileStream File() => _file ??= new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
        FileShare.None, 4096, FileOptions.DeleteOnClose);

    public void Dispose()
    {
        lock (_fileLock)
        {
            _file?.Dispose();
            _file = null;
        }
    }
}

/// <summary>
/// Marks the spans of code that read sealed spilling tiles. A read inside a scope needs no
/// unscoped-read mark, since the store never recycles a buffer that is still in use there.
/// </summary>
internal static class SpillEpochs
{
    [ThreadStatic] private static int t_depth;

    /// <summary>True while the current thread is inside at least one scope.</summary>
    public static bool InScope => t_depth > 0;

    public static Scope Enter()
    {
        t_depth++;
        return new Scope(true);
    }

    /// <summary>An epoch scope; the default value is inert.</summary>
    public readonly struct Scope(bool active) : IDisposable
    {
        public void Dispose()
        {
            if (active) t_depth--;
        }
    }
}
