/*
 * Decodes a JPEG stream into rows for a caller-supplied sink. Decode checks the scale, reads
 * headers, picks a colour plan and runs a generic pass over byte or ushort samples, chosen by
 * frame precision. Run decodes scans into a coefficient store and turns MCU rows into output in
 * one of two ways: inline through the pipeline, or through StagedTransform, whose transform and
 * emit threads share row counters guarded by one lock. Baseline frames whose first scan covers
 * every component are decoded in one scan, with rows handed on as they finish; other frames read
 * scan after scan and convert rows afterwards. At the end, the number of rows written is checked
 * against the requested region.
 */
using System.IO;
using System.Numerics;
using System.Threading;

namespace OneImage.Codecs.Jpeg;

static class JpegDecoderCore
{
    // ~1M pixels: below this the decode runs without stage threads.
    const int OverlapMinPixels = 1 << 20;

    // Test hook: force the stage count (-1 = by size/cores).
    internal static int StageOverride = -1;

    public static void Decode(Stream source, in DecodeRequest request, IRowSink sink,
        ImageLimits limits, CancellationToken ct,
        Func<JpegFrame, JpegHeaders, JpegColorPlan>? planOverride = null)
    {
        // Only these factors are accepted; any other value, such as 0 or 3, fails before the
        // stream is read.
        if (request.ScaleDenominator is not (1 or 2 or 4 or 8))
            throw new ArgumentOutOfRangeException(nameof(request), "Scale denominator must be 1, 2, 4 or 8.");

        using var reader = new JpegReader(source);
        var tables = new JpegTables();
        var headers = JpegParser.ReadHeaders(reader, limits, tables, collectMetadata: false);
        var frame = headers.Frame;
        var plan = planOverride is null ? JpegColorPlan.Decide(frame, headers) : planOverride(frame, headers);

        // Precision 8 uses byte samples; any other precision, such as 12, takes the ushort path.
        if (frame.Precision == 8)
            Run<byte>(reader, headers, frame, plan, tables, request, sink, limits, ct);
        else
            Run<ushort>(reader, headers, frame, plan, tables, request, sink, limits, ct);
    }

    /// <summary>
    /// Decodes one JPEG-compressed TIFF block (TiffJpegSeam.DecodeJpeg): 1 component as gray,
    /// 3 as YCbCr or plain RGB, 4 as uninverted CMYK.
    /// </summary>
    internal static void DecodeTiffBlock(ReadOnlySpan<byte> data, int width, int height, int components,
        bool ycbcrToRgb, Span<byte> destination)
    {
        var plan = new JpegColorPlan(components switch
        {
            1 => JpegColorKind.Gray,
            3 => ycbcrToRgb ? JpegColorKind.YCbCr : JpegColorKind.Rgb,
            _ => JpegColorKind.Cmyk
        }, false);
        var sink = new BufferSink(width, height, plan.Format(8));
        Decode(new MemoryStream(data.ToArray()), new DecodeRequest(new ImageRect(0, 0, width, height)), sink,
            ImageLimits.Default, CancellationToken.None, (_, _) => plan);
        sink.Data.AsSpan(0, Math.Min(sink.Data.Length, destination.Length)).CopyTo(destination);
    }

