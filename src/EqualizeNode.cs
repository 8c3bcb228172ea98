/*
 * Histogram equalization as a pipeline node whose output keeps the input's size and format. Pixels
 * are read in a work format (8-bit for u8 inputs, 16-bit otherwise), reduced to a luminance bin by
 * FillBins, mapped to a new level, written into every color channel by StoreRow, and converted
 * back when formats differ. The global and tile-interpolation methods first count histograms over
 * bands of rows, possibly in parallel, and build their lookup tables once, shared by all tiles
 * through a lock-guarded field. The sliding-window method shares no state: each tile reads a
 * padded patch and ranks every pixel against a running histogram moved in a serpentine scan.
 */
using System.Buffers.Binary;
using System.Runtime.ExceptionServices;

namespace OneImage;

/// <summary>
/// histogram_equalization: redistributes luminance so more levels are used. Three methods. Global
/// builds one table from the whole image. Adaptive-tile-interpolation builds a table for each tile
/// and interpolates between the tables of the surrounding tiles, which hides the tile boundaries.
/// Adaptive-sliding-window ranks every pixel within a window around it. Each histogram can be
/// clipped at a limit, with the clipped counts redistributed over all bins.
///
/// Luminance is the BT.709 weighted sum of the color channels; the equalized value is written into
/// every color channel and alpha is kept.
/// </summary>
internal sealed class EqualizeNode : Node
{
    internal const long MaxTableEntries = 1 << 24;

    // BT.709 weights, tabled for 8-bit samples in two roundings: dividing by 255 and multiplying by
    // its reciprocal.
    private const float WeightR = 0.2126f, WeightG = 0.7152f, WeightB = 0.0722f;
    private static readonly float[] s_r8 = Weights(WeightR, divide: false), s_g8 = Weights(WeightG, divide: false), s_b8 = Weights(WeightB, divide: false);
    private static readonly float[] s_r8d = Weights(WeightR, divide: true), s_g8d = Weights(WeightG, divide: true), s_b8d = Weights(WeightB, divide: true);

    private readonly HistogramEqualizationMethod _method;
    private readonly int _levels, _limit, _tiles;
    private readonly bool _clip;
    private readonly PixelFormat _work;
    private readonly int _max, _bps, _colors, _wbpp, _tileW, _tileH, _window;
    private readonly bool _alpha;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first table-based tile; then levels floats for the global method, or tiles *
    /// tiles * levels laid out as (ty * tiles + tx) * levels + bin.
    /// </summary>
    private float[]? _luts;   // volatile published

    public EqualizeNode(Node input, HistogramEqualizationMethod method, int levels, bool clip, int limit, int tiles)
        : base(input.Width, input.Height, input.Format, new OpDescriptor("histogram_equalization",
            new OpParameter("method", MethodName(method)),
            new OpParameter("luminance_levels", (long)levels), new OpParameter("clip_histogram", clip),
            new OpParameter("clip_limit", (long)limit), new OpParameter("tiles", (long)tiles)), [input])
    {
        var m = input.Format.Model;
        if (m is not (ColorModel.Gray or ColorModel.Rgb)) throw new ImageOperationException($"HistogramEqualization is defined for gray and RGB images, not {input.Format.Model}.");
        (_method, _levels, _clip, _limit, _tiles) = (method, levels, clip, limit, tiles);

        // Work at u8 for u8 images and at u16 for every other sample type.
        var sample = input.Format.Sample == SampleType.U8 ? SampleType.U8 : SampleType.U16;
        // Any input alpha is carried as straight alpha in the work format; only the color channels
        // feed the luminance.
        _work = new PixelFormat(input.Format.Model, sample, input.Format.HasAlpha ? AlphaMode.Straight : AlphaMode.None);
        _max = sample == SampleType.U8 ? 255 : 65535;
        _bps = sample == SampleType.U8 ? 1 : 2;
        _colors = input.Format.ColorChannels;
        _alpha = input.Format.HasAlpha;
        // Work bytes per pixel: RGBA u8 is 4, RGB u16 is 6, gray with alpha u16 is 4.
        _wbpp = (_colors + (_alpha ? 1 : 0)) * _bps;
        // Ceiling division so the tiles cover the image: width 1001 in 8 tiles gives 126, and the
        // last tile column is 119 wide.
        _tileW = (Width + tiles - 1) / tiles;
        _tileH = (Height + tiles - 1) / tiles;
        // The window side comes from the width alone and is used in both directions: width 1000
        // with 8 tiles gives 125.
        _window = Math.Max(2, Width / tiles);
    }

