/*
 * Holds a settable array pool per element type, starting as the shared pool.
 */
using System.Buffers;

namespace OneImage;

internal static class Pools<T>
{
    public static ArrayPool<T> Pool { get; set; } = ArrayPool<T>.Shared;
}
