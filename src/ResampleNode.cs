/*
 * Resamples its single input to a new width and height, filtering each row horizontally and then
 * each column vertically through precomputed weight tables. When the scale reaches
 * ReduceThreshold, input pixels are first averaged in _fx by _fy blocks, and the tables are built
 * for that reduced image so the filters work at a smaller scale. ComputeBlock renders one
 * 128-pixel tile row across a range of tile columns. For streaming inputs it computes a whole tile
 * row at once, keeps the tiles in a stash until they are requested, and banks the filtered rows
 * shared with the next tile row as a carry. All stream state is touched only under _streamGate.
 */
using OneImage.Kernels;

namespace OneImage;

internal sealed class ResampleNode : Node
{
    /// <summary>
    /// Source-to-output scale at which ReduceFactor starts pre-averaging.
    /// </summary>
    public const double ReduceThreshold = 4;

    private readonly ResampleLayout _layout;
    /// <summary>
    /// These tables map output columns and rows to positions in the reduced image, not in the
    /// original input.
    /// </summary>
    private readonly WeightTable _wx, _wy;
    /// <summary>
    /// Each reduced pixel averages an _fx by _fy block of input pixels; a factor of 1 means no
    /// reduce on that axis.
    /// </summary>
    private readonly int _fx, _fy;
    /// <summary>
    /// These describe the rows banked in _carry: the first reduced source row, how many rows there
    /// are, and the output width in pixels they were filtered for.
    /// </summary>
    private int _carryStart, _carryRows, _carryWidth;
    private readonly object _streamGate = new();
    /// <summary>
    /// Holds computed tile rows keyed by tile row index; a null slot has already been handed out.
    /// </summary>
    private readonly Dictionary<int, Tile[]> _stash = new();
    private float[] _carry = Array.Empty<float>();
    /// <summary>
    /// Last tile row computed into the stash, or -1 before the first one.
    /// </summary>
    private int _lastRow = -1;

    private ResampleNode(Node input, int width, int height, ResamplingFilter filterX,
        ResamplingFilter filterY, bool linear, int fx, int fy)
        : base(width, height, input.Format, new OpDescriptor("resample",
            new OpParameter("width", (long)width), new OpParameter("height", (long)height),
            new OpParameter("filter_x", Name(filterX)), new OpParameter("filter_y", Name(filterY)),
            new OpParameter("linear", linear), new OpParameter("reduce_x", (long)fx),
            new OpParameter("reduce_y", (long)fy)), input)
    {
        _layout = new ResampleLayout(input.Format, linear);
        _fx = fx;
        _fy = fy;
        // Example: a 4000-pixel input to 500 with fx 4 builds a table over (4000+3)/4 = 1000
        // reduced pixels at scale 4000/500/4 = 2. Rounding up makes a final partial block its own
        // reduced pixel.
        _wx = WeightTable.Build((input.Width + fx - 1) / fx, width, (double)input.Width / width / fx, filterX);
        _wy = WeightTable.Build((input.Height + fy - 1) / fy, height, (double)input.Height / height / fy, filterY);
    }

    /// <summary>Create a resample node, choosing the filter for Auto and the reduce factor.</summary>
    public static Node Create(Node input, int width, int height, ResamplingFilter filter, bool linear)
    {
        // Filters are resolved per axis, so one axis may grow with CatmullRom while the other
        // shrinks with Lanczos3.
        var filterX = Resolve(filter, input.Width, width);
        var filterY = Resolve(filter, input.Height, height);
        // Nearest keeps a factor of 1, so each of its outputs still takes a single source pixel
        // rather than a block average.
        return new ResampleNode(input, width, height, filterX, filterY, linear,
            filterX == ResamplingFilter.Nearest ? 1 : ReduceFactor(input.Width, width),
            filterY == ResamplingFilter.Nearest ? 1 : ReduceFactor(input.Height, height));
    }

    /// <summary>
    /// Auto picks CatmullRom when the axis keeps or grows its size, and Lanczos3 when it shrinks.
    /// </summary>
    public static ResamplingFilter Resolve(ResamplingFilter filter, int sourceSize, int outputSize) =>
        filter != ResamplingFilter.Auto ? filter :
            outputSize >= sourceSize ? ResamplingFilter.CatmullRom : ResamplingFilter.Lanczos3;