    private static string MethodName(HistogramEqualizationMethod m) => m switch
    {
        HistogramEqualizationMethod.Global => "global",
        HistogramEqualizationMethod.AdaptiveTileInterpolation => "adaptive-tiles",
        _ => "adaptive-window",
    };

    private static float[] Weights(float w, bool divide)
    {
        var t = new float[256];
        for (var i = 0; i < 256; i++) t[i] = w * (divide ? i / 255f : i * (1 / 255f));
        return t;
    }

    // ---------------------------------------------------------------- bins

    /// <summary>
    /// Luminance bins for one row of pixels in the work format. <paramref name="divide"/> picks
    /// normalizing by dividing rather than by multiplying with the reciprocal, which can round to a
    /// different bin.
    /// </summary>
    private void FillBins(ReadOnlySpan<byte> row, int width, Span<ushort> bins, bool divide = false)
    {
        var wbpp = _wbpp; var colors = _colors;
        // Rescaling is skipped only when each sample value already is its own bin, as with 256
        // levels on an 8-bit image.
        var convert = _levels != _max + 1;
        // 8-bit RGBA without rescaling goes to a dedicated kernel, which receives the same
        // rounding choice.
        if (!convert && _bps == 1 && colors == 3 && _alpha) { Kernels.EqualizeKernel.LumaRgba8(row, width, bins, divide); return; }
        for (var x = 0; x < width; x++)
        {
            var o = x * wbpp;
            int v;
            if (_bps == 1)
            {
                if (colors != 3) v = row[o];   // gray, with or without alpha
                else if (divide) v = (int)MathF.Round((s_r8d[row[o]] + s_g8d[row[o + 1]] + s_b8d[row[o + 2]]) * 255);
                else v = (int)MathF.Round((s_r8[row[o]] + s_g8[row[o + 1]] + s_b8[row[o + 2]]) * 255);
            }
            else if (colors == 3)
            {
                // Normalize to [0, 1], weight, and scale back to 65535.
                var r = BinaryPrimitives.ReadUInt16LittleEndian(row[o..]);
                var g = BinaryPrimitives.ReadUInt16LittleEndian(row[(o + 2)..]);
                var b = BinaryPrimitives.ReadUInt16LittleEndian(row[(o + 4)..]);
                v = divide ? (int)MathF.Round((WeightR * (r / 65535f) + WeightG * (g / 65535f) + WeightB * (b / 65535f)) * 65535)
                           : (int)MathF.Round((WeightR * (r * (1 / 65535f)) + WeightG * (g * (1 / 65535f)) + WeightB * (b * (1 / 65535f))) * 65535);
            }
            else v = BinaryPrimitives.ReadUInt16LittleEndian(row[o..]);
            // Rescale to the requested level count, rounding to nearest, unless it equals max + 1.
            bins[x] = convert ? (ushort)(((long)v * (_levels - 1) * 2 + _max) / (2L * _max)) : (ushort)v;
        }
    }

    // ---------------------------------------------------------------- tables

    /// <summary>
    /// Clips every bin at the limit, shares the clipped mass evenly among all bins, and hands the
    /// remainder out one count per stride so the counts still total the pixel count.
    /// </summary>
    internal static void ClipAndRedistribute(Span<int> h, int limit)
    {
        var bins = h.Length;
        long clipped = 0;
        for (var i = 0; i < bins; i++) if (h[i] > limit) clipped += h[i] - limit;
        // With no bin over the limit the histogram is left untouched, which also covers an empty
        // span.
        if (clipped == 0) return;
        // Example with bins [10, 0, 0, 2] and limit 4: clipped is 6 and add is 1, giving [5, 1, 1,
        // 3]; rest is 2 and stride 2, so bins 0 and 2 get one more, ending at [6, 1, 2, 3], still
        // 12 in total.
        var add = clipped / bins;
        for (var i = 0; i < bins; i++) h[i] = Math.Min(h[i], limit) + (int)add;
        var rest = clipped - add * bins;
        if (rest <= 0) return;
        // rest is below the bin count, so stride is at least 1, and floor(bins / rest) spacing
        // leaves room for every remaining count; a bin can end above the limit by up to add + 1.
        long stride = Math.Max(1, bins / rest);
        for (long i = 0; i < bins && rest > 0; i += stride, rest--) h[(int)i]++;
    }

