/*
 * Holds the process-wide tile store in a field read and written with volatile semantics, so a
 * replacement is seen by all threads; setting null throws.
 */
namespace OneImage;

/// <summary>The ambient tile-storage policy.</summary>
static class TileStores
{
    static ITileStore s_current = PooledTileStore.Instance;

    /// <summary>The ambient <see cref="ITileStore"/>; <see cref="PooledTileStore.Instance"/> by default.</summary>
    public static ITileStore Current { get => Volatile.Read(ref s_current); set => Volatile.Write(ref s_current, value ?? throw new ArgumentNullException(nameof(value))); }
}
