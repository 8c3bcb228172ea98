/*
 * Maps every input pixel to a palette entry, optionally dithered. Ordered dithering with exact
 * matching runs per tile: each pixel's RGB passes through a precomputed byte table for its matrix
 * cell and is then matched exactly. Error diffusion and the coarse cache depend on pixel order.
 * For those, the first tile request materialises the whole image once under a lock, in a serial
 * pass over 128-row strips that pushes each pixel's error onto unvisited neighbours, and later
 * requests only retain tiles from the stored grid.
 */
using System.Buffers;
using OneImage.Kernels;

namespace OneImage.Ops.Quantize;

internal sealed class DitherNode : Node
{
    readonly byte[] _palette;
    readonly PaletteIndex _index;
    readonly Dither _dither;
    readonly float _scale;
    readonly bool _coarse;
    readonly DiffusionKernel? _kernel;
    readonly int[]? _matrix;
    readonly int _matrixSize;
    readonly float _spread;
    readonly float[]? _offsets;
    // Pre-clamped (c + offsets[cell]) lookup so the tile pass indexes directly instead of clamping per pixel
    readonly byte[]? _perturb;

    /// <summary>
    /// Output is RGBA when the input has alpha or any palette entry is not fully opaque, and RGB
    /// otherwise. The descriptor records the mode, the scale, the match setting and the palette
    /// bytes as hex.
    /// </summary>
    public DitherNode(Node input, byte[] paletteRgba, Dither dither, float scale, bool coarse)
        : base(input.Width, input.Height,
               input.Format.HasAlpha || HasTranslucentEntry(paletteRgba) ? PixelFormat.Rgba8 : PixelFormat.Rgb8,
               new OpDescriptor("dither", new("dither", dither.ToString().ToLowerInvariant()), new("scale", (double)scale),
                                new("match", coarse ? "fast" : "exact"), new("palette", System.Convert.ToHexString(paletteRgba))), input)
    {
        _coarse = coarse; _palette = paletteRgba; _index = new(paletteRgba); _packed = new uint[paletteRgba.Length / 4];
        for (int i = 0; i < _packed.Length; i++) _packed[i] = BitConverter.ToUInt32(paletteRgba, i * 4);
        _dither = dither; _scale = scale; _kernel = DitherTables.Kernel(dither);
        if (_kernel is null && dither is not Dither.None)
        {
            _matrix = DitherTables.Matrix(dither, out _matrixSize);
            // The cube root of the entry count estimates the levels per channel, and spread is the
            // step between levels. 216 entries give 6 − 1 = 5 and a spread of 51; eight or fewer
            // entries give 255.
            float cbrt = (float)DeterministicMath.CbrtF(paletteRgba.Length / 4) - 1f;
            _spread = cbrt <= 1f ? 255f : MathF.Floor(255f / cbrt);
            _offsets = new float[_matrix.Length];
            for (int i = 0; i < _offsets.Length; i++)
                _offsets[i] = _spread * _scale * ((_matrix[i] + 1f) / (_matrixSize * _matrixSize) - 0.5f);
            _perturb = new byte[_offsets.Length * 256];
            for (int o = 0; o < _offsets.Length; o++)
                for (int v = 0; v < 256; v++)
                    _perturb[o * 256 + v] = Perturb(v + _offsets[o]);
        }
    }

