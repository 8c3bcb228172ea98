/*
 * Reads the packets of one tile in the order of each progression volume and records where each
 * code-block's compressed segments lie. ReadAll runs the volumes through RunVolume. The
 * layer-first orders call AllPrecincts for each precinct. The position-first orders step over
 * reference-grid positions (GetSteps, Next) and call PositionPackets. Each path ends in
 * ReadPacket, which decodes the header with the shared tag-tree arrays, queues the declared
 * segments in _pending, and then consumes the body through AddChunk. _dataPos, _headerPos, _steps
 * and each precinct's LayersDone carry state across calls, and a false return from Fail stops
 * every loop above it.
 */
using System.Numerics;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// JPEG 2000 (T.800) packet syntax: precinct and code-block inclusion (§B.10.2), zero-bit-plane
/// tag trees (§B.10.5), number-of-coding-passes codeword (§B.10.6), Lblock and codeword segment
/// lengths (§B.10.7); packed packet headers (PPM/PPT) and the LRCP/RLCP/RPCL/PCRL/CPRL
/// progression orders (§B.12).
/// Compressed packet bodies are not copied: those of retained resolutions are recorded as
/// chunks giving their offset and length in the tile data.
/// </summary>
internal sealed class JpxPacketReader
{
    /// <summary>
    /// Cap on position steps across all volumes of this reader: 2^27, about 134 million; CountStep
    /// throws past it.
    /// </summary>
    private const long MaxPositionSteps = 1L << 27;

    private readonly JpxTileComp[] _comps;
    private readonly JpxSiz _siz;
    /// <summary>
    /// Tile data holding the packet bodies, and also the packet headers when they are not packed.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Packed packet headers, read only when _packed is set; the bodies still come from _data.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _headers;
    private readonly bool _packed;
    private readonly int _layers;
    /// <summary>
    /// Tile bounds on the reference grid: the position walks start at _tx0/_ty0 and stop before
    /// _tx1/_ty1.
    /// </summary>
    private readonly int _tx0, _ty0, _tx1, _ty1;
    // Tag-tree state: each node's decoded value (int.MaxValue while unknown) and the lower
    // bound reached so far
    private readonly int[] _tagValue, _tagLow;
    private readonly System.Threading.CancellationToken _cancel;
    /// <summary>
    /// Offset in _data of the next unread byte; it advances over headers in unpacked mode and over
    /// bodies in both modes.
    /// </summary>
    private int _dataPos;
    /// <summary>
    /// Offset in _headers of the next packed header; unused when _packed is false.
    /// </summary>
    private int _headerPos;
    /// <summary>
    /// Counts position steps over every volume, since nothing resets it.
    /// </summary>
    private long _steps;

    /// <summary>
    /// One codeword segment declared by the current packet header, held until the header ends
    /// because its bytes only follow the header.
    /// </summary>
    private struct Pending
    {
        public JpxBand Band;
        public int Block;
        public int Segment;
        public int Passes;
        public int Length;
    }

    /// <summary>
    /// Reused for every packet and cleared at the start of ReadPacket.
    /// </summary>
    private readonly List<Pending> _pending = [];

    /// <summary>
    /// Grows by doubling; only the first ChunkCount entries are valid, and each block links its own
    /// entries through Next, with -1 ending the list.
    /// </summary>
    public JpxChunk[] Chunks = new JpxChunk[256];

    public JpxPacketReader(JpxTileComp[] comps, JpxSiz siz, ReadOnlyMemory<byte> data,
        ReadOnlyMemory<byte> packedHeaders, bool packed,
        int layers, int tx0, int ty0, int tx1, int ty1, long tagNodes,
        System.Threading.CancellationToken cancel)
    {
        _comps = comps;
        _siz = siz;
        _data = data;
        _headers = packedHeaders;
        _packed = packed;
        _layers = layers;
        _tx0 = tx0;
        _ty0 = ty0;
        _tx1 = tx1;
        _ty1 = ty1;
        // Each precinct of a band uses two trees from these arrays: the inclusion tree at its
        // TagOffset and the zero-bit-plane tree right after it. Values start unknown
        // (int.MaxValue), and lower bounds start at zero.
        _tagValue = new int[tagNodes];
        _tagLow = new int[tagNodes];
        Array.Fill(_tagValue, int.MaxValue);
        _cancel = cancel;
    }

    public int ChunkCount { get; private set; }

    /// <summary>
    /// A packet header or body ran past the available data; what was read is kept.
    /// </summary>
    public bool Damaged { get; private set; }

