/*
 * Decodes the IDAT or fdAT stream of one PNG frame into unpacked pixel rows and hands them to an
 * IPngRowTarget in batches. Decode sizes the batch buffers, checks the decompressed size against
 * limits, then picks a path: a serial read-unfilter loop, a double-buffered loop where a
 * thread-pool task inflates the next batch while this thread unfilters the current one, or an
 * Adam7 loop that scatters seven reduced passes into one whole-image buffer. Unfilter carries the
 * last reconstructed row across batches in `prev`, because PNG filters reference the row above.
 * All rented buffers go back to the shared pool in the finally block.
 */
using System.Buffers;
using OneImage.Kernels;

namespace OneImage;

internal static class PngImageReader
{
    /// <summary>
    /// Target amount of filtered scanline data read per batch on the serial and interlaced paths;
    /// the row count per batch is derived from it.
    /// </summary>
    private const int BatchBytes = 64 * 1024;

    // Pipelining trades a worker-task hop per batch for overlapping i/o with unfiltering. It only
    // pays off on a whole-image run: small images lose to the handoff and the interlaced path
    // assembles into a whole-image buffer per pass, so the scroller stays serial there.
    // Threshold is 1MiB of raw scanline data — below that the handoff dominates.
    private const long PipelineMinBytes = 1 << 20;
    private const int PipelineBatchBytes = 128 * 1024;

    // Slack added to the raw-data cap to cover per-row filter bytes, interlace padding and the
    // final partial scanline.
    private const long InflateSlack = 1L << 20;

    /// <summary>
    /// Adam7 start column, start row, column step and row step for passes 0 to 6, as defined by the
    /// PNG standard.
    /// </summary>
    private static readonly int[] Xo = [0, 4, 0, 2, 0, 1, 0];
    private static readonly int[] Yo = [0, 0, 4, 0, 2, 0, 1];
    private static readonly int[] Dx = [8, 8, 4, 4, 2, 2, 1];
    private static readonly int[] Dy = [8, 8, 8, 4, 4, 2, 2];