    private void BuildLut(ReadOnlySpan<uint> hist, long n, Span<float> lut, Span<int> scratch)
    {
        // Counts go into int scratch so clipping never alters the caller's histogram.
        for (var i = 0; i < hist.Length; i++) scratch[i] = (int)hist[i];
        if (_clip) ClipAndRedistribute(scratch[..hist.Length], _limit);
        long run = 0, first = 0;
        for (var i = 0; i < lut.Length; i++)
        {
            run += scratch[i];
            // first is the running count at the first non-empty bin, which is that bin's own
            // count; it maps to 0 and the rest are measured from it.
            if (first == 0 && run > 0) first = run;
            // Example with n = 10, bins [0, 3, 5, 2] and max 255: first is 3, so the table is 0,
            // 0, (8 - 3) / 7 * 255 = 182.1 and 255; when one bin holds every pixel, n <= first and
            // the whole table is 0.
            lut[i] = first == 0 || n <= first ? 0 : (float)((run - first) / (double)(n - first) * _max);
        }
    }

    // ---------------------------------------------------------------- luts

    private float[] EnsureLuts(RenderContext context)
    {
        // The volatile read lets tiles return without locking once published; the second check
        // inside the lock means concurrent first tiles build the tables once, the others waiting
        // on the gate.
        var luts = Volatile.Read(ref _luts);
        if (luts != null) return luts;
        lock (_gate)
        {
            luts = _luts;
            if (luts == null) _luts = luts = BuildLuts(context);
            return luts;
        }
    }

    private float[] BuildLuts(RenderContext context)
    {
        var levels = _levels;
        // The global method sums the band histograms into one table.
        if (_method == HistogramEqualizationMethod.Global)
        {
            var bands = CountBands(context, tiled: false, out _);
            var hist = new uint[levels];
            foreach (var band in bands)
                for (var i = 0; i < levels; i++) hist[i] += band[i];
            var lut = new float[levels];
            BuildLut(hist, (long)Width * Height, lut, new int[levels]);
            return lut;
        }

        var counts = CountBands(context, tiled: true, out var bandRows);
        var tiles = _tiles;
        // checked turns an overflowing tiles * tiles * levels into an OverflowException instead of
        // a wrong array size.
        var luts = new float[checked(tiles * tiles * levels)];
        // Every tile table uses the full tile area as its pixel count.
        var n = (long)_tileW * _tileH;
        var scratch = new int[levels];
        // Tile rows with no band of their own get an empty histogram.
        var blank = new uint[levels];
        for (var ty = 0; ty < tiles; ty++)
            for (var tx = 0; tx < tiles; tx++)
            {
                var t = ty * tiles + tx;
                // Example: height 5 with 4 tiles gives a tile height of 2 and only 3 bands, so
                // tile row 3 gets the blank histogram, whose table is all 0.
                ReadOnlySpan<uint> hist = ty < counts.Length ? counts[ty].AsSpan(tx * levels, levels) : blank;
                BuildLut(hist, n, luts.AsSpan(t * levels, levels), scratch);
            }
        return luts;
    }