    /// <summary>
    /// Reads every packet of the tile in the codestream's progression order until all layers
    /// have been read. A packet that does not fit in the remaining data ends the tile: the
    /// codestream's tail-end of data is incomplete, and what was read is kept.
    /// </summary>
    /// <param name="poc">Progression-order volumes. Empty means the single default
    /// volume covering all layers, resolutions and components in the given order.</param>
    public void ReadAll(int order, List<JpxPoc> poc)
    {
        int numLevels = 0;
        // Highest resolution count over the components; for example, components with 5 and 3
        // decomposition levels give 6.
        foreach (var c in _comps) numLevels = Math.Max(numLevels, c.Cod.Levels + 1);

        if (poc.Count == 0)
        {
            RunVolume(new JpxPoc(0, 0, _layers, numLevels, _comps.Length, order));
            return;
        }
        // Volumes are read in turn until the data runs out; a packet already read in an
        // earlier volume is skipped
        foreach (var p in poc)
            if (!RunVolume(p)) return;
    }

    // Reads one progression volume; returns false if the tile data ran out, stopping all reading
    private bool RunVolume(JpxPoc v)
    {
        // Only the end bounds are clamped; a start at or past its end leaves that loop empty.
        // Layers always start at 0, and LayersDone skips those already read.
        int layerEnd = Math.Min(v.LayerEnd, _layers);
        int numLevels = 0;
        foreach (var c in _comps) numLevels = Math.Max(numLevels, c.Cod.Levels + 1);
        int rs = v.ResStart, re = Math.Min(v.ResEnd, numLevels);
        int cs = v.CompStart, ce = Math.Min(v.CompEnd, _comps.Length);

        switch (v.Order)
        {
            case 0: // LRCP
                for (int layer = 0; layer < layerEnd; layer++)
                    for (int r = rs; r < re; r++)
                        for (int c = cs; c < ce; c++)
                            if (!AllPrecincts(c, r, layer)) return false;
                break;

            case 1: // RLCP
                for (int r = rs; r < re; r++)
                    for (int layer = 0; layer < layerEnd; layer++)
                        for (int c = cs; c < ce; c++)
                            if (!AllPrecincts(c, r, layer)) return false;
                break;

            case 2: // RPCL
                for (int r = rs; r < re; r++)
                {
                    // Steps are taken only over this resolution level and the volume's components.
                    GetSteps(r, r + 1, cs, ce, out long dx, out long dy);
                    // The walk starts at the tile origin and then jumps to multiples of the step.
                    // For example, with _ty0=5 and dy=8 it visits 5, 8, 16 and so on, so the first
                    // step can be shorter.
                    for (long y = _ty0; y < _ty1; y = Next(y, dy))
                    {
                        for (long x = _tx0; x < _tx1; x = Next(x, dx))
                        {
                            // CountStep either returns true or throws, so a false return here
                            // never happens.
                            if (!CountStep()) return false;
                            // Within a position, components are visited in order (§B.12.1.2)
                            for (int c = cs; c < ce; c++)
                                if (!PositionPackets(c, r, x, y, layerEnd)) return false;
                        }
                    }
                }
                break;

            case 3: // PCRL
            {
                // One step size covers every resolution and component of the volume.
                GetSteps(rs, re, cs, ce, out long dx, out long dy);
                for (long y = _ty0; y < _ty1; y = Next(y, dy))
                for (long x = _tx0; x < _tx1; x = Next(x, dx))
                {
                    if (!CountStep()) return false;
                    for (int c = cs; c < ce; c++)
                        for (int r = rs; r < re; r++)
                            if (!PositionPackets(c, r, x, y, layerEnd)) return false;
                }
                break;
            }

            default: // CPRL
                for (int c = cs; c < ce; c++)
                {
                    // Steps are computed for this component alone.
                    GetSteps(rs, re, c, c + 1, out long dx, out long dy);
                    for (long y = _ty0; y < _ty1; y = Next(y, dy))
                        for (long x = _tx0; x < _tx1; x = Next(x, dx))
                        {
                            if (!CountStep()) return false;
                            for (int r = rs; r < re; r++)
                                if (!PositionPackets(c, r, x, y, layerEnd)) return false;
                        }
                }
                break;
        }

        return true;
    }

    // RPCL, PCRL and CPRL volumes are bounded only by the tile, and the position steps can be
    // as small as one reference-grid sample, so a large tile can have billions of positions.
    // Positions with no precinct still cost time, so their number is bounded.
    private bool CountStep()
    {
        if (++_steps > MaxPositionSteps)
            throw new ImageLimitException("JPEG 2000 progression order visits too many positions.");
        _cancel.ThrowIfCancellationRequested();
        return true;
    }