    public static void Decode(
        Stream src, PngInfo st, in PngFrameDesc fd,
        IPngRowTarget target, int rowsWanted, ImageLimits limits,
        CancellationToken ct)
    {
        int width = fd.Width, height = fd.Height;
        int channels = st.Channels, depth = st.BitDepth;
        // Filter distance in bytes, rounded up and never below 1, so sub-byte formats compare
        // against the previous byte: RGBA8 gives 4, 1-bit grayscale gives (1 + 7) / 8 = 1.
        int bppFilter = Math.Max(1, (channels * depth + 7) / 8);
        int pixelBytes = st.Natural.BytesPerPixel;
        long rowBytes = RowBytes(width, channels, depth);

        // The spec caps width and height at 2^31-1 each and PNG pixels are at most 16 bits per
        // channel, so rows could reach 2^34 bytes and downstream code uses int. Checking the
        // row rather than the image is what matters for Int32.MaxValue x 1 sequences.
        if (rowBytes >= int.MaxValue / 2)
            throw new ImageLimitException("A scanline is too large.");

        // Decompressed bytes we will produce, and therefore the most DEFLATE input may expand
        // to. Includes a filter byte per row and, for Adam7, the per-pass padding bytes.
        long raw = 0;
        if (st.Interlaced)
        {
            for (int pass = 0; pass < 7; pass++)
            {
                var (pw, ph) = PassSize(pass, width, height);
                // Each non-empty pass adds its own filter byte per row and its own rounding to a
                // whole byte per row.
                if (pw > 0 && ph > 0) raw += ph * (1 + RowBytes(pw, channels, depth));
            }
        }
        else raw = (long)height * (1 + rowBytes);

        // Raw length of one filtered row: the filter-type byte plus the packed pixel bytes.
        int fullRaw = (int)rowBytes + 1;

        // Large non-interlaced images double-buffer: while this thread unfilters batch K, a
        // worker task walks the IDAT chunks and inflates batch K+1. Gated on 1MiB of raw data so
        // small images keep the serial loop; interlaced keeps the serial loop because it
        // assembles into a whole-image staging buffer.
        bool pipeline = !OperatingSystem.IsBrowser()
            && !st.Interlaced
            && Math.Min(height, rowsWanted) * (long)fullRaw >= PipelineMinBytes;
        int batchLimit = pipeline ? PipelineBatchBytes : BatchBytes;

        // At least one row per batch, even when a single row exceeds the batch budget: a 3000-byte
        // row gives fullRaw 3001 and 65536 / 3001 = 21 rows per serial batch.
        int maxRows = Math.Max(1, batchLimit / fullRaw);
        maxRows = Math.Min(maxRows, height);

        int outRow = checked(width * pixelBytes);
        byte[]? raw0 = null, raw1 = null, prev = null, outBuf = null, temp = null;
        Task? pending = null;
        // The reader is capped at the expected decompressed size plus slack, and at the expansion
        // ratio from the limits.
        var reader = new PngDataReader(src, fd.DataOffset, fd.IsFdat, raw + InflateSlack, limits.MaxExpansionRatio);
        try
        {
            raw0 = Pools<byte>.Pool.Rent(checked(maxRows * fullRaw));
            if (pipeline) raw1 = Pools<byte>.Pool.Rent(raw0.Length);
            prev = Pools<byte>.Pool.Rent((int)rowBytes);
            outBuf = Pools<byte>.Pool.Rent(checked(maxRows * outRow));

            if (!st.Interlaced)
            {
                // PNG treats the row above the first scanline as all zeros for the Up, Average and
                // Paeth filters.
                Array.Clear(prev, 0, (int)rowBytes);
                int rows = Math.Min(height, rowsWanted);

                if (raw1 != null)
                {
                    // Ping-pong: fill buffer 0 synchronously, then for each batch start the fill
                    // of the other buffer on the thread pool, unfilter the current buffer, deliver,
                    // and wait for the fill. The prefetched read only touches the other buffer, so
                    // output is byte-identical to the serial loop.
                    byte[][] bufs = [raw0, raw1];
                    // Ceiling division: 50 rows at 21 per batch gives 3 batches.
                    int batches = (rows + maxRows - 1) / maxRows;
                    // Batch 0 is filled on this thread, so the loop always finds its current
                    // buffer ready.
                    reader.ReadExactly(((Span<byte>)raw0).Slice(0, Math.Min(maxRows, rows) * fullRaw));
                    for (int bi = 0; bi < batches; bi++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (bi + 1 < batches)
                        {
                            // Buffers alternate by batch parity, so the prefetch never writes the
                            // buffer being unfiltered.
                            byte[] nextBuf = bufs[(bi + 1) & 1];
                            int nextN = Math.Min(maxRows, rows - (bi + 1) * maxRows) * fullRaw;
                            var rd = reader;
                            pending = Task.Run(() => rd.ReadExactly(((Span<byte>)nextBuf).Slice(0, nextN)), ct);
                        }
                        int y = bi * maxRows, n = Math.Min(maxRows, rows - y);
                        Unfilter(st, width, n, fullRaw, bppFilter, bufs[bi & 1], prev, outBuf, outRow);
                        target.Rows(y, outBuf, n);
                        // The prefetch is awaited only after the current batch has been delivered;
                        // GetResult rethrows a read failure without wrapping it.
                        if (pending != null)
                        {
                            Task fill = pending;
                            pending = null;
                            fill.GetAwaiter().GetResult();
                        }
                    }
                    // When only a prefix of the rows was requested, the stream is not read to its
                    // end, so only the current chunk is checked.
                    CompleteOrVerify(reader, rows == height);
                }
                else
                {
                    for (int y = 0; y < rows; y += maxRows)
                    {
                        ct.ThrowIfCancellationRequested();
                        int n = Math.Min(maxRows, rows - y);
                        Batch(reader, st, width, n, fullRaw, bppFilter, raw0, prev, outBuf, outRow);
                        target.Rows(y, outBuf, n);
                    }
                    // A partial read leaves the reader uncompleted, matching the pipelined branch.
                    if (rows == height) reader.Complete();
                }
                return;
            }

            // Adam7. Allocated lazily because most images are not interlaced and this can
            // be the full canvas size.
            long total = (long)height * outRow;
            if (total > Array.MaxLength)
                throw new ImageLimitException("An interlaced image of this size cannot be assembled in memory.");
            temp = Pools<byte>.Pool.Rent((int)total);

            for (int pass = 0; pass < 7; pass++)
            {
                var (pw, ph) = PassSize(pass, width, height);
                if (pw == 0 || ph == 0) continue;

                int rowLen = (int)RowBytes(pw, channels, depth) + 1;
                int prowBytes = pw * pixelBytes;

                // Each pass is filtered as its own reduced image, so its first row also sees a
                // zero prior row.
                Array.Clear(prev, 0, rowLen - 1);
                for (int y = 0; y < ph; y += maxRows)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = Math.Min(maxRows, ph - y);
                    Batch(reader, st, pw, n, rowLen, bppFilter, raw0, prev, outBuf, prowBytes);

                    for (int r = 0; r < n; r++)
                    {
                        // Pass 1 row r of the batch lands on canvas row 0 + (y + r) * 8, and its
                        // pixel sx lands on column 4 + sx * 8.
                        int ty = Yo[pass] + (y + r) * Dy[pass];
                        Span<byte> dest = temp.AsSpan(ty * outRow, outRow);
                        ReadOnlySpan<byte> src1 = outBuf.AsSpan(r * prowBytes, prowBytes);
                        int sx = 0, tx = Xo[pass];
                        while (sx < pw)
                        {
                            src1.Slice(sx * pixelBytes, pixelBytes).CopyTo(dest.Slice(tx * pixelBytes, pixelBytes));
                            sx++; tx += Dx[pass];
                        }
                    }
                }
            }
            reader.Complete();
            // The interlaced path delivers every row in a single call once all seven passes have
            // been assembled.
            target.Rows(0, temp.AsSpan(0, (int)total), height);
        }
        finally
        {
            // Drain a prefetch that is still filling raw1 before returning the buffers to the pool.
            if (pending is { } p)
            {
                // A failed or cancelled prefetch is only drained here so it stops writing into
                // raw1 before the buffers return to the pool; the exception already propagating is
                // kept.
                try { p.Wait(CancellationToken.None); } catch (AggregateException) { }
            }
            ContainerIo.Return(ref raw0);
            ContainerIo.Return(ref raw1);
            ContainerIo.Return(ref prev);
            ContainerIo.Return(ref outBuf);
            ContainerIo.Return(ref temp);
            reader.Dispose();
        }
    }

    private static void CompleteOrVerify(PngDataReader reader, bool wholeImage)
    {
        if (wholeImage) reader.Complete();
        else reader.VerifyCurrentChunk();
    }

    /// <summary>
    /// Pixel count of a pass, clamped at zero: for width 10, pass 0 has (10 + 7) / 8 = 2 columns
    /// and pass 1 has (10 - 4 + 7) / 8 = 1.
    /// </summary>
    internal static (int W, int H) PassSize(int pass, int w, int h)
        => (Math.Max(0, (w - Xo[pass] + Dx[pass] - 1) / Dx[pass]),
            Math.Max(0, (h - Yo[pass] + Dy[pass] - 1) / Dy[pass]));

    /// <summary>
    /// Packed bytes for one row, rounded up: 5 pixels of 1-bit grayscale take (5 + 7) / 8 = 1 byte,
    /// and 10 pixels of 16-bit RGB take 60.
    /// </summary>
    private static long RowBytes(int width, int channels, int depth)
        => ((long)width * channels * depth + 7) / 8;

    private static void Batch(
        PngDataReader reader, PngInfo st, int pw, int n,
        int rawRowLen, int bpp, byte[] raw, byte[] prev, byte[] outBuf, int outRow)
    {
        reader.ReadExactly(raw.AsSpan(0, n * rawRowLen));
        Unfilter(st, pw, n, rawRowLen, bpp, raw, prev, outBuf, outRow);
    }

    private static void Unfilter(
        PngInfo st, int pw, int n, int rawRowLen, int bpp,
        byte[] raw, byte[] prev, byte[] outBuf, int outRow)
    {
        int rb = rawRowLen - 1;
        // The first row of the batch filters against the last row of the previous batch, or
        // against zeros at the start.
        ReadOnlySpan<byte> priorRow = prev.AsSpan(0, rb);

        for (int r = 0; r < n; r++)
        {
            Span<byte> row = raw.AsSpan(r * rawRowLen, rawRowLen);
            int type = row[0];
            if (type > 4) throw new ImageFormatException($"Invalid scanline filter type {type}.");
            Span<byte> rowData = row.Slice(1);

            PngFilter.Unfilter(type, rowData, priorRow, bpp);
            PngPixels.Unpack(st.Unpack, rowData, outBuf.AsSpan(r * outRow, outRow), pw);

            // Rows are reconstructed in place inside `raw`, so the unfiltered bytes of this row
            // become the prior row for the next one.
            priorRow = rowData;
        }

        // The last reconstructed row is kept in `prev`, so the next batch can continue the filter
        // chain.
        priorRow.CopyTo(prev);
    }
}
