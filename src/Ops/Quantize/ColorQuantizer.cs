/*
 * Builds an indexed palette of 2 to 256 entries from RGBA pixels fed through AddRows and then one
 * BuildPalette call. Each pixel becomes a canonical key. Distinct keys are collected in a ColorSet
 * while they fit the budget. Every non-zero key is also counted into six histogram planes indexed
 * by alpha, red, green and blue. If the keys fit, they become the palette as they are. Otherwise
 * the planes are turned into prefix sums, split greedily into boxes by squared error, and the box
 * means are refined by two weighted k-means passes. BuildPalette hands the planes back to a shared
 * spare, so all AddRows calls must come before it.
 */
using System.Buffers.Binary;
using System.Threading;

namespace OneImage.Ops.Quantize;

/// <summary>
/// Wu's greedy variance-minimising colour quantiser over a histogram with 5 bits per
/// channel.
///
/// While the image has no more distinct colours than the budget, the colours are kept
/// exactly in a <see cref="ColorSet"/> and become the palette as they are. Repeats of the
/// previous pixel's key skip the set lookup. Past the budget, the histogram is split into
/// boxes and their means form the palette.
/// </summary>
internal sealed class ColorQuantizer
{
    private readonly int _maxColors;
    private readonly QuantizeAlpha _alpha;
    private readonly int _alphaThreshold;

    /// <summary>
    /// _set keeps distinct keys in first-seen order. _exact turns false for good when a new key
    /// arrives while the set is at its cap. After that the set stops growing, but the histogram
    /// keeps counting.
    /// </summary>
    private readonly ColorSet _set = new();
    private bool _exact = true;

    private const int D = 33; // 32 + 1 guard per axis
    private int _aDim; // 2, or 9 once a partly transparent colour arrives with full alpha
    /// <summary>
    /// Per cell, the planes hold the pixel count, the four channel sums and the sum of squared
    /// channel values. A cell's index is ((alpha*D + r)*D + g)*D + b, and coordinate 0 on every
    /// axis stays zero as the guard for the prefix sums.
    /// </summary>
    private long[] _w, _r, _g, _b, _a, _sq;

    // Streaming exactness: only the first (maxColors - reserved) distinct values are
    // remembered; the set lookup is skipped for repeats of the last key.
    private readonly bool _reserveTransparent;
    /// <summary>
    /// Counts pixels whose key is 0. Those pixels never enter the histogram.
    /// </summary>
    private long _transparentCount;
    private uint _lastKey;
    private bool _haveLast;

