/*
 * Converts subject and clip path sets into integer segments on a 1/256-pixel grid, then applies
 * union, intersection, difference or exclusive-or and returns the result as closed polygon
 * outlines. Run flattens and snaps the input into Seg records that carry a subject winding delta
 * and a clip winding delta. Resolve then alternates between FindSplits/Rebuild, which cut segments
 * where they cross or touch, and Sweep, which walks horizontal event bands and records only the
 * edges where the operation's inside/outside answer changes. Assemble chains those edges end to
 * start into figures. A thread-static Scratch holds the working arrays between calls on the same
 * thread.
 */
namespace OneImage.Drawing;

static class BooleanEngine
{
    /// <summary>
    /// Fixed-point units per pixel; snapped coordinates are input times 256, rounded.
    /// </summary>
    public const int Scale = 256;
    /// <summary>
    /// Pixel bound Snap enforces, so snapped values stay within ±2^33 units.
    /// </summary>
    const double MaxCoordinate = 33_554_432;
    const int MaxInputSegments = 1 << 22;
    const int MaxSegments = 1 << 23;
    /// <summary>
    /// Resolve throws once its round counter passes this value.
    /// </summary>
    const int MaxRounds = 64;
    const long MaxPairTests = 1L << 31;
    /// <summary>
    /// Smallest grid level (cells of 8 units), which LevelOf returns for segments no longer than 8.
    /// </summary>
    const int MinLevel = 3;

    /// <summary>
    /// Run takes this cache and nulls it for the duration of the call, so a nested call on the same
    /// thread builds its own Scratch rather than sharing arrays in use.
    /// </summary>
    [ThreadStatic] static Scratch t_scratch;

    const int MaxRows = 80;
    const int MaxGridEntries = 1 << 26;

    /// <summary>
    /// Returns Path.Empty when no figure with at least three points survives flattening and
    /// snapping, or when the sweep emits no edges.
    /// </summary>
    public static Path Run(ReadOnlySpan<Path> subject, ReadOnlySpan<Path> clip, BooleanOperation op,
        IntersectionRule subjectRule, IntersectionRule clipRule, float tolerance)
    {
        var segs = Pools<Seg>.Pool.Rent(256);
        var sc = t_scratch ?? new Scratch();
        // Cleared before any work, so an exception leaves no half-used scratch in the cache; the
        // finally block puts it back.
        t_scratch = null;
        try
        {
            int n = 0;
            foreach (var p in subject) AddPath(ref segs, ref n, p, onlyClip: false, tolerance);
            foreach (var p in clip) AddPath(ref segs, ref n, p, onlyClip: true, tolerance);
            if (n == 0) return Path.Empty;
            int count = Resolve(ref segs, ref n, op, subjectRule, clipRule, sc);
            return Assemble(sc, count);
        }
        finally
        {
            Pools<Seg>.Pool.Return(segs, clearArray: false);
            // Scratch whose arrays grew past 2^19 elements is dropped instead of cached, so one
            // large call does not keep that memory alive on the thread.
            if (!sc.IsLarge) t_scratch = sc;
        }
    }

    /// <summary>
    /// Per-thread working arrays reused across calls. Need only guarantees length and may discard
    /// contents; Grow keeps the first used elements.
    /// </summary>
    sealed class Scratch
    {
        /// <summary>
        /// True when any of Ecx, StartKey or Edges exceeds 2^19 entries.
        /// </summary>
        public bool IsLarge => Ecx.Length > 1 << 19 || StartKey.Length > 1 << 19 || Edges.Length > 1 << 19;

        public byte[] Level = [];
        public byte[] Elv = [];
        public int[] Ecx = [], Ecy = [], Eid = [], Head = [], Next = [];
        public int[] Seen = [];
        public int[] ByStart = [], ByEnd = [], ByHor = [], Mark = [], Active = [], Order = [], Link = [];
        public long[] StartKey = [], EndKey = [], HorKey = [];
        public double[] Slope = [];
        public BEdge[] Edges = [];
        public bool[] SeenEdge = [];

        /// <summary>
        /// Reallocates without copying, so callers must not rely on old contents. It grows to at
        /// least n, at least 16 and at least double the current length.
        /// </summary>
        public static void Need<T>(ref T[] array, int n)
        {
            if (array.Length < n) array = new T[Math.Max(n, Math.Max(16, array.Length * 2))];
        }

        /// <summary>
        /// Doubles (minimum 16) and copies the first used elements; used must not exceed the old
        /// length.
        /// </summary>
        public static void Grow<T>(ref T[] array, int used)
        {
            var next = new T[Math.Max(16, array.Length * 2)];
            Array.Copy(array, next, used);
            array = next;
        }
    }

    /// <summary>
    /// Pooled variant for Seg buffers: rents the doubled array, copies the used prefix and returns
    /// the old array to the pool, so the caller's reference must be the only one still used.
    /// </summary>
    static void Grow<T>(ref T[] array, int used)
    {
        var next = Pools<T>.Pool.Rent(Math.Max(16, array.Length * 2));
        Array.Copy(array, next, used);
        Pools<T>.Pool.Return(array, clearArray: false);
        array = next;
    }

    /// <summary>
    /// A segment always stored with (Y0, X0) before (Y1, X1) in y-then-x order.
    /// </summary>
    internal struct Seg
    {
        public long X0, Y0, X1, Y1;
        /// <summary>
        /// Winding contributions for the subject and clip operands: +1 or -1 by original direction,
        /// 0 for the other operand, summed when duplicates merge.
        /// </summary>
        public int Ds, Dc;
        /// <summary>
        /// Marks segments created or cut by a rounded crossing; pairs where both segments are clean
        /// are skipped by FindSplits and by the sweep's conflict checks.
        /// </summary>
        public bool Dirty;
    }

    /// <summary>
    /// A point at which segment index Seg must be cut.
    /// </summary>
    struct Split
    {
        public int Seg;
        public long X, Y;
        /// <summary>
        /// True for a computed, rounded crossing point; false for an exact endpoint of one segment
        /// lying inside the other.
        /// </summary>
        public bool Proper;
    }

    struct BEdge
    {
        public long Fx, Fy, Tx, Ty;
    }

    /// <summary>
    /// Split points gathered in one FindSplits pass; Collinear records that some tested pair lay on
    /// one line.
    /// </summary>
    sealed class SplitList
    {
        public Split[] Items = new Split[64];
        public int Count;
        public bool Collinear;