    /// <summary>
    /// Bin counts per band of rows: one histogram per band for the global method, and for the
    /// adaptive ones a band per tile row holding one histogram per tile across it.
    /// </summary>
    private uint[][] CountBands(RenderContext context, bool tiled, out int bandRows)
    {
        var w = Width; var h = Height; var levels = _levels;
        // The global method counts in bands of 256 rows; the adaptive ones use one band per tile
        // row, so each band's counts belong to one row of tiles.
        var rowsPerBand = tiled ? _tileH : 256;
        bandRows = rowsPerBand;
        var bands = (h + rowsPerBand - 1) / rowsPerBand;
        var result = new uint[bands][];

        // Offset of each column's tile histogram within a band's counts.
        var colOffset = new int[w];
        // Example: tile width 125 and 256 levels put column 300 in tile 2, at offset 512.
        if (tiled) for (var x = 0; x < w; x++) colOffset[x] = x / _tileW * levels;

        // A streaming input is read on one thread.
        var degree = Inputs[0].Streaming ? 1 : Math.Max(1, Math.Min(context.OuterDegree, bands));
        // The sequential path checks cancellation between bands; the parallel path hands the token
        // to Parallel.For.
        if (degree <= 1)
        {
            for (var band = 0; band < bands; band++)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                result[band] = CountBand(band, rowsPerBand, tiled, colOffset, context);
            }
            return result;
        }
        var nested = context.Nested;
        var options = new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = context.CancellationToken };
        // Each body writes only its own slot of result, so nothing else is shared; bodies use the
        // nested context.
        try { Parallel.For(0, bands, options, b => result[b] = CountBand(b, rowsPerBand, tiled, colOffset, nested)); }
        catch (AggregateException e) when (e.InnerExceptions.Count > 0) { ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw(); throw; }
        return result;
    }

    private uint[] CountBand(int band, int rowsPerBand, bool tiled, int[] colOffset, RenderContext context)
    {
        var input = Inputs[0];
        var levels = _levels;
        // The band covers rows first to last - 1; the last band may be shorter.
        var first = band * rowsPerBand;
        var last = Math.Min(Height, first + rowsPerBand);
        // The global method spreads its counts over four histograms, summed at the end.
        var counts = new uint[tiled ? _tiles * levels : levels];
        var packed = tiled ? null : new uint[4 * levels];

        var convert = input.Format != _work;
        var srcBpp = input.Format.BytesPerPixel;
        var bins = Pools<ushort>.Pool.Rent(Tile.Size);

        // Tile rows that overlap this band.
        var firstTileRow = first / Tile.Size;
        var lastTileRow = (last - 1) / Tile.Size;
        // Row buffer for converting to the work format.
        var converted = convert ? Pools<byte>.Pool.Rent(Tile.Size * _wbpp) : null;
        try
        {
            for (var ty = firstTileRow; ty <= lastTileRow; ty++)
                for (var tx = 0; tx < input.TilesX; tx++)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    var tile = input.GetTile(tx, ty, context, false);
                    try
                    {
                        var rect = input.TileRect(tx, ty);
                        var wd = rect.Width;
                        for (var y = Math.Max(first, rect.Y); y < Math.Min(last, rect.Bottom); y++)
                        {
                            // Tile buffers use a row stride of Tile.Size pixels whatever the
                            // tile's actual width.
                            ReadOnlySpan<byte> row = tile.Span.Slice((y - rect.Y) * Tile.Size * srcBpp, wd * srcBpp);
                            if (convert)
                            {
                                Kernels.ConvertKernel.ConvertRow(row, input.Format, converted!, _work, wd);
                                row = converted.AsSpan(0, wd * _wbpp);
                            }
                            // The divide flag equals tiled, matching the rounding ComputeTile uses
                            // for lookup (multiply for global, divide for tile interpolation), so
                            // a pixel is counted and looked up in the same bin.
                            FillBins(row, wd, bins, tiled);
                            if (tiled)
                            {
                                // colOffset is indexed by image column, so each pixel lands in the
                                // histogram of its own tile column.
                                for (var x = 0; x < wd; x++) counts[colOffset[rect.X + x] + bins[x]]++;
                            }
                            else
                            {
                                var x = 0;
                                // Consecutive pixels go to four separate histograms, so equal
                                // neighbouring bins do not increment the same counter back to
                                // back; the four are summed after all tiles.
                                for (; x + 4 <= wd; x += 4)
                                {
                                    packed![bins[x]]++;
                                    packed[levels + bins[x + 1]]++;
                                    packed[2 * levels + bins[x + 2]]++;
                                    packed[3 * levels + bins[x + 3]]++;
                                }
                                for (; x < wd; x++) packed![bins[x]]++;
                            }
                        }
                    }
                    finally { tile.Release(); }
                }
            if (packed != null)
                for (var level = 0; level < levels; level++)
                    counts[level] = packed[level] + packed[levels + level] + packed[2 * levels + level] + packed[3 * levels + level];
            return counts;
        }
        finally
        {
            Pools<ushort>.Pool.Return(bins);
            if (converted != null) Pools<byte>.Pool.Return(converted);
        }
    }

    // ---------------------------------------------------------------- tiles

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var roi = TileRect(tx, ty);
        // The sliding window ranks pixels itself and never builds the shared tables.
        if (_method == HistogramEqualizationMethod.AdaptiveSlidingWindow) return ComputeWindowTile(roi, context);

        var luts = EnsureLuts(context);
        var input = Inputs[0];
        var w = roi.Width;
        var wbpp = _wbpp;

        // Source and output tiles share coordinates because the node keeps the input's size.
        var src = input.GetTile(tx, ty, context);
        var bins = Pools<ushort>.Pool.Rent(w);
        var vals = Pools<int>.Pool.Rent(w);
        var rowBuf = _work != input.Format ? Pools<byte>.Pool.Rent(w * wbpp) : null;
        // storeBuf holds the equalized row in the work format until it is converted back into the
        // output tile.
        var storeBuf = rowBuf != null ? Pools<byte>.Pool.Rent(w * wbpp) : null;
        // Per-column interpolation axis, shared by every row of this tile.
        int[]? colA = null, colB = null;
        float[]? colW = null;
        var output = Tile.Rent(Tile.ByteSize(Format), clear: false);
        try
        {
            var convert = rowBuf != null;
            var single = _method == HistogramEqualizationMethod.Global;
            var tiles = _tiles;
            var levels = _levels;
            if (single)
            {
                // One table, so the x axis is never needed: quantize it to integers once.
                colA = Pools<int>.Pool.Rent(levels);
                // In global mode colA is reused as a quantized table of levels entries, indexed by
                // bin.
                for (var i = 0; i < levels; i++) colA[i] = Quantize(luts[i]);
            }
            else
            {
                colA = Pools<int>.Pool.Rent(w); colB = Pools<int>.Pool.Rent(w);
                colW = Pools<float>.Pool.Rent(w);
                // Column pairs and weights depend only on x, so they are computed once per tile.
                for (var x = 0; x < w; x++) Axis(roi.X + x, _tileW, tiles, out colA[x], out colB[x], out colW[x]);
            }

            for (var y = 0; y < roi.Height; y++)
            {
                ReadOnlySpan<byte> row = src.Span.Slice(y * Tile.Size * input.Format.BytesPerPixel, w * input.Format.BytesPerPixel);
                if (convert)
                {
                    Kernels.ConvertKernel.ConvertRow(row, input.Format, rowBuf!, _work, w);
                    row = rowBuf!.AsSpan(0, w * wbpp);
                }
                FillBins(row, w, bins, divide: !single);

                if (single)
                {
                    for (var x = 0; x < w; x++) vals[x] = colA![bins[x]];
                }
                else
                {
                    var ay = roi.Y + y;
                    Axis(ay, _tileH, tiles, out var ya, out var yb, out var fy);
                    // ya equal to yb means the row takes a single table row and fy is 0.
                    var verticalOnly = ya == yb;
                    for (var x = 0; x < w; x++)
                    {
                        // Where only one axis interpolates and it reaches the image's last column or
                        // row, the pixel keeps its source value.
                        bool both = colA![x] != colB![x];
                        if (both != !verticalOnly && (both && roi.X + x == Width - 1 || !verticalOnly && ay == Height - 1))
                        {
                            // -1 is the marker StoreRow reads as copy the source pixel unchanged.
                            vals[x] = -1;
                            continue;
                        }
                        var bin = bins[x];
                        var fx = colW![x];
                        // Bilinear blend: across columns in table row ya, then in row yb, then
                        // between rows by fy; values 100 and 200 at fx 0.25 give 125, and a zero
                        // weight skips its lookup.
                        var v00 = luts![(ya * tiles + colA![x]) * levels + bin];
                        float v = v00;
                        if (fx != 0) v = v * (1 - fx) + luts![(ya * tiles + colB![x]) * levels + bin] * fx;
                        if (fy != 0)
                        {
                            var v10 = luts[(yb * tiles + colA[x]) * levels + bin];
                            if (fx != 0) v10 = v10 * (1 - fx) + luts[(yb * tiles + colB![x]) * levels + bin] * fx;
                            v = v * (1 - fy) + v10 * fy;
                        }
                        vals[x] = Quantize(v);
                    }
                }

                // Without conversion the row is written straight into the output tile at the
                // Tile.Size stride.
                Span<byte> dstRow = convert ? storeBuf!.AsSpan(0, w * wbpp) : output.Span.Slice(y * Tile.Size * Format.BytesPerPixel, w * Format.BytesPerPixel);
                // StoreRow takes alpha and any copied pixel from the work-format row.
                StoreRow(dstRow, row, vals, w);
                if (convert)
                    Kernels.ConvertKernel.ConvertRow(dstRow, _work, output.Span.Slice(y * Tile.Size * Format.BytesPerPixel, w * Format.BytesPerPixel), Format, w);
            }
            return output;
        }
        catch { output.Release(); throw; }
        finally
        {
            src.Release();
            Pools<ushort>.Pool.Return(bins);
            Pools<int>.Pool.Return(vals);
            if (rowBuf != null) { Pools<byte>.Pool.Return(rowBuf); Pools<byte>.Pool.Return(storeBuf!); }
            if (colA != null) Pools<int>.Pool.Return(colA);
            if (colB != null) { Pools<int>.Pool.Return(colB!); Pools<float>.Pool.Return(colW!); }
        }
    }

    /// <summary>Rounds to nearest, clamped to the sample range because the interpolation can land past the end.</summary>
    private int Quantize(float v) { var r = (int)(v + 0.5f); return r <= _max ? (r < 0 ? 0 : r) : _max; }

    /// <summary>
    /// Tile pair and fraction for position <paramref name="p"/> on an axis of tables laid out
    /// <paramref name="size"/> apart. Before the first tile's center and past the last one the
    /// edge table is used alone.
    /// </summary>
    private static void Axis(int p, int size, int tiles, out int a, out int b, out float f)
    {
        int c = size / 2;
        a = 0; b = 0; f = 0;
        if (p < c) return;
        // Example with size 125 and 8 tiles: c is 62; p 62 gives tables 0 and 1 with f 0, p 186
        // gives f = 124 / 124 = 1, p 187 moves to tables 1 and 2 with f 0, and p 937 or later uses
        // table 7 alone.
        var i = (p - c) / size;
        if (i + 1 >= tiles) { a = b = tiles - 1; return; }
        a = i; b = i + 1;
        // A size of 1 would divide by zero, so f stays 0 there.
        f = size == 1 ? 0 : (float)((p - c) % size) / (size - 1);
    }

    private void StoreRow(Span<byte> dst, ReadOnlySpan<byte> src, ReadOnlySpan<int> vals, int width)
    {
        var colors = _colors; var wbpp = _wbpp;
        // v * 0x00010101 sets the R, G and B bytes to v and the source alpha is shifted into the
        // top byte, matching little-endian R, G, B, A order: v 0x80 with alpha 0xFF writes
        // 0xFF808080.
        if (_bps == 1 && colors == 3 && _alpha)
        {
            for (var x = 0; x < width; x++)
            {
                int v = vals[x]; var o = x * 4;
                if (v < 0) BinaryPrimitives.WriteUInt32LittleEndian(dst[o..], BinaryPrimitives.ReadUInt32LittleEndian(src[o..]));
                else
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(dst[o..], (uint)v * 0x00010101u | (uint)src[o + 3] << 24);
                }
            }
            return;
        }
        if (_bps == 1 && colors == 1 && !_alpha) { for (var x = 0; x < width; x++) { int v = vals[x]; dst[x] = v < 0 ? src[x] : (byte)v; } return; }
        for (var x = 0; x < width; x++)
        {
            var o = x * wbpp; int v = vals[x];
            if (v < 0) { src.Slice(o, wbpp).CopyTo(dst.Slice(o, wbpp)); continue; }
            if (_bps == 1)
            {
                var b = (byte)v;
                dst[o] = b;
                if (colors == 3) { dst[o + 1] = b; dst[o + 2] = b; }
                // Alpha sits right after the color bytes, at offset colors.
                if (_alpha) dst[o + colors] = src[o + colors];
            }
            else
            {
                for (var c = 0; c < colors; c++) BinaryPrimitives.WriteUInt16LittleEndian(dst[(o + c * 2)..], (ushort)v);
                if (_alpha) src.Slice(o + colors * 2, 2).CopyTo(dst.Slice(o + colors * 2, 2));
            }
        }
    }

    // ---------------------------------------------------------------- sliding window

    /// <summary>
    /// Image coordinate for a coordinate that may be off the image in either direction: mirrors
    /// below zero, and beyond the end either reflects, repeats the last pixel or is left as is,
    /// then clamps to the image.
    /// </summary>
    private static int MapLeadingAxis(int v, int n, bool repeatEdgeBeyondEnd, bool reflectBeyondEnd)
    {
        // Negatives mirror without repeating the edge: -1 maps to 1. With n 10, reflecting maps 10
        // to 9 and 11 to 8, repeating maps both to 9, and otherwise the final clamp gives 9 too.
        if (v < 0) v = -v;
        else if (v >= n) v = reflectBeyondEnd ? 2 * n - 1 - v : repeatEdgeBeyondEnd ? n - 1 : v;
        return v < 0 ? 0 : v < n ? v : n - 1;
    }

    private Tile ComputeWindowTile(ImageRect o, RenderContext context)
    {
        var window = _window;
        // For window 125, half is 62, so the window spans 125 columns and size = 124 rows, and n
        // is 15625.
        int half = window / 2, size = 2 * half;
        var n = (long)window * window;
        var w = Width; var h = Height; var levels = _levels;

        // Source patch covering the windows this tile's pixels need.
        var left = Math.Max(0, o.X - half); var right = Math.Min(w, o.Right + window);
        var top = Math.Max(0, o.Y - half); var bottom = Math.Min(h, o.Bottom + window);
        var widthOfPatch = right - left; var heightOfPatch = bottom - top;
        var ow = o.Width + window - 1; var oh = o.Height + size - 1;
        var wbpp = _wbpp;
        var srcBpp = Format.BytesPerPixel;
        var convert = _work != Format;

        var patch = Pools<byte>.Pool.Rent(widthOfPatch * heightOfPatch * wbpp);
        var pbins = Pools<ushort>.Pool.Rent(widthOfPatch * heightOfPatch);
        var x1 = Pools<int>.Pool.Rent(ow);
        var prowOfBins = Pools<int>.Pool.Rent(oh);
        var hist = Pools<int>.Pool.Rent(levels);
        // The empty array stands in when not clipping; Query touches the scratch only when
        // clipping.
        var clip = _clip ? Pools<int>.Pool.Rent(levels) : [];
        var straight = Pools<int>.Pool.Rent(o.Width);
        var sbins = Pools<ushort>.Pool.Rent(o.Width);
        var conv = convert ? Pools<byte>.Pool.Rent(o.Width * wbpp) : null;
        var output = Tile.Rent(Tile.ByteSize(Format), clear: false);
        try
        {
            // The patch is read already converted to the work format, with a row stride of
            // widthOfPatch pixels.
            Render.ReadRegion(Inputs[0], new ImageRect(left, top, widthOfPatch, heightOfPatch), patch, widthOfPatch * wbpp, _work, context);
            for (var row = 0; row < heightOfPatch; row++)
                FillBins(patch.AsSpan(row * widthOfPatch * wbpp, widthOfPatch * wbpp), widthOfPatch, pbins.AsSpan(row * widthOfPatch, widthOfPatch));

            // Window columns and source rows at every needed position, edge-extended where the
            // window reaches off the image, and the histogram over the top left window.
            for (var j = 0; j < ow; j++)
                x1[j] = Math.Clamp(MapLeadingAxis(o.X - half + j, w, repeatEdgeBeyondEnd: true, reflectBeyondEnd: false) - left, 0, widthOfPatch - 1);
            for (var i = 0; i < oh; i++)
                prowOfBins[i] = Math.Clamp(MapLeadingAxis(o.Y - half + i, h, repeatEdgeBeyondEnd: false, reflectBeyondEnd: true) - top, 0, heightOfPatch - 1) * widthOfPatch;
            Array.Clear(hist, 0, levels);
            // The first histogram holds scan rows 0 to size - 1 and columns 0 to window - 1, the
            // window of the tile's top-left pixel.
            for (var dy = 0; dy < size; dy++)
                for (var dx = 0; dx < window; dx++)
                    hist[pbins[prowOfBins[dy] + x1[dx]]]++;

            var width = o.Width;
            var forward = true;
            for (var dy = 0; dy < o.Height; dy++)
            {
                // Each output pixel's own bin.
                FillBins(patch.AsSpan(((o.Y + dy - top) * widthOfPatch + (o.X - left)) * wbpp, width * wbpp), width, sbins, divide: true);

                // Rows alternate direction so the histogram only ever slides: a forward row ends
                // at its last pixel's window, and the next row runs backward from there.
                if (forward)
                {
                    for (var dx = 0; dx < width; dx++)
                    {
                        straight[dx] = Quantize(Query(hist, sbins[dx], n, size * window, clip));
                        if (dx + 1 >= width) continue;
                        // Moving right drops scan column dx and adds dx + window, so pixel dx uses
                        // columns dx to dx + window - 1; the last pixel does not slide.
                        AddColumn(hist, pbins, prowOfBins, x1[dx], dy, size, -1);
                        AddColumn(hist, pbins, prowOfBins, x1[dx + window], dy, size, 1);
                    }
                }
                else
                {
                    for (var dx = width - 1; dx >= 0; dx--)
                    {
                        straight[dx] = Quantize(Query(hist, sbins[dx], n, size * window, clip));
                        if (dx <= 0) continue;
                        // Moving left drops the window's rightmost column and adds the one before
                        // pixel dx, mirroring the forward case.
                        AddColumn(hist, pbins, prowOfBins, x1[dx + window - 1], dy, size, -1);
                        AddColumn(hist, pbins, prowOfBins, x1[dx - 1], dy, size, 1);
                    }
                }

                if (dy + 1 < o.Height)
                {
                    // Slide the window down one row where this row's scan ended: its top row
                    // leaves and the next row enters without rebuilding the histogram.
                    var keep = forward ? width - 1 : 0;
                    var removeRow = prowOfBins[dy]; var addRow = prowOfBins[dy + size];
                    for (var dx = 0; dx < window; dx++)
                    {
                        var xx = x1[keep + dx];
                        hist[pbins[removeRow + xx]]--; hist[pbins[addRow + xx]]++;
                    }
                }

                forward = !forward;
                var soff = (o.Y + dy - top) * widthOfPatch + (o.X - left);
                Span<byte> line = convert ? conv!.AsSpan(0, width * wbpp) : output.Span.Slice(dy * Tile.Size * srcBpp, width * srcBpp);
                StoreRow(line, patch.AsSpan(soff * wbpp, width * wbpp), straight, width);
                if (convert) Kernels.ConvertKernel.ConvertRow(line, _work, output.Span.Slice(dy * Tile.Size * srcBpp, width * srcBpp), Format, width);
            }
            return output;
        }
        catch { output.Release(); throw; }
        finally
        {
            Pools<byte>.Pool.Return(patch); Pools<ushort>.Pool.Return(pbins);
            Pools<int>.Pool.Return(x1); Pools<int>.Pool.Return(prowOfBins); Pools<int>.Pool.Return(hist);
            // clip was rented only when clipping, so only then is it returned.
            if (_clip) Pools<int>.Pool.Return(clip);
            Pools<int>.Pool.Return(straight); Pools<ushort>.Pool.Return(sbins);
            if (conv != null) Pools<byte>.Pool.Return(conv);
        }
    }

    private static void AddColumn(int[] hist, ushort[] bins, int[] rowOff, int col, int firstRow, int rows, int sign)
    {
        // Adds sign to the bins of patch column col for scan rows firstRow to firstRow + rows - 1.
        for (var dy = 0; dy < rows; dy++) hist[bins[rowOff[firstRow + dy] + col]] += sign;
    }

    /// <summary>
    /// Output for one pixel: the count of the window's pixels at or below its bin, less the count
    /// of the first non-zero bin, scaled to the full range. Without clipping the upper half of the
    /// bins is counted from the top and subtracted from the window total; with clipping the
    /// histogram is clipped first.
    /// </summary>
    private float Query(int[] histogram, int bin, long n, int counted, int[] clipScratch)
    {
        var levels = histogram.AsSpan(0, _levels);
        double rankedBelow; double firstNonZero;
        if (!_clip)
        {
            var fz = 0;
            while (levels[fz] == 0) fz++;
            firstNonZero = levels[fz];
            // Summing from whichever end is nearer the bin gives the same rank, since counted is
            // the number of entries in the histogram.
            if (bin <= _levels >> 1)
            {
                long b = 0;
                for (var j = 0; j <= bin; j++) b += levels[j];
                rankedBelow = b;
            }
            else
            {
                long a = 0;
                for (var j = bin + 1; j < levels.Length; j++) a += levels[j];
                rankedBelow = counted - a;
            }
        }
        else
        {
            var clipped = clipScratch.AsSpan(0, _levels);
            levels.CopyTo(clipped);
            ClipAndRedistribute(clipped, _limit);
            long below = 0;
            for (var j = 0; j <= bin; j++) below += clipped[j];
            var fz = 0;
            while (clipped[fz] == 0) fz++;
            rankedBelow = below; firstNonZero = clipped[fz];
        }
        // Example with levels 4, bins [0, 2, 3, 1], n and counted 6, bin 2 and max 255:
        // firstNonZero is 2, the rank is 5, giving (5 - 2) / (6 - 2) * 255 = 191.25.
        return n <= firstNonZero ? 0 : (float)(Math.Max(0, rankedBelow - firstNonZero) / (n - firstNonZero) * _max);
    }
}