    public ColorQuantizer(int maxColors, QuantizeAlpha alpha = QuantizeAlpha.Binary, int alphaThreshold = 128,
        bool reserveTransparent = false)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxColors, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxColors, 256);
        _maxColors = maxColors;
        _alpha = alpha;
        // Clamping keeps the Binary test a >= threshold true for alpha 255 and false for alpha 0,
        // whatever threshold was passed.
        _alphaThreshold = Math.Clamp(alphaThreshold, 1, 255);
        // Transparency promotion is meaningful only for binary-alpha output (full-alpha
        // inputs already carry per-colour alpha values).
        _reserveTransparent = reserveTransparent && alpha == QuantizeAlpha.Binary;
        _aDim = 2;
        // Every quantiser starts with two alpha planes, so a spare parked by another instance
        // always has this size. Exchange takes the spare atomically, so two instances never share
        // planes.
        int cells = _aDim * D * D * D;
        // The histogram planes are recycled across consecutive quantise calls through a
        // single static spare.
        long[][] planes = Interlocked.Exchange(ref s_spare, null)
            ?? new[] { new long[cells], new long[cells], new long[cells], new long[cells], new long[cells], new long[cells] };
        (_w, _r, _g, _b, _a, _sq) = (planes[0], planes[1], planes[2], planes[3], planes[4], planes[5]);
    }

    private static long[][]? s_spare;

    /// <summary>Hands the histogram planes back for reuse by the next quantiser.</summary>
    private void ReleaseHistogram()
    {
        // Makes a second release a no-op.
        if (_w is null) return;
        var planes = new[] { _w, _r, _g, _b, _a, _sq };
        (_w, _r, _g, _b, _a, _sq) = (null!, null!, null!, null!, null!, null!);

        if ((_aDim) != 2) return; // grown planes are not kept
        // Planes are cleared so the next instance starts from zero counts. CompareExchange parks
        // them only if the slot is empty; otherwise they are left to the garbage collector.
        foreach (var plane in planes) Array.Clear(plane);
        Interlocked.CompareExchange(ref s_spare, planes, null);
    }

    // Canonical key: binary alpha snaps to opaque or to the zero key; full alpha only
    // maps fully transparent pixels to the zero key.
    internal static uint Key(uint px, QuantizeAlpha alpha, int threshold)
    {
        // Pixels are read little-endian from R,G,B,A bytes, so alpha is the top byte and red the
        // low byte.
        uint a = px >> 24;
        // With threshold 128, 0x80102030 becomes 0xFF102030 and 0x7F102030 becomes 0.
        if (alpha == QuantizeAlpha.Binary) return a >= (uint)threshold ? px | 0xFF000000u : 0u;
        // Partly transparent colours stay as they are. All fully transparent pixels share key 0
        // whatever their RGB.
        return a == 0u ? 0u : px;
    }

    public void AddRows(ReadOnlySpan<byte> rgba)
    {
        // Trailing bytes that do not make up a whole pixel are ignored.
        int n = rgba.Length >> 2;
        bool full = _alpha == QuantizeAlpha.Full;
        for (int p = 0; p < n; p++)
        {
            uint key = Key(BinaryPrimitives.ReadUInt32LittleEndian(rgba.Slice(p << 2, 4)), _alpha, _alphaThreshold);

            // Skip the set probe when the key repeats the previous pixel's.
            if (_exact && (!_haveLast || key != _lastKey))
            {
                // Find returns -1 for a new key. The cap check runs before Add, and caps are at
                // most 256, so Add's 512-key limit is never reached.
                if (_set.Find(key) < 0)
                {
                    // Cap at the full budget minus the reserved transparent slot only when
                    // promoting transparency -- an opaque-only image keeps its full palette.
                    if (_set.Count >= _maxColors - (_reserveTransparent ? 1 : 0)) _exact = false;
                    else _set.Add(key);
                }
                // The last key only advances while exact; once exactness is lost, the probe is
                // skipped anyway.
                _lastKey = key;
                _haveLast = true;
            }

            // Zero keys are only counted, so the box split sees colours only.
            if (key == 0u)
            {
                _transparentCount++;
                continue;
            }

            uint r = key & 0xFF, g = (key >> 8) & 0xFF, b = (key >> 16) & 0xFF, a = key >> 24;
            // The planes grow before the index is computed, so this pixel already lands in the
            // nine-plane layout.
            if (full && _aDim == 2 && a != 255) GrowAlphaPlanes();

            // With two planes, r=200, g=16, b=0 give ((1*33 + 26)*33 + 3)*33 + 1. With nine
            // planes, alpha 100 selects plane (100>>5)+1 = 4, and alpha 255 selects plane 8.
            int idx = (((_aDim == 2 ? 1 : (int)(a >> 5) + 1) * D + (int)(r >> 3) + 1) * D + (int)(g >> 3) + 1) * D
                      + (int)(b >> 3) + 1;
            _w[idx]++;
            _r[idx] += (int)r;
            _g[idx] += (int)g;
            _b[idx] += (int)b;
            _a[idx] += (int)a;
            // The squared sum lets a box's squared error be derived from the sums alone, without
            // revisiting pixels.
            _sq[idx] += (long)r * r + (long)g * g + (long)b * b + (long)a * a;
        }
    }

    /// <summary>A partly transparent colour arrived with full alpha: promote the 2 alpha
    /// planes to 9; the old opaque plane becomes the top alpha plane.</summary>
    private void GrowAlphaPlanes()
    {
        const int cell = D * D * D;
        _w = Grow(_w, cell);
        _r = Grow(_r, cell);
        _g = Grow(_g, cell);
        _b = Grow(_b, cell);
        _a = Grow(_a, cell);
        _sq = Grow(_sq, cell);
        _aDim = 9;
    }

    private static long[] Grow(long[] old, int cell)
    {
        var grown = new long[9 * cell]; // the other planes stay zero
        // The two-plane layout keeps opaque counts at offset cell, which is plane 1. Alpha 255
        // maps to (255>>5)+1 = 8, so that block moves to offset 8*cell, and plane 0 stays the zero
        // guard.
        Array.Copy(old, cell, grown, 8 * cell, cell); // the opaque plane
        return grown;
    }

    public QuantizedPalette BuildPalette()
    {
        try
        {
            if (_exact)
            {
                // No reduction needed: one entry per distinct colour.
                int n = _set.Count;
                // A slot is appended only when no pixel was transparent. Otherwise exact mode
                // already added key 0 to the set.
                bool addT = _reserveTransparent && _transparentCount == 0;
                var entries = new byte[(n + (addT ? 1 : 0)) * 4];
                int transparentIndex = -1;
                for (int i = 0; i < n; i++)
                {
                    uint k = _set[i];
                    BinaryPrimitives.WriteUInt32LittleEndian(entries.AsSpan(i * 4, 4), k);
                    // Key 0 is the set's transparent entry, and its palette index is its insertion
                    // index.
                    if (k == 0) transparentIndex = i;
                }
                if (addT) { transparentIndex = n; n++; } // reserved all-zero entry, pad-initialised
                // The exact set is handed over for encoding.
                return new QuantizedPalette(entries, n, transparentIndex, _alpha, _alphaThreshold, _set);
            }

            // One slot is held back when any pixel was transparent or reservation was asked. For
            // example, maxColors 256 with transparent pixels gives 255 box colours plus the zero
            // entry.
            bool transparentNeeded = _transparentCount > 0 || _reserveTransparent;
            int target = _maxColors - (transparentNeeded ? 1 : 0);
            return BuildWu(target, transparentNeeded);
        }
        finally
        {
            ReleaseHistogram();
        }
    }

    private QuantizedPalette BuildWu(int target, bool addTransparent)
    {
        bool full = _alpha == QuantizeAlpha.Full;

        // Compact the occupied cells (one per quantised colour) for refinement and seeding.
        Cell[] cells = Pools<Cell>.Pool.Rent(4096);
        // The cells are compacted before CumulateMoments overwrites the planes with prefix sums;
        // only here are the raw per-cell sums still present. The loops start at 1 to skip the
        // guard coordinates.
        int n = 0;
        try
        {
            for (int a = 1; a < _aDim; a++)
                for (int r = 1; r < D; r++)
                    for (int g = 1; g < D; g++)
                    {
                        int j = ((a * D + r) * D + g) * D;
                        for (int b = 1; b < D; b++)
                        {
                            long wv = _w[j + b];
                            if (wv == 0) continue;
                            // Colour coordinates take 5 bits each, with alpha above them. In
                            // binary mode alpha is 0. In full mode it is plane minus 1, or 7 for
                            // opaque two-plane data, which matches plane 8 after growth. For
                            // example, r=26, g=3, b=1 pack as ((0<<5|25)<<5|2)<<5|0.
                            int lut = ((((full ? (_aDim == 2 ? 7 : a - 1) : 0) << 5) | (r - 1)) << 5 | (g - 1)) << 5 | (b - 1);
                            // When the buffer is full, a buffer twice as long is rented, the
                            // filled part is copied, and the old buffer is returned.
                            if (n == cells.Length)
                            {
                                var bigger = Pools<Cell>.Pool.Rent(cells.Length * 2);
                                Array.Copy(cells, bigger, n);
                                Pools<Cell>.Pool.Return(cells);
                                cells = bigger;
                            }
                            // Cell means are rounded to nearest. For example, a red sum of 500
                            // over weight 3 gives (500+1)/3 = 167.
                            cells[n++] = new Cell(lut, wv, (int)((_r[j + b] + (wv >> 1)) / wv),
                                (int)((_g[j + b] + (wv >> 1)) / wv), (int)((_b[j + b] + (wv >> 1)) / wv),
                                (int)((_a[j + b] + (wv >> 1)) / wv));
                        }
                    }

            var entries = new List<(int R, int G, int B, int A)>();
            if (n > 0)
            {
                // Splitting needs the prefix sums. Refinement needs only the compacted cells.
                CumulateMoments();
                SplitBoxes(target, entries);
                Refine(cells.AsSpan(0, n), entries);
            }

            int e = entries.Count;
            int transparentIndex = -1;
            var bytes = new byte[(e + (addTransparent ? 1 : 0)) * 4];
            for (int i = 0; i < e; i++)
            {
                bytes[i * 4] = (byte)entries[i].R;
                bytes[i * 4 + 1] = (byte)entries[i].G;
                bytes[i * 4 + 2] = (byte)entries[i].B;
                bytes[i * 4 + 3] = (byte)entries[i].A;
            }
            // The entry's bytes are already zero from array creation.
            if (addTransparent) { transparentIndex = e; e++; } // reserved all-zero entry at the end

            // Seed the palette's lookup from every occupied cell.
            var palette = new QuantizedPalette(bytes, e, transparentIndex, _alpha, _alphaThreshold, null);
            for (int i = 0; i < n; i++)
            {
                var c = cells[i];
                palette.SeedCell(c.LutIndex, c.R, c.G, c.B, c.A);
            }
            return palette;
        }
        finally
        {
            Pools<Cell>.Pool.Return(cells);
        }
    }

    // The planes store raw sums (the weight plane counts, the Sq plane the squared sum);
    // a box's squared error is Sq - (R^2+G^2+B^2+A^2)/W over the box's sums.
    private void CumulateMoments()
    {
        // Prefix sums along b, g, r, then alpha, for each plane.
        foreach (var plane in new[] { _w, _r, _g, _b, _a, _sq })
        {
            // After the four passes along blue, green, red and alpha, each cell holds the sum over
            // every cell whose coordinates are all no greater than its own. This lets Sum read any
            // box from 16 corners. Each pass starts at 1 along its axis, so the coordinate-0
            // guards stay zero.
            for (int a = 0; a < _aDim; a++)
                for (int r = 0; r < D; r++)
                    for (int g = 0; g < D; g++)
                    {
                        int j = ((a * D + r) * D + g) * D;
                        for (int b = 1; b < D; b++) plane[j + b] += plane[j + b - 1];
                    }
            for (int a = 0; a < _aDim; a++)
                for (int r = 0; r < D; r++)
                    for (int g = 1; g < D; g++)
                    {
                        int j = ((a * D + r) * D + g) * D;
                        for (int b = 0; b < D; b++) plane[j + b] += plane[j - D + b];
                    }
            for (int a = 0; a < _aDim; a++)
                for (int r = 1; r < D; r++)
                {
                    int j = (a * D + r) * D * D;
                    for (int gb = 0; gb < D * D; gb++) plane[j + gb] += plane[j - D * D + gb];
                }
            for (int a = 1; a < _aDim; a++)
            {
                const int sliceDim = D * D * D;
                int j = a * sliceDim;
                for (int i = 0; i < sliceDim; i++) plane[j + i] += plane[j - sliceDim + i];
            }
        }
    }

    /// <summary>
    /// Holds the lookup index, the pixel count and the rounded mean channels of one occupied
    /// histogram cell.
    /// </summary>
    private readonly record struct Cell(int LutIndex, long W, int R, int G, int B, int A);

    private struct Stats
    {
        public long W, R, G, B, A, Sq;
    }

    private sealed class Box
    {
        /// <summary>
        /// Bounds are in (alpha, red, green, blue) axis order. A box covers coordinates greater
        /// than Lo and at most Hi.
        /// </summary>
        public readonly int[] Lo = new int[4], Hi = new int[4];
        /// <summary>
        /// Holds the box's total squared error. Zero marks a box that will not be picked for
        /// splitting.
        /// </summary>
        public double Variance;
    }

    private Stats Sum(int[] lo, int[] hi)
    {
        Stats s = default;
        // Each of the 16 masks picks Lo or Hi on every axis. Corners with an even number of Lo
        // picks are added and those with an odd number subtracted, leaving the sums over Lo < x <=
        // Hi. Axis 0 indexes the alpha planes, matching the plane layout.
        for (int mask = 0; mask < 16; mask++)
        {
            int a = (mask & 1) != 0 ? lo[0] : hi[0];
            int r = (mask & 2) != 0 ? lo[1] : hi[1];
            int g = (mask & 4) != 0 ? lo[2] : hi[2];
            int b = (mask & 8) != 0 ? lo[3] : hi[3];
            int idx = ((a * D + r) * D + g) * D + b;
            int axes = (mask & 1) + ((mask >> 1) & 1) + ((mask >> 2) & 1) + ((mask >> 3) & 1);
            if ((axes & 1) == 0) { s.W += _w[idx]; s.R += _r[idx]; s.G += _g[idx]; s.B += _b[idx]; s.A += _a[idx]; s.Sq += _sq[idx]; }
            else { s.W -= _w[idx]; s.R -= _r[idx]; s.G -= _g[idx]; s.B -= _b[idx]; s.A -= _a[idx]; s.Sq -= _sq[idx]; }
        }
        return s;
    }

    /// <summary>
    /// This equals W times the squared length of the mean colour, so Sq minus it is the sum of
    /// squared deviations from the mean. Callers ensure W is not zero.
    /// </summary>
    private static double Norm(in Stats s) =>
        ((double)s.R * s.R + (double)s.G * s.G + (double)s.B * s.B + (double)s.A * s.A) / s.W;

    private double VarianceOf(Box box)
    {
        var s = Sum(box.Lo, box.Hi);
        return s.W == 0 ? 0 : s.Sq - Norm(s);
    }

    private void SplitBoxes(int target, List<(int, int, int, int)> entries)
    {
        var boxes = new List<Box>();
        // In two-plane mode the alpha range (0,1] admits no cut, so only the colour axes split.
        var root = new Box { Hi = { [0] = _aDim - 1, [1] = D - 1, [2] = D - 1, [3] = D - 1 } };
        root.Variance = VarianceOf(root);
        boxes.Add(root);

        var hi2 = new int[4];
        // The loop stops at target boxes, or earlier when no box has positive variance.
        while (boxes.Count < target)
        {
            int pick = -1;
            double best = 0;
            for (int i = 0; i < boxes.Count; i++)
                if (boxes[i].Variance > best)
                {
                    best = boxes[i].Variance;
                    pick = i;
                }
            if (pick < 0) break;

            var box = boxes[pick];
            var whole = Sum(box.Lo, box.Hi);
            int axis = -1, cut = 0;
            double bestScore = -1;
            for (int d = 0; d < 4; d++)
                for (int p = box.Lo[d] + 1; p < box.Hi[d]; p++)
                {
                    Array.Copy(box.Hi, hi2, 4);
                    hi2[d] = p;
                    var half = Sum(box.Lo, hi2);
                    // Cuts that leave either side without pixels are skipped. This also keeps both
                    // Norm calls away from a zero weight.
                    if (half.W == 0 || half.W == whole.W) continue;
                    // The second half is the whole box minus the first, found by subtraction
                    // instead of another 16-corner Sum.
                    var other = new Stats { W = whole.W - half.W, R = whole.R - half.R, G = whole.G - half.G, B = whole.B - half.B, A = whole.A - half.A, Sq = whole.Sq - half.Sq };
                    double score = Norm(half) + Norm(other); // maximise E[x^2] ⇒ minimise within-variance
                    if (score > bestScore)
                    {
                        bestScore = score;
                        axis = d;
                        cut = p;
                    }
                }

            // No cut leaves pixels on both sides, for example when all the weight sits in one
            // cell. Zeroing the variance keeps the box from being picked again.
            if (axis < 0)
            {
                box.Variance = 0;
                continue;
            }

            var second = new Box();
            Array.Copy(box.Lo, second.Lo, 4);
            Array.Copy(box.Hi, second.Hi, 4);
            // The old box keeps (Lo, cut] on that axis, and the new box takes (cut, Hi].
            second.Lo[axis] = cut;
            box.Hi[axis] = cut;
            box.Variance = VarianceOf(box);
            second.Variance = VarianceOf(second);
            boxes.Add(second);
        }

        foreach (var box in boxes)
        {
            var s = Sum(box.Lo, box.Hi);
            if (s.W == 0) continue;
            // Adding half the weight rounds each mean to the nearest integer.
            long half = s.W >> 1;
            entries.Add(((int)((s.R + half) / s.W), (int)((s.G + half) / s.W), (int)((s.B + half) / s.W), (int)((s.A + half) / s.W)));
        }
    }

    // Weighted k-means passes over the occupied cells: each cell is assigned to its
    // nearest entry, using the encoder's own nearest search, and each entry is recentred
    // on the weighted mean of its cells.
    private static void Refine(ReadOnlySpan<Cell> cells, List<(int R, int G, int B, int A)> entries)
    {
        int n = entries.Count;
        // Centres are held in tables of padded length np for the nearest search. Only the first n
        // slots are written here.
        int np = Kernels.QuantizeKernels.PaddedLength(n);
        var cr = QuantizedPalette.PaddedTable(np);
        var cg = QuantizedPalette.PaddedTable(np);
        var cb = QuantizedPalette.PaddedTable(np);
        var ca = QuantizedPalette.PaddedTable(np);
        for (int i = 0; i < n; i++)
            (cr[i], cg[i], cb[i], ca[i]) = entries[i];
        var sumR = new long[n];
        var sumG = new long[n];
        var sumB = new long[n];
        var sumA = new long[n];
        var wg = new long[n];

        const int iterations = 2;
        for (int it = 0; it < iterations; it++)
        {
            Array.Clear(sumR);
            Array.Clear(sumG);
            Array.Clear(sumB);
            Array.Clear(sumA);
            Array.Clear(wg);
            foreach (var c in cells)
            {
                // Each cell votes for its nearest centre with its whole pixel count, at its mean
                // colour.
                int k = QuantizedPalette.Nearest(cr, cg, cb, ca, n, -1, c.R, c.G, c.B, c.A);
                sumR[k] += c.W * c.R;
                sumG[k] += c.W * c.G;
                sumB[k] += c.W * c.B;
                sumA[k] += c.W * c.A;
                wg[k] += c.W;
            }
            for (int k = 0; k < n; k++)
                if (wg[k] > 0)
                {
                    long h = wg[k] >> 1;
                    entries[k] = ((int)((sumR[k] + h) / wg[k]), (int)((sumG[k] + h) / wg[k]), (int)((sumB[k] + h) / wg[k]),
                        (int)((sumA[k] + h) / wg[k]));
                    // Updating the tables makes the second pass assign against the new centres.
                    cr[k] = entries[k].R;
                    cg[k] = entries[k].G;
                    cb[k] = entries[k].B;
                    ca[k] = entries[k].A;
                }
        }
    }
}

