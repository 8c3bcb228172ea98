/*
 * Decodes one tile end to end. Decode picks the coding, quantization and ROI parameters for each
 * component and builds the geometry with JpxTileBuilder. It checks the memory and work limits,
 * then joins the tile's bytes and has JpxPacketReader link each code-block to its byte chunks.
 * BlockWorker decodes those blocks into pooled coefficient buffers, one per component, and each
 * block writes its own region. The inverse wavelet, an optional component transform and Store then
 * produce the planes. The shared tier-1 budget is decremented atomically, and the finally block
 * returns the pooled buffers on every exit path.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// Turns one tile's raw bytes into decoded planes of integers: reads the packets,
/// decodes the code-blocks, dequantizes and reconstructs, then stores the result into
/// the component planes.
/// </summary>
internal static class JpxTileDecoder
{
    /// <param name="tier1Budget">Tier-1 coding-pass work left across the whole image. A tile
    /// whose blocks would take more than what's left throws.</param>
    /// <returns>
    /// True when the tile has no data or the bitstream was damaged: bytes were missing, or a
    /// packet stopped matching what was declared. The pixels are still produced, from whatever
    /// did decode. False when the tile is intact.
    /// </returns>
    public static bool Decode(JpxCodestream cs, int tile, JpxDecodeOptions options, int reduction, JpxPlane[] planes, ref long tier1Budget, CancellationToken ct)
    {
        var siz = cs.Siz;
        var entry = cs.Tiles[tile];
        // Returns before any limit or budget is charged, and the planes are not touched, so the
        // caller sees the tile as damaged and gets whatever the planes already held.
        if (entry == null || entry.Parts.Count == 0)
        {
            return true;                        // no data: leave the background
        }

        // Tile geometry on the reference grid
        var tx = tile % siz.TilesX;
        // Tiles are numbered row by row: with TilesX = 3, tile 4 gives tx = 1 and ty = 1.
        var ty = tile / siz.TilesX;
        // The tile's grid cell is clipped to the image area, in long so tx * XTsiz cannot
        // overflow; with XTOsiz 0, XTsiz 256 and XOsiz 100, tile column 0 starts at 100.
        var tx0 = Math.Max(siz.XTOsiz + (long)tx * siz.XTsiz, siz.XOsiz);
        var ty0 = Math.Max(siz.YTOsiz + (long)ty * siz.YTsiz, siz.YOsiz);
        var tx1 = Math.Min(siz.XTOsiz + (long)(tx + 1) * siz.XTsiz, siz.Xsiz);
        var ty1 = Math.Min(siz.YTOsiz + (long)(ty + 1) * siz.YTsiz, siz.Ysiz);

        var set = entry.Set;                    // tile marker segments win over the main
        var main = cs.Main;
        // codSet supplies the layer count, progression order and component-transform flag for the
        // whole tile, taken from the tile's COD when it has one.
        var codSet = set.HasCod ? set : main;

        var comps = new JpxTileComp[siz.Csiz];
        long blockBudget = options.MaxCodeBlocksPerTile;
        long tagNodes = 0;
        // blockBudget and tagNodes carry across every component, so the code-block limit applies
        // to the whole tile and tagNodes ends as the total tag-tree slot count handed to the
        // packet reader.
        for (var c = 0; c < comps.Length; c++)
        {
            // The order of precedence is tile COC, then tile COD, then main COC, then main COD, so
            // a tile COD outranks a main COC; quantization follows the same order, and a negative
            // tile Rgn falls back to the main header's.
            var cod = set.Coc[c] ?? (set.HasCod ? set.Cod : null) ?? main.Coc[c] ?? main.Cod;
            var quant = set.Qcc[c] ?? set.Qcd ?? main.Qcc[c] ?? main.Qcd;
            var roi = set.Rgn[c] >= 0 ? set.Rgn[c] : main.Rgn[c];
            // KeptResolutions is levels - reduction + 1, so a reduction larger than the levels
            // would leave no resolution to decode.
            if (cod.Levels < reduction)
            {
                throw new ImageFormatException("A tile has fewer decomposition levels than the requested reduction.");
            }

            comps[c] = JpxTileBuilder.Build(c, tx0, ty0, tx1, ty1, siz, cod, quant, roi, reduction, ref blockBudget, ref tagNodes);
        }

        // Working memory. Decode works at the finest kept resolution, so size the buffers
        // from that.
        long workingBytes = 0;
        // Only the finest kept resolution sizes the buffer, because the coarser resolutions and
        // their sub-bands are laid out inside it.
        foreach (var tc in comps)
        {
            // With 5 levels and a reduction of 2, KeptResolutions is 4 and the buffer takes
            // resolution 3's size.
            var topRes = tc.Res[tc.KeptResolutions - 1];
            tc.BufferWidth = topRes.Width;
            tc.BufferHeight = topRes.Height;
            // For example, a 1024 x 1024 tile with three components needs 12,582,912 bytes.
            workingBytes += 4L * topRes.Width * topRes.Height;        // int/float per coefficient
        }

        // This is checked before any buffer is rented or any packet is read.
        if (workingBytes > options.MaxWorkingBytes)
        {
            throw new ImageLimitException("The tile's coefficient buffers exceed the working memory limit.");
        }

        // With headers false, the result is the bodies of the tile-parts, in their order.
        var data = Join(cs, entry, headers: false);
        var ppt = ReadOnlyMemory<byte>.Empty;
        // Packet headers come from a separate stream when the codestream has PPM data or this tile
        // has PPT fragments, and the reader is told which case applies.
        var pptUsed = cs.PpmData.Length != 0 || entry.Set.Ppt.Count > 0;
        if (pptUsed)
        {
            ppt = Join(cs, entry, headers: true);
        }

        // The reader takes the tile bounds as int, and it records each block's data as a chain of
        // chunks into data.
        var reader = new JpxPacketReader(comps, siz, data, ppt, pptUsed,
            codSet.Layers, (int)tx0, (int)ty0, (int)tx1, (int)ty1, tagNodes, ct);
        // A POC list in the tile header replaces the main header's list.
        reader.ReadAll(codSet.Order, set.Poc.Count > 0 ? set.Poc : main.Poc);
        // A truncated codestream marks every tile as damaged, even one whose packets all read.
        var damaged = reader.Damaged || cs.Truncated;
        // Only Strict turns damage into an exception; otherwise the blocks that did receive data
        // are still decoded.
        if (damaged && options.Strict)
        {
            throw new ImageFormatException("JPEG 2000 tile data is truncated or damaged.");
        }

        // Gather the code-blocks that have something to decode.
        var work = new List<(int Comp, int Res, int Band, int Block)>();
        // Each block adds passes x width x height; for example, 10 passes on a 64 x 64 block add
        // 40,960.
        long passWork = 0;
        foreach (var tc in comps)
        {
            for (var r = 0; r < tc.KeptResolutions; r++)
            {
                var bands = tc.Res[r].Bands;
                for (var bi = 0; bi < bands.Length; bi++)
                {
                    var blocks = bands[bi].Blocks;
                    for (var k = 0; k < blocks.Length; k++)
                    {
                        // Blocks that no packet reached keep the FirstChunk of -1 set by the
                        // builder, so they are skipped and stay at zero.
                        if (blocks[k].FirstChunk >= 0)
                        {
                            work.Add((tc.Index, r, bi, k));

                            // Budget that counts the arithmetic decoder's work, not just the
                            // bytes coming in: a block that codes a lot of passes from little
                            // data would otherwise burn CPU inside the byte limit.
                            passWork += (long)blocks[k].Passes * blocks[k].Width * blocks[k].Height;
                        }
                    }
                }
            }
        }

        // The subtraction is atomic on the shared counter, and the charge stays deducted even when
        // this throws.
        if (Interlocked.Add(ref tier1Budget, -passWork) < 0)
        {
            throw new ImageLimitException("JPEG 2000 coding-pass work exceeds the limit for the size of the data.");
        }

        // Every buffer rented below is returned in the finally, whether decoding succeeds, throws
        // or is cancelled.
        try
        {
            foreach (var tc in comps)
            {
                var size = tc.BufferWidth * tc.BufferHeight;
                // Write, the inverse wavelet, ApplyMct and Store all branch on which of the two
                // arrays is non-null, so exactly one is rented per component.
                if (tc.Cod.Reversible)
                {
                    tc.IntCoeffs = Pools<int>.Pool.Rent(size);
                    // A rented array can be longer than needed and can hold old values; the first
                    // size entries must be zero because Write skips zero coefficients and blocks
                    // without data are never written.
                    Array.Clear(tc.IntCoeffs, 0, size);
                }
                else
                {
                    tc.FloatCoeffs = Pools<float>.Pool.Rent(size);
                    Array.Clear(tc.FloatCoeffs, 0, size);
                }
            }

            var chunks = reader.Chunks;
            var dataMem = data;

            // Code-blocks are independent: they share the read-only bitstream and each
            // writes a disjoint region of its sub-band, so this spreads across cores with
            // no shared mutable state.
            var degree = Math.Max(1, options.MaxDegreeOfParallelism);
            // With fewer than 8 blocks, or a degree of 1, one worker runs every block inline and
            // checks for cancellation before each block.
            if (degree == 1 || work.Count < 8)
            {
                // Take removes the worker from the thread's cache, and Release in the finally puts
                // it back even when a block throws.
                var w = BlockWorker.Take();
                try
                {
                    foreach (var (comp, res, band, block) in work)
                    {
                        ct.ThrowIfCancellationRequested();
                        w.Run(comps[comp], comps[comp].Res[res].Bands[band], block, chunks, dataMem.Span);
                    }
                }
                finally
                {
                    BlockWorker.Release(w);
                }
            }
            else
            {
                // ParallelOptions.CancellationToken stops Parallel from starting new work
                // once the request is cancelled.
                Parallel.For(0, work.Count, new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = ct },
                    () => BlockWorker.Take(),
                    (i, _, w) =>
                    {
                        // Parallel creates one worker per task through Take, passes it from
                        // iteration to iteration, and hands it to BlockWorker.Release when the
                        // task ends.
                        var (comp, res, band, block) = work[i];
                        w.Run(comps[comp], comps[comp].Res[res].Bands[band], block, chunks, dataMem.Span);
                        return w;
                    },
                    BlockWorker.Release);
            }

            // Wavelet reconstruction, then the colour transform
            foreach (var tc in comps)
            {
                if (tc.IntCoeffs != null)
                {
                    // Only the kept resolutions are reconstructed, so the levels dropped by the
                    // reduction are never computed.
                    JpxDwt.Inverse53(tc.IntCoeffs, tc.BufferWidth, tc.Res, tc.KeptResolutions, degree, ct);
                }
                else
                {
                    JpxDwt.Inverse97(tc.FloatCoeffs!, tc.BufferWidth, tc.Res, tc.KeptResolutions, degree, ct);
                }
            }

            // The transform runs after the wavelet on the reconstructed samples of components 0 to
            // 2; ApplyMct throws if there are fewer than three components or their buffers differ
            // in size or type.
            if (codSet.Mct != 0)
            {
                ApplyMct(comps);
            }

            // Into the component planes
            foreach (var tc in comps)
            {
                // Each component goes to the plane at its own Index.
                Store(tc, siz, planes[tc.Index]);
            }

            // The planes are already written, so a damaged tile still delivers its pixels together
            // with the true result.
            return damaged;
        }
        finally
        {
            foreach (var tc in comps)
            {
                // Buffers go back uncleared because Decode clears them when it rents; the fields
                // are set to null so the components no longer refer to the pooled arrays.
                if (tc.IntCoeffs != null) { Pools<int>.Pool.Return(tc.IntCoeffs, clearArray: false); tc.IntCoeffs = null; }
                if (tc.FloatCoeffs != null) { Pools<float>.Pool.Return(tc.FloatCoeffs, clearArray: false); tc.FloatCoeffs = null; }
            }
        }
    }

    /// <summary>
    /// Decodes code-blocks: gathers a block's (possibly non-contiguous) byte ranges into one
    /// buffer, runs the arithmetic decoder, and writes the sign- and magnitude-decoded values
    /// into the sub-band. Independent per block, so blocks run in parallel.
    ///
    /// Each worker keeps one instance: the coder's contexts and scratch are arrays, and
    /// reusing them spares an allocation per block.
    /// </summary>
    private sealed class BlockWorker
    {
        /// <summary>
        /// Write reads _decoder.Result after each Decode, so a worker can serve only one block at a
        /// time.
        /// </summary>
        private readonly JpxBlockDecoder _decoder = new();
        /// <summary>
        /// The array doubles in AddSegment when full; only the first _segmentCount entries are
        /// valid for the current block.
        /// </summary>
        private JpxSegment[] _segments = new JpxSegment[32];
        /// <summary>
        /// The gather buffer grows as needed and is never shrunk, so a worker keeps its largest
        /// size.
        /// </summary>
        private byte[] _data = new byte[4096];
        private int _segmentCount;

        /// <summary>
        /// One worker is cached per thread; because Take empties the slot, a second Take on the
        /// same thread before a Release gets a new instance rather than one already in use.
        /// </summary>
        [ThreadStatic]
        private static BlockWorker? s_cached;

        public static BlockWorker Take()
        {
            var w = s_cached ?? new BlockWorker();
            s_cached = null;
            return w;
        }

        /// <summary>
        /// Release overwrites the slot, so a thread keeps only the last worker released on it.
        /// </summary>
        public static void Release(BlockWorker w) => s_cached = w;

        public void Run(JpxTileComp tc, JpxBand band, int blockIndex, JpxChunk[] chunks, ReadOnlySpan<byte> tileData)
        {
            // cb refers to the block's element in the band's array, and Write receives the same
            // reference.
            ref var cb = ref band.Blocks[blockIndex];

            // Gather the contributions in order
            var total = 0;
            // A block's chunks form a chain through Next that ends at a negative index; this first
            // pass only adds up the lengths to size the buffer.
            for (var c = cb.FirstChunk; c >= 0; c = chunks[c].Next)
            {
                total += chunks[c].Length;
            }

            // The buffer is kept at least 8 bytes longer than the gathered data; a 4096-byte
            // buffer with 5000 bytes of data grows to 8192.
            if (_data.Length < total + 8)
            {
                _data = new byte[Math.Max(_data.Length * 2, total + 8)];
            }

            // The segment count is reset for each block because the worker is reused.
            _segmentCount = 0;
            var segStart = 0;
            var pos = 0;
            var passes = 0;
            var curSegment = -1;
            // Consecutive chunks with the same Segment become one JpxSegment, with their lengths
            // and pass counts added; chunks of lengths 10, 5 and 7 in segments 0, 0 and 1 give (0,
            // 15) and (15, 7).
            for (var c = cb.FirstChunk; c >= 0; c = chunks[c].Next)
            {
                ref readonly var ch = ref chunks[c];
                if (ch.Segment != curSegment)
                {
                    if (curSegment >= 0)
                    {
                        AddSegment(new JpxSegment(segStart, pos - segStart, passes));
                    }

                    curSegment = ch.Segment;
                    segStart = pos;
                    passes = 0;
                }

                tileData.Slice(ch.Offset, ch.Length).CopyTo(_data.AsSpan(pos));
                pos += ch.Length;
                passes += ch.Passes;
            }

            // This closes the last segment; Run is only called for blocks whose FirstChunk is at
            // least 0, so there is always one open.
            if (curSegment >= 0)
            {
                AddSegment(new JpxSegment(segStart, pos - segStart, passes));
            }

            // Band magnitude bits plus the ROI shift, minus the zero bit-planes from the packet
            // header; for example, Mb 10, no ROI and 3 zero planes give 7.
            var msbs = band.Mb + tc.RoiShift - cb.ZeroBitPlanes;
            _decoder.Decode(_data, _segments.AsSpan(0, _segmentCount), cb.Width, cb.Height, msbs, band.Orient, tc.Cod.Style);

            // The decoder returns sign-magnitude values through a span into its own
            // buffer; that span lives on _decoder, so it's pulled apart per coefficient here.
            Write(tc, band, ref cb);
        }

        private void AddSegment(JpxSegment seg)
        {
            // The array doubles in size, so a block with many segments costs only a few
            // reallocations over the worker's life.
            if (_segmentCount == _segments.Length)
            {
                Array.Resize(ref _segments, _segments.Length * 2);
            }

            _segments[_segmentCount++] = seg;
        }

        /// <summary>Writes a decoded code-block into its sub-band, undoing the ROI shift.</summary>
        private void Write(JpxTileComp tc, JpxBand band, ref JpxCodeBlock cb)
        {
            // Result holds cb.Width x cb.Height values, row by row.
            var result = _decoder.Result;
            var cbw = cb.Width;
            var cbh = cb.Height;
            var stride = tc.BufferWidth;
            // Block coordinates move from the band grid into the resolution buffer by adding the
            // band's offset; OffsetX 51, cb.X0 64 and band.X0 0 give column 115.
            var x0 = band.OffsetX + (cb.X0 - band.X0);
            var y0 = band.OffsetY + (cb.Y0 - band.Y0);
            var roi = tc.RoiShift;

            if (tc.IntCoeffs != null)
            {
                var coeffs = tc.IntCoeffs;
                for (var j = 0; j < cbh; j++)
                {
                    var row = (y0 + j) * stride + x0;
                    for (var i = 0; i < cbw; i++)
                    {
                        var v = result[j * cbw + i];
                        // Zero values are skipped, which relies on Decode having cleared the
                        // buffer.
                        if (v == 0)
                        {
                            continue;
                        }

                        // Magnitudes arrive at twice their scale (the float path halves the step
                        // for the same reason), so the shift gives the integer value: -14 becomes
                        // -7.
                        var mag = Math.Abs(v) >> 1;
                        // Magnitudes of at least 2^roi are shifted back down, and smaller ones are
                        // kept unchanged; with roi 4, 40 becomes 2 and 9 stays 9.
                        if (roi > 0 && mag >= (1 << roi))
                        {
                            mag >>= roi;
                        }

                        coeffs[row + i] = v < 0 ? -mag : mag;
                    }
                }
            }
            else
            {
                var coeffs = tc.FloatCoeffs!;
                // Half the step undoes the doubled magnitude; with Step 2, v = 7 gives 7.0.
                var step = 0.5f * band.Step;
                for (var j = 0; j < cbh; j++)
                {
                    var row = (y0 + j) * stride + x0;
                    for (var i = 0; i < cbw; i++)
                    {
                        var v = result[j * cbw + i];
                        if (v == 0)
                        {
                            continue;
                        }

                        if (roi > 0)
                        {
                            var mag = Math.Abs(v);
                            // The ROI test uses the halved magnitude, the same test as the int
                            // path, but the raw value is shifted, so the doubling carries on into
                            // the multiply by the half step.
                            if (mag >> 1 >= (1 << roi))
                            {
                                mag >>= roi;
                            }

                            v = v < 0 ? -mag : mag;
                        }

                        coeffs[row + i] = v * step;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Joins a tile's data from its tile-parts or, with <paramref name="headers"/> set, its
    /// packet headers from the PPM or PPT markers.
    /// </summary>
    private static ReadOnlyMemory<byte> Join(JpxCodestream cs, JpxTileEntry entry, bool headers)
    {
        // In header mode, every tile-part adds its own header bytes, in the order of the parts.
        if (headers)
        {
            var list = new List<ReadOnlyMemory<byte>>();
            foreach (var part in entry.Parts)
            {
                // PPM data, when present, is used for every part and PPT is ignored; a part with a
                // negative PpmOffset adds no header bytes.
                if (cs.PpmData.Length != 0)
                {
                    if (part.PpmOffset >= 0)
                    {
                        list.Add(cs.PpmData.AsMemory(part.PpmOffset, part.PpmLength));
                    }
                }
                else
                {
                    // Each part's PPT fragments, in the order of their index.
                    var fragments = entry.Set.Ppt.Skip(part.PptStart).Take(part.PptEnd - part.PptStart)
                        .OrderBy(p => p.Item1);
                    // Each part's range from PptStart to PptEnd in the tile's PPT list is sorted
                    // by its first item before the slices are added.
                    foreach (var (_, off, len) in fragments)
                    {
                        list.Add(cs.Data.Slice(off, len));
                    }
                }
            }

            return Concat(list);
        }

        // A single tile-part is returned as a slice of the codestream with no copy; several parts
        // are joined into a new array.
        if (entry.Parts.Count == 1)
        {
            return cs.Data.Slice(entry.Parts[0].DataOffset, entry.Parts[0].DataLength);
        }

        var bytes = new List<ReadOnlyMemory<byte>>(entry.Parts.Count);
        foreach (var part in entry.Parts)
        {
            bytes.Add(cs.Data.Slice(part.DataOffset, part.DataLength));
        }

        return Concat(bytes);
    }

    private static ReadOnlyMemory<byte> Concat(List<ReadOnlyMemory<byte>> parts)
    {
        // A single part is returned without copying; an empty list gives a total of 0 and so an
        // empty array.
        if (parts.Count == 1)
        {
            return parts[0];
        }

        long total = 0;
        foreach (var p in parts)
        {
            total += p.Length;
        }

        // The parts are copied in list order into one new array.
        var buf = new byte[total];
        var at = 0;
        foreach (var p in parts)
        {
            p.Span.CopyTo(buf.AsSpan(at));
            at += p.Length;
        }

        return buf;
    }

    /// <summary>
    /// The inverse component transform. Reversible JPEG 2000 steps back onto the RGB cube,
    /// so the arithmetic is exact; irreversible uses the YCbCr matrix.
    /// </summary>
    private static void ApplyMct(JpxTileComp[] comps)
    {
        // Only components 0, 1 and 2 take part in the transform, and any further components are
        // left alone.
        if (comps.Length < 3)
        {
            throw new ImageFormatException("A component transform needs three components.");
        }

        var a = comps[0];
        var b = comps[1];
        var c = comps[2];
        // The transform pairs samples by index, so the three buffers must have the same shape.
        if (a.BufferWidth != b.BufferWidth || a.BufferWidth != c.BufferWidth ||
            a.BufferHeight != b.BufferHeight || a.BufferHeight != c.BufferHeight)
        {
            throw new ImageFormatException("Components of a component transform differ in size.");
        }

        var n = a.BufferWidth * a.BufferHeight;

        // All three must be reversible (int) or all irreversible (float); a mix reaches the
        // exception at the end.
        if (a.IntCoeffs != null && b.IntCoeffs != null && c.IntCoeffs != null)
        {
            var p1 = a.IntCoeffs; var p2 = b.IntCoeffs; var p3 = c.IntCoeffs;
            for (var i = 0; i < n; i++)
            {
                var y0 = p1[i];
                var y1 = p2[i];
                var y2 = p3[i];
                // For example, y0 = 100, y1 = 20 and y2 = -8 give (12 >> 2) = 3, so g = 97, r = 89
                // and b = 117.
                var g = y0 - ((y2 + y1) >> 2);
                var r = y2 + g;
                var bl = y1 + g;
                p1[i] = r;
                p2[i] = g;
                p3[i] = bl;
            }
        }
        else if (a.FloatCoeffs != null && b.FloatCoeffs != null && c.FloatCoeffs != null)
        {
            // Here component 1 is read as Cb and component 2 as Cr, both centred on zero.
            var p1 = a.FloatCoeffs; var p2 = b.FloatCoeffs; var p3 = c.FloatCoeffs;
            for (var i = 0; i < n; i++)
            {
                var y0 = p1[i];
                var cb = p2[i];
                var cr = p3[i];
                p1[i] = y0 + 1.402f * cr;
                p2[i] = y0 - 0.34413f * cb - 0.71414f * cr;
                p3[i] = y0 + 1.772f * cb;
            }
        }
        else
        {
            // Only a mix of int and float buffers across the three components reaches this point.
            throw new ImageFormatException("A component transform mixes reversible and irreversible components.");
        }
    }

    /// <summary>
    /// Rounds the reconstructed coefficients into the component plane, restricted to the
    /// resolution's kept area and the image grid.
    /// </summary>
    private static void Store(JpxTileComp tc, JpxSiz siz, JpxPlane plane)
    {
        var topRes = tc.Res[tc.KeptResolutions - 1];
        // Only the part of the kept resolution that lies inside the plane is written.
        var x0 = Math.Max(topRes.X0, plane.X0);
        var x1 = Math.Min(topRes.X1, plane.X0 + plane.Width);
        var y0 = Math.Max(topRes.Y0, plane.Y0);
        var y1 = Math.Min(topRes.Y1, plane.Y0 + plane.Height);
        // A tile that does not overlap the plane writes nothing.
        if (x1 <= x0 || y1 <= y0)
        {
            return;
        }

        var precision = siz.Precision[tc.Index];
        // Samples are shifted from a range centred on zero back to unsigned; precision 8 gives max
        // 255 and offset 128.
        var max = (1 << precision) - 1;
        var offset = 1 << (precision - 1);
        var stride = tc.BufferWidth;

        for (var y = y0; y < y1; y++)
        {
            // The destination is relative to the plane's origin, and the source is relative to the
            // resolution's origin, using BufferWidth as the row stride.
            var row = plane.Data.AsSpan((y - plane.Y0) * plane.Width + (x0 - plane.X0), x1 - x0);
            var src = (y - topRes.Y0) * stride + (x0 - topRes.X0);

            if (tc.IntCoeffs != null)
            {
                var coeffs = tc.IntCoeffs.AsSpan(src, row.Length);
                for (var i = 0; i < row.Length; i++)
                {
                    // With precision 8, a coefficient of -5 stores 123, and 300 clamps to 255.
                    row[i] = (ushort)Math.Clamp(coeffs[i] + offset, 0, max);
                }
            }
            else
            {
                var coeffs = tc.FloatCoeffs!.AsSpan(src, row.Length);
                for (var i = 0; i < row.Length; i++)
                {
                    var v = coeffs[i] + offset;
                    if (v < 0f)
                    {
                        v = 0f;
                    }
                    else if (v > max)
                    {
                        v = max;
                    }

                    // Adding 0.5 after clamping rounds to the nearest value; -0.4 + 128 gives
                    // 127.6, which stores 128.
                    row[i] = (ushort)(v + 0.5f);
                }
            }
        }
    }
}
