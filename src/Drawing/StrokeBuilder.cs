/*
 * Turns a path into the filled outline of its stroke. Build flattens the path and may first run a
 * count-only pass that decides whether a cull window applies. Each figure then has its coincident
 * points removed and is painted as a dot, cut into culled pieces, outlined, or split by the
 * DashSplitter, which calls back through Dash. Contour either sweeps tight figures as separate
 * rectangles, join wedges and caps, or writes the left border with joins followed by the reversed
 * border. Every point passes through To, Cubic, Close and Add, and the _overlaps and _sweep flags
 * left behind decide whether Build returns, resolves or marks the outline.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace OneImage.Drawing;

/// <summary>
/// Builds the filled outline around every flattened segment of a stroked path: the two
/// borders, corner joins (miter, round, square, bevel; a miter beyond the limit falls back to
/// bevel) and end caps (butt, round, square). Where the outline overlaps itself it is resolved
/// with the nonzero rule or marked for union coverage. Curves are flattened first; round joins
/// and caps are cubic approximations of circular arcs.
/// </summary>
internal sealed class StrokeBuilder : IDashSink
{
    /// <summary>
    /// Kappa4 times tan(s/4) gives the length of a cubic's control arm, relative to the radius, for
    /// an arc of s radians; for a quarter turn that is about 0.5523.
    /// </summary>
    private const double Kappa4 = 4.0 / 3;
    /// <summary>
    /// Add checks these limits on every verb, in the count pass too, so an oversized outline throws
    /// before anything is stored.
    /// </summary>
    private const int MaxVerbs = 1 << 23;
    private const int MaxCoords = 1 << 25;
    private const double Eps = 1e-9;
    /// <summary>
    /// A direction dot product below -0.99 is a turn of more than about 172 degrees. Join then sets
    /// _overlaps, because the two borders fold over each other.
    /// </summary>
    private const double HairpinDot = -0.99;
    /// <summary>
    /// Default verb budget. Outlines above it are never resolved, and they are the only ones that
    /// can be culled.
    /// </summary>
    private const int MaxMergeVerbs = 4096;
    /// <summary>
    /// NeedsSweep returns false for figures with more segments than this, so such figures are
    /// always outlined.
    /// </summary>
    private const int MaxSweepSegments = 65536;
    private const double SweepTurn = 1.9; // total turning (rad) a window must reach before sweeping
    private const double SmoothCos = 0.5403; // cos of 1 rad: sharper corners are not counted as bending
    private const byte VerbMove = 0;
    private const byte VerbLine = 1;
    private const byte VerbCubic = 3;
    private const byte VerbClose = 4;
    private readonly double _r;
    private readonly StrokeJoin _join;
    private readonly StrokeCap _cap;
    /// <summary>
    /// Kept squared so the miter test can compare 2 / (1 + cos) directly, without a square root.
    /// </summary>
    private readonly double _miterLimitSq;

    /// <summary>
    /// Allowed sagitta of a round join before it is drawn as an arc (in pixels): a tenth of
    /// the flattening tolerance.
    /// </summary>
    private readonly double _flatSagitta;

    // The outline is written verb by verb; nothing is recorded (or allocated) for a second pass.
    private byte[] _verbs = new byte[64];
    private float[] _coords = new float[256];
    /// <summary>
    /// Number of verbs and coordinates written so far. In count-only mode they advance in the same
    /// way, but nothing is stored.
    /// </summary>
    private int _vn, _cn;
    /// <summary>
    /// _pendingMove makes the next To a move. _overlaps is set by near-hairpin joins and by sweeps,
    /// _overlapsWhole holds the count pass's overlap flag, _sweep records that some contour was
    /// swept, and _countOnly turns all output into counting.
    /// </summary>
    private bool _pendingMove, _overlaps, _overlapsWhole, _sweep, _countOnly;

    /// <summary>
    /// Set when the cull window applies: only segments near it are built.
    /// </summary>
    private bool _culling;

    /// <summary>
    /// Only segments whose bounds reach this window (the cull rectangle plus a stroke-width
    /// margin) are kept in a contour piece.
    /// </summary>
    private double _cullX0, _cullY0, _cullX1, _cullY1;
    /// <summary>
    /// Flattened paths with fewer points are never culled, so small strokes skip the count pass.
    /// </summary>
    private const int MinCullPoints = 512;

    // Growable working buffers for per-segment geometry.
    private double[] _pts = new double[64];
    /// <summary>
    /// Unit direction and length of each segment, written by Directions. The two slots beyond the
    /// segment count serve Wedge as scratch.
    /// </summary>
    private double[] _ux = new double[32], _uy = new double[32];
    private double[] _len = new double[32];
    /// <summary>
    /// _rev holds a reversed figure, _run holds the points of the current culled piece, and _swPos
    /// and _swTurn hold the arc positions and turns used by NeedsSweep.
    /// </summary>
    private double[] _rev = new double[64];
    private double[] _run = new double[64];
    private double[] _swPos = new double[64], _swTurn = new double[64];

    private StrokeBuilder(double width, StrokeJoin join, StrokeCap cap, double miterLimit, double tolerance)
    {
        // Each border is offset by half the width from the centre line.
        _r = width / 2;
        _join = join;
        _cap = cap;
        _miterLimitSq = miterLimit * miterLimit;
        _flatSagitta = tolerance * 0.1;
    }

    /// <summary>
    /// Builds the stroke outline. An outline without overlaps is returned as it is; an
    /// overlapping one is resolved with the nonzero rule when it is small enough and neither
    /// swept nor culled, otherwise it is returned marked <see cref="Path.UnionCoverage"/>.
    /// </summary>
    /// <param name="dash">Dash array in user units; empty paints solid.</param>
    /// <param name="cull">
    /// The exact clip rectangle, in path units. When given for a large solid stroke, contour
    /// pieces that cannot reach it are dropped from the outline instead of built.
    /// </param>
    /// <param name="mergeVerbs">
    /// Verb budget: an outline above it is not resolved but marked for union coverage, and
    /// only then does the cull rectangle take effect.
    /// </param>
    public static Path Build(Path path, double width, StrokeJoin join, StrokeCap cap,
        double miterLimit, ReadOnlySpan<float> dash, double dashOffset, double tolerance,
        int mergeVerbs = MaxMergeVerbs,
        (double X0, double Y0, double X1, double Y1)? cull = null)
    {
        // Written as a negated test so that a NaN width is rejected as well.
        if (!(width > 0) || path.IsEmpty)
        {
            return Path.Empty;
        }

        // Flattened with the identity matrix, so all stroke geometry is built in path units.
        var flat = Flattener.Flatten(path, Matrix3x2.Identity, tolerance, null);
        var builder = new StrokeBuilder(width, join, cap, miterLimit, tolerance);

        // Only solid strokes are culled.
        if (cull is { } c && dash.Length == 0 && flat.PointCount >= MinCullPoints &&
            c.X0 <= c.X1 && c.Y0 <= c.Y1 && double.IsFinite(c.X0 + c.Y0 + c.X1 + c.Y1))
        {
            // Pass 1 computes the verb count without storing anything: it decides whether the
            // cull applies to the pass below.
            var counter = new StrokeBuilder(width, join, cap, miterLimit, tolerance) { _countOnly = true };
            counter.Figures(flat, null);
            // When the whole outline fits the budget, culling stays off and the outline can still
            // be resolved.
            if (counter._vn > mergeVerbs)
            {
                builder._overlapsWhole = counter._overlaps; // overlap of the whole, unculled outline
                builder._culling = true;
                // A miter kept by the limit lies r·sqrt(2 / (1 + cos)) <= r·miterLimit from its
                // vertex, and a cap reaches at most r·√2. A segment farther away than this margin
                // therefore cannot reach the clip. Example: width 10 (r = 5), miter limit 4 and
                // tolerance 0.25 give 5 · 16 + 2 = 82.
                var margin = builder._r * Math.Max(miterLimit, 16) + 8 * tolerance;
                builder._cullX0 = c.X0 - margin;
                builder._cullY0 = c.Y0 - margin;
                builder._cullX1 = c.X1 + margin;
                builder._cullY1 = c.Y1 + margin;
            }
        }

        // A dashed stroke sends each figure through the splitter, which calls Dash for every
        // piece.
        var dasher = dash.Length > 0 ? new DashSplitter(dash, dashOffset) : null;
        builder.Figures(flat, dasher);
        // Exact-length copies are taken, because the working arrays grow by doubling.
        var p = new Path(builder._verbs.AsSpan(0, builder._vn).ToArray(),
            builder._coords.AsSpan(0, builder._cn).ToArray(), false);
        // A culled build uses the flag from the count pass, which saw every segment of the figure.
        if (!(builder._culling ? builder._overlapsWhole : builder._overlaps))
        {
            return p;
        }

        // Only outlines that are not culled, not swept and within the verb budget go through
        // the winding resolve.
        if (!builder._culling && !builder._sweep && builder._vn <= mergeVerbs)
        {
            // The resolver takes the tolerance as a float.
            return PathBoolean.Resolve(p, IntersectionRule.NonZero, (float)tolerance);
        }

        // Only the overlapping rings take the tile rasterizer's per-edge mix instead of the
        // overwrite coverage.
        return new Path(p.Verbs, p.Coords, true);
    }

    /// <summary>
    /// Ends holds each figure's exclusive end index into the points, and figures with no points are
    /// skipped.
    /// </summary>
    private void Figures(FlatPath flat, DashSplitter? dasher)
    {
        var s = 0;
        for (var f = 0; f < flat.FigureCount; f++)
        {
            var e = flat.Ends[f];
            var n = e - s;
            if (n > 0)
            {
                Figure(flat.Xy.AsSpan(2 * s, 2 * n), n, flat.Closed[f], dasher);
            }

            s = e;
        }
    }

    void IDashSink.Dash(double[] xy, int count, bool closed, double dirX, double dirY)
    {
        // Closed pieces get the default direction (1, 0), which only Dot would use. Open pieces
        // keep the dash direction in case the piece collapses to a single point.
        if (closed)
        {
            Contour(xy, count, true, true, 1, 0);
        }
        else
        {
            Contour(xy, count, false, true, dirX, dirY);
        }
    }

    private void Figure(ReadOnlySpan<float> xyf, int n, bool closed, DashSplitter? dasher)
    {
        // The float points are copied into the reused _pts buffer, so all stroke geometry runs in
        // double.
        var xy = Grow(ref _pts, 2 * n);
        for (var i = 0; i < 2 * n; i++)
        {
            xy[i] = xyf[i];
        }

        n = Dedupe(xy, n, closed);
        // What happens to a figure left with one point: a closed, undashed one becomes a dot in
        // the cap's shape, while an open or dashed one paints nothing. Example: a move to (5, 5)
        // followed by a close, with round caps, gives a circle of radius r.
        if (n == 1)
        {
            if (closed && dasher == null)
            {
                Dot(xy[0], xy[1], 1, 0);
            }

            return;
        }

        // Culling is on only when Build found the solid outline over budget.
        if (dasher == null)
        {
            if (_culling)
            {
                CullFigure(xy, n, closed);
            }
            else
            {
                Contour(xy, n, closed, false, 1, 0);
            }
        }
        else
        {
            dasher.Split(xy, n, closed, this);
        }
    }

    /// <summary>
    /// Every maximal run of segments whose bounds reach the cull window stays one open contour
    /// piece; segments that do not reach it are dropped.
    /// </summary>
    private void CullFigure(double[] p, int n, bool closed)
    {
        // m is the number of segments. A closed figure adds one more, running from the last point
        // back to the first.
        var m = closed ? n : n - 1;
        var rot = 0;
        // A closed figure is walked starting just after its first far segment, so a run that
        // crosses the wrap point stays one piece. Example: with five points and only segment 2
        // far, rot is 3 and the order is 3, 4, 0, 1, 2, so segments 3, 4, 0 and 1 form a single
        // piece.
        if (closed)
        {
            var first = -1;
            for (var i = 0; i < m; i++)
            {
                if (!Near(p, n, i))
                {
                    first = i;
                    break;
                }
            }

            if (first < 0)
            {
                Contour(p, n, true, false, 1, 0); // every segment is near: the whole figure is kept
                return;
            }

            rot = first + 1;
        }

        // count is the number of points in _run. A near segment opens a run with its first point
        // and then appends its end point.
        var count = 0;
        for (var k = 0; k < m; k++)
        {
            var i = (rot + k) % n;
            if (Near(p, n, i))
            {
                var j = (i + 1) % n;
                if (count == 0)
                {
                    _run[0] = p[2 * i];
                    _run[1] = p[2 * i + 1];
                    count = 1;
                }

                // The check makes room for the point about to be appended, and Array.Resize keeps
                // the run built so far.
                if (2 * (count + 1) > _run.Length)
                {
                    Array.Resize(ref _run, _run.Length * 2);
                }

                _run[2 * count] = p[2 * j];
                _run[2 * count + 1] = p[2 * j + 1];
                count++;
            }
            else if (count > 0)
            {
                // A far segment ends the current run, which is outlined as an open contour with
                // caps at both cut ends.
                Contour(_run, count, false, false, 1, 0);
                count = 0;
            }
        }

        if (count > 0)
        {
            Contour(_run, count, false, false, 1, 0);
        }
    }

    /// <summary>True when segment i's own bounds reach the cull window.</summary>
    private bool Near(double[] p, int n, int i)
    {
        // j wraps to 0, so the closing segment of a closed figure is tested too.
        var j = (i + 1) % n;
        double ax = p[2 * i], ay = p[2 * i + 1];
        double bx = p[2 * j], by = p[2 * j + 1];
        // An axis-aligned box test of the segment's two end points against the expanded window.
        return Math.Max(ax, bx) >= _cullX0 && Math.Min(ax, bx) <= _cullX1 &&
               Math.Max(ay, by) >= _cullY0 && Math.Min(ay, by) <= _cullY1;
    }

    /// <summary>
    /// Removes points that coincide with the last kept one — a zero-length segment has no
    /// direction. Closed figures compare their last point with the first one too.
    /// </summary>
    private static int Dedupe(double[] p, int n, bool closed)
    {
        // k counts the kept points. The first point is always kept, so any n >= 1 returns at least
        // 1. Example: (0, 0), (0, 0), (3, 4) keeps two points.
        var k = 1;
        for (var i = 1; i < n; i++)
        {
            var dx = p[2 * i] - p[2 * (k - 1)];
            var dy = p[2 * i + 1] - p[2 * (k - 1) + 1];
            if (dx * dx + dy * dy > Eps * Eps)
            {
                p[2 * k] = p[2 * i];
                p[2 * k + 1] = p[2 * i + 1];
                k++;
            }
        }

        // In a closed figure, a last point equal to the first would make a zero-length closing
        // segment, so that point is dropped.
        if (closed && k > 1)
        {
            var dx = p[2 * (k - 1)] - p[0];
            var dy = p[2 * (k - 1) + 1] - p[1];
            if (dx * dx + dy * dy <= Eps * Eps)
            {
                k--;
            }
        }

        return k;
    }

    /// <summary>
    /// piece marks a contour that comes from the dash splitter. (dirX, dirY) is used only for the
    /// dot drawn when such a piece collapses.
    /// </summary>
    private void Contour(double[] p, int n, bool closed, bool piece, double dirX, double dirY)
    {
        // An open dash piece may collapse to a single point once coincident points are removed;
        // it is then painted as a dot in its dash direction.
        if (piece && !closed)
        {
            n = Dedupe(p, n, false);
            if (n == 1)
            {
                if (_cap != StrokeCap.Butt)
                {
                    Dot(p[0], p[1], dirX, dirY);
                }

                return;
            }
        }

        if (closed && n < 2)
        {
            return; // a lone point closes no loop
        }

        var m = closed ? n : n - 1;
        // The two slots beyond m leave room for Wedge's scratch directions at indices m and m + 1.
        EnsureDirs(m + 2);
        Directions(p, n, m);
        // A swept contour ends here, and Sweep records that its rings overlap.
        if (NeedsSweep(n, m, closed))
        {
            Sweep(p, n, m, closed);
            return;
        }

        // The first To of the left border becomes the move that starts the ring.
        _pendingMove = true;
        Side(p, n, closed, true);
        // A closed figure yields two rings, the forward border and the reversed one, each closed
        // on its own.
        if (closed)
        {
            Close();
            // The other border: the same loop traversed in reverse.
            var rp = Reverse(p, n);
            Directions(rp, n, m);
            _pendingMove = true;
            Side(rp, n, true, false);
            Close();
        }
        else
        {
            // Example: one segment (0, 0)→(10, 0) with r = 1 and butt caps gives (0, 1) and (10,
            // 1) on the forward border, then (10, -1) and (0, -1) on the reversed border before
            // Close: a rectangle.
            int last = 2 * (n - 1), lastDir = m - 1;
            Cap(p[last], p[last + 1], _ux[lastDir], _uy[lastDir]);
            // The open ring continues without a move: end cap, reversed border, then start cap,
            // all in one contour.
            var rp = Reverse(p, n);
            Directions(rp, n, m);
            Side(rp, n, false, false);
            int rLast = 2 * (n - 1);
            // After Directions runs on the reversed points, segment m - 1 is the original first
            // segment reversed. The cap at the original start therefore faces outward.
            Cap(rp[rLast], rp[rLast + 1], _ux[lastDir], _uy[lastDir]);
            Close();
        }
    }

    /// <summary>
    /// True when some stretch of the figure no longer than the stroke width turns by more than
    /// <see cref="SweepTurn"/> radians through smooth bends (a tight spiral, a small loop): such
    /// a figure is swept segment by segment instead of outlined.
    /// </summary>
    private bool NeedsSweep(int n, int m, bool closed)
    {
        // Very long figures skip the test and are always outlined.
        if (m > MaxSweepSegments)
        {
            return false;
        }

        // For a closed figure the vertices are listed twice, with positions continuing past the
        // total length, so a window can run across the starting point.
        var len = closed ? 2 * n : n; // closed figures wrap around once
        var pos = Grow(ref _swPos, len);
        var turn = Grow(ref _swTurn, len);
        var total = 0.0;
        for (var i = 0; i < m; i++)
        {
            total += _len[i];
        }

        var acc = 0.0;
        for (var k = 0; k < len; k++)
        {
            var i = k % n;
            // Starting the second lap at the total length keeps the positions increasing.
            if (k > 0 && i == 0)
            {
                acc = total;
            }

            pos[k] = acc;
            var d = 0.0;
            // An open figure has no turn at either of its two end points.
            if (closed || (i > 0 && i < n - 1))
            {
                var prev = (i + m - 1) % m;
                var cur = i % m;
                var cross = _ux[prev] * _uy[cur] - _uy[prev] * _ux[cur];
                // Sharper corners are left to the joins.
                if (_ux[prev] * _ux[cur] + _uy[prev] * _uy[cur] > SmoothCos)
                {
                    // cross is the sine of the turn angle, and cross·(1 + cross²/6) is the start
                    // of the arcsine series, so d is close to the signed turn in radians. Corners
                    // sharper than 1 radian keep d = 0.
                    d = cross * (1 + cross * cross / 6);
                }
            }

            turn[k] = d;

            if (i < m)
            {
                acc += _len[i];
            }
        }

        // The window covers up to one stroke width of arc length, or the whole figure if it is
        // shorter. Example: a circle of radius 3 stroked at width 10 turns about 10 / 3 ≈ 3.3
        // radians within a window, which is above 1.9, so it is swept.
        var chord = Math.Min(2 * _r, total);
        var end = -1;
        var t = 0.0;
        var wrapEnd = closed ? n : len;
        for (var w0 = 0; w0 < wrapEnd; w0++)
        {
            // end advances while the next vertex lies inside the window. On a closed figure the
            // window holds fewer than n vertices, so no vertex is counted twice.
            while (end + 1 < len && pos[end + 1] <= pos[w0] + chord && (!closed || end + 1 < w0 + n))
            {
                t += turn[++end];
            }

            if (Math.Abs(t) > SweepTurn)
            {
                return true;
            }

            // When end lags behind w0, the window restarts at w0 with an empty sum. Otherwise
            // turn[w0] is removed as the window's start moves past it.
            if (end < w0)
            {
                end = w0;
                t = 0;
            }
            else
            {
                t -= turn[w0];
            }
        }

        return false;
    }

    private void Sweep(double[] p, int n, int m, bool closed)
    {
        // Setting _sweep keeps Build from passing the outline to the nonzero resolve.
        _overlaps = true;
        _sweep = true;
        // Each segment becomes its own closed rectangle, offset by r to both sides.
        for (var i = 0; i < m; i++)
        {
            var j = (i + 1) % n;
            var nx = -_uy[i] * _r;
            var ny = _ux[i] * _r;
            _pendingMove = true;
            To(p[2 * i] + nx, p[2 * i + 1] + ny);
            To(p[2 * j] + nx, p[2 * j + 1] + ny);
            To(p[2 * j] - nx, p[2 * j + 1] - ny);
            To(p[2 * i] - nx, p[2 * i + 1] - ny);
            Close();
        }

        // Joins go at every vertex of a closed figure but only at the interior vertices of an open
        // one. (i + m - 1) % m is the segment before vertex i.
        var first = closed ? 0 : 1;
        var joins = closed ? n : n - 1;
        for (var i = first; i < joins; i++)
        {
            Wedge(p[2 * i], p[2 * i + 1], (i + m - 1) % m, i % m, m);
        }

        // Butt ends need no extra piece, because the rectangles already end flat there. The start
        // cap uses the first direction negated, so it bulges backward.
        if (!closed && _cap != StrokeCap.Butt)
        {
            CapShape(p[2 * (n - 1)], p[2 * (n - 1) + 1], _ux[m - 1], _uy[m - 1]);
            CapShape(p[0], p[1], -_ux[0], -_uy[0]);
        }
    }

    /// <summary>
    /// The join piece at a vertex: from the vertex out to one rectangle corner, round the outer
    /// join to the other corner and back. A straight continuation adds nothing.
    /// </summary>
    private void Wedge(double vx, double vy, int a, int b, int scratch)
    {
        var cross = _ux[a] * _uy[b] - _uy[a] * _ux[b];
        var dot = _ux[a] * _ux[b] + _uy[a] * _uy[b];
        // Parallel directions pointing the same way form a straight continuation, so no wedge is
        // needed.
        if (Math.Abs(cross) < Eps && dot > 0)
        {
            return;
        }

        // Join draws its line join only on a right turn (crossDir <= 0). A left turn is mirrored
        // by putting the reversed directions, in swapped order, into the scratch slots. Because
        // (-b) × (-a) equals -(a × b), the outer side of the same corner is then drawn.
        if (cross > 0)
        {
            _ux[scratch] = -_ux[b];
            _uy[scratch] = -_uy[b];
            _ux[scratch + 1] = -_ux[a];
            _uy[scratch + 1] = -_uy[a];
            a = scratch;
            b = scratch + 1;
        }

        var pxa = -_uy[a] * _r;
        var pya = _ux[a] * _r;
        var pxb = -_uy[b] * _r;
        var pyb = _ux[b] * _r;
        // The piece runs from the vertex out to the left offset of a, around the join to the left
        // offset of b, and closes back to the vertex.
        _pendingMove = true;
        To(vx, vy);
        To(vx + pxa, vy + pya);
        Join(vx, vy, a, b, true);
        To(vx + pxb, vy + pyb);
        Close();
    }

    /// <summary>
    /// The cap piece at an end: from one border round the cap to the other, along the
    /// direction (dx, dy).
    /// </summary>
    private void CapShape(double ex, double ey, double dx, double dy)
    {
        // The piece starts on the left border and goes round the cap. Square caps then return to
        // the right border before closing, while a round cap's arc already ends there.
        var nx = -dy * _r;
        var ny = dx * _r;
        _pendingMove = true;
        To(ex + nx, ey + ny);
        Cap(ex, ey, dx, dy);
        if (_cap == StrokeCap.Square)
        {
            To(ex - nx, ey - ny);
        }

        Close();
    }

    /// <summary>
    /// Writes into the shared _rev buffer, so each call overwrites the previous reversal.
    /// </summary>
    private double[] Reverse(double[] p, int n)
    {
        var r = Grow(ref _rev, 2 * n);
        for (var i = 0; i < n; i++)
        {
            r[2 * i] = p[2 * (n - 1 - i)];
            r[2 * i + 1] = p[2 * (n - 1 - i) + 1];
        }

        return r;
    }

    /// <summary>
    /// All three per-segment arrays grow together. Growing to at least double keeps repeated growth
    /// rare.
    /// </summary>
    private void EnsureDirs(int m)
    {
        if (m > _ux.Length)
        {
            var g = Math.Max(m, _ux.Length * 2);
            Array.Resize(ref _ux, g);
            Array.Resize(ref _uy, g);
            Array.Resize(ref _len, g);
        }
    }

    private void Directions(double[] p, int n, int m)
    {
        for (var i = 0; i < m; i++)
        {
            // In a closed figure the last segment wraps from point n - 1 back to point 0.
            var j = (i + 1) % n;
            var dx = p[2 * j] - p[2 * i];
            var dy = p[2 * j + 1] - p[2 * i + 1];
            var l = Math.Sqrt(dx * dx + dy * dy);
            _len[i] = l;
            _ux[i] = dx / l;
            _uy[i] = dy / l;
        }
    }

    /// <summary>
    /// One border of the ring. Open figures run from the first point's offset to the last
    /// point's offset; closed figures join at every vertex.
    /// </summary>
    private void Side(double[] p, int n, bool closed, bool hairpinOuter)
    {
        var m = closed ? n : n - 1;
        // Open borders start and end at the plain offsets of the end points; Contour adds the
        // caps.
        if (!closed)
        {
            To(p[0] - _uy[0] * _r, p[1] + _ux[0] * _r);
            for (var i = 1; i < n - 1; i++)
            {
                Join(p[2 * i], p[2 * i + 1], i - 1, i, hairpinOuter);
            }

            To(p[2 * (n - 1)] - _uy[m - 1] * _r, p[2 * (n - 1) + 1] + _ux[m - 1] * _r);
            return;
        }

        // Vertex 0 joins the closing segment m - 1 to segment 0. Its first To is the move when one
        // is pending.
        for (var i = 0; i < n; i++)
        {
            Join(p[2 * i], p[2 * i + 1], (i + m - 1) % m, i, hairpinOuter);
        }
    }

    /// <summary>
    /// Joins the left border around vertex (vx,vy) from segment a to segment b: on the inner
    /// side of a turn the borders meet directly, on the outer side the line join is drawn. An
    /// exact reversal takes its side from <paramref name="hairpinOuter"/>.
    /// </summary>
    private void Join(double vx, double vy, int a, int b, bool hairpinOuter)
    {
        double ax = _ux[a], ay = _uy[a], bx = _ux[b], by = _uy[b];
        // Left normals (the second rectangle border along each segment).
        var npx = -ay * _r;
        var npy = ax * _r;
        var nqx = -by * _r;
        var nqy = bx * _r;
        var crossDir = ax * by - ay * bx; // > 0 when the turn turns left (segment a → b)
        var dot = ax * bx + ay * by;
        // Nearly a hairpin: the two arms overlap.
        if (dot < HairpinDot)
        {
            _overlaps = true;
        }

        // parallel is true when the two directions are parallel, either straight on or an exact
        // reversal.
        var parallel = Math.Abs(crossDir) < Eps;
        if (parallel && dot > 0)
        {
            // No turn: the border continues straight on.
            To(vx + nqx, vy + nqy);
            return;
        }

        // An exact reversal takes its side from hairpinOuter. The forward border passes true and
        // draws the outer join; the reversed border passes false and meets at the vertex.
        var bendLeft = parallel ? !hairpinOuter : crossDir > 0;
        // sum is 1 + cos of the turn angle. It ranges from 2 for straight on down to 0 for a full
        // reversal.
        var sum = 1 + dot;

        if (bendLeft)
        {
            // This border is on the inner side of the turn: it meets at the crossing of the two
            // offset lines when that lies within both segments, otherwise it runs through the
            // vertex.
            var off = _r * Math.Abs(crossDir) / sum;
            // off = r·tan(θ/2), the distance along each segment to where the offset lines cross.
            // Example: a 90° turn with r = 1 gives dot 0, sum 1 and off 1, so if both segments are
            // at least 1 long, the border cuts the corner at vertex + np + nq.
            if (!parallel && sum > Eps && off <= Math.Min(_len[a], _len[b]))
            {
                To(vx + (npx + nqx) / sum, vy + (npy + nqy) / sum);
            }
            else
            {
                // Otherwise the border steps in to the vertex between the two offsets. This keeps
                // the ring connected without needing the crossing point.
                To(vx + npx, vy + npy);
                To(vx, vy);
                To(vx + nqx, vy + nqy);
            }

            return;
        }

        switch (_join)
        {
            case StrokeJoin.Miter:
                // (miter length / r)² = 2 / (1 + cos)
                if (!parallel && sum > Eps && 2 / sum <= _miterLimitSq)
                {
                    // Example: a 90° turn gives 2 / 1 = 2, a miter √2 ≈ 1.41 times r long. It is
                    // kept for a limit of 4, since 2 <= 16.
                    To(vx + (npx + nqx) / sum, vy + (npy + nqy) / sum);
                    return;
                }

                break;
            case StrokeJoin.Square:
            {
                // Each border runs on by r·tan(θ/4) past its corner before the corner is cut.
                var angle = Math.Atan2(Math.Abs(crossDir), dot);
                // Example: a 90° turn gives t = r·tan(22.5°) ≈ 0.414·r.
                var t = _r * Math.Tan(angle / 4);
                To(vx + npx + ax * t, vy + npy + ay * t);
                To(vx + nqx - bx * t, vy + nqy - by * t);
                return;
            }
            case StrokeJoin.Round:
            {
                // The arc's sagitta is r(1 - cos(θ/2)).
                var angle = Math.Atan2(Math.Abs(crossDir), dot);
                // Example: r = 5 and tolerance 0.25 give a threshold of 0.025. A 0.1 radian turn
                // has a sagitta of 5·(1 - cos 0.05) ≈ 0.006, so it is bevelled.
                if (_r * (1 - Math.Cos(angle / 2)) >= _flatSagitta)
                {
                    To(vx + npx, vy + npy);
                    // The negative sweep rotates the left offset of a toward the left offset of b,
                    // the way this outer side turns.
                    Arc(vx, vy, npx, npy, -angle);
                    return;
                }

                break;
            }
        }

        // Miter beyond the limit, or a curve too flat for its own arc: bevel.
        To(vx + npx, vy + npy);
        // A bevel is the straight line between the two offsets.
        To(vx + nqx, vy + nqy);
    }

    /// <summary>
    /// End cap between the two side borders: a half arc bulging away from the polyline for
    /// round caps, a +r extension along the travel direction for square caps.
    /// </summary>
    private void Cap(double ex, double ey, double dx, double dy)
    {
        var npx = -dy * _r;
        var npy = dx * _r;
        switch (_cap)
        {
            // The half arc runs from the left offset (npx, npy), through the point r ahead of the
            // end, to the right offset.
            case StrokeCap.Round:
                Arc(ex, ey, npx, npy, -Math.PI);
                break;
            // Square caps add the two corners r ahead of the end. The caller's next point supplies
            // the line back along the other border.
            case StrokeCap.Square:
                To(ex + npx + dx * _r, ey + npy + dy * _r);
                To(ex - npx + dx * _r, ey - npy + dy * _r);
                break;
        }
    }

    /// <summary>A zero-length figure, painted as a dot in the cap's shape.</summary>
    private void Dot(double x, double y, double dx, double dy)
    {
        var r = _r;
        // A sweep of 2π splits into four quarter-turn cubics starting from (x + r, y).
        if (_cap == StrokeCap.Round)
        {
            _pendingMove = true;
            To(x + r, y);
            Arc(x, y, r, 0, 2 * Math.PI);
            Close();
        }
        else if (_cap == StrokeCap.Square)
        {
            // A square of side 2r, centred on the point and turned to face (dx, dy). Butt caps
            // draw nothing.
            var nx = -dy * r;
            var ny = dx * r;
            var ox = dx * r;
            var oy = dy * r;
            _pendingMove = true;
            To(x - nx - ox, y - ny - oy);
            To(x + nx - ox, y + ny - oy);
            To(x + nx + ox, y + ny + oy);
            To(x - nx + ox, y - ny + oy);
            Close();
        }
    }

    /// <summary>
    /// Arc centred at (cx,cy), starting at offset (vx,vy) from the centre and swept through
    /// `sweep` radians, as cubic Bézier pieces of at most a quarter turn each.
    /// </summary>
    private void Arc(double cx, double cy, double vx, double vy, double sweep)
    {
        // Example: a sweep of -π gives ceil(2 - 1e-9) = 2 pieces. The Eps stops a sweep that is a
        // whole number of quarter turns, up to rounding, from taking an extra piece.
        var parts = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - Eps));
        var s = sweep / parts;
        // For a quarter-turn piece, k is 4/3·tan(π/8) ≈ 0.5523.
        var k = Kappa4 * Math.Tan(s / 4);
        var cs = Math.Cos(s);
        var sn = Math.Sin(s);
        for (var i = 0; i < parts; i++)
        {
            // (ex, ey) is the offset rotated by one piece's sweep, which is where this piece ends.
            var ex = vx * cs - vy * sn;
            var ey = vx * sn + vy * cs;
            // The control points sit k times the radius along the tangents at both ends. A
            // negative sweep makes k negative, which flips the tangents to match the direction.
            Cubic(cx + vx - vy * k, cy + vy + vx * k, cx + ex + ey * k, cy + ey - ex * k, cx + ex, cy + ey);
            vx = ex;
            vy = ey;
        }
    }

    /// <summary>
    /// Adds a point: a move when a new contour is pending, otherwise a line.
    /// </summary>
    private void To(double x, double y)
    {
        if (_pendingMove)
        {
            Add(VerbMove, 2);
            _pendingMove = false;
        }
        else
        {
            Add(VerbLine, 2);
        }

        // In count-only mode the coordinate count still advances, so the limit check in Add sees
        // the same totals as a real pass.
        if (_countOnly)
        {
            _cn += 2;
            return;
        }

        _coords[_cn++] = (float)x;
        _coords[_cn++] = (float)y;
    }

    private void Cubic(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        Add(VerbCubic, 6);
        if (_countOnly)
        {
            _cn += 6;
            return;
        }

        _coords[_cn++] = (float)x1;
        _coords[_cn++] = (float)y1;
        _coords[_cn++] = (float)x2;
        _coords[_cn++] = (float)y2;
        _coords[_cn++] = (float)x3;
        _coords[_cn++] = (float)y3;
    }

    private void Close() => Add(VerbClose, 0);

    private void Add(byte verb, int coords)
    {
        // A stroke ring is a few verbs per flattened segment.
        if (_vn >= MaxVerbs || _cn + coords > MaxCoords)
        {
            // The check comes before the count-only return, so the count pass throws on the same
            // outlines as the build would.
            throw new ImageLimitException("The stroke outline has too many segments.");
        }

        if (_countOnly)
        {
            _vn++;
            return;
        }

        if (_vn == _verbs.Length)
        {
            Array.Resize(ref _verbs, _verbs.Length * 2);
        }

        // The array grows to at least the size needed, so a cubic's six coordinates always fit.
        if (_cn + coords > _coords.Length)
        {
            Array.Resize(ref _coords, Math.Max(_coords.Length * 2, _cn + coords));
        }

        _verbs[_vn++] = verb;
    }

    /// <summary>
    /// When the array is too small, it is replaced by a new zeroed array and nothing is copied, so
    /// callers must fill it after calling. The field keeps the larger array for later calls.
    /// </summary>
    private static double[] Grow(ref double[] a, int min)
    {
        if (a.Length < min)
        {
            a = new double[Math.Max(min, a.Length * 2)];
        }

        return a;
    }
}
