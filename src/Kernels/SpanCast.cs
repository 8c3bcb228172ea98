/*
 * Reinterprets a byte span as a span of pixel structs, or a struct span as bytes, over the same
 * memory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// Casts of pixel structs to and from row bytes. The cast is a reinterpretation: no bytes move,
/// and the same memory backs both sides.
/// </summary>
internal static class SpanCast
{
    /// <summary>
    /// The length is bytes.Length divided by the struct size, rounded down, so a partial trailing
    /// pixel is left out. Writes through either span show in the other.
    /// </summary>
    public static Span<T> As<T>(Span<byte> bytes) where T : struct => MemoryMarshal.Cast<byte, T>(bytes);
    public static ReadOnlySpan<T> As<T>(ReadOnlySpan<byte> bytes) where T : struct => MemoryMarshal.Cast<byte, T>(bytes);
    public static Span<byte> AsBytes<T>(Span<T> items) where T : struct => MemoryMarshal.AsBytes(items);
    public static ReadOnlySpan<byte> AsBytes<T>(ReadOnlySpan<T> items) where T : struct => MemoryMarshal.AsBytes(items);

    /// <summary>The byte width of one pixel struct, for walking a row of them.</summary>
    public static int SizeOf<T>() where T : struct => Unsafe.SizeOf<T>();
}