        public void Add(int seg, long x, long y, bool proper)
        {
            if (Count == Items.Length) Array.Resize(ref Items, Count * 2);
            Items[Count++] = new Split { Seg = seg, X = x, Y = y, Proper = proper };
        }
    }

    /// <summary>
    /// Loops until a sweep succeeds. Each round splits at all found contacts. If any split was a
    /// rounded crossing, the sweep runs with verify on, because rounding can create new crossings.
    /// A duplicate-only failure is handled once per round by merging identical segments.
    /// </summary>
    static int Resolve(ref Seg[] segs, ref int n, BooleanOperation op,
        IntersectionRule sr, IntersectionRule cr, Scratch sc)
    {
        // dirty: some round produced rounded crossings. cont: duplicates already merged in this
        // round. dupAllowed: collinear overlaps were seen, so verification is needed.
        bool dirty = false, cont = false, dupAllowed = false;
        for (int round = 0; ; round++)
        {
            if (round > MaxRounds)
                throw new ImageOperationException("The boolean operation could not settle the geometry; the input is too degenerate.");
            var splits = new SplitList();
            FindSplits(segs, n, splits, sc);
            bool proper = false;
            for (int i = 0; i < splits.Count; i++) proper |= splits.Items[i].Proper;
            if (splits.Count > 0)
            {
                // Replaces segs with a freshly rented array. Only pieces from rounded crossings
                // stay dirty, so later rounds mostly test those.
                Rebuild(ref segs, ref n, splits);
            }
            else if (round > 0)
            {
                // Past round 0 a verified sweep failed on a conflict, so FindSplits should have
                // found something to cut; finding nothing means the arrangement cannot progress.
                throw new ImageOperationException("The boolean operation found an inconsistent arrangement.");
            }
            dirty |= proper;
            dupAllowed |= splits.Collinear;
            for (; ; )
            {
                // With verify false, Sweep never reports failure, so an input with no proper
                // crossings and no collinear overlap finishes on its first sweep.
                if (Sweep(segs, n, op, sr, cr, dirty || dupAllowed, sc, out int count, out bool dup)) return count;
                if (!dup) break;
                if (cont) throw new ImageOperationException("The boolean operation found an inconsistent arrangement.");
                // Identical segments are combined and their windings summed; segments whose
                // windings cancel to zero disappear.
                MergeDuplicates(segs, ref n);
                cont = true;
            }
            // A non-duplicate failure without any rounded crossing cannot be fixed by further
            // splitting.
            if (!dirty) throw new ImageOperationException("The boolean operation found an inconsistent arrangement.");
            cont = false;
        }
    }

    static long Snap(float v)
    {
        double d = v;
        // Written as a negated comparison so NaN also fails and throws, in addition to values
        // beyond ±33554432.
        if (!(Math.Abs(d) <= MaxCoordinate))
            throw new ImageLimitException("Boolean operations accept coordinates within ±33554432 pixels.");
        // Example: 1.3f becomes 332.8 units, rounded to 333.
        return (long)Math.Round(d * Scale);
    }

    /// <summary>
    /// Flattens curves at the given tolerance with no transform, then turns each figure into a
    /// closed ring of edges, the last point joining the first.
    /// </summary>
    static void AddPath(ref Seg[] segs, ref int n, Path path, bool onlyClip, float tolerance)
    {
        var flat = Flattener.Flatten(path, System.Numerics.Matrix3x2.Identity, tolerance, null);
        int start = 0;
        for (int f = 0; f < flat.FigureCount; f++)
        {
            int end = flat.Ends![f];
            // Figures of fewer than three points enclose no area and are skipped.
            if (end - start >= 3)
            {
                // Starts from the figure's last point so the first edge made is the closing edge
                // back to its first point.
                long ax = Snap(flat.Xy![(end - 1) * 2]), ay = Snap(flat.Xy[(end - 1) * 2 + 1]);
                for (int i = start; i < end; i++)
                {
                    long bx = Snap(flat.Xy![i * 2]), by = Snap(flat.Xy[i * 2 + 1]);
                    AddEdge(ref segs, ref n, ax, ay, bx, by, onlyClip ? 1 : 0);
                    ax = bx; ay = by;
                }
            }
            start = end;
        }
    }

    /// <summary>
    /// Normalizes direction and records the flip in the winding sign, so a downward edge and an
    /// upward edge on the same line carry opposite winding.
    /// </summary>
    static void AddEdge(ref Seg[] segs, ref int n, long x0, long y0, long x1, long y1, int operand)
    {
        // Zero-length edges, including points that snap together, add nothing.
        if (x0 == x1 && y0 == y1) return;
        int dir = 1;
        if (y1 < y0 || (y1 == y0 && x1 < x0))
        {
            (x0, x1) = (x1, x0);
            (y0, y1) = (y1, y0);
            dir = -1;
        }
        // Input limit of 2^22 segments, checked before growth.
        if (n == MaxInputSegments)
            throw new ImageLimitException($"A boolean operation accepts at most {MaxInputSegments} segments.");
        if (n == segs.Length) Grow(ref segs, n);
        segs[n++] = new Seg
        {
            X0 = x0,
            Y0 = y0,
            X1 = x1,
            Y1 = y1,
            Ds = operand == 0 ? dir : 0,
            Dc = operand == 1 ? dir : 0,
            Dirty = true
        };
    }

    /// <summary>
    /// Sorts by both endpoints so identical segments become adjacent, folds each run into one entry
    /// with summed windings and a combined Dirty flag, then compacts away entries whose windings
    /// are both zero.
    /// </summary>
    static void MergeDuplicates(Seg[] segs, ref int n)
    {
        Array.Sort(segs, 0, n, Comparer<Seg>.Create(static (a, b) =>
        {
            int c = a.Y0.CompareTo(b.Y0);
            if (c != 0) return c;
            c = a.X0.CompareTo(b.X0);
            if (c != 0) return c;
            c = a.Y1.CompareTo(b.Y1);
            return c != 0 ? c : a.X1.CompareTo(b.X1);
        }));
        int m = 0;
        for (int i = 0; i < n; i++)
        {
            if (m > 0 && segs[m - 1].X0 == segs[i].X0 && segs[m - 1].Y0 == segs[i].Y0 &&
                segs[m - 1].X1 == segs[i].X1 && segs[m - 1].Y1 == segs[i].Y1)
            {
                segs[m - 1].Ds += segs[i].Ds;
                segs[m - 1].Dc += segs[i].Dc;
                segs[m - 1].Dirty |= segs[i].Dirty;
            }
            else
            {
                segs[m++] = segs[i];
            }
        }
        int keep = 0;
        // The range creates a separate array copy, so writing into segs while iterating it is
        // harmless.
        foreach (var s in segs[..m])
            if (s.Ds != 0 || s.Dc != 0) segs[keep++] = s;
        n = keep;
    }

