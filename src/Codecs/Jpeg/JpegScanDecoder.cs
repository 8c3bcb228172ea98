/*
 * Decodes one scan's entropy-coded data into the coefficient store. On the sequential path,
 * Prepare resolves the mode and tables into a ScanPlan and zeroes the DC predictors. Run then
 * walks MCU rows, consumes restart markers, dispatches each block to a Huffman or arithmetic
 * routine and reports each finished row. On the parallel path, TryPlan splits a sequential Huffman
 * scan into chunks of whole restart intervals that fit a memory budget. DecodeParallel starts
 * worker threads, and Coordinate copies each chunk's compressed bytes into a ring of slots.
 * Workers decode those slots on detached readers, and the coordinator posts rows in order and
 * rethrows a failure only after posting the rows before it.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using OneImage.Engine;

namespace OneImage.Codecs.Jpeg;

/// <summary>
/// Decodes the entropy-coded data of one scan into the coefficient store, one MCU row at a time or,
/// for sequential Huffman scans with restart markers, in chunks across worker threads. The DC
/// predictors and the EOB run reset at every restart marker.
/// </summary>
internal sealed class JpegScanDecoder
{
    private readonly JpegReader _r;
    private readonly JpegFrame _f;
    private readonly JpegTables _t;
    private readonly JpegCoefficientStore _store;
    /// <summary>
    /// Blocks left in the current end-of-band run of a progressive AC scan. It carries over from
    /// one block call to the next and is cleared at scan start and at each restart.
    /// </summary>
    private int _eobRun;

    public JpegScanDecoder(JpegReader reader, JpegFrame frame, JpegTables tables, JpegCoefficientStore store)
    {
        _r = reader;
        _f = frame;
        _t = tables;
        _store = store;
    }

    /// <summary>
    /// Per-component flags: a flagged component's blocks decode their DC coefficient only, the AC
    /// data being skipped. Null decodes every component in full.
    /// </summary>
    public bool[]? DcOnlyComponents { get; set; }

    public bool Decode(JpegScan scan, Func<int, bool>? mcuRowDone, CancellationToken ct)
        => Run(Prepare(scan), mcuRowDone, null, ct);

    /// <summary>Tables resolved and handoff state cleared once per scan (Run re-reads plans).</summary>
    public ScanPlan Prepare(JpegScan scan)
    {
        // PrepareTables also zeroes the components' DC predictors, and Run does not, so each Run
        // needs a fresh Prepare for its scan.
        var mode = PrepareTables(scan, out var comps, out var dcT, out var acT);
        return new ScanPlan
        {
            Mode = mode,
            Scan = scan,
            Comps = comps,
            DcTables = dcT,
            AcTables = acT,
            RestartInterval = _t.RestartInterval,
        };
    }

    /// <summary>
    /// Table arrays run parallel to Comps. An entry stays null when its mode does not use it, and
    /// every entry stays null in arithmetic modes.
    /// </summary>
    internal sealed class ScanPlan
    {
        public required Mode Mode;
        public required JpegScan Scan;
        public required JpegComponent[] Comps;
        public required JpegHuffmanTable[] DcTables;
        public required JpegHuffmanTable[] AcTables;
        public required int RestartInterval;
    }

    // Images with fewer pixels than this don't build the AC tables' flat lookup up front.
    internal static int LookMinPixels = 1 << 18;

    /// <summary>
    /// Restart counting runs across row ends. Example: interval 4 with 10 MCUs per row puts markers
    /// before MCUs 4 and 8 of row 0 and before MCU 2 of row 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public bool Run(ScanPlan plan, Func<int, bool>? mcuRowDone, Func<int, bool>? rowGate, CancellationToken ct)
    {
        var mode = plan.Mode;
        var scan = plan.Scan;
        var comps = plan.Comps;
        var dcT = plan.DcTables;
        var acT = plan.AcTables;
        var usesDc = UsesDcPredictor(mode);
        JpegArithmeticDecoder? arith = null;
        // Every arithmetic mode sits at or after ArithBaseline in the enum, and each Run builds a
        // new arithmetic decoder.
        if ((int)mode >= (int)Mode.ArithBaseline)
        {
            arith = new JpegArithmeticDecoder(_r, _t, _f.Precision);
            arith.StartScan(comps);
        }

        // The scan's entropy data starts byte-aligned, so bits and any marker held from earlier
        // are dropped.
        _r.ResetBits();
        _r.ClearPendingMarker();
        _eobRun = 0;

        var interleaved = comps.Length > 1;
        // A non-interleaved scan has one block per MCU, so its grid is the component's own blocks
        // rather than the frame's MCU grid.
        var mcusPerRow = interleaved ? _f.McusX : comps[0].WidthInBlocks;
        var mcuRows = interleaved ? _f.McusY : comps[0].HeightInBlocks;
        var restart = plan.RestartInterval;
        // Starting the counter full means the first interval begins without a marker.
        var sinceRestart = restart;

        for (var my = 0; my < mcuRows; my++)
        {
            ct.ThrowIfCancellationRequested();
            // Caller gate first, before a restart is consumed or a block is touched.
            if (rowGate != null && !rowGate(my)) return false;
            for (var mx = 0; mx < mcusPerRow; mx++)
            {
                if (restart > 0)
                {
                    if (sinceRestart == 0)
                    {
                        _r.ProcessRestart();
                        if (usesDc)
                            for (var c = 0; c < comps.Length; c++)
                                comps[c].DcPred = 0;
                        _eobRun = 0;
                        arith?.Restart();
                        sinceRestart = restart;
                    }
                    sinceRestart--;
                }

                if (interleaved)
                {
                    for (var ci = 0; ci < comps.Length; ci++)
                    {
                        var comp = comps[ci];
                        for (var v = 0; v < comp.V; v++)
                        {
                            // MCU (mx, my) covers block rows my×V to my×V+V−1 and block columns
                            // mx×H to mx×H+H−1. Example: H=V=2 at mx=3, my=1 gives rows 2 and 3
                            // and blocks 6 and 7.
                            var row = _store.Row(comp, my * comp.V + v);
                            for (var h = 0; h < comp.H; h++)
                            {
                                var block = row.Slice((mx * comp.H + h) * 64, 64);
                                DecodeBlock(mode, scan, block, comp, dcT[ci], acT[ci], arith);
                            }
                        }
                    }
                }
                else
                {
                    var comp = comps[0];
                    var block = _store.Row(comp, my).Slice(mx * 64, 64);
                    DecodeBlock(mode, scan, block, comp, dcT[0], acT[0], arith);
                }

                // An overrun means the scan needed bytes that never existed: refuse rather
                // than decode from the substituted zeros.
                if (_r.Overrun)
                    throw new ImageFormatException("JPEG scan data ended early.");
            }

            // The finished MCU row goes to the caller; returning false stops the scan.
            if (mcuRowDone != null && !mcuRowDone(my)) return false;
        }

        return true;
    }

    /// <summary>Resolve the scan's tables and the cross-call handoff state, once per scan.</summary>
    private Mode PrepareTables(JpegScan scan, out JpegComponent[] comps, out JpegHuffmanTable[] dcT,
        out JpegHuffmanTable[] acT)
    {
        var mode = SelectMode(scan);
        comps = scan.Components;
        dcT = new JpegHuffmanTable[comps.Length];
        acT = new JpegHuffmanTable[comps.Length];
        for (var c = 0; c < comps.Length; c++)
        {
            // The predictors are zeroed here, since Run starts a scan without resetting them.
            if (UsesDcPredictor(mode)) comps[c].DcPred = 0;
            // Arithmetic modes need no Huffman tables, so their entries are left null.
            if (mode >= Mode.ArithBaseline) continue;
            var dcScan = mode == Mode.Baseline || mode is Mode.DcFirst or Mode.ArithBaseline
                or Mode.ArithDcFirst;
            var acScan = mode == Mode.Baseline || mode is Mode.AcFirst or Mode.AcRefine
                or Mode.ArithBaseline or Mode.ArithAcFirst or Mode.ArithAcRefine;
            if (dcScan)
                dcT[c] = _t.Dc[comps[c].DcTable]
                    ?? throw new ImageFormatException("JPEG scan uses an undefined DC Huffman table.");
            if (acScan)
            {
                acT[c] = _t.Ac[comps[c].AcTable]
                    ?? throw new ImageFormatException("JPEG scan uses an undefined AC Huffman table.");
                // Reading Look forces its flat lookup to be built now, for large images only and
                // not for DC-only components. Example: 512×512 = 262144 reaches 1 << 18, but
                // 511×512 does not.
                if ((mode == Mode.Baseline || mode is Mode.AcFirst or Mode.AcRefine)
                    && (long)_f.Width * _f.Height >= LookMinPixels
                    && DcOnlyComponents?[comps[c].Index] != true) _ = acT[c]!.Look;
            }
        }
        return mode;
    }

    /// <summary>
    /// Huffman refinement scans and AC scans never touch DcPred; every arithmetic mode does.
    /// </summary>
    private static bool UsesDcPredictor(Mode mode) =>
        mode is Mode.Baseline or Mode.DcFirst || mode >= Mode.ArithBaseline;

    /// <summary>
    /// Which decoding routine a scan follows, from the frame's coding process and the scan's
    /// spectral selection and successive approximation.
    /// </summary>
    private Mode SelectMode(JpegScan s)
    {
        var arith = _f.Arithmetic;
        // A non-progressive frame has a single sequential mode.
        if (!_f.Progressive) return arith ? Mode.ArithBaseline : Mode.Baseline;
        var first = s.Ah == 0;
        // Ss=0 marks a DC scan and Ah=0 a first pass. Arithmetic modes are reached by offset from
        // ArithBaseline in enum order, so Ss=1 with Ah=2 gives ArithBaseline+4, which is
        // ArithAcRefine.
        return s.Ss == 0
            ? (arith ? Mode.ArithBaseline + (first ? 1 : 2) : (first ? Mode.DcFirst : Mode.DcRefine))
            : (arith ? Mode.ArithBaseline + (first ? 3 : 4) : (first ? Mode.AcFirst : Mode.AcRefine));
    }

    private void DecodeBlock(Mode mode, JpegScan s, Span<short> block,
        JpegComponent c, JpegHuffmanTable? dc, JpegHuffmanTable? ac, JpegArithmeticDecoder? arith)
    {
        // The null-forgiving table arguments rely on PrepareTables having filled the table each
        // Huffman mode uses.
        switch (mode)
        {
            case Mode.Baseline:
                DecodeBaseline(block, c, dc!, ac!);
                break;
            case Mode.DcFirst:
                DecodeDcFirst(block, c, dc!, s.Al);
                break;
            case Mode.DcRefine:
                // DC refinement costs one bit per block: a set bit ORs in 1 << Al, so Al=1 adds 2
                // to the coefficient.
                if (_r.BitCount < 1) _r.Fill();
                if (_r.GetBit() != 0) block[0] |= (short)(1 << s.Al);
                break;
            case Mode.AcFirst:
                DecodeAcFirst(block, ac!, s.Ss, s.Se, s.Al);
                break;
            case Mode.AcRefine:
                DecodeAcRefine(block, ac!, s.Ss, s.Se, s.Al);
                break;
            case Mode.ArithBaseline:
                arith!.DecodeSequential(block, c, DcOnlyComponents?[c.Index] == true);
                break;
            case Mode.ArithDcFirst:
                arith!.DecodeDcFirst(block, c, s.Al);
                break;
            case Mode.ArithDcRefine:
                arith!.DecodeDcRefine(block, s.Al);
                break;
            case Mode.ArithAcFirst:
                arith!.DecodeAcFirst(block, c, s.Ss, s.Se, s.Al);
                break;
            case Mode.ArithAcRefine:
                arith!.DecodeAcRefine(block, c, s.Ss, s.Se, s.Al);
                break;
        }
    }

    /// <summary>
    /// The order matters: SelectMode's arithmetic offsets and the ≥ ArithBaseline tests depend on
    /// it.
    /// </summary>
    internal enum Mode
    {
        Baseline, DcFirst, DcRefine, AcFirst, AcRefine,
        ArithBaseline, ArithDcFirst, ArithDcRefine, ArithAcFirst, ArithAcRefine
    }

    private void DecodeBaseline(Span<short> block, JpegComponent c, JpegHuffmanTable dc, JpegHuffmanTable ac)
        => _r.DecodeBlockBaseline(block, ref c.DcPred, dc, ac, DcOnlyComponents?[c.Index] == true);

    /// <summary>
    /// Fills the bit buffer first, decodes the size category and rejects sizes above 15. Example: a
    /// predictor of 3, a difference of 2 and Al=1 store 10.
    /// </summary>
    private void DecodeDcFirst(Span<short> block, JpegComponent c, JpegHuffmanTable dc, int al)
    {
        var r = _r;
        if (r.BitCount < 32) r.Fill();
        var s = r.DecodeHuffman(dc);
        if (s > 15) throw new ImageFormatException("Invalid JPEG DC coefficient size.");
        if (s != 0) c.DcPred += r.ReceiveExtend(s);
        block[0] = (short)(c.DcPred << al);
    }

    /// <summary>
    /// Both AC routines take _eobRun by reference, so a run started in one block skips the blocks
    /// that follow it.
    /// </summary>
    private void DecodeAcFirst(Span<short> block, JpegHuffmanTable ac, int ss, int se, int al)
        => _r.DecodeAcFirst(block, ac, ss, se, al, ref _eobRun);

    private void DecodeAcRefine(Span<short> block, JpegHuffmanTable ac, int ss, int se, int al)
        => _r.DecodeAcRefine(block, ac, ss, se, al, ref _eobRun);

    // ---- Parallel entropy decoding ----

    // Images below this pixel count decode sequentially unless the degree is overridden.
    internal const int ParallelMinPixels = 1048576;

    // Cap for the coefficient row sets a parallel plan keeps live.
    private const long MaxRingBytes = 16L * 1024 * 1024;

    // Cap for the entropy bytes of chunks loaded but not yet posted.
    private const long MaxLoadedBytes = 16L * 1024 * 1024;

    // When positive, the MCUs per chunk (before rounding up to whole restart intervals).
    internal static int ParallelChunkOverride;

    // Worker degree: 0 disables the parallel path, a positive value forces that degree, and a
    // negative value chooses it from the machine.
    internal static int ParallelOverride = -1;
    // Sequential scans that took the parallel path (tests assert the path was real, not a fallback).
    internal static int ParallelScans;

    /// <summary>
    /// Whether this image/scan's entropy decoding runs chunked across cores. Needs a sequential
    /// Huffman frame with restart markers; chunks are whole restart intervals.
    /// </summary>
    public static bool TryPlan(JpegFrame f, JpegScan scan, int restartInterval, out JpegParallelPlan plan)
    {
        plan = default;
        var ov = ParallelOverride;
        // Parallel decoding needs a sequential Huffman frame with restart markers, unless the
        // degree override disables it.
        if (ov == 0 || restartInterval <= 0 || f.Progressive || f.Arithmetic) return false;
        var c = scan.Components;
        // A non-interleaved scan is only taken when it covers a full-resolution component.
        if (c.Length <= 1 && (c[0].H != 1 || c[0].V != 1)) return false;
        // A forced degree is used as it is; otherwise the engine's degree is capped at the
        // processor count.
        var degree = ov > 0 ? ov : Math.Min(ImageEngine.ResolveDegree(0), Environment.ProcessorCount);
        // A forced degree skips the pixel threshold.
        if (degree < 2 || ov < 0 && (long)f.Width * f.Height < ParallelMinPixels) return false;
        long mcusPerRow = c.Length > 1 ? f.McusX : c[0].WidthInBlocks;
        long mcuRows = c.Length > 1 ? f.McusY : c[0].HeightInBlocks;
        var totalMcus = mcusPerRow * mcuRows;
        // A scan that fits in one restart interval cannot be split.
        if (totalMcus <= restartInterval || mcusPerRow <= 0) return false;
        // Interval-aligned chunks of at least one MCU row (and at least 128 MCUs).
        var chunkMcus = ParallelChunkOverride > 0 ? ParallelChunkOverride : Math.Max(mcusPerRow, 128L);
        // Rounds up to whole intervals. Example: 100 MCUs per row with an interval of 30 gives
        // max(100, 128) = 128, which rounds to 5 intervals of 150 MCUs. At 80 rows, the 8000 MCUs
        // make 54 chunks.
        var intsPerChunk = Math.Max(1L, (chunkMcus + restartInterval - 1) / restartInterval);
        chunkMcus = intsPerChunk * restartInterval;
        var chunks = (totalMcus + chunkMcus - 1) / chunkMcus;
        if (chunks < 2 || intsPerChunk > int.MaxValue || chunks > int.MaxValue) return false;
        // Memory budget: the coefficient row sets kept live while chunks are in flight, times the
        // bytes of one set.
        long setBytes = 0;
        // Bytes of one MCU row across the scan's components: BlocksPerLine × V blocks, 64
        // coefficients each, 2 bytes per coefficient.
        foreach (var ci in c) setBytes += (long)ci.BlocksPerLine * ci.V * 64 * 2;
        // Rows one chunk can span, rounded up: 150 MCUs at 100 per row gives 2.
        var rowsPerChunk = (chunkMcus + mcusPerRow - 1) / mcusPerRow;
        var inFlight = 2 * degree + 1;
        // The MCU row sets kept live. Example: degree 4 gives 9 slots,
        // (9×150+99)/100 = 14 rows, plus 2 plus 3, which makes 19 sets; that times setBytes must
        // stay within 16 MiB.
        long sets = (inFlight * chunkMcus + mcusPerRow - 1) / mcusPerRow + rowsPerChunk + 3;
        if (sets * setBytes > MaxRingBytes) return false;
        plan = new JpegParallelPlan(degree, (int)intsPerChunk, chunkMcus, (int)chunks, (int)sets, inFlight);
        return true;
    }

    /// <summary>
    /// One scan's entropy decoding across chunk workers: the coordinator copies each chunk's
    /// compressed bytes, workers decode loaded chunks, and the coordinator hands finished MCU rows
    /// to <paramref name="post"/> in order.
    /// </summary>
    public bool DecodeParallel(JpegScan scan, in JpegParallelPlan plan, Func<int, bool> post,
        Func<int> transformed, Func<int, bool> waitTransformed, CancellationToken ct)
    {
        // Only Mode.Baseline is accepted; PrepareTables has already zeroed the predictors and
        // resolved the tables.
        if (PrepareTables(scan, out var comps, out var dcT, out var acT) != Mode.Baseline)
            throw new InvalidOperationException("Parallel decoding handles sequential Huffman scans only.");
        // Build the skip tables of the DC-only components' AC tables before the workers share them.
        for (var e = 0; e < comps.Length; e++)
            if (acT[e] is { } at && DcOnlyComponents?[comps[e].Index] == true)
                _ = at.Skip;
        var interleaved = comps.Length > 1;
        long mcusPerRow = interleaved ? _f.McusX : comps[0].WidthInBlocks;
        long mcuRows = interleaved ? _f.McusY : comps[0].HeightInBlocks;
        var total = mcusPerRow * mcuRows;
        var ri = _t.RestartInterval;
        // The slot ring holds MaxInFlight chunks, which bounds how far claiming can run ahead of
        // posting.
        var state = new ParallelState(plan.MaxInFlight);
        // An in parameter cannot be captured by a lambda, so the workers close over this copy.
        var p = plan;
        Interlocked.Increment(ref ParallelScans);

        _r.ResetBits();
        _r.ClearPendingMarker();
        var workers = new Thread[p.Degree];
        try
        {
            for (var i = 0; i < workers.Length; i++)
            {
                // Workers do not share the reader or the component predictors; each keeps its own.
                workers[i] = new Thread(() => Work(state, p, comps, dcT, acT, total, mcusPerRow, ri))
                { IsBackground = true };
                workers[i].Start();
            }

            return Coordinate(state, in p, scan, total, mcusPerRow, ri, post, transformed,
                waitTransformed, ct);
        }
        finally
        {
            // Stop wakes every waiting worker. Joining them all before returning the slot buffers
            // keeps those buffers out of the pool while a worker may still read them. The null
            // check covers threads never created.
            lock (state.Gate) { state.Stop = true; Monitor.PulseAll(state.Gate); }
            foreach (var w in workers) w?.Join();
            foreach (var slot in state.Slots)
                if (slot.Data.Length != 0) { Pools<byte>.Pool.Return(slot.Data); slot.Data = Array.Empty<byte>(); }
        }
    }

    /// <summary>
    /// Claims chunks (copying each one's entropy bytes under the loaded-byte cap), posts completed
    /// rows in order, and rethrows a worker's failure after posting the rows before it.
    /// </summary>
    private bool Coordinate(ParallelState state, in JpegParallelPlan p, JpegScan scan, long total,
        long mcusPerRow, int ri, Func<int, bool> post, Func<int> transformed,
        Func<int, bool> waitTransformed, CancellationToken ct)
    {
        var ring = state.Slots;
        var chunks = p.Chunks;
        var claimed = 0;
        var posted = 0;
        var postedRows = 0;
        var noMore = false;
        long keptBytes = 0, claimRow = 0;
        while (posted < chunks)
        {
            ct.ThrowIfCancellationRequested();

            var progressed = false;
            // A chunk is claimed only while a slot is free and the loaded bytes are under the cap.
            // The cap is waived when nothing is outstanding, so one chunk can always load.
            while (!noMore && claimed < chunks
                && claimed - posted < ring.Length && (claimed == posted || keptBytes < MaxLoadedBytes))
            {
                var start = (long)claimed * p.ChunkMcus;
                var end = Math.Min(start + p.ChunkMcus, total);
                // This is the chunk's last MCU row plus one, less Sets. Example: a chunk ending at
                // MCU 1500, with 100 per row and Sets 19, gives 15 − 19 = −4, so it never waits on
                // transformed().
                claimRow = (end - 1) / mcusPerRow + 1 - p.Sets;
                if (claimRow > transformed()) break;  // the rows this chunk reuses are not transformed yet
                var slot = ring[claimed % ring.Length];  // slot is free: posting waits for the worker
                slot.Len = 0;
                slot.Status = 0;
                slot.Error = null;
                var capturedNoMore = false;
                // The last chunk may be short: 50 MCUs at an interval of 30 copy 2 intervals.
                var intervalCount = (int)((end - start + ri - 1) / ri);
                _r.CopyEntropyIntervals(intervalCount, ref slot.Data, ref slot.Len,
                    out capturedNoMore);
                keptBytes += slot.Len;
                // When the data runs out, this becomes the last chunk; the row check at the end
                // then rejects a short scan.
                if (capturedNoMore)
                {
                    noMore = true;
                    chunks = claimed + 1;
                }
                // Loaded and NoMore are published under the gate, so idle workers wake and either
                // claim the chunk or exit.
                lock (state.Gate)
                {
                    state.Loaded = ++claimed;
                    state.NoMore = noMore || claimed == chunks;
                    Monitor.PulseAll(state.Gate);
                }
                progressed = true;
            }

            JpegScanDecoder.ChunkSlot? done = null;
            // Workers write Status under the gate, so it is read under it too.
            lock (state.Gate)
                if (posted < claimed && ring[posted % ring.Length].Status != 0)
                    done = ring[posted % ring.Length];

            if (done != null)
            {
                var chunkEnd = Math.Min((posted + 1L) * p.ChunkMcus, total);
                keptBytes -= done.Len;
                // Status 2 means decoded. Only rows the chunk completes are posted: a chunk ending
                // at MCU 1450 with 100 per row posts up to row 14, and row 14 waits for the next
                // chunk.
                if (done.Status == 2)
                {
                    if (!PostRows(ref postedRows, (int)(chunkEnd / mcusPerRow), post, ct)) return false;
                    posted++;
                }
                else
                {
                    // Status 3 means failed. Rows finished before the failing MCU are delivered
                    // first, then the worker's exception is rethrown with its original stack
                    // trace.
                    if (!PostRows(ref postedRows, (int)(done.FailMcu / mcusPerRow), post, ct)) return false;
                    ExceptionDispatchInfo.Capture(done.Error!).Throw();
                }
            }
            else if (!progressed)
            {
                // With nothing outstanding, the loop either ends or waits for transforms, with
                // claimRow clamped at 0.
                if (posted == claimed)
                {
                    if (noMore || claimed >= chunks) break;
                    // Claiming waits on the transformed rows; let the caller wait until they land.
                    if (!waitTransformed((int)Math.Max(claimRow, 0))) return false;
                }
                else
                    // Chunk still decoding: wait for its worker to publish it.
                    lock (state.Gate)
                        while (ring[posted % ring.Length].Status == 0) Monitor.Wait(state.Gate);
            }
        }

        // A scan cut short by missing data posts fewer rows than the grid holds.
        if (postedRows < (int)(total / mcusPerRow)) throw new ImageFormatException("JPEG scan data ended early.");
        return true;
    }

    /// <summary>
    /// Posts rows from the ref counter up to upTo, exclusive, checking cancellation before each
    /// row; a false from post stops posting.
    /// </summary>
    private static bool PostRows(ref int posted, int upTo, Func<int, bool> post, CancellationToken ct)
    {
        while (posted < upTo)
        {
            ct.ThrowIfCancellationRequested();
            if (!post(posted++)) return false;
        }
        return true;
    }

    /// <summary>Worker loop: claim the next loaded chunk, walk it locally, publish the slot.</summary>
    private void Work(ParallelState state, JpegParallelPlan p, JpegComponent[] comps,
        JpegHuffmanTable[] dcT, JpegHuffmanTable[] acT, long total, long mcusPerRow, int ri)
    {
        // Each worker decodes on its own detached reader and predictor array, reused from chunk to
        // chunk.
        var r = JpegReader.CreateDetached();
        var preds = new int[comps.Length];

        while (true)
        {
            JpegScanDecoder.ChunkSlot slot;
            int chunk;
            lock (state.Gate)
            {
                // Waits until a loaded chunk is unclaimed, a stop is requested or loading has
                // finished.
                while (state.NextClaim >= state.Loaded && !state.Stop && !state.NoMore)
                    Monitor.Wait(state.Gate);
                if (state.Stop || state.NextClaim >= state.Loaded) break;
                chunk = state.NextClaim++;
                // Chunk k uses slot k modulo the ring length, the same slot the coordinator
                // filled.
                slot = state.Slots[chunk % state.Slots.Length];
            }

            var start = (long)chunk * p.ChunkMcus;
            var end = Math.Min(start + p.ChunkMcus, total);
            Exception? error = null;
            try
            {
                DecodeChunk(r, preds, comps, dcT, acT, slot, start, end, total, mcusPerRow, ri);
            }
            catch (Exception e) { error = e; }

            lock (state.Gate)
            {
                slot.Error = error;
                // Status 0 means pending (set by the coordinator), 2 means decoded and 3 means
                // failed.
                slot.Status = error == null ? 2 : 3;
                Monitor.PulseAll(state.Gate);
            }
        }
    }

    /// <summary>
    /// Used as an exception filter: it records the failing MCU and returns false, so nothing is
    /// caught and the exception propagates unchanged.
    /// </summary>
    private static bool Mark(ChunkSlot slot, long mcu)
    {
        slot.FailMcu = mcu;
        return false;
    }

    /// <summary>Walks one chunk's interleaved intervals on a detached reader (restarts lie exactly at
    /// the array bounds, so no search; RST numbering is positional and needs no reset).</summary>
    private void DecodeChunk(JpegReader r, int[] preds, JpegComponent[] comps,
        JpegHuffmanTable[] dcT, JpegHuffmanTable[] acT, ChunkSlot slot,
        long a, long b, long total, long mcusPerRow, int ri)
    {
        r.Attach(slot.Data, 0, slot.Len);
        // Chunks start on interval boundaries, where the predictors restart at zero.
        Array.Clear(preds);
        var interleaved = comps.Length > 1;
        var dcOnly = DcOnlyComponents;
        var m = a;
        try
        {
            for (; m < b; m++)
            {
                // Restarts are counted from the scan start, and ChunkMcus is a multiple of ri, so
                // each chunk begins on an interval with no marker ahead of it. Example: with ri
                // 30, a chunk covering MCUs 150 to 299 meets markers before 180, 210, 240 and 270.
                if (m != a && m % ri == 0)
                {
                    r.ProcessRestart();
                    Array.Clear(preds);
                }

                // Example: 100 MCUs per row puts MCU 1234 at row 12, column 34.
                var row = m / mcusPerRow;
                var col = (int)(m - row * mcusPerRow);
                if (interleaved)
                {
                    for (var ci = 0; ci < comps.Length; ci++)
                    {
                        var comp = comps[ci];
                        var specialized = dcOnly?[comp.Index] == true;
                        for (var v = 0; v < comp.V; v++)
                        {
                            // Addressed as in Run; chunks cover disjoint MCUs, so workers write
                            // disjoint blocks.
                            var rowSlab = _store.Row(comp, (int)(row * comp.V) + v);
                            for (var col_h = 0; col_h < comp.H; col_h++)
                            {
                                var block = rowSlab.Slice((col * comp.H + col_h) * 64, 64);
                                r.DecodeBlockBaseline(block, ref preds[ci], dcT[ci], acT[ci], specialized);
                            }
                        }
                    }
                }
                else
                {
                    var comp = comps[0];
                    var block = _store.Row(comp, (int)row).Slice(col * 64, 64);
                    r.DecodeBlockBaseline(block, ref preds[0], dcT[0], acT[0], dcOnly?[comp.Index] == true);
                }

                if (r.Overrun) throw new ImageFormatException("JPEG scan data ended early.");
            }

            // The chunk's own terminator: consume it unless this is the scan's final chunk.
            if (b < total) r.ProcessRestart();
        }
        catch (Exception) when (Mark(slot, m))  // records the failure point for in-order delivery
        {
            throw;
        }
    }

    /// <summary>
    /// One ring entry. Data is a pooled buffer reused across chunks, Len is its valid byte count,
    /// and FailMcu is where decoding failed.
    /// </summary>
    private sealed class ChunkSlot
    {
        public byte[] Data = Array.Empty<byte>();
        public int Len;
        public int Status;  // protected by the state gate
        public Exception? Error;
        public long FailMcu;
    }

    /// <summary>
    /// Loaded counts chunks whose bytes are copied, and NextClaim is the next chunk a worker takes;
    /// all fields are guarded by Gate.
    /// </summary>
    private sealed class ParallelState
    {
        public readonly ChunkSlot[] Slots;
        public int Loaded, NextClaim;
        public bool Stop, NoMore;
        public readonly object Gate = new();
        public ParallelState(int slots)
        {
            Slots = new ChunkSlot[slots];
            for (var i = 0; i < slots; i++) Slots[i] = new ChunkSlot();
        }
    }
}

/// <summary>
/// Immutable planning decision for one sequential scan's parallel entropy decoding: the worker
/// degree, restart intervals and MCUs per chunk, the chunk count, the coefficient row sets kept
/// live, and the chunk slots in flight.
/// </summary>
internal readonly record struct JpegParallelPlan(
    int Degree, int ChunkIntervals, long ChunkMcus, int Chunks, int Sets, int MaxInFlight);