    /// <summary>Reduction factor applied before filtering: half the scale once the scale reaches the threshold, otherwise 1.</summary>
    public static int ReduceFactor(int sourceSize, int outputSize)
    {
        double scale = (double)sourceSize / outputSize;
        // Example: 4000 to 500 is a scale of 8, which gives factor 4 and leaves a 2x filter. 3900
        // to 1000 is a scale of 3.9, below the threshold, so the factor is 1.
        return scale >= ReduceThreshold ? (int)(scale / 2) : 1;
    }

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
    {
        // SourceRange works in reduced coordinates. Multiplying by the factors maps the range back
        // to input pixels, and the end is clamped because the last reduced pixel may cover a
        // partial block.
        var sx = _wx.SourceRange(output.X, output.Right);
        var sy = _wy.SourceRange(output.Y, output.Bottom);
        var input = Inputs[0];
        int left = sx.from * _fx, top = sy.from * _fy;
        return new ImageRect(left, top, Math.Min(sx.to * _fx, input.Width) - left,
            Math.Min(sy.to * _fy, input.Height) - top);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        // A non-streaming input renders each tile on its own as a one-column block.
        if (!Inputs[0].Streaming) return ComputeBlock(tx, tx + 1, ty, false, context)[0];
        return StreamTile(tx, ty, context);
    }

    // Streaming sources are read top to bottom, so a request that skips one row computes the skipped
    // row first; finished tiles wait in the stash until they are asked for.
    private Tile StreamTile(int tx, int ty, RenderContext context)
    {
        lock (_streamGate)
        {
            // A tile computed earlier as part of its whole row is served without reading the
            // source.
            var stashed = TakeStashed(tx, ty);
            if (stashed != null) return stashed;
            // SaveCarry banks rows only for the tile row right after the one computed. Computing a
            // skipped row first keeps that chain of carries unbroken, including when the very
            // first request is for row 1.
            if (ty == _lastRow + 2 || (_lastRow < 0 && ty == 1)) ComputeRowIntoStash(_lastRow + 1, context);
            ComputeRowIntoStash(ty, context);
            return TakeStashed(tx, ty) ?? throw new ImageOperationException("Resample row was not produced.");
        }
    }

    private Tile? TakeStashed(int tx, int ty)
    {
        // Clearing the slot passes ownership of the tile to the caller, so each stashed tile is
        // returned once and is never released by the stash afterwards.
        if (_stash.TryGetValue(ty, out var row) && row[tx] is { } tile)
        {
            row[tx] = null;
            return tile;
        }

        return null;
    }

    private void ComputeRowIntoStash(int ty, RenderContext context)
    {
        // A row requested again is recomputed, and the tiles of its old copy that were never taken
        // are released first.
        if (_stash.Remove(ty, out var previous)) ReleaseAll(previous);
        var tiles = ComputeBlock(0, TilesX, ty, true, context);
        _stash[ty] = tiles;
        _lastRow = ty;
        // Only the row just computed and the one before it stay stashed.
        foreach (var key in _stash.Keys.Where(k => k < ty - 1).ToArray())
        {
            _stash.Remove(key, out var stale);
            ReleaseAll(stale);
        }
    }

    private static void ReleaseAll(Tile[] tiles)
    {
        // Null slots are tiles already handed out or never built.
        foreach (var tile in tiles) tile?.Release();
    }