    // The next multiple of d after v
    private static long Next(long v, long d) => (v / d + 1) * d;

    /// <summary>
    /// Reads one layer of every precinct of this resolution in precinct-index order; a component
    /// with fewer levels than r has nothing to read.
    /// </summary>
    private bool AllPrecincts(int c, int r, int layer)
    {
        var comp = _comps[c];
        if (r > comp.Cod.Levels) return true;
        var res = comp.Res[r];
        for (int k = 0, n = res.PrecinctCount; k < n; k++)
            if (!ReadPacket(c, r, k, layer)) return false;
        return true;
    }

    /// <summary>
    /// Position steps for a progression volume (§B.12.1.3-5): the greatest common divisor of the
    /// reference-grid precinct widths XRsiz << (PPx + NL - r), with a two-to-the-power-40
    /// fallback when no component and resolution level of the volume contributes
    /// </summary>
    private void GetSteps(int rs, int re, int cs, int ce, out long dx, out long dy)
    {
        // Starting from zero works because Gcd(0, v) = v. For example, XR=2, PpX=3, Levels=2, r=1
        // gives 2<<4 = 32, and a second width of 16 lowers dx to 16.
        dx = 0;
        dy = 0;
        for (int c = cs; c < ce; c++)
        {
            var comp = _comps[c];
            for (int r = rs; r < re; r++)
            {
                if (r > comp.Cod.Levels) continue;
                var res = comp.Res[r];
                int shift = comp.Cod.Levels - r;
                dx = Gcd(dx, (long)_siz.XR[c] << (res.PpX + shift));
                dy = Gcd(dy, (long)_siz.YR[c] << (res.PpY + shift));
            }
        }
        // No resolution level in the volume: a single step covers the tile
        if (dx == 0) dx = 1L << 40;
        if (dy == 0) dy = 1L << 40;
    }

    /// <summary>
    /// Euclid's algorithm; with a = 0 it returns b after one pass.
    /// </summary>
    private static long Gcd(long a, long b)
    {
        while (b != 0)
        {
            long t = b;
            b = a % b;
            a = t;
        }
        return a;
    }

    /// <summary>
    /// Reads the packets belonging to one position of the current progression volume, given as
    /// the reference-grid coordinates (x, y): the precinct of the component and resolution level
    /// that starts at that position, for layers below <paramref name="layerEnd"/>
    /// (§B.12.1.2-4). Returns false if the tile data ran out.
    /// </summary>
    private bool PositionPackets(int c, int r, long x, long y, int layerEnd)
    {
        var comp = _comps[c];
        if (r > comp.Cod.Levels) return true;
        var res = comp.Res[r];
        if (res.PrecinctCount == 0) return true; // no precinct at this resolution level

        int shift = comp.Cod.Levels - r;
        long xrsiz = _siz.XR[c], yrsiz = _siz.YR[c];

        // The position must start a precinct, or be the tile origin when the first precinct
        // starts before it
        long resX = res.PpX + shift;
        long resY = res.PpY + shift;
        // For example, with xrsiz=1, PpX=2 and shift=1 the precinct width on the grid is 8, so
        // x=16 anchors. The tile origin _tx0=5 anchors only when res.X0<<1 is not a multiple of 8.
        bool xAnchor = x % (xrsiz << (int)resX) == 0 || (x == _tx0 && ((long)res.X0 << shift) % (1L << (int)resX) != 0);
        bool yAnchor = y % (yrsiz << (int)resY) == 0 || (y == _ty0 && ((long)res.Y0 << shift) % (1L << (int)resY) != 0);
        if (!xAnchor || !yAnchor) return true;

        // Maps x to resolution coordinates by rounding up x/(xrsiz<<shift), takes its precinct
        // column, and subtracts the column of res.X0. For example, x=16, xrsiz=1, shift=1, PpX=2,
        // res.X0=3 gives 8>>2 - 0 = 2.
        long rlx = (CeilDivL(x, xrsiz << shift) >> res.PpX) - (res.X0 >> res.PpX);
        long rly = (CeilDivL(y, yrsiz << shift) >> res.PpY) - (res.Y0 >> res.PpY);
        // A position outside this resolution's precinct grid holds no packet for it.
        if (rlx < 0 || rly < 0 || rlx >= res.PrecinctsWide || rly >= res.PrecinctsHigh) return true;

        // Precincts are numbered row by row.
        int k = (int)(rlx + res.PrecinctsWide * rly);
        // All layers of this precinct up to layerEnd are read here at once, in layer order.
        for (int layer = 0; layer < layerEnd; layer++)
            if (!ReadPacket(c, r, k, layer)) return false;
        return true;
    }