    public override bool Cacheable => !Sequential;
    public override bool Streaming => !Sequential && base.Streaming;
    bool Sequential => _kernel is not null || _coarse;
    static bool HasTranslucentEntry(byte[] p)
    {
        for (int i = 3; i < p.Length; i += 4)
            if (p[i] != 255) return true;
        return false;
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // Error diffusion and the coarse match cache are order-dependent, so the whole node is materialised once under a gate; ordered and exact-match dithering stay tile-local.
        if (Sequential)
        {
            // Once the grid is published, the lock is skipped; Materialize repeats the check
            // inside the lock.
            var grid = Volatile.Read(ref _grid) ?? Materialize(context);
            return grid.Tiles[ty * grid.TilesX + tx].Retain();
        }

        var r = TileRect(tx, ty);
        int w = r.Width, h = r.Height;
        var px = Pools<byte>.Pool.Rent(w * h * 4);
        try
        {
            Render.ReadRegion(Inputs[0], r, px, w * 4, PixelFormat.Rgba8, context);
            var oTile = Tile.Rent(Tile.ByteSize(Format));
            try
            {
                var idx = new ExactPalette(_index, coarse: false); // exact match, no cache
                int bpp = Format.BytesPerPixel;
                var o = oTile.Span;
                var packedGrid = SpanCast.As<uint>(px.AsSpan(0, w * h * 4));
                uint[] packed = _packed;
                byte[]? pert = _perturb;
                for (int y = 0; y < h; y++)
                {
                    // Output rows sit at a fixed stride of 128 pixels, whatever this tile's width.
                    int oo = y * 128 * bpp;
                    var row = packedGrid.Slice(y * w, w);
                    // The matrix phase comes from absolute image coordinates, so the pattern
                    // continues across tile edges. cellRow is pre-multiplied by the side to index
                    // the row-major table.
                    int cellRow = pert is null ? 0 : (r.Y + y) % _matrixSize * _matrixSize;
                    int cellCol = pert is null ? 0 : r.X % _matrixSize;
                    for (int x = 0; x < row.Length; x++)
                    {
                        uint v = row[x];
                        if (pert is not null) // None is a pure nearest-entry remap, so it skips the 256-entry lookups
                        {
                            var t = pert.AsSpan((cellRow + cellCol) * 256, 256);
                            // R, G and B each go through the 256-byte table for the current matrix
                            // cell, and alpha passes through unchanged.
                            v = t[(int)v & 255] | (uint)t[(int)v >>> 8 & 255] << 8 | (uint)t[(int)v >>> 16 & 255] << 16 | v & 0xFF00_0000;
                            if (++cellCol == _matrixSize) cellCol = 0;
                        }
                        // packed holds the palette in the same byte order as the reinterpreted
                        // pixels, so the winner's bytes are copied out without repacking.
                        uint p = packed[idx.Nearest(v)];
                        if (bpp == 4) { o[oo] = (byte)p; o[oo + 1] = (byte)(p >> 8); o[oo + 2] = (byte)(p >> 16); o[oo + 3] = (byte)(p >> 24); }
                        else { o[oo] = (byte)p; o[oo + 1] = (byte)(p >> 8); o[oo + 2] = (byte)(p >> 16); }
                        oo += bpp;
                    }
                }
                return oTile;
            }
            catch { oTile.Release(); throw; }
        }
        finally { Pools<byte>.Pool.Return(px); }
    }

    /// <summary>
    /// Used on the sequential path. It gives the same result as the table lookup in ComputeTile: it
    /// adds the cell's offset to R, G and B and leaves alpha as is.
    /// </summary>
    uint Perturbed(byte[] px, int p, int y, int x)
    {
        float off = _offsets![y % _matrixSize * _matrixSize + x % _matrixSize];
        return Perturb(px[p] + off) | (uint)Perturb(px[p + 1] + off) << 8 | (uint)Perturb(px[p + 2] + off) << 16 | (uint)px[p + 3] << 24;
    }
    static byte Perturb(float v) => (byte)Math.Clamp(v, 0f, 255f);
    readonly uint[] _packed;
    TileGrid? _grid;
    readonly object _gate = new(); // ComputeTile is entered on worker threads; materialise exactly once