// Insertion-ordered set of up to 512 colour keys in a 1024-slot open-addressed table.
internal sealed class ColorSet
{
    private const int Capacity = 1024;

    /// <summary>
    /// A slot stores a key and its 1-based insertion index, and index 0 means empty, so a stored
    /// key of 0 is still found. At most 512 keys in 1024 slots leaves empty slots, so every probe
    /// ends.
    /// </summary>
    private readonly uint[] _keys = new uint[Capacity];
    private readonly short[] _slots = new short[Capacity];
    private readonly uint[] _ordered = new uint[512];

    public int Count { get; private set; }

    public uint this[int index] => _ordered[index];

    public int Find(uint key)
    {
        // The top 10 bits of key * 0x9E3779B9 pick a slot from 0 to 1023. Collisions probe
        // linearly with wrap-around.
        var i = (int)((key * 0x9E3779B9u) >> 22);
        while (true)
        {
            var s = _slots[i];
            if (s == 0) return -1;
            // Returns the 0-based insertion index, which is also the key's position in _ordered.
            if (_keys[i] == key) return s - 1;
            i = (i + 1) & (Capacity - 1);
        }
    }

    // Precondition: caller ensured Count < capacity.
    public int Add(uint key)
    {
        var i = (int)((key * 0x9E3779B9u) >> 22);
        while (true)
        {
            var s = _slots[i];
            if (s == 0)
            {
                // This caps keys at the length of _ordered, not at the slot count.
                if (Count >= _ordered.Length) throw new InvalidOperationException("Color set is full.");
                _keys[i] = key;
                _ordered[Count] = key;
                _slots[i] = (short)(++Count);
                return Count - 1;
            }
            // A duplicate key returns its existing index without being added again.
            if (_keys[i] == key) return s - 1;
            i = (i + 1) & (Capacity - 1);
        }
    }
}