    /// <summary>
    /// Render output tile columns <paramref name="tx0"/>..<paramref name="tx1"/> of one tile row back to
    /// back as one block, so every source read is the widest the cache allows. Optionally banks out the
    /// horizontally filtered rows the next block's carry overlaps.
    /// </summary>
    private Tile[] ComputeBlock(int tx0, int tx1, int ty, bool stream, RenderContext context)
    {
        // The block covers tile columns tx0 to tx1-1 of tile row ty and is clipped at the right
        // and bottom image edges.
        int px = tx0 * 128, py = ty * 128;
        var output = new ImageRect(px, py, Math.Min(Width, tx1 * 128) - px,
            Math.Min(Height, (ty + 1) * 128) - py);
        var sx = _wx.SourceRange(output.X, output.Right);
        var sy = _wy.SourceRange(output.Y, output.Bottom);
        var input = Inputs[0];
        // Stride is the number of floats per pixel in the working layout; tileStride below is one
        // filtered row across the whole block.
        int stride = _layout.Stride;

        // The source region is the reduced stripe expanded back out; reads follow aligned 128-row bands
        // so the cache behind the source can hold a whole read.
        int fromX = sx.from * _fx;
        int needWidth = Math.Min(sx.to * _fx, input.Width) - fromX;
        int toY = Math.Min(sy.to * _fy, input.Height);
        int reducedWidth = sx.to - sx.from;
        int reducedHeight = sy.to - sy.from;
        int inputBpp = input.Format.BytesPerPixel;
        int tileStride = output.Width * stride;

        // The carry rows that still fit in the output stripe above sy.from are reused and only the bands
        // below sy.from are read.
        int carryRows = 0;
        // The carry is used only when streaming, when it starts at or above this block's first
        // reduced row and reaches into it, and when it was filtered for the same block width.
        // Example: a carry of 10 rows from 250 with sy.from 252 and sy.to 300 reuses min(260, 300)
        // - 252 = 8 rows.
        if (stream && _carryRows > 0 && _carryStart <= sy.from && sy.from < _carryStart + _carryRows
            && _carryWidth == output.Width)
            carryRows = Math.Min(_carryStart + _carryRows, sy.to) - sy.from;
        // Reading resumes at the first reduced row not carried, times _fy, so it starts on an _fy
        // block boundary.
        int fromV = (sy.from + carryRows) * _fy;
        // Sizes the read buffer to at most one 128-row band and at least one row.
        int chunkRows = Math.Max(1, Math.Min(128, toY - fromV));

        byte[]? read = null;
        float[]? hsrc = null, vred = null, vsum = null;
        float[]? hbuf = null, vout = null;
        var results = new Tile[tx1 - tx0];
        try
        {
            // Row i of hbuf is the horizontally filtered reduced source row sy.from + i; carried
            // rows fill its top.
            hbuf = FloatScratch.Rent(reducedHeight * tileStride);
            if (carryRows > 0)
                _carry.AsSpan((sy.from - _carryStart) * tileStride, carryRows * tileStride).CopyTo(hbuf);
            int produced = carryRows;

            if (fromV < toY)
            {
                read = PooledTileStore.Instance.Rent(chunkRows * needWidth * inputBpp);
                // A fused reduce reads the source format directly and needs no expansion buffer.
                bool fused = ResampleKernel.CanFuseReduce(in _layout);
                // The expansion buffer is skipped only for a fused reduce; without a reduce the
                // row is still unpacked into it.
                hsrc = fused && _fx > 1 ? null : FloatScratch.Rent(needWidth * stride);
                vred = _fx > 1 ? FloatScratch.Rent(reducedWidth * stride) : null;
                // vsum sums the rows of the current vertical _fy block.
                vsum = _fy > 1 ? FloatScratch.Rent(reducedWidth * stride) : null;
                int pending = 0;
                for (int chunk = fromV; chunk < toY;)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // Example: a chunk starting at row 200 reads 128 - 72 = 56 rows, so the next
                    // chunk starts on the band boundary at 256.
                    int rows = Math.Min(128 - (chunk & 127), toY - chunk);
                    Render.ReadRegion(input, new ImageRect(fromX, chunk, needWidth, rows), read, needWidth * inputBpp, input.Format, context);
                    for (int row = 0; row < rows; row++)
                    {
                        int y = chunk + row;
                        var rowBytes = read.AsSpan(row * needWidth * inputBpp, needWidth * inputBpp);
                        Span<float> samples;
                        if (_fx > 1 && fused)
                        {
                            // One pass over the source bytes: decode and reduce at once.
                            ResampleKernel.UnpackReduceRow(rowBytes, vred, needWidth, _fx, reducedWidth, in _layout);
                            samples = vred.AsSpan(0, reducedWidth * stride);
                        }
                        else
                        {
                            ResampleKernel.UnpackRow(rowBytes, hsrc!, needWidth, in _layout);
                            samples = hsrc.AsSpan(0, needWidth * stride);
                            if (_fx > 1)
                            {
                                ResampleKernel.ReduceRow(samples, vred!, stride, _fx, needWidth, reducedWidth);
                                samples = vred.AsSpan(0, reducedWidth * stride);
                            }
                        }
                        if (_fy == 1)
                        {
                            Horizontal(samples, sx.from, output, hbuf.AsSpan(produced * tileStride, tileStride));
                            produced++;
                            continue;
                        }
                        // The first row of a block overwrites vsum and later rows add into it, so
                        // no clearing is needed.
                        if (pending == 0) samples.CopyTo(vsum.AsSpan(0, reducedWidth * stride));
                        else ResampleKernel.AddRow(samples, vsum.AsSpan(0, reducedWidth * stride));
                        pending++;
                        // Emit the reduced row when the vertical block is complete; the short last
                        // block at the image bottom emits whatever was accumulated.
                        if ((y + 1) % _fy == 0 || y == input.Height - 1)
                        {
                            var block = vsum.AsSpan(0, reducedWidth * stride);
                            // Dividing by the rows actually summed gives their average. With _fy 4
                            // and an input 10 rows tall, the last block holds rows 8 and 9 and is
                            // scaled by 1/2.
                            ResampleKernel.ScaleRow(block, 1f / pending);
                            Horizontal(block, sx.from, output, hbuf.AsSpan(produced * tileStride, tileStride));
                            produced++;
                            pending = 0;
                        }
                    }
                    chunk += rows;
                }
            }

            vout = FloatScratch.Rent(tileStride);
            int outBpp = Format.BytesPerPixel;
            // Rows are written at a 128-pixel pitch, so in edge tiles the columns past width are
            // left as rented.
            for (int t = 0; t < results.Length; t++) results[t] = Tile.Rent(Tile.ByteSize(Format));
            var hspan = hbuf.AsSpan(0, reducedHeight * tileStride);
            for (int r = 0; r < output.Height; r++)
            {
                int row = output.Y + r;
                // Start is a reduced row index; subtracting sy.from turns it into the matching
                // hbuf row.
                ResampleKernel.VerticalFilter(hspan, tileStride, _wy.Start[row] - sy.from,
                    _wy.Weights.AsSpan(_wy.Offset[row], _wy.Count[row]), vout.AsSpan(0, tileStride));
                for (int t = 0; t < results.Length; t++)
                {
                    // t << 7 is t * 128, the tile's first column within the block.
                    int width = Math.Min(128, output.Width - (t << 7));
                    ResampleKernel.PackRow(vout.AsSpan(t * 128 * stride, width * stride),
                        results[t].Span.Slice(r * 128 * outBpp, width * outBpp), width, in _layout);
                }
            }

            // The carry is taken after the vertical pass has finished with hbuf and before finally
            // returns hbuf.
            if (stream) SaveCarry(hbuf, tileStride, ty, sy.from, sy.to, output.Width);
            var done = new Tile[results.Length];
            // Moving the tiles out and nulling their slots keeps finally from releasing what is
            // returned; if an exception is thrown, the partly built tiles are released instead.
            for (int t = 0; t < results.Length; t++)
            {
                done[t] = results[t]!;
                results[t] = null;
            }

            return done;
        }
        finally
        {
            ReleaseAll(results);
            Return(read);
            Return(hbuf);
            Return(hsrc);
            Return(vred);
            Return(vsum);
            Return(vout);
        }
    }

    // Bank out the horizontally filtered rows the next output stripe's first block will need, so each
    // source row is resampled once instead of twice.
    private void SaveCarry(float[] hbuf, int hstride, int ty, int rs, int re, int width)
    {
        // next is the first output row of the following tile row.
        int next = (ty + 1) * 128;
        // Cleared first, so every early return leaves no carry to be reused.
        _carryRows = 0;
        if (next >= Height) return;
        int carry = _wy.SourceRange(next, Math.Min(Height, next + 128)).from;
        // Rows are carried only when the first row the next stripe needs lies within this block's
        // filtered rows rs to re-1.
        if (carry >= re || carry < rs) return;
        // All rows from carry to the end are kept; ComputeBlock uses only those before its own
        // sy.to.
        int rows = re - carry;
        // The buffer only grows and is reused from one tile row to the next.
        if (_carry.Length < rows * hstride) _carry = new float[rows * hstride];
        hbuf.AsSpan((carry - rs) * hstride, rows * hstride).CopyTo(_carry);
        _carryStart = carry;
        _carryRows = rows;
        _carryWidth = width;
    }

    private static void Return(float[]? array) => FloatScratch.Return(array);
    private static void Return(byte[]? array) { if (array != null) PooledTileStore.Instance.Return(array); }

    private static string Name(ResamplingFilter filter) => FilterFunctions.Name(filter);

    /// <summary>
    /// Passes the weight-table slices for this block's output columns; firstCol gives the reduced
    /// source column at which the row starts.
    /// </summary>
    private void Horizontal(ReadOnlySpan<float> row, int firstCol, ImageRect output, Span<float> dst) =>
        ResampleKernel.HorizontalFilter(row, firstCol, dst, _layout.Stride,
            _wx.Start.AsSpan(output.X, output.Width), _wx.Count.AsSpan(output.X, output.Width),
            _wx.Offset.AsSpan(output.X, output.Width), _wx.Weights);
}