    private static long CeilDivL(long a, long d) => (a + d - 1) / d;

    // Number of coding passes a codeword segment holds: one per pass when every pass is
    // terminated; under selective arithmetic coding bypass the first ten passes, then two raw
    // passes and one arithmetic pass in turn; otherwise a single segment
    private static int SegmentCapacity(int startPass, int style)
    {
        if ((style & 0x04) != 0) return 1; // every pass is its own segment
        if ((style & 0x01) != 0) // selective arithmetic coding bypass
            return startPass < 10 ? 10 - startPass : (startPass - 10) % 3 == 0 ? 2 : 1;
        // With no segment limit, SegPasses never reaches the capacity, so every pass stays in the
        // block's current segment.
        return int.MaxValue;
    }

    // A packet header or body ran past the available data: what was read is kept and the
    // damage is reported afterwards
    private bool Fail()
    {
        Damaged = true;
        return false;
    }

    /// <summary>
    /// Reads one packet header (bit-stuffed, §B.10.1) and then the packet body (§B.10.8).
    /// Returns false, leaving the rest of the tile unread, if the data ran out.
    /// </summary>
    private bool ReadPacket(int c, int r, int k, int layer)
    {
        var comp = _comps[c];
        var res = comp.Res[r];
        // LayersDone[k] counts the layers already read for this precinct; a precinct reached again
        // by a later volume or position is skipped without consuming data.
        if (layer < res.LayersDone[k]) return true;
        _cancel.ThrowIfCancellationRequested();

        var data = _data.Span;
        // In unpacked mode the header itself lies in _data, so no byte left means the data ran
        // out; packed headers are checked against their own buffer below.
        if (!_packed && _dataPos >= data.Length) return Fail();

        // The start-of-packet marker segment SOP (FF91, six bytes) may precede a packet in the
        // bit stream (§A.8.1); it is skipped
        if (data.Length - _dataPos >= 6 && data[_dataPos] == 0xFF && data[_dataPos + 1] == 0x91)
            _dataPos += 6;

        // Packet header (§B.10.1): inclusion and the missing-MSB / pass / length information is
        // read bit by bit with byte stuffing; the tag trees advance as they are decoded
        var hdr = _packed ? _headers.Span : data;
        int hp0 = _packed ? _headerPos : _dataPos;
        if (_packed && hp0 >= hdr.Length) return Fail();
        var br = new JpxBitReader(hdr, hp0);
        // Segments from the previous packet must not be attributed to this one.
        _pending.Clear();
        int style = comp.Cod.Style;

        // A zero bit means an empty packet: no segments are queued, the body is empty, and
        // LayersDone still advances.
        if (br.Bit() != 0) // the packet contains data (B.10.3)
        foreach (var band in res.Bands)
        {
            // The precinct's code-blocks in this band lie contiguously from pb.First, row by row
            // over a gw-wide grid, so i % gw and i / gw are the block's grid coordinates.
            var pb = band.Precincts[k];
            int gw = pb.GridWidth;
            int cap = gw * pb.GridHeight;
            // Node count of one tree over this grid, which is where the zero-bit-plane tree
            // begins.
            int tnodes = (int)JpxTileBuilder.TagNodeCount(gw, pb.GridHeight);

            for (int i = 0; i < cap; i++)
            {
                ref var blk = ref band.Blocks[pb.First + i];

                bool included;
                if (blk.Included)
                {
                    included = br.Bit() != 0; // inclusion, coded as a single bit (§B.10.4)
                }
                else
                {
                    // First inclusion: the inclusion tag tree is decoded against the layer
                    // number; the tree keeps its state from one layer to the next
                    included = TagDecode(pb.TagOffset, gw, pb.GridHeight, i % gw, i / gw, layer + 1, ref br);
                }
                // TagDecode also returns false on overrun, so overrun is checked before false is
                // taken to mean not included.
                if (br.Overrun) return Fail();
                if (!included) continue;

                if (!blk.Included)
                {
                    // The number of missing most significant bit-planes is one less than the
                    // smallest threshold the zero-bit-plane tag tree's leaf falls below; a block
                    // with more than 30 bit-planes is not supported
                    int msbs = -1;
                    // Thresholds rise one by one, and the tree keeps its lower bounds between
                    // calls. For example, a leaf value of 3 fails thresholds 1 to 3 and passes at
                    // 4, giving msbs = 3. No answer by 96 fails the packet.
                    for (int t = 1; t <= 96; t++)
                    {
                        if (TagDecode(pb.TagOffset + tnodes, gw, pb.GridHeight, i % gw, i / gw, t, ref br))
                        {
                            msbs = t - 1;
                            break;
                        }
                        if (br.Overrun) return Fail();
                    }
                    if (msbs < 0) return Fail();
                    if (band.Mb + comp.RoiShift - msbs > 30)
                        throw new ImageFormatException("JPEG 2000 dynamic range above 30 bit-planes is not supported.");

                    blk.ZeroBitPlanes = msbs;
                    blk.Included = true;
                }

                int n = ReadPassCount(ref br);
                // Lblock lives in the block, so increments persist into later packets.
                while (br.Bit() != 0) // Lblock prefix: one bit per increment (§B.10.7.1)
                {
                    if (++blk.Lblock > 28 || br.Overrun) return Fail();
                }

                // A block with BPs coded bit-planes has at most 3·BPs-2 coding passes; a packet
                // declaring more is rejected
                int maxBPs = band.Mb + comp.RoiShift - blk.ZeroBitPlanes;
                // For example, maxBPs = 8 allows 22 passes, so a block with 20 passes that is
                // declared 3 more is rejected.
                if (maxBPs <= 0 || blk.Passes + n > 3 * maxBPs - 2) return Fail();

                // Each codeword segment's length is coded in Lblock + floor(log2 passes) bits;
                // passes that span several segments give one length per segment (§B.10.7.2)
                int rem = n;
                while (rem > 0)
                {
                    // blk.Passes - blk.SegPasses is the first pass of the segment still open from
                    // earlier packets. For example, under bypass with 7 passes in segment 0 the
                    // capacity is 10; n = 5 then gives 3 passes, closing that segment, and then 2
                    // in the next one.
                    int cap2 = SegmentCapacity(blk.Passes - blk.SegPasses, style);
                    int seg = Math.Min(rem, cap2 - blk.SegPasses);
                    // For example, Lblock 3 and seg 5 give 3 + floor(log2 5) = 5 bits.
                    int len = blk.Lblock + (31 - BitOperations.LeadingZeroCount((uint)seg));
                    // A length must fit in a non-negative int read by Bits.
                    if (len > 31) return Fail();
                    int length = br.Bits(len);
                    if (br.Overrun) return Fail();

                    _pending.Add(new Pending
                    {
                        Band = band,
                        Block = pb.First + i,
                        Segment = blk.Segment,
                        Passes = seg,
                        Length = length,
                    });
                    blk.SegPasses += seg;
                    blk.Passes += seg;
                    rem -= seg;
                    // A full segment means the next pass opens a new segment index.
                    if (blk.SegPasses >= cap2)
                    {
                        blk.Segment++;
                        blk.SegPasses = 0;
                    }
                }
            }
        }

        // The header occupies whole bytes, so the body or the next header starts on a byte
        // boundary.
        br.Align();
        if (br.Overrun) return Fail();
        int pos = br.Position;
        // The packet header may be followed by the end-of-packet-header marker EPH (FF92) (§A.8.2)
        if (hdr.Length - pos >= 2 && hdr[pos] == 0xFF && hdr[pos + 1] == 0x92) pos += 2;

        // The position after the header is either the next packed header or, in unpacked mode, the
        // start of this packet's body.
        if (_packed) _headerPos = pos;
        else _dataPos = pos;

        // Packet body: codeword segments in header order. A segment whose length extends past
        // the tile data is cut to the data available, and the tile ends
        bool keepChunks = r < comp.KeptResolutions;
        bool inBounds = true;
        foreach (var pt in _pending)
        {
            // avail is clamped to zero below, so a position already at or past the end yields
            // zero-length chunks. For example, length 100 with 40 bytes left records 40 and leaves
            // _dataPos at the end.
            int avail = data.Length - _dataPos;
            int len = pt.Length;
            if (len > avail)
            {
                len = Math.Max(avail, 0);
                inBounds = false;
            }
            if (keepChunks) AddChunk(pt.Band, pt.Block, _dataPos, len, pt.Segment, pt.Passes);
            _dataPos += len;
        }

        // The layer counts as read even when truncated, so it is never read again.
        res.LayersDone[k] = layer + 1;
        // Fail runs only when a segment was cut, setting Damaged.
        return inBounds || Fail();
    }