    /// <summary>
    /// Cuts each segment at its split points, ordered along the segment, and copies unsplit
    /// segments through with Dirty cleared. Pieces are dirty only when their source had a proper
    /// (rounded) split.
    /// </summary>
    static void Rebuild(ref Seg[] segs, ref int n, SplitList splits)
    {
        var sorted = splits.Items.AsSpan(0, splits.Count);
        sorted.Sort(static (a, b) => a.Seg.CompareTo(b.Seg));
        // Rented with room for every split to add one piece; Push grows further if needed.
        var arr = Pools<Seg>.Pool.Rent(Math.Max(16, n + splits.Count + 16));
        int m = 0, si = 0;
        var keys = new System.Int128[16];
        var local = new Split[16];
        for (int i = 0; i < n; i++)
        {
            // Splits are sorted by segment index, so si advances in step with i and each segment's
            // splits form one run.
            if (si >= sorted.Length || sorted[si].Seg != i) { Push(ref arr, ref m, segs[i], false); continue; }
            int first = si;
            bool dirty = false;
            while (si < sorted.Length && sorted[si].Seg == i) { dirty |= sorted[si].Proper; si++; }
            var s = segs[i];
            int count = si - first;
            // The reusable key and point buffers are enlarged only when a segment has more splits
            // than they hold.
            if (keys.Length < count) { keys = new System.Int128[count * 2]; local = new Split[count * 2]; }
            long dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
            for (int k = 0; k < count; k++)
            {
                local[k] = sorted[first + k];
                // Projection onto the segment's direction, computed in Int128 to avoid overflow;
                // sorting by it orders points from start to end. Example: for (0,0)-(10,10), (4,4)
                // gets key 80 and (7,7) gets 140.
                keys[k] = (System.Int128)(sorted[first + k].X - s.X0) * dx
                        + (System.Int128)(sorted[first + k].Y - s.Y0) * dy;
            }
            // Sorts the keys and reorders the matching split points with them.
            Array.Sort(keys, local, 0, count);
            long px = s.X0, py = s.Y0;
            for (int k = 0; k <= count; k++)
            {
                long qx = k < count ? local[k].X : s.X1;
                long qy = k < count ? local[k].Y : s.Y1;
                // Repeated split points, or one equal to the previous cut, would give zero-length
                // pieces.
                if (qx == px && qy == py) continue;
                int dsPart = s.Ds, dcPart = s.Dc;
                long ax = px, ay = py, bx = qx, by = qy;
                // A rounded point can make a piece run upward or leftward; it is renormalized and
                // its windings negated, keeping the Seg ordering rule.
                if (by < ay || (by == ay && bx < ax))
                {
                    (ax, bx) = (bx, ax);
                    (ay, by) = (by, ay);
                    dsPart = -dsPart;
                    dcPart = -dcPart;
                }
                Push(ref arr, ref m, new Seg
                {
                    X0 = ax,
                    Y0 = ay,
                    X1 = bx,
                    Y1 = by,
                    Ds = dsPart,
                    Dc = dcPart
                }, dirty);
                px = qx;
                py = qy;
            }
        }
        Pools<Seg>.Pool.Return(segs, false);
        segs = arr;
        n = m;
    }

    /// <summary>
    /// Enforces the 2^23 total-segment limit and sets Dirty on the copy being stored.
    /// </summary>
    static void Push(ref Seg[] arr, ref int m, Seg s, bool isDirty)
    {
        if (m == MaxSegments)
            throw new ImageLimitException($"A boolean operation produced more than {MaxSegments} segments.");
        if (m == arr.Length) Grow(ref arr, m);
        s.Dirty = isDirty;
        arr[m++] = s;
    }

    /// <summary>
    /// Smallest power-of-two exponent whose cell size is at least the segment's extent, with a
    /// floor of 3. Example: size 100 gives 7 (128 units), and size 129 gives 8.
    /// </summary>
    static int LevelOf(long size) => size <= 8 ? MinLevel : 64 - System.Numerics.BitOperations.LeadingZeroCount((ulong)(size - 1));

    /// <summary>
    /// Mixes cell column, row and level into a 32-bit bucket hash; callers mask it to a
    /// power-of-two table size.
    /// </summary>
    static uint CellHash(long cx, long cy, int l)
    {
        ulong h = ((ulong)cx * 0x9E3779B97F4A7C15UL) ^ ((ulong)cy * 0xC2B2AE3D27D4EB4FUL) ^ ((ulong)l * 0x165667B19E3779F9UL);
        return (uint)(((h ^ (h >> 29)) * 0xBF58476D1CE4E5B9UL) >> 32);
    }

    /// <summary>
    /// Fills, for each grid row the segment crosses at level l, the inclusive range of columns it
    /// may touch, and returns the row count. The 80-entry buffers bound how many rows one call can
    /// report.
    /// </summary>
    static int Rows(in Seg s, int l, Span<long> rowY, Span<long> rowC0, Span<long> rowC1)
    {
        long ry0 = s.Y0 >> l, ry1 = s.Y1 >> l;
        long dx = s.X1 - s.X0, dy = s.Y1 - s.Y0;
        int rows = 0;
        long dCol0 = Math.Min(s.X0, s.X1) >> l, dCol1 = Math.Max(s.X0, s.X1) >> l;
        // Small segments within a 2×2 cell block just use their bounding columns for every row.
        if (ry1 - ry0 <= 1 && dCol1 - dCol0 <= 1)
        {
            for (long r = ry0; r <= ry1; r++) { rowY[rows] = r; rowC0[rows] = dCol0; rowC1[rows] = dCol1; rows++; }
            return rows;
        }
        for (long r = ry0; r <= ry1; r++)
        {
            double lo, hi;
            if (dy == 0) { lo = Math.Min(s.X0, s.X1); hi = Math.Max(s.X0, s.X1); }
            else
            {
                // Clips the segment to this row's y band and takes the x range there, so long
                // diagonal segments register in few cells per row.
                long yLo = Math.Max(s.Y0, r << l), yHi = Math.Min(s.Y1, (r + 1) << l);
                double xa = s.X0 + (double)(yLo - s.Y0) * dx / dy;
                double xb = s.X0 + (double)(yHi - s.Y0) * dx / dy;
                lo = Math.Min(xa, xb);
                hi = Math.Max(xa, xb);
            }
            rowY[rows] = r;
            // Widens by one unit on each side before shifting, so floating-point error in xa/xb
            // cannot drop a cell the segment really touches.
            rowC0[rows] = (long)Math.Floor(lo) - 1 >> l;
            rowC1[rows] = (long)Math.Ceiling(hi) + 1 >> l;
            rows++;
        }
        return rows;
    }