    static void Run<T>(JpegReader reader, JpegHeaders h, JpegFrame f, JpegColorPlan plan,
        JpegTables tables, in DecodeRequest request, IRowSink sink, ImageLimits limits, CancellationToken ct)
        where T : unmanaged, IBinaryInteger<T>
    {
        using var pipe = new JpegPipeline<T>(f, plan, request.ScaleDenominator, request.Region, sink);

        // The first scan decides whether the coefficient store must keep every
        // block (progressive or partial scans) or can hand rows on as they finish.
        bool[] dcOnly = pipe.DcOnlyComponents();
        var scan = JpegParser.ParseSos(reader, f);

        // True only for a non-progressive frame whose first scan interleaves all components, so
        // one scan holds all the data; the loop below then runs once and rows are posted while it
        // decodes.
        bool workingSetBudget = !f.Progressive && scan.Components.Length == f.Components.Length;
        // Worked: a 2000x1000 baseline image (2,000,000 pixels) on 4 cores gives 2 stages, with a
        // separate transform thread; on 2 cores, or for a progressive image, it gives 1; below
        // 1,048,576 pixels or on one core it gives 0 and no stage threads start.
        int stagesWanted = StageOverride >= 0
            ? StageOverride
            : (long)f.Width * f.Height >= OverlapMinPixels && Environment.ProcessorCount >= 2
                ? Environment.ProcessorCount >= 3 && workingSetBudget ? 2 : 1
                : 0;
        var parallelPlan = default(JpegParallelPlan);
        // Parallel entropy decoding is tried only in the single-scan case, and only if TryPlan
        // accepts the scan and restart interval.
        bool parallel = workingSetBudget && JpegScanDecoder.TryPlan(f, scan, tables.RestartInterval, out parallelPlan);
        int bitsLeaf = parallel ? parallelPlan.Sets : (workingSetBudget && stagesWanted > 0 ? 2 : 1);
        using var store = new JpegCoefficientStore(f, workingSetBudget, reader, limits, bitsLeaf);
        var scans = new JpegScanDecoder(reader, f, tables, store)
        {
            DcOnlyComponents = dcOnly.Contains(true) ? dcOnly : null
        };

        using var staged = stagesWanted > 0
            ? new StagedTransform<T>(pipe, store, stagesWanted == 2 && workingSetBudget)
            : null;
        // Null for multi-scan frames: rows cannot be handed on until every scan is read, so they
        // are pushed in the loops after the scan loop.
        Func<int, bool>? rowReady = staged is not null && workingSetBudget
            ? row => staged.Post(row)
            : workingSetBudget
                ? row => pipe.AddMcuRow(row, store)
                : null; // non-tracking store: the transform pass waits for complete data
        int rowsPosted = 0;

        bool more = true;
        int mcusCounted = 0;
        bool refused = false;
        // When this pipeline is used, it consumes scans itself and reports three things: how many
        // MCU rows it already handed on (mcusCounted), whether a row was refused, and the next
        // scan, if any, for the loop below.
        if (f.Progressive && JpegScanPipeline.Wanted(f, reader, limits, out var leaf))
        {
            Func<int, bool> pipelinedReady = staged is not null
                ? row => staged.Post(row)
                : row => pipe.AddMcuRow(row, store);
            using var scanPipeline = new JpegScanPipeline(reader, h, f, tables, store,
                dcOnly, limits, leaf, ct);
            more = scanPipeline.Run(scan, pipelinedReady, out mcusCounted,
                out refused, out scan);
        }

        while (more)
        {
            // Latching before decoding fixes each component's table, so a later DQT that redefines
            // the slot does not change components already scanned.
            LatchQuantTables(scan, tables);
            // AC scans of DC-only components are not needed; skip their data.
            if (f.Progressive && scan.Ss > 0 && scan.Components.Length == 1 && dcOnly[scan.Components[0].Index])
            { reader.SkipEntropyData(); }
            else
            {
                try
                {
                    if (parallel)
                    {
                        // The lag 1073741823 means Post never waits here; the parallel decoder
                        // paces itself through WaitTransformed instead, and mcuRows reports how
                        // many rows have been handed on so far, from rowsPosted or from the
                        // transform counter.
                        Func<int, bool> rowReadyPar = staged is not null
                            ? row => staged.Post(row, 1073741823) // pacing comes from WaitTransformed
                            : row => { rowsPosted = row + 1; return pipe.AddMcuRow(row, store); };
                        Func<int> mcuRows = staged is null ? () => rowsPosted : () => staged.Transformed;
                        scans.DecodeParallel(scan, parallelPlan, rowReadyPar, mcuRows,
                            staged is null ? _ => true : staged.WaitTransformed, ct);
                    }
                    else scans.Decode(scan, rowReady, ct);
                }
                catch (Exception ex) when (staged is not null && workingSetBudget && ex is not OperationCanceledException)
                {
                    // A failed decode is tolerated only if the stages already
                    // delivered every row.
                    if (!staged.TryComplete(request.Region.Height)) throw;
                }
            }
            // The single scan holds all the data, so no further markers are read.
            if (workingSetBudget) break;
            more = NextScan(reader, h, f, tables, limits, out scan);
        }

        if (workingSetBudget)
        {
            // Rows were posted during the decode, so only the join remains; Finish rethrows any
            // stage failure.
            staged?.Finish();
        }
        else if (staged is not null)
        {
            // The multi-scan data is complete now, so rows from mcusCounted on are converted in
            // order, stopping early if the stages stop.
            for (int k = mcusCounted; k < f.McusY && !refused; k++)
            {
                ct.ThrowIfCancellationRequested();
                if (!staged.Post(k)) break;
            }
            staged.Finish();
        }
        else
        {
            for (int k = mcusCounted; k < f.McusY && !refused; k++)
            {
                ct.ThrowIfCancellationRequested();
                if (!pipe.AddMcuRow(k, store)) break;
            }
        }

        // Any path that leaves fewer rows written than the region's height, such as data ending
        // before the last scan, ends in this exception.
        if (pipe.RowsWritten != request.Region.Height)
            throw new ImageFormatException("JPEG data ended before all rows were decoded.");
    }