    private void AddChunk(JpxBand band, int block, int offset, int length, int segment, int passes)
    {
        if (ChunkCount == Chunks.Length) Array.Resize(ref Chunks, Chunks.Length * 2);
        int id = ChunkCount++;
        Chunks[id] = new JpxChunk { Next = -1, Offset = offset, Length = length, Segment = segment, Passes = passes };
        ref var blk = ref band.Blocks[block];
        // A negative LastChunk marks an empty list, and appending keeps the chunks in header
        // order.
        if (blk.LastChunk >= 0) Chunks[blk.LastChunk].Next = id;
        else blk.FirstChunk = id;
        blk.LastChunk = id;
    }

    /// <summary>Number of coding passes (§B.10.6, Table B.4): 1, 2, 3–5, 6–36 or 37–164.</summary>
    private static int ReadPassCount(ref JpxBitReader br)
    {
        if (br.Bit() == 0) return 1;
        if (br.Bit() == 0) return 2;
        // For example, bits 1 1 followed by 01 give 4, and bits 1 1 11 followed by 00010 give 8;
        // the largest count is 37 + 127 = 164.
        int v = br.Bits(2);
        if (v != 3) return 3 + v;
        v = br.Bits(5);
        if (v != 31) return 6 + v;
        return 37 + br.Bits(7);
    }

