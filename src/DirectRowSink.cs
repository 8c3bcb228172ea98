/*
 * Converts decoded rows straight into a pinned destination at the destination's row stride. Each
 * call takes one of three paths: a plain copy or a one-step conversion when there is no stage, a
 * task that converts a large chunk in parallel while the decoder continues, or a serial stage pass
 * for smaller chunks. At most one handed-off task is in flight, because each new hand-off or
 * serial chunk drains the previous one first. The caller must end with Finish on success or
 * Abandon on error, since RowsWritten counts handed-off rows before their conversion completes and
 * the staging chunks are pooled.
 */
using System.Runtime.ExceptionServices;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// Writes decoded rows straight into a <see cref="PinnedDestination"/> — removing the
/// codec-intermediate → tile copy of <see cref="TileRowSink"/>. When the
/// codec format differs from the destination format the per-row conversion is exactly
/// the pass that was already required, so no additional copy remains.
/// </summary>
internal sealed class DirectRowSink : IRowSink
{
    /// <summary>Pixels below which a chunk converts serially: a small chunk cannot repay
    /// the task hand-off.</summary>
    private const int ParallelMinPixels = 32768;

    private readonly PinnedDestination _destination;
    private readonly PixelFormat _destinationFormat;
    private readonly ConvertRowKernel? _converter;
    private readonly IRowStage? _stage;
    private readonly int _degree;
    private readonly int _sourceRowBytes;
    private readonly int _stageRowBytes;
    private readonly int _destinationRowBytes;

    /// <summary>Double-buffered staging: while one half's conversion runs in a task, the
    /// decoder's next chunk lands in the other.</summary>
    private readonly byte[][] _chunks = new byte[2][];
    private int _nextChunk;
    private Task? _pending;

    private int _nextRow;

    public DirectRowSink(PinnedDestination destination, int width, int height, PixelFormat format, PixelFormat destinationFormat,
                         ConvertRowKernel? converter, IRowStage? stage = null, int degree = 1)
    {
        _destination = destination;
        _destinationFormat = destinationFormat;
        _converter = converter;
        _stage = stage;
        _degree = degree;
        Width = width;
        Height = height;
        Format = format;
        // Byte widths of one row in the codec, stage and destination formats. _stageRowBytes is 0
        // without a stage and only sizes the scratch buffer.
        _sourceRowBytes = width * format.BytesPerPixel;
        _stageRowBytes = stage == null ? 0 : width * stage.OutputFormat.BytesPerPixel;
        _destinationRowBytes = width * destinationFormat.BytesPerPixel;
    }

    public int Width { get; }

    public int Height { get; }

    public PixelFormat Format { get; }

    public int RowsWritten => _nextRow;

