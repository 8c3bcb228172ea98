/*
 * Pins managed buffers with fixed and hands them out as raw addresses plus lengths. This lets code
 * that cannot capture a span, such as a closure or a worker, still read or write the memory. Both
 * runners pin only while their callback runs, so any RawSpan or slice made from them must not be
 * used after the callback returns.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OneImage.Kernels;

/// <summary>A span carried as a raw base address. Used where an acquired
/// surface or a managed array can live in a fan-out closure — a ref-struct
/// span cannot be captured. The caller guarantees bounds.</summary>
internal readonly unsafe struct RawSpan
{
    private readonly byte* _pointer;

    public RawSpan(byte* pointer, int length)
    {
        _pointer = pointer;
        Length = length;
    }

    public int Length { get; }

    public ReadOnlySpan<byte> AsReadOnly() => new(_pointer, Length);

    /// <summary>
    /// Rebuilds a span over the stored address without pinning anything itself, so it is valid only
    /// while the enclosing fixed scope is active.
    /// </summary>
    public Span<byte> AsSpan() => new(_pointer, Length);
}

/// <summary>Pins both buffers for the duration of a lower-level codec
/// call, so the job can carry them as <see cref="RawSpan"/>s while it
/// runs.</summary>
internal static class Pinned
{
    public static unsafe void Run<TJob>(
        ReadOnlySpan<byte> source, Span<byte> destination, TJob job)
        where TJob : class, IPinnedJob
    {
        fixed (byte* src = &MemoryMarshal.GetReference(source))
        fixed (byte* dst = &MemoryMarshal.GetReference(destination))
        {
            // The fixed scope ends when job.Run returns; after that, the garbage collector may
            // move the buffers.
            job.Run(new RawSpan(src, source.Length), new RawSpan(dst, destination.Length));
        }
    }
}

/// <summary>
/// A borrowed destination span carried as a base address, so a lower codec's
/// stripe workers can write disjoint slices of it in place (the encode peer
/// of RawSpan/Pinned). The storage's lifetime is the caller's - Run pins it
/// for the body - and slices are valid only while the body runs.
/// </summary>
internal sealed class PinnedDestination
{
    private unsafe byte* _base;
    private int _length;

    /// <summary>
    /// The constructor is private, so instances come only from Run and always carry a pinned base.
    /// </summary>
    private PinnedDestination()
    {
    }

    public int Length => _length;

    public static unsafe void Run<TState>(
        Span<byte> destination, TState state, Action<PinnedDestination, TState> body)
    {
        fixed (byte* p = &MemoryMarshal.GetReference(destination))
        {
            body(new PinnedDestination { _base = p, _length = destination.Length }, state);
        }
    }

    public unsafe Span<byte> Slice(int offset, int length)
    {
        // The test is written as offset > _length - length so that offset + length cannot
        // overflow. Example: with _length 100, offset 90 and length 20 it throws, since 90 > 80.
        if (offset < 0 || length < 0 || offset > _length - length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return new(_base + offset, length);
    }
}