    // Serial single pass over full rows. Error is added to all channels including alpha.
    // The parent streams in 128-row strips into a rolling window that also holds the rows the kernel reaches below; output rows are assembled into tiles.
    TileGrid Materialize(RenderContext context)
    {
        lock (_gate)
        {
            if (_grid is not null) return _grid; // another worker materialised while this one waited
            var input = Inputs[0];
            var kernel = _kernel;
            // Checked arithmetic turns an oversized width or buffer size into an OverflowException
            // instead of a wrapped allocation.
            int w = Width, h = Height, rowBytes = checked(w * 4);
            // pre is the number of rows below the current one that the kernel writes to. The
            // window holds a strip plus those rows, so error can land in rows not yet output.
            int pre = kernel?.RowsBelow ?? 0, strip = 128, bpp = Format.BytesPerPixel;
            var win = Pools<byte>.Pool.Rent(checked(rowBytes * (strip + pre)));
            var obuf = Pools<byte>.Pool.Rent(checked(w * bpp * strip));
            var grid = new TileGrid(w, h, Format, null);
            try
            {
                var idx = new ExactPalette(_index, coarse: _coarse);
                // Pre-flattened taps: offsets and broadcast coefficients so the per-error share is one multiply
                var taps = kernel?.Taps ?? [];
                int tapCount = taps.Length;
                var tapX = new int[tapCount]; var tapY = new int[tapCount]; var tapOff = new int[tapCount];
                var coeffs = kernel?.Coefficients ?? [];
                var tapVec = new System.Runtime.Intrinsics.Vector128<float>[tapCount];
                // tapOff folds (dx, dy) into one offset in the window; it is valid only where the
                // tap stays inside the image.
                for (int i = 0; i < tapCount; i++) { tapX[i] = taps[i].Dx; tapY[i] = taps[i].Dy; tapVec[i] = System.Runtime.Intrinsics.Vector128.Create(coeffs[i]); tapOff[i] = taps[i].Dy * w + taps[i].Dx; }
                float scale = _scale; byte[] pal = _palette; int pn = pal.Length / 4;
                uint[] widened = new uint[pn]; System.Runtime.Intrinsics.Vector128<float>[] entryUnit = new System.Runtime.Intrinsics.Vector128<float>[pn];
                for (int e = 0; e < pn; e++) { widened[e] = BitConverter.ToUInt32(pal, e * 4); entryUnit[e] = DitherKernel.Unit(widened[e]); }
                var sdfScale = System.Runtime.Intrinsics.Vector128.Create(scale);
                var sw = new StripToTileBuffer(grid);
                try
                {
                    // The window doubles as the parent read buffer: tail rows shift down, the fresh rows append behind them.
                    var acc = SpanCast.As<uint>(win.AsSpan(0, checked(rowBytes * (strip + pre))));
                    int accFilled = 0;
                    for (int y0 = 0; y0 < h; y0 += strip)
                    {
                        context.CancellationToken.ThrowIfCancellationRequested();
                        // Trace for h=300 with a kernel reaching one row down: the first strip
                        // reads rows 0–128 and keeps row 128. The strip at 128 reads 129–256 and
                        // keeps row 256. The last strip reads 257–299 and handles 44 rows.
                        int need = Math.Min(h - y0, strip + pre); // window rows reachable by this strip's pushes
                        if (accFilled < need)
                        {
                            Render.ReadRegion(input, new ImageRect(0, y0 + accFilled, w, need - accFilled), win.AsSpan(accFilled * rowBytes), rowBytes, PixelFormat.Rgba8, context);
                            accFilled = need;
                        }
                        int rows = Math.Min(strip, h - y0);
                        // rowsBelow counts image rows from the strip's first row to the bottom, so
                        // taps landing below the image are dropped.
                        int rowsBelow = h - y0;
                        for (int sy = 0; sy < rows; sy++)
                        {
                            int y = y0 + sy, oo = sy * w * bpp;
                            var srow = acc.Slice(sy * w, w);
                            bool interior = rowsBelow - sy > (kernel?.RowsBelow ?? 0); // every tap row exists
                            for (int x = 0; x < w; x++)
                            {
                                uint v = srow[x];
                                uint p = _matrix is null ? v : Perturbed(win, sy * rowBytes + x * 4, y, x);
                                int sel = idx.Nearest(p); uint winner = widened[sel];
                                obuf[oo] = (byte)winner; obuf[oo + 1] = (byte)(winner >> 8); obuf[oo + 2] = (byte)(winner >> 16);
                                if (bpp == 4) obuf[oo + 3] = (byte)(winner >> 24);
                                oo += bpp;
                                if (kernel is null) continue;
                                // The error is measured from v, the accumulated colour rather than
                                // the perturbed p, and multiplied by scale. Its shares go straight
                                // into the window, where later pixels read them.
                                var err = (DitherKernel.Unit(v) - entryUnit[sel]) * sdfScale;
                                if (System.Runtime.Intrinsics.Vector128.EqualsAll(err, System.Runtime.Intrinsics.Vector128<float>.Zero)) continue;
                                // Interior pixels, whose taps all lie inside the image, use the
                                // flat offsets without bounds checks; edge pixels test each tap.
                                if (interior && x >= kernel.Left && x < w - kernel.Right)
                                {
                                    int at = sy * w + x;
                                    for (int t = 0; t < tapCount; t++) acc[at + tapOff[t]] = DitherKernel.AddShare(acc[at + tapOff[t]], err * tapVec[t]);
                                }
                                else
                                    for (int t = 0; t < tapCount; t++)
                                    {
                                        int tx = x + tapX[t], ty = sy + tapY[t];
                                        if ((uint)tx < (uint)w && ty < rowsBelow) // ty >= 0 since taps never reach upwards
                                        {
                                            int ti = ty * w + tx;
                                            acc[ti] = DitherKernel.AddShare(acc[ti], err * tapVec[t]);
                                        }
                                    }
                            }
                        }
                        sw.WriteRows(y0, obuf.AsSpan(0, rows * w * bpp), rows);
                        // Rows already reached by this strip's taps move to the front of the
                        // window, so their accumulated error carries into the next strip.
                        int rem = accFilled - rows;
                        if (rem > 0) Buffer.BlockCopy(win, rows * rowBytes, win, 0, rem * rowBytes);
                        accFilled = rem;
                    }
                    // The grid is published only after the last strip, so readers outside the lock
                    // never see a partly filled grid.
                    Volatile.Write(ref _grid, grid);
                    return grid;
                }
                finally { ((IDisposable?)sw)?.Dispose(); }
            }
            catch
            {
                foreach (var tile in grid.Tiles) tile?.Release(); // roll back every tile the failed pass rented
                throw;
            }
            finally { Pools<byte>.Pool.Return(win); Pools<byte>.Pool.Return(obuf); }
        }
    }
}