    public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        if (y != _nextRow || rowCount < 0 || rowCount > Height - y)
            throw new ImageOperationException("Decoder delivered rows out of order or beyond the requested region.");
        if ((long)rowCount * _sourceRowBytes > rows.Length)
            throw new ImageOperationException("Decoder delivered fewer bytes than the row count implies.");
        // Without a stage, rows go through WriteRow synchronously. With a stage, the parallel
        // branch needs degree above 1, more than one row and at least 32768 pixels: width 1000
        // with 33 rows (33000 pixels) qualifies, while 32 rows (32000) converts serially.
        if (_stage == null)
        {
            for (int r = 0; r < rowCount; r++)
                WriteRow(rows.Slice(r * _sourceRowBytes, _sourceRowBytes), Format, y + r);
        }
        else if (_degree > 1 && rowCount > 1 && (long)rowCount * Width >= ParallelMinPixels)
        {
            // Asynchronous handoff: convert the chunk in a task while the
            // decoder fills the other half.
            HandOff(y, rows, rowCount);
        }
        else
        {
            // A small chunk may still have a predecessor in flight: its rows precede this one's.
            Drain();
            // Scratch is needed only when a converter must take the stage output on to the
            // destination format; without one, the stage writes straight into the destination.
            byte[]? scratch = _converter == null ? null : Pools<byte>.Pool.Rent(_stageRowBytes);
            try
            {
                for (int r = 0; r < rowCount; r++)
                    ConvertOne(rows.Slice(r * _sourceRowBytes, _sourceRowBytes), y + r, scratch);
            }
            finally
            {
                if (scratch != null) Pools<byte>.Pool.Return(scratch);
            }
        }
        // Also set right after a hand-off, so the next call's row check passes while that chunk
        // may still be converting.
        _nextRow = y + rowCount;
    }

    /// <summary>Completes any handed-off chunk, surfacing its stage failure. Idempotent.</summary>
    public void Drain()
    {
        var pending = _pending;
        // Cleared before waiting, so a second Drain, even after a failure, returns at once.
        _pending = null;
        if (pending == null) return;
        try
        {
            // Wait wraps a task failure in AggregateException. The first inner exception is
            // rethrown with its original stack, so callers see the stage's own error.
            pending.Wait();
        }
        catch (AggregateException aggregate) when (aggregate.InnerExceptions.Count > 0)
        {
            ExceptionDispatchInfo.Capture(aggregate.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
    }

    /// <summary>Completes any handed-off chunk and releases the double buffer — the error
    /// path: no task may outlive the run, and the surfaced stage error is swallowed in
    /// favor of the error already propagating.</summary>
    public void Abandon()
    {
        try { Drain(); } catch (Exception) { /* already failing with its own error */ }
        ReleaseChunks();
    }

    /// <summary>Success path: drain, then return the staging to the pool.</summary>
    public void Finish()
    {
        try
        {
            Drain();
        }
        finally
        {
            // The chunks go back to the pool even when Drain throws.
            ReleaseChunks();
        }
    }

    private void ReleaseChunks()
    {
        for (int i = 0; i < _chunks.Length; i++)
        {
            byte[]? chunk = _chunks[i];
            if (chunk == null) continue;
            Pools<byte>.Pool.Return(chunk);
            // Nulled so a later ReleaseChunks skips the slot and HandOff rents a new array for it.
            _chunks[i] = null!;
        }
    }

    private void HandOff(int y, ReadOnlySpan<byte> rows, int rowCount)
    {
        // Waiting first keeps at most one task in flight, so no running conversion is still
        // reading a chunk when this method reuses it.
        Drain();
        int byteCount = rowCount * _sourceRowBytes;
        var chunk = _chunks[_nextChunk] ?? (_chunks[_nextChunk] = Pools<byte>.Pool.Rent(byteCount));
        if (chunk.Length < byteCount)   // a taller run than this half has seen
        {
            Pools<byte>.Pool.Return(chunk);
            chunk = _chunks[_nextChunk] = Pools<byte>.Pool.Rent(byteCount);
        }
        // The decoder's span is valid only during this call, so the rows are copied into the
        // pooled chunk that the task reads.
        rows.Slice(0, byteCount).CopyTo(chunk);
        // Flips between the two staging arrays.
        _nextChunk ^= 1;
        var options = new ParallelOptions { MaxDegreeOfParallelism = _degree };
        // Each iteration converts one row into its own destination slice with its own scratch, so
        // rows can run in parallel in any order.
        _pending = Task.Run(() => Parallel.For(0, rowCount, options, r =>
        {
            byte[]? scratch = _converter == null ? null : Pools<byte>.Pool.Rent(_stageRowBytes);
            try
            {
                ConvertOne(chunk.AsSpan(r * _sourceRowBytes, _sourceRowBytes), y + r, scratch);
            }
            finally
            {
                if (scratch != null) Pools<byte>.Pool.Return(scratch);
            }
        }));
    }

    /// <summary>Single-stage write: codec format → destination format.</summary>
    private void WriteRow(ReadOnlySpan<byte> src, PixelFormat format, int row)
    {
        var dst = _destination.Slice(row * _destinationRowBytes, _destinationRowBytes);
        if (_converter == null)
        {
            src.CopyTo(dst);   // same-format fast path: one memcpy, no staging
            return;
        }
        // The converter takes the source format, the destination format and the pixel count. Here
        // format is either the codec format or the stage's output format.
        _converter(src, format, dst, _destinationFormat, Width);
    }

    /// <summary>Runs the stage (codec format → stage format): straight into the destination
    /// without scratch, otherwise into scratch and then converted stage format → destination format.</summary>
    private void ConvertOne(ReadOnlySpan<byte> src, int row, byte[]? scratch)
    {
        // A null scratch means there is no converter, so the stage writes its output directly into
        // the destination row.
        if (scratch == null)
        {
            _stage!.ConvertRow(src, _destination.Slice(row * _destinationRowBytes, _destinationRowBytes), Width);
            return;
        }
        var intermediate = scratch.AsSpan(0, _stageRowBytes);
        _stage!.ConvertRow(src, intermediate, Width);
        WriteRow(intermediate, _stage.OutputFormat, row);
    }
}