    /// <summary>Read segments up to the next SOS; false at EOI or at the end of the data.</summary>
    internal static bool NextScan(JpegReader reader, JpegHeaders h, JpegFrame f, JpegTables tables,
        ImageLimits limits, out JpegScan scan)
    {
        while (true)
        {
            int marker = reader.NextMarker();
            // A negative marker means the data ran out; it is treated like EOI.
            if (marker < 0 || marker == Markers.EOI)
            {
                // On false, scan is null; callers stop looping before using it.
                scan = null!;
                return false;
            }
            if (marker == Markers.SOS)
            {
                scan = JpegParser.ParseSos(reader, f);
                return true;
            }
            // TEM, SOI and RST0..RST7 (0xD0..0xD7) carry no length field, so they are stepped
            // over; every other marker is parsed as a segment, updating headers and tables before
            // the next scan.
            if (marker is Markers.TEM or Markers.SOI || marker is >= 0xD0 and <= 0xD7) continue;
            JpegParser.ParseSegment(reader, marker, h, tables, limits, null);
        }
    }

    /// <summary>
    /// Throws when a component's Tq slot was never defined by a DQT.
    /// </summary>
    internal static void LatchQuantTables(JpegScan scan, JpegTables tables)
    {
        // A component keeps the quantization table that is current when it is first scanned.
        foreach (var c in scan.Components)
            c.Quant ??= tables.Quant[c.Tq] ?? throw new ImageFormatException("JPEG scan uses an undefined quantization table.");
    }

    /// <summary>
    /// Overlaps entropy decoding with the later stages: rows are transformed either
    /// on the decoding thread or on a separate transform thread, and an emit thread
    /// writes the transformed rows out.
    /// </summary>
    private sealed class StagedTransform<T> : IDisposable where T : unmanaged, IBinaryInteger<T>
    {
        readonly JpegPipeline<T> _pipe;
        readonly Object _gate = new();
        readonly Thread? _transformThread;
        readonly Thread? _emitThread;
        readonly JpegCoefficientStore _store;
        readonly bool _separate;
        /// <summary>
        /// Row counts, not indices: rows announced, converted and written. Each only grows and is
        /// read and written under _gate.
        /// </summary>
        int _posted, _transformed, _emitted;
        /// <summary>
        /// _finished means no more rows will be posted; _stop means abort (failure, sink refusal or
        /// Dispose); _transformExited lets the emit thread tell when no more rows can become
        /// transformed.
        /// </summary>
        bool _finished, _transformExited, _stop;
        Exception? _error;
        /// <summary>
        /// Counters captured from the transform thread on its exit and merged by Join.
        /// </summary>
        long _fullBlocks, _reducedBlocks;

        public StagedTransform(JpegPipeline<T> pipe, JpegCoefficientStore store, bool separateTransform)
        {
            _pipe = pipe;
            _store = store;
            _separate = separateTransform;
            // Without a transform thread nothing can produce rows after Finish, so the emit thread
            // may exit once finished.
            _transformExited = !separateTransform;
            _emitThread = new Thread(EmitWork) { IsBackground = true };
            _emitThread.Start();
            if (separateTransform)
            {
                _transformThread = new Thread(TransformWork) { IsBackground = true };
                _transformThread.Start();
            }
        }

        /// <summary>Announce a decoded row. With a separate transform thread this waits
        /// until the transform is at most <paramref name="lag"/> rows behind; otherwise
        /// the row is transformed here. False once the stages stopped.</summary>
        public bool Post(int row, int lag = 1)
        {
            if (_separate)
            {
                lock (_gate)
                {
                    // Worked with lag 1: posting row 5 sets _posted to 6, then waits until
                    // _transformed is at least 5, so the transform thread stays at most one row
                    // behind.
                    _posted = row + 1;
                    Monitor.PulseAll(_gate);
                    while (_transformed < row + 1 - lag && !_stop) Monitor.Wait(_gate);
                    return !_stop;
                }
            }
            // Inline path: row k waits until _emitted is at least k-1; for example, row 4 waits
            // for rows 0..2 to be emitted, which bounds how far transforms run ahead of emission.
            WaitForSlot(row);
            if (_stop) return false;
            // A transform failure is recorded and stops all stages; the caller sees false here,
            // and the exception only at Finish.
            try { _pipe.TransformRow(row, _store); }
            catch (Exception ex) { Fail(ex); return false; }
            lock (_gate)
            {
                _transformed = row + 1;
                Monitor.PulseAll(_gate);
                return !_stop;
            }
        }

