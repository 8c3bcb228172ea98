/*
 * Looks up kernel delegates by op name and backend in a concurrent table seeded with the CPU
 * invert and convert kernels; Register adds an entry or replaces an existing one. Get fails both
 * for a missing entry and for one of another delegate type, such as a RowKernel request for
 * convert.
 */
using System.Collections.Concurrent;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// Maps an op name and backend to its kernel delegate.
/// </summary>
internal static class KernelRegistry
{
    private static readonly ConcurrentDictionary<(string Op, Backend Backend), Delegate> s_kernels = Init();

    public static void Register(string op, Backend backend, Delegate kernel) =>
        s_kernels[(op, backend)] = kernel;

    /// <summary>
    /// Resolves the kernel a node should dispatch to; fails when none of the requested type is registered
    /// for the backend.
    /// </summary>
    public static T Get<T>(string op, Backend backend = Backend.Cpu) where T : Delegate =>
        s_kernels.TryGetValue((op, backend), out var kernel) && kernel is T typed
            ? typed
            : throw new ImageOperationException($"No {backend} kernel registered for '{op}'.");

    private static ConcurrentDictionary<(string Op, Backend Backend), Delegate> Init() => new()
    {
        [("invert", Backend.Cpu)] = (RowKernel)InvertKernel.Invert,
        [("convert", Backend.Cpu)] = (ConvertRowKernel)ConvertKernel.ConvertRow,
    };
}