    /// <summary>
    /// Broad phase on a multi-level hashed grid. Each segment is stored at one level, then looks up
    /// every level at or above its own, so a pair at different levels is found by the finer
    /// segment. Each candidate pair passes a bounding-box check before TestPair adds split points.
    /// </summary>
    static void FindSplits(Seg[] segs, int n, SplitList splits, Scratch sc)
    {
        Scratch.Need(ref sc.Level, n);
        var level = sc.Level;
        Span<int> hist = stackalloc int[48];
        for (int i = 0; i < n; i++)
        {
            ref var s = ref segs[i];
            // Y extent needs no Abs because Y1 >= Y0 by the Seg ordering rule.
            level[i] = (byte)LevelOf(Math.Max(Math.Abs(s.X1 - s.X0), s.Y1 - s.Y0));
            hist[level[i]]++;
        }
        int top = MinLevel;
        int acc = 0;
        // Finds the median level (at least MinLevel) from the histogram of segment sizes.
        for (int l = 0; l <= 44; l++)
        {
            acc += hist[l];
            if (acc * 2 >= n) { top = Math.Max(l, MinLevel); break; }
        }
        hist.Clear();
        // Segments more than two levels above the median are stored coarser than their size. Their
        // level comes from size/64, so such a segment spans at most about 65 rows of its own cells
        // instead of one huge cell shared by many.
        int cl = top + 2;
        for (int i = 0; i < n; i++)
        {
            ref var s = ref segs[i];
            if (level[i] > cl)
            {
                var size = Math.Max(Math.Abs(s.X1 - s.X0), s.Y1 - s.Y0);
                level[i] = (byte)Math.Max(cl, LevelOf((size >> 6) + 1));
            }
            hist[level[i]]++;
        }
        Span<int> hier = stackalloc int[48];
        int nh = 0;
        // Ascending list of levels that actually hold segments, so queries skip empty levels.
        for (int l = 0; l <= 44; l++) if (hist[l] > 0) hier[nh++] = l;
        Span<long> rowY = stackalloc long[MaxRows];
        Span<long> rowC0 = stackalloc long[MaxRows];
        Span<long> rowC1 = stackalloc long[MaxRows];
        Scratch.Need(ref sc.Ecx, Math.Max(64, n * 2));
        Scratch.Need(ref sc.Ecy, sc.Ecx.Length);
        Scratch.Need(ref sc.Eid, sc.Ecx.Length);
        Scratch.Need(ref sc.Elv, sc.Ecx.Length);
        int entries = 0;
        // Registers one index entry per covered cell; the index is limited to 2^26 entries.
        for (int i = 0; i < n; i++)
        {
            int l = level[i];
            int rows = Rows(in segs[i], l, rowY, rowC0, rowC1);
            for (int r = 0; r < rows; r++)
                for (long c = rowC0[r]; c <= rowC1[r]; c++)
                {
                    if (entries == sc.Ecx.Length)
                    {
                        if (entries >= MaxGridEntries)
                            throw new ImageLimitException("The boolean operation needs too large a spatial index.");
                        Scratch.Grow(ref sc.Ecx, entries);
                        Scratch.Grow(ref sc.Ecy, entries);
                        Scratch.Grow(ref sc.Eid, entries);
                        Scratch.Grow(ref sc.Elv, entries);
                    }
                    sc.Ecx[entries] = (int)c;
                    sc.Ecy[entries] = (int)rowY[r];
                    sc.Eid[entries] = i;
                    sc.Elv[entries] = (byte)l;
                    entries++;
                }
        }
        var ecx = sc.Ecx;
        var ecy = sc.Ecy;
        var eid = sc.Eid;
        var elv = sc.Elv;
        // Bucket table of at least twice the entry count, rounded to a power of two, so buckets
        // can be chosen by masking.
        int cap = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(16, entries * 2));
        Scratch.Need(ref sc.Head, cap);
        Scratch.Need(ref sc.Next, entries);
        var head = sc.Head;
        var next = sc.Next;
        // Head holds each bucket's first entry, or -1 for empty; Next chains later entries.
        Array.Fill(head, -1, 0, cap);
        for (int e = 0; e < entries; e++)
        {
            uint b = CellHash(ecx[e], ecy[e], elv[e]) & (uint)(cap - 1);
            next[e] = head[b];
            head[b] = e;
        }
        Scratch.Need(ref sc.Seen, n);
        var seen = sc.Seen;
        Array.Clear(seen, 0, n);
        long pairs = 0;
        for (int i = 0; i < n; i++)
        {
            ref var seg = ref segs[i];
            long lx = Math.Min(seg.X0, seg.X1), hx = Math.Max(seg.X0, seg.X1);
            for (int k = 0; k < nh; k++)
            {
                int l = hier[k];
                // Only levels at or above the segment's own are searched, which covers every pair
                // once across levels.
                if (l < level[i]) continue;
                int rows = Rows(in seg, l, rowY, rowC0, rowC1);
                for (int r = 0; r < rows; r++)
                    for (long c = rowC0[r]; c <= rowC1[r]; c++)
                    {
                        uint b = CellHash(c, rowY[r], l) & (uint)(cap - 1);
                        for (int e = head[b]; e >= 0; e = next[e])
                        {
                            if (ecx[e] != c || ecy[e] != (int)rowY[r] || elv[e] != l) continue;
                            int j = eid[e];
                            // At equal levels, only the lower index tests the pair. seen holds i +
                            // 1 as a per-segment stamp, so a j met in several cells is tested once
                            // without clearing the array between segments.
                            if (j == i || (l == level[i] && j < i) || seen[j] == i + 1) continue;
                            seen[j] = i + 1;
                            // Two clean segments were already split against each other in an
                            // earlier round.
                            if (!seg.Dirty && !segs[j].Dirty) continue;
                            ref var o = ref segs[j];
                            long olx = Math.Min(o.X0, o.X1), ohx = Math.Max(o.X0, o.X1);
                            // Bounding-box rejection, then a cap of 2^31 exact pair tests.
                            if (ohx < lx || olx > hx || o.Y1 < seg.Y0 || o.Y0 > seg.Y1) continue;
                            if (++pairs > MaxPairTests)
                                throw new ImageLimitException("The boolean operation needs too many segment comparisons.");
                            TestPair(i, ref seg, j, ref o, splits);
                        }
                    }
            }
        }
    }

    /// <summary>
    /// Exact contact test on integer orientations. A proper crossing yields one rounded point added
    /// to both segments. Otherwise each endpoint that lies inside the other segment is added as an
    /// exact, non-proper split.
    /// </summary>
    static void TestPair(int i, ref Seg a, int j, ref Seg b, SplitList splits)
    {
        long adx = a.X1 - a.X0, ady = a.Y1 - a.Y0;
        long bdx = b.X1 - b.X0, bdy = b.Y1 - b.Y0;
        int da0 = Cross(adx, ady, b.X0 - a.X0, b.Y0 - a.Y0);
        int da1 = Cross(adx, ady, b.X1 - a.X0, b.Y1 - a.Y0);
        // Both endpoints of b strictly on one side of a's line: no contact.
        if (da0 == da1 && da0 != 0) return;
        // Both of b's endpoints lie on a's line, which marks the pair collinear.
        if (da0 == 0 && da1 == 0) splits.Collinear = true;
        int db0 = Cross(bdx, bdy, a.X0 - b.X0, a.Y0 - b.Y0);
        int db1 = Cross(bdx, bdy, a.X1 - b.X0, a.Y1 - b.Y0);
        // Every endpoint is strictly off the other line and each pair has opposite signs, so the
        // segments cross at interior points of both.
        if (da0 != 0 && da1 != 0 && db0 != 0 && db1 != 0 && da0 != da1 && db0 != db1)
        {
            System.Int128 den = CrossValue(adx, ady, bdx, bdy);
            // Parameter along a; the ratio uses Int128 cross products converted to double.
            double t = (double)CrossValue(b.X0 - a.X0, b.Y0 - a.Y0, bdx, bdy) / (double)den;
            long x = (long)Math.Round(a.X0 + t * adx), y = (long)Math.Round(a.Y0 + t * ady);
            // Clamps the rounded point into the overlap of both bounding boxes, keeping it within
            // each segment's extent.
            x = Math.Clamp(x, Math.Max(Math.Min(a.X0, a.X1), Math.Min(b.X0, b.X1)), Math.Min(Math.Max(a.X0, a.X1), Math.Max(b.X0, b.X1)));
            y = Math.Clamp(y, Math.Max(a.Y0, b.Y0), Math.Min(a.Y1, b.Y1));
            // No split is added where the rounded point equals an endpoint of that segment; that
            // piece would have zero length.
            if (x != a.X0 || y != a.Y0) if (x != a.X1 || y != a.Y1) splits.Add(i, x, y, true);
            if (x != b.X0 || y != b.Y0) if (x != b.X1 || y != b.Y1) splits.Add(j, x, y, true);
            return;
        }
        // Collinear touches are exact grid points, so these splits are non-proper and do not set
        // dirty.
        if (da0 == 0 && Inside(in a, b.X0, b.Y0)) splits.Add(i, b.X0, b.Y0, false);
        if (da1 == 0 && Inside(in a, b.X1, b.Y1)) splits.Add(i, b.X1, b.Y1, false);
        if (db0 == 0 && Inside(in b, a.X0, a.Y0)) splits.Add(j, a.X0, a.Y0, false);
        if (db1 == 0 && Inside(in b, a.X1, a.Y1)) splits.Add(j, a.X1, a.Y1, false);
    }

    /// <summary>
    /// Strict interior test by bounding box, excluding both endpoints; it is only exact for points
    /// already known to lie on the segment's line.
    /// </summary>
    static bool Inside(in Seg s, long x, long y)
    {
        if ((x == s.X0 && y == s.Y0) || (x == s.X1 && y == s.Y1)) return false;
        return x >= Math.Min(s.X0, s.X1) && x <= Math.Max(s.X0, s.X1) && y >= s.Y0 && y <= s.Y1;
    }

    /// <summary>
    /// Sign of the 2D cross product u × v: -1, 0 or 1.
    /// </summary>
    static int Cross(long ux, long uy, long vx, long vy)
    {
        // Below 2^30 each product stays under 2^60, so the long expression cannot overflow; larger
        // inputs take the Int128 path.
        if (Math.Max(Math.Max(Math.Abs(ux), Math.Abs(uy)), Math.Max(Math.Abs(vx), Math.Abs(vy))) < 1L << 30)
            return Math.Sign(ux * vy - uy * vx);
        return System.Int128.Sign((System.Int128)ux * vy - (System.Int128)uy * vx);
    }

    static System.Int128 CrossValue(long ux, long uy, long vx, long vy)
        => (System.Int128)ux * vy - (System.Int128)uy * vx;

    /// <summary>
    /// Sign of the dot product, always computed in Int128.
    /// </summary>
    static int Dot(long ux, long uy, long vx, long vy)
        => System.Int128.Sign((System.Int128)ux * vx + (System.Int128)uy * vy);

    /// <summary>
    /// Compares x of two non-horizontal segments' lines at height y2/2; y2 is a doubled y, so
    /// half-unit heights between events stay integral. Example: a from (0,0) to (4,8) has slope
    /// 0.5; at y2 = 8 (y = 4), xa = 0 + 8 × 0.5 = 4, that is x = 2.
    /// </summary>
    static int CompareAt(in Seg a, double slopeA, in Seg b, double slopeB, long y2)
    {
        double xa = 2.0 * a.X0 + (y2 - 2.0 * a.Y0) * slopeA;
        double xb = 2.0 * b.X0 + (y2 - 2.0 * b.Y0) * slopeB;
        double diff = xa - xb;
        // Floating comparison is used only when the gap clearly exceeds rounding error.
        if (Math.Abs(diff) > 1e-3 + 1e-12 * (Math.Abs(xa) + Math.Abs(xb))) return diff < 0 ? -1 : 1;
        // Exact fallback: 2x times the segment's dy, in Int128; cross-multiplying by the other dy
        // (positive for non-horizontal segments) compares the two x values without division.
        System.Int128 ea = 2L * a.X0 * (System.Int128)(a.Y1 - a.Y0) + (System.Int128)(y2 - 2L * a.Y0) * (a.X1 - a.X0);
        System.Int128 eb = 2L * b.X0 * (System.Int128)(b.Y1 - b.Y0) + (System.Int128)(y2 - 2L * b.Y0) * (b.X1 - b.X0);
        return (ea * (b.Y1 - b.Y0)).CompareTo(eb * (a.Y1 - a.Y0));
    }

    /// <summary>
    /// Identical segments are always reported, and flag duplicate so Resolve can merge them. Other
    /// contacts count only when at least one segment is dirty.
    /// </summary>
    static bool Bad(in Seg a, in Seg b, ref bool duplicate)
    {
        if (a.X0 == b.X0 && a.Y0 == b.Y0 && a.X1 == b.X1 && a.Y1 == b.Y1)
        {
            duplicate = true; return true;
        }
        return (a.Dirty || b.Dirty) && Conflict(in a, in b);
    }

    /// <summary>
    /// True when two segments touch anywhere other than a shared endpoint: a proper crossing, or an
    /// endpoint lying inside the other segment, which also covers collinear overlap.
    /// </summary>
    static bool Conflict(in Seg a, in Seg b)
    {
        long alx = Math.Min(a.X0, a.X1), ahx = Math.Max(a.X0, a.X1);
        long blx = Math.Min(b.X0, b.X1), bhx = Math.Max(b.X0, b.X1);
        if (bhx < alx || blx > ahx || b.Y1 < a.Y0 || b.Y0 > a.Y1) return false;
        long adx = a.X1 - a.X0, ady = a.Y1 - a.Y0;
        long bdx = b.X1 - b.X0, bdy = b.Y1 - b.Y0;
        int da0 = Cross(adx, ady, b.X0 - a.X0, b.Y0 - a.Y0);
        int da1 = Cross(adx, ady, b.X1 - a.X0, b.Y1 - a.Y0);
        // Rejects when either segment lies strictly on one side of the other's line.
        if (da0 == da1 && da0 != 0) return false;
        int db0 = Cross(bdx, bdy, a.X0 - b.X0, a.Y0 - b.Y0);
        int db1 = Cross(bdx, bdy, a.X1 - b.X0, a.Y1 - b.Y0);
        if (db0 == db1 && db0 != 0) return false;
        // All orientations nonzero after the one-side rejections means the segments cross
        // properly.
        if (da0 != 0 && da1 != 0 && db0 != 0 && db1 != 0) return true;
        if ((da0 == 0 && Inside(in a, b.X0, b.Y0)) || (da1 == 0 && Inside(in a, b.X1, b.Y1)) ||
            (db0 == 0 && Inside(in b, a.X0, a.Y0)) || (db1 == 0 && Inside(in b, a.X1, a.Y1))) return true;
        return false;
    }

    /// <summary>
    /// Non-zero rule: any winding counts as inside. Any other rule is treated as even-odd.
    /// </summary>
    static bool Inside(int w, IntersectionRule rule) => rule switch
    {
        IntersectionRule.NonZero => w != 0,
        _ => (w & 1) != 0
    };

    /// <summary>
    /// Maps subject and clip insideness to the result; the default arm is exclusive-or.
    /// </summary>
    static bool Result(BooleanOperation op, bool s, bool c) => op switch
    {
        BooleanOperation.Union => s || c,
        BooleanOperation.Intersection => s && c,
        BooleanOperation.Difference => s && !c,
        _ => s != c
    };

    /// <summary>
    /// Scan-line pass over sorted start, end and horizontal events. It keeps non-horizontal
    /// segments ordered by x in Active and emits each segment where the operation's result differs
    /// on its two sides. With verify on, it checks newly adjacent segments and returns false on the
    /// first conflict or duplicate, leaving count at 0.
    /// </summary>
    static bool Sweep(Seg[] segs, int n, BooleanOperation op, IntersectionRule sr, IntersectionRule cr,
        bool verify, Scratch sc, out int count, out bool duplicate)
    {
        duplicate = false;
        count = 0;
        int p = 0, q;
        int hor = 0;
        // Horizontal segments get no slope and are handled separately from the active list.
        for (int i = 0; i < n; i++)
        {
            if (segs[i].Y0 == segs[i].Y1) hor++; else p++;
        }
        Scratch.Need(ref sc.ByStart, p);
        Scratch.Need(ref sc.ByEnd, p);
        Scratch.Need(ref sc.ByHor, hor);
        Scratch.Need(ref sc.StartKey, p);
        Scratch.Need(ref sc.EndKey, p);
        Scratch.Need(ref sc.HorKey, hor);
        var byStart = sc.ByStart;
        var byEnd = sc.ByEnd;
        var byHor = sc.ByHor;
        var startKey = sc.StartKey;
        var endKey = sc.EndKey;
        var horKey = sc.HorKey;
        q = 0;
        int skip = 0;
        for (int i = 0; i < n; i++)
        {
            ref var s = ref segs[i];
            if (s.Y0 == s.Y1) { byHor[skip] = i; horKey[skip++] = s.Y0; }
            else { byStart[q] = byEnd[q] = i; startKey[q] = s.Y0; endKey[q++] = s.Y1; }
        }
        Array.Sort(startKey, byStart, 0, p);
        Array.Sort(endKey, byEnd, 0, p);
        // Under verification, horizontals are sorted fully by y, X0 and X1, so identical ones
        // become adjacent and are reported as duplicates.
        if (verify && hor > 1)
        {
            Array.Sort(byHor, 0, hor, Comparer<int>.Create((x, y) =>
            {
                int c = segs[x].Y0.CompareTo(segs[y].Y0);
                if (c != 0) return c;
                c = segs[x].X0.CompareTo(segs[y].X0);
                return c != 0 ? c : segs[x].X1.CompareTo(segs[y].X1);
            }));
            for (int i = 0; i < hor; i++)
            {
                horKey[i] = segs[byHor[i]].Y0;
                // HorKey is refilled from the sorted order because this branch sorted byHor alone.
                if (i > 0 && segs[byHor[i]].X0 == segs[byHor[i - 1]].X0 && segs[byHor[i]].X1 == segs[byHor[i - 1]].X1 &&
                    horKey[i] == horKey[i - 1])
                {
                    duplicate = true;
                    return false;
                }
            }
        }
        else if (hor > 1)
        {
            Array.Sort(horKey, byHor, 0, hor);
        }
        // Slope is dx/dy, used by CompareAt; entries for horizontal segments are left unset.
        Scratch.Need(ref sc.Slope, n);
        var slope = sc.Slope;
        for (int i = 0; i < n; i++)
            if (segs[i].Y1 != segs[i].Y0)
                slope[i] = (double)(segs[i].X1 - segs[i].X0) / (segs[i].Y1 - segs[i].Y0);
        Scratch.Need(ref sc.Edges, Math.Max(16, n / 4));
        int emit = 0;
        Scratch.Need(ref sc.Active, Math.Max(16, 8));
        int m = 0;
        Scratch.Need(ref sc.Mark, n);
        var mark = sc.Mark;
        Array.Clear(mark, 0, n);
        int epoch = 0;
        int a = 0, bq = 0;
        int hs = 0;
        long prev = 0;
        // Each pass handles one event height y1 in this order: horizontals, then segments ending
        // there, then segments starting there.
        while (a < p || bq < p || hs < hor)
        {
            long y1 = long.MaxValue;
            if (a < p) y1 = Math.Min(y1, startKey[a]);
            if (bq < p) y1 = Math.Min(y1, endKey[bq]);
            if (hs < hor) y1 = Math.Min(y1, horKey[hs]);
            var act = sc.Active;
            // A horizontal's windings come from active segments left of its midpoint. Segments
            // ending at y1 are still active here, and segments starting at y1 are not yet.
            while (hs < hor && horKey[hs] == y1)
            {
                ref var h = ref segs[byHor[hs]];
                int wl = 0, wc = 0, k = 0;
                // Doubled midpoint x and doubled y, so the cross test against each active segment
                // uses integers without halves.
                long cx = h.X0 + h.X1, y2 = 2 * y1;
                for (; k < m; k++)
                {
                    var extent = segs[act[k]];
                    // Stops at the first segment with the midpoint on or to its non-negative side;
                    // earlier segments contribute their windings.
                    if (Cross(2 * (extent.X1 - extent.X0), 2 * (extent.Y1 - extent.Y0),
                        cx - 2 * extent.X0, y2 - 2 * extent.Y0) >= 0) break;
                    wl += extent.Ds;
                    wc += extent.Dc;
                }
                if (verify && ((k > 0 && Bad(in h, in segs[act[k - 1]], ref duplicate)) ||
                    (k < m && Bad(in h, in segs[act[k]], ref duplicate))))
                    return false;
                // Compares the result with the horizontal's own winding present and removed, which
                // are the values on its two sides. It is emitted only when they differ, oriented
                // by which side is inside.
                bool inBefore = Result(op, Inside(wl, sr), Inside(wc, cr));
                bool inAfter = Result(op, Inside(wl - h.Ds, sr), Inside(wc - h.Dc, cr));
                if (inBefore != inAfter)
                    Emit(sc, ref emit, h.X0, h.Y0, h.X1, h.Y1, reverse: !inBefore);
                hs++;
            }
            while (bq < p && endKey[bq] == y1)
            {
                int e = byEnd[bq];
                // Doubled height halfway between the previous event and y1, where the active order
                // was last valid, so the ending segment can be found by binary search.
                long xt = prev + y1;
                int lo = 0, i = m - 1, at = -1;
                while (lo <= i)
                {
                    int mid = (lo + i) >> 1;
                    int cmp = act[mid] == e ? 0 : CompareAt(in segs[e], slope[e], in segs[act[mid]], slope[act[mid]], xt);
                    if (cmp == 0) { at = mid; break; }
                    if (cmp < 0) i = mid - 1; else lo = mid + 1;
                }
                // Binary search can land on another segment with an equal x there; the linear
                // search then finds the exact entry.
                if (at < 0 || act[at] != e)
                    at = Array.IndexOf(act, e, 0, m);
                Array.Copy(act, at + 1, act, at, m - at - 1);
                m--;
                // Removal makes two segments adjacent, and they are checked against each other.
                if (verify && at > 0 && at < m && Bad(in segs[act[at - 1]], in segs[act[at]], ref duplicate))
                    return false;
                bq++;
            }
            {
                // Groups every segment starting at y1 so they are inserted together before
                // windings are counted.
                int q2 = a;
                while (q2 < p && startKey[q2] == y1) q2++;
                if (q2 > a)
                {
                    long yc = long.MaxValue;
                    if (q2 < p) yc = Math.Min(yc, startKey[q2]);
                    if (bq < p) yc = Math.Min(yc, endKey[bq]);
                    if (hs < hor) yc = Math.Min(yc, horKey[hs]);
                    // Doubled height halfway to the next event, where the new segments' x order is
                    // strict unless they coincide.
                    long y2 = y1 + yc;
                    // Epoch stamps mark this batch's new segments in mark without clearing the
                    // array.
                    ++epoch;
                    for (int k = a; k < q2; k++)
                    {
                        int e = byStart[k];
                        mark[e] = epoch;
                        // Upper-bound search: a new segment goes after any active segment it
                        // compares equal to.
                        int lo = 0, i = m;
                        while (lo < i)
                        {
                            int mid = (lo + i) >> 1;
                            int cmp = CompareAt(in segs[e], slope[e], in segs[act[mid]], slope[act[mid]], y2);
                            if (cmp < 0) i = mid; else lo = mid + 1;
                        }
                        // Growing Active replaces the array, so the local reference is refreshed.
                        if (m == act.Length) { Scratch.Grow(ref sc.Active, m); act = sc.Active; }
                        Array.Copy(act, lo, act, lo + 1, m - lo);
                        act[lo] = e;
                        m++;
                        if (verify && ((lo > 0 && Bad(in segs[e], in segs[act[lo - 1]], ref duplicate)) ||
                            (lo + 1 < m && Bad(in segs[e], in segs[act[lo + 1]], ref duplicate))))
                            return false;
                    }
                    // A full left-to-right pass gives each new segment the winding just left of
                    // it. Adding its deltas gives the winding just right of it.
                    int wl = 0, wc = 0;
                    for (int k = 0; k < m; k++)
                    {
                        int e = act[k];
                        ref var s = ref segs[e];
                        // Only new segments can be emitted; older ones were decided when they
                        // started.
                        if (mark[e] == epoch)
                        {
                            bool inBefore = Result(op, Inside(wl, sr), Inside(wc, cr));
                            bool inAfter = Result(op, Inside(wl + s.Ds, sr), Inside(wc + s.Dc, cr));
                            if (inBefore != inAfter)
                                Emit(sc, ref emit, s.X0, s.Y0, s.X1, s.Y1, reverse: !inAfter);
                        }
                        wl += s.Ds;
                        wc += s.Dc;
                    }
                    a = q2;
                }
                prev = y1;
            }
        }
        count = emit;
        return true;
    }

    /// <summary>
    /// Stores a result edge, swapped when reverse is set so its start and end follow the inside
    /// side.
    /// </summary>
    static void Emit(Scratch sc, ref int count, long x0, long y0, long x1, long y1, bool reverse)
    {
        if (count == sc.Edges.Length) Scratch.Grow(ref sc.Edges, count);
        sc.Edges[count++] = reverse
            ? new BEdge { Fx = x1, Fy = y1, Tx = x0, Ty = y0 }
            : new BEdge { Fx = x0, Fy = y0, Tx = x1, Ty = y1 };
    }

    /// <summary>
    /// Links each emitted edge to one edge starting where it ends, then follows those links from
    /// every unvisited edge to form figures. Coordinates are divided back by Scale.
    /// </summary>
    static Path Assemble(Scratch sc, int m)
    {
        if (m == 0) return Path.Empty;
        var edges = sc.Edges;
        Scratch.Need(ref sc.Order, m);
        Scratch.Need(ref sc.Link, m);
        var order = sc.Order;
        var link = sc.Link;
        // Hash table keyed by edge start point, sized like the one in FindSplits and sharing the
        // Head array.
        int cap = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)Math.Max(16, m * 2));
        Scratch.Need(ref sc.Head, cap);
        var head = sc.Head;
        Array.Fill(head, -1, 0, cap);
        for (int i = 0; i < m; i++)
        {
            uint b = CellHash(edges[i].Fx, edges[i].Fy, 0) & (uint)(cap - 1);
            link[i] = head[b];
            head[b] = i;
        }
        // Where several edges leave the same point, Sharper picks one relative to the incoming
        // direction.
        for (int i = 0; i < m; i++)
        {
            long tx = edges[i].Tx, ty = edges[i].Ty;
            int best = -1;
            long dx = tx - edges[i].Fx, dy = ty - edges[i].Fy;
            for (int e = head[CellHash(tx, ty, 0) & cap - 1]; e >= 0; e = link[e])
            {
                if (edges[e].Fx != tx || edges[e].Fy != ty) continue;
                if (best < 0 || Sharper(dx, dy, edges[e], edges[best])) best = e;
            }
            order[i] = best;
        }
        // Verb bytes and x/y float pairs for the Path constructor.
        var bytes = new List<byte>(m + 8);
        var floats = new List<float>(2 * m + 8);
        Scratch.Need(ref sc.SeenEdge, m);
        var seen = sc.SeenEdge;
        Array.Clear(seen, 0, m);
        var pts = new List<(long X, long Y)>();
        var kept = new List<(long X, long Y)>();
        for (int start = 0; start < m; start++)
        {
            if (seen[start]) continue;
            pts.Clear();
            int e = start;
            // Follows successors until an edge repeats or none exists, collecting each edge's
            // start point once.
            while (e >= 0 && !seen[e])
            {
                seen[e] = true;
                pts.Add((edges[e].Fx, edges[e].Fy));
                e = order[e];
            }
            // Drops points lying straight between their neighbours before the figure is written.
            Simplify(pts, kept);
            // Fewer than three points cannot form an area, so the figure is skipped.
            if (pts.Count < 3) continue;
            bytes.Add((byte)PathVerb.MoveTo);
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) bytes.Add((byte)PathVerb.LineTo);
                floats.Add((float)(pts[i].X / (double)Scale));
                floats.Add((float)(pts[i].Y / (double)Scale));
            }
            bytes.Add((byte)PathVerb.Close);
        }
        return bytes.Count == 0 ? Path.Empty : new Path(bytes.ToArray(), floats.ToArray(), false);
    }

    /// <summary>
    /// True when edge a beats edge b as the successor after direction (dx, dy). Higher rank wins,
    /// and equal ranks are broken by the sign of a × b.
    /// </summary>
    static bool Sharper(long dx, long dy, in BEdge a, in BEdge b)
    {
        long adx = a.Tx - a.Fx, ady = a.Ty - a.Fy;
        long bdx = b.Tx - b.Fx, bdy = b.Ty - b.Fy;
        int rank = Rank(dx, dy, adx, ady);
        int k = Rank(dx, dy, bdx, bdy);
        if (rank != k) return rank > k;
        return Cross(adx, ady, bdx, bdy) > 0;
    }

    /// <summary>
    /// Ranks the outgoing direction w: 0 for a positive cross with d, 2 for a negative one, 1 for
    /// straight ahead and 3 for a reversal.
    /// </summary>
    static int Rank(long dx, long dy, long wx, long wy)
    {
        int a = -Cross(dx, dy, wx, wy);
        if (a > 0) return 2;
        if (a < 0) return 0;
        return Dot(dx, dy, wx, wy) >= 0 ? 1 : 3;
    }

    /// <summary>
    /// Removes a vertex when the incoming and outgoing directions are collinear and point the same
    /// way. Vertices at spikes or zero-length steps are kept, because their dot product is not
    /// positive.
    /// </summary>
    static void Simplify(List<(long X, long Y)> pts, List<(long X, long Y)> keep)
    {
        int n = pts.Count;
        if (n < 3) return;
        keep.Clear();
        for (int i = 0; i < n; i++)
        {
            var prev = pts[(i + n - 1) % n];
            var cur = pts[i];
            var next = pts[(i + 1) % n];
            if (Cross(cur.X - prev.X, cur.Y - prev.Y, next.X - cur.X, next.Y - cur.Y) != 0 ||
                Dot(cur.X - prev.X, cur.Y - prev.Y, next.X - cur.X, next.Y - cur.Y) <= 0)
                keep.Add(cur);
        }
        // Pts is rewritten only when some vertex was dropped; keep is scratch reused across
        // figures.
        if (keep.Count != pts.Count)
        {
            pts.Clear();
            pts.AddRange(keep);
        }
    }
}