        /// <summary>Number of rows transformed so far.</summary>
        public int Transformed { get { lock (_gate) return _transformed; } }

        public bool WaitTransformed(int count)
        {
            lock (_gate)
            {
                while (_transformed < count && !_stop) Monitor.Wait(_gate);
                return !_stop;
            }
        }

        /// <summary>Join the stages; rethrows the first stage failure.</summary>
        public void Finish()
        {
            // Setting finished wakes the transform thread, so it exits once posted rows are done,
            // and the emit thread, so it drains the remaining transformed rows.
            lock (_gate) { _finished = true; Monitor.PulseAll(_gate); }
            Join();
            // Capture(...).Throw keeps the stage's original stack trace.
            if (_error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
        }

        /// <summary>As <see cref="Finish"/>, but reports instead of rethrowing: true when
        /// no stage failed and all rows were delivered.</summary>
        public bool TryComplete(int rowsWanted)
        {
            lock (_gate) { _finished = true; Monitor.PulseAll(_gate); }
            Join();
            return _error is null && _pipe.RowsWritten == rowsWanted;
        }

        public void Dispose()
        {
            // Dispose also sets _stop, so the threads quit without draining rows; after Finish it
            // only joins again.
            lock (_gate) { _finished = true; _stop = true; Monitor.PulseAll(_gate); }
            Join();
        }

        void Join()
        {
            _transformThread?.Join();
            _emitThread!.Join();
            // Merge the transform thread's diagnostic counters into the caller's.
            JpegDiagnostics.FullBlocks += _fullBlocks;
            JpegDiagnostics.ReducedBlocks += _reducedBlocks;
            // Zeroing after the merge keeps a second Join (Finish, then Dispose) from adding the
            // same counts twice.
            _fullBlocks = 0;
            _reducedBlocks = 0;
        }

        void WaitForSlot(int k)
        {
            lock (_gate) { while (_emitted < k - 1 && !_stop) Monitor.Wait(_gate); }
        }

        void Fail(Exception ex)
        {
            lock (_gate)
            {
                _error ??= ex;
                _stop = true;
                Monitor.PulseAll(_gate);
            }
        }

        void TransformWork()
        {
            try
            {
                int k = 0;
                while (true)
                {
                    lock (_gate)
                    {
                        while (_posted <= k && !_finished && !_stop) Monitor.Wait(_gate);
                        // Exits when stopped, or when finished with no posted row left.
                        if (_stop || _posted <= k) break;
                    }
                    // Same pacing as the inline Post path.
                    WaitForSlot(k);
                    if (_stop) break;
                    _pipe.TransformRow(k, _store);
                    k++;
                    lock (_gate) { _transformed = k; Monitor.PulseAll(_gate); }
                }
            }
            catch (Exception ex) { Fail(ex); }
            finally
            {
                // Captured on this thread at exit; Join adds them to the caller's counters.
                _fullBlocks = JpegDiagnostics.FullBlocks;
                _reducedBlocks = JpegDiagnostics.ReducedBlocks;
                lock (_gate) { _transformExited = true; Monitor.PulseAll(_gate); }
            }
        }

        void EmitWork()
        {
            try
            {
                int k = 0;
                while (true)
                {
                    // Waits for a transformed row; once finished and the transform stage has
                    // exited, the remaining transformed rows are still emitted before the loop
                    // ends.
                    lock (_gate)
                    {
                        while (_transformed <= k && !_stop && !(_finished && _transformExited)) Monitor.Wait(_gate);
                        if (_stop || _transformed <= k) break;
                    }
                    // Emitting runs outside the lock, so posts and transforms can proceed
                    // meanwhile.
                    bool ok = _pipe.EmitRow(k);
                    k++;
                    lock (_gate)
                    {
                        _emitted = k;
                        // A false from EmitRow sets _stop, which makes Post and WaitTransformed
                        // return false and the transform thread exit.
                        if (!ok) _stop = true;
                        Monitor.PulseAll(_gate);
                    }
                    if (!ok) break;
                }
            }
            catch (Exception ex) { Fail(ex); }
        }
    }
}
