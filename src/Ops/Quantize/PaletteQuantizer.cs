/*
 * Turns straight-alpha RGBA pixels into palette-reduced output in two passes. First every pixel is
 * fed to a palette builder, then the frozen palette drives a PaletteMapper row by row, top to
 * bottom. PaletteQuantizer.Quantize does this over one in-memory buffer and returns the indices.
 * QuantizeNode does it over a pipeline input, rendering that input twice in 128-row strips. It
 * expands the indices to palette colors in a TileGrid that it builds on the first tile request and
 * reuses for every later request.
 */
using System;
using System.Threading;
using OneImage.Internals;
using OneImage.Kernels;

namespace OneImage.Ops.Quantize;

/// <summary>
/// The quantization composition. It accumulates into the builder,
/// builds the frozen palette, and then maps the same rows in the
/// same order.
/// </summary>
internal static class PaletteQuantizer
{
    /// <summary>
    /// Quantize a whole image of width × height × 4 bytes of
    /// straight-alpha RGBA. Returns one index per pixel and the
    /// frozen palette.
    /// </summary>
    public static byte[] Quantize(ReadOnlySpan<byte> rgba, int width, int height, int maxColors, Dither dither, QuantizeAlpha alpha, out QuantizedPalette palette)
    {
        // The product is taken in long so width × height cannot overflow before the checks.
        // Passing them keeps every int offset below rgba.Length and the index array within
        // Array.MaxLength.
        long pixelCount = (long)width * height;
        if (width <= 0 || height <= 0 || pixelCount * 4 > rgba.Length
            || pixelCount > Array.MaxLength)
            throw new ArgumentException("The buffer does not match the size.", nameof(rgba));
        var builder = new ColorQuantizer(maxColors, alpha, 128, false);
        // Only the first width·height·4 bytes are used; any extra tail in rgba is ignored.
        builder.AddRows(rgba[..(int)(pixelCount * 4)]);
        palette = builder.BuildPalette();
        var mapper = new PaletteMapper(palette, width, dither);
        var indices = new byte[pixelCount];
        // Rows go top to bottom, as the diffusion dither modes require.
        for (int y = 0; y < height; y++)
            mapper.MapRow(y, rgba.Slice(y * width * 4, width * 4), indices.AsSpan(y * width, width));
        return indices;
    }
}

/// <summary>
/// The quantize node. Quantization is a global function: every
/// output pixel's palette entry depends on the whole image. So the
/// node materializes its complete input <em>once</em>, under a lock.
/// The first pass reads the input as <c>PixelFormat.Rgba8</c> strips
/// and builds the palette. The second pass maps each row to indices
/// and writes the palette colors into a <see cref="TileGrid"/>, as
/// RGBA when the input has alpha and as RGB otherwise. The grid is
/// published only when it is fully written. Each tile request is
/// served as a retained tile of that grid.
/// </summary>
internal sealed class QuantizeNode : Node
{
    private readonly int _colors;
    private readonly Dither _dither;
    private readonly QuantizeAlpha _alpha;
    private readonly Quantizer _quantizer;
    private TileGrid? _grid; // materialized once under the guard lock
    private readonly object _gate = new();

    public QuantizeNode(Node input, int colors, Dither dither, QuantizeAlpha alpha, Quantizer quantizer)
        : base(input.Width, input.Height,
            input.Format.HasAlpha ? PixelFormat.Rgba8 : PixelFormat.Rgb8,
            Describe(colors, dither, alpha, quantizer), new[] { input })
    {
        _colors = colors; _dither = dither; _alpha = alpha; _quantizer = quantizer;
    }

    // The algorithm shapes the output, so the descriptor must tell the
    // algorithms apart. Octree keeps the three-parameter descriptor;
    // the other algorithms append a tag.
    private static OpDescriptor Describe(int colors, Dither dither, QuantizeAlpha alpha, Quantizer quantizer) =>
        quantizer == Quantizer.Octree
            ? new OpDescriptor("quantize",
                new OpParameter("colors", (long)colors), new OpParameter("dither", dither.ToString().ToLowerInvariant()),
                new OpParameter("alpha", alpha.ToString().ToLowerInvariant()))
            : new OpDescriptor("quantize",
                new OpParameter("colors", (long)colors), new OpParameter("dither", dither.ToString().ToLowerInvariant()),
                new OpParameter("alpha", alpha.ToString().ToLowerInvariant()),
                new OpParameter("quantizer", quantizer.ToString().ToLowerInvariant()));

