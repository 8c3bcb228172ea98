/*
 * The row and tile plumbing between decoders, stages and tile stores.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>Receives decoded rows in order.</summary>
internal interface IRowSink
{
    int Width { get; }

    int Height { get; }

    PixelFormat Format { get; }

    void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount);
}

/// <summary>A per-row conversion placed between a decoder and its sink.</summary>
internal interface IRowStage
{
    PixelFormat OutputFormat { get; }

    void ConvertRow(ReadOnlySpan<byte> source, Span<byte> destination, int width);
}

/// <summary>Receives one finished row of tiles.</summary>
internal interface ITileRowReceiver
{
    void Accept(int ty, Tile[] tiles);
}

/// <summary>Hands out and takes back tile buffers.</summary>
internal interface ITileStore
{
    byte[] Rent(int length, bool clear);

    void Return(byte[] buffer);
}

/// <summary>A kernel that rewrites one row in place of its format.</summary>
internal delegate void RowKernel(ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat format);

/// <summary>A kernel that converts one row between two formats.</summary>
internal delegate void ConvertRowKernel(
    ReadOnlySpan<byte> source, PixelFormat sourceFormat, Span<byte> destination, PixelFormat destinationFormat, int width);

/// <summary>Where a kernel runs.</summary>
internal enum Backend
{
    Cpu,
}

/// <summary>A job run while its buffers are pinned.</summary>
internal interface IPinnedJob
{
    void Run(RawSpan source, RawSpan destination);
}