    /// <summary>
    /// Decodes one leaf of a tag tree against a threshold (§B.10.2) and returns whether the
    /// leaf's value is below it. Each node keeps the lower bound reached so far, so later calls
    /// continue where earlier ones stopped.
    /// </summary>
    private bool TagDecode(int offset, int w, int h, int x, int y, int threshold, ref JpxBitReader br)
    {
        // Each level halves the grid, so an int-sized grid needs at most 32 levels, which fit in
        // 34 entries.
        Span<int> off = stackalloc int[34], wid = stackalloc int[34];
        int levels = 0, lw = w, lh = h, o = 0;
        while (true)
        {
            // Levels are laid out from the leaves up to the root. For example, a 3×2 grid puts 6
            // leaves at 0, a 2×1 level at 6 and the root at 8, making 9 nodes.
            off[levels] = o;
            wid[levels] = lw;
            o += lw * lh;
            levels++;
            if (lw == 1 && lh == 1) break;
            lw = (lw + 1) >> 1;
            lh = (lh + 1) >> 1;
        }

        int low = 0, i = 0;
        // Goes from the root down to the leaf; a node's index at a level is (x >> level, y >>
        // level) in that level's grid.
        for (int level = levels - 1; level >= 0; level--)
        {
            i = offset + off[level] + (y >> level) * wid[level] + (x >> level);
            // A child's value is never below its parent's, so the larger of the two bounds carries
            // on down.
            if (low > _tagLow[i]) _tagLow[i] = low;
            else low = _tagLow[i];

            // Each 0 bit raises the bound by one and a 1 bit fixes the value at the bound; reading
            // stops once the threshold is reached, leaving the rest for a later call.
            while (low < threshold && low < _tagValue[i])
            {
                if (br.Bit() != 0) _tagValue[i] = low;
                else low++;
                // Callers check br.Overrun themselves, since false also means not below the
                // threshold.
                if (br.Overrun) return false;
            }
            _tagLow[i] = low;
        }
        // After the loop, i is the leaf's index.
        return _tagValue[i] < threshold;
    }

    /// <summary>
    /// Decoded value of a tag-tree node, or int.MaxValue while it is still unknown.
    /// </summary>
    public int Value(int node) => _tagValue[node];
}

/// <summary>
/// Holds one component's samples for a rectangle placed at X0, Y0, with Width × Height entries in
/// Data.
/// </summary>
internal sealed class JpxPlane
{
    public JpxPlane(int x0, int y0, int width, int height)
    {
        X0 = x0;
        Y0 = y0;
        Width = width;
        Height = height;
        // A malformed codestream can request a plane beyond the runtime array limit, which is
        // reported as a limit error
        long n = width > 0 && height > 0 ? (long)width * height : 0;
        if (n > Array.MaxLength)
            throw new ImageLimitException("Plane too large.");
        Data = n > 0 ? new ushort[n] : Array.Empty<ushort>();
    }

    public int X0 { get; }
    public int Y0 { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Component samples.</summary>
    public ushort[] Data { get; }
}