    public override bool Cacheable => false;
    public override bool Streaming => false;

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // The fast path reads the published grid without locking. Only while it is still null does
        // Materialize take the lock, where a second check stops concurrent callers from building
        // it twice.
        var grid = Volatile.Read(ref _grid) ?? Materialize(context);
        // The grid stores tiles row-major, so tile (tx, ty) is at ty · TilesX + tx.
        return grid.Tiles![ty * grid.TilesX + tx]!.Retain();
    }

    private TileGrid Materialize(RenderContext context)
    {
        lock (_gate)
        {
            if (_grid != null)
                return _grid;
            var input = Inputs[0];
            int width = Width, height = Height;
            // checked turns an overflowing stride or buffer size into an OverflowException before
            // any buffer is rented.
            int srcStride = checked(width * 4);
            int dstStride = Format.BytesPerPixel;
            const int strip = 128;
            // Each buffer holds at most one strip, so memory grows with the width, not the height.
            // Rented arrays may be longer than asked, so every use slices to the exact length.
            var source = Pools<byte>.Pool.Rent(checked(srcStride * Math.Min(strip, height)));
            var chunk = Pools<byte>.Pool.Rent(checked(width * dstStride * Math.Min(strip, height)));
            var indexRow = Pools<byte>.Pool.Rent(width);
            var grid = new TileGrid(width, height, Format, null);
            try
            {
                // Pass 1: the whole-image PixelFormat.Rgba8 stream, a strip at a time
                var builder = new PaletteBuilder(_quantizer, _colors, _alpha, 128, false);
                // Pass 1 reads every row before any mapping, because the palette depends on the
                // whole image.
                for (int y = 0; y < height; y += strip)
                {
                    int rows = Math.Min(strip, height - y);
                    Render.ReadRegion(input, new ImageRect(0, y, width, rows), source,
                        srcStride, PixelFormat.Rgba8, context);
                    builder.AddRows(source.AsSpan(0, rows * srcStride));
                }
                var palette = builder.Build();

                // Pass 2: map, then write the grid in strips
                var mapper = new PaletteMapper(palette, width, _dither);
                // Palette colors are four bytes per index, so entry i starts at i·4 in both copy
                // loops below.
                var table = palette.Rgba;
                var strips = new StripToTileBuffer(grid);
                try
                {
                    // Pass 2 renders the input again in the same strips and order as pass 1,
                    // rather than keeping the whole image from the first pass.
                    for (int y = 0; y < height; y += strip)
                    {
                        // Cancellation is checked once per strip, and only in pass 2.
                        context.CancellationToken.ThrowIfCancellationRequested();
                        int rows = Math.Min(strip, height - y);
                        Render.ReadRegion(input, new ImageRect(0, y, width, rows), source,
                            srcStride, PixelFormat.Rgba8, context);
                        for (int row = 0; row < rows; row++)
                        {
                            // The absolute row y + row is passed because ordered dithering indexes
                            // its matrix by row. Diffusion also needs the rows to arrive in order.
                            mapper.MapRow(y + row,
                                source.AsSpan(row * srcStride, srcStride), indexRow);
                            var dest = chunk.AsSpan(row * width * dstStride, width * dstStride);
                            if (dstStride == 4)
                            {
                                // RGBA output keeps the alpha byte
                                for (int x = 0; x < width; x++)
                                    table.AsSpan(indexRow[x] * 4, 4).CopyTo(dest.Slice(x * 4, 4));
                            }
                            else
                            {
                                // RGB output drops alpha
                                for (int x = 0; x < width; x++)
                                    table.AsSpan(indexRow[x] * 4, 3).CopyTo(dest.Slice(x * 3, 3));
                            }
                        }
                        // Each finished strip is handed to StripToTileBuffer, which writes it into
                        // the grid's tiles.
                        strips.WriteRows(y, chunk.AsSpan(0, rows * width * dstStride), rows);
                    }
                    Volatile.Write(ref _grid, grid); // published only when fully written
                    return grid;
                }
                finally { strips?.Dispose(); }
            }
            catch
            {
                // a partially written grid never serves another reader
                foreach (var tile in grid.Tiles!)
                    tile?.Release();
                // The exception is rethrown after the tiles are released. _grid stays null, so a
                // later request attempts the whole build again.
                throw;
            }
            finally
            {
                // The rented buffers go back to the pool on both success and failure.
                Pools<byte>.Pool.Return(source);
                Pools<byte>.Pool.Return(chunk);
                Pools<byte>.Pool.Return(indexRow);
            }
        }
    }
}
