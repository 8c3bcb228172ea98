/*
 * Cuts a polyline into dash polylines by walking its segments against a cyclic list of on and off
 * lengths, starting partway into the list by the normalized offset. Split drives the walk, while
 * Begin and Append build the current dash in a reused buffer. Finish passes a finished dash to the
 * sink, or holds the first dash back on a closed path that starts inside a dash. At the end of a
 * closed walk, that held-back dash is merged with the last one so the dash crossing the start
 * vertex comes out whole.
 */
namespace OneImage.Drawing;

/// <summary>
/// Dash-phase arithmetic for strokes. The pattern is doubled when it has an odd number of entries
/// so the on/off phase alternates around closed paths.
/// </summary>
internal sealed class DashSplitter
{
    /// <summary>Cap on the number of dashes, so dash(1e-9, …) cannot allocate without bound.</summary>
    public const int MaxDashes = 4_194_304;

    private readonly double[] _pattern;
    private readonly double _period;
    private readonly double _offset;
    /// <summary>
    /// Point buffer for the dash being built, as x,y pairs. It is reused for every dash, so the
    /// array handed to the sink is overwritten by the next dash.
    /// </summary>
    private double[] _cur = new double[32];
    /// <summary>
    /// Counts every cut; once it passes MaxDashes, Split throws.
    /// </summary>
    private int _switches;
    private int _curCount;
    // Closed subpath joining: the first on dash is held back until its end is known.
    private double[]? _first;
    private int _firstCount;
    private double _firstDx, _firstDy;
    private bool _firstTaken;

    public DashSplitter(ReadOnlySpan<float> pattern, double offset)
    {
        // An odd pattern such as [2,1,1] becomes [2,1,1,2,1,1], so the even-indexed entries are
        // the on lengths.
        _pattern = pattern.Length % 2 == 1 ? new double[pattern.Length * 2] : new double[pattern.Length];
        double p = 0;
        for (int i = 0; i < _pattern.Length; i++)
        {
            _pattern[i] = pattern[i % pattern.Length];
            p += _pattern[i];
        }
        _period = p;
        // The C# remainder keeps the dividend's sign, so negative offsets are shifted into [0,
        // period): −1 with period 6 becomes 5.
        double r = offset % p;
        _offset = r < 0 ? r + p : r;
    }

    /// <summary>
    /// Cut the polyline into dashes and feed them to <paramref name="sink"/>;
    /// <paramref name="xy"/> holds <paramref name="n"/> points in pairs.
    /// </summary>
    public void Split(double[] xy, int n, bool closed, IDashSink sink)
    {
        _curCount = 0;
        _first = null;
        _firstTaken = false;

        int phase = 0;
        double remaining = _pattern[0];
        double offset = _offset;
        // Skips whole pattern entries covered by the offset. For example, pattern [4,2] with
        // offset 5 passes the 4 and lands in entry 1 with 1 of its 2 left, so the stroke starts
        // off.
        while (offset > 0 && offset >= remaining)
        {
            offset -= remaining;
            phase = (phase + 1) % _pattern.Length;
            remaining = _pattern[phase];
            if (offset == 0 && remaining == 0)
            {
                break;
            }
        }
        remaining -= offset;
        bool started = phase % 2 == 0;

        // Only a path that starts inside a dash can have its first and last dashes meet at the
        // start vertex.
        bool startedOn = started;
        bool cutLastEnd = false;
        double px = 0, py = 0;

        if (started)
        {
            Begin(xy[0], xy[1]);
        }

        // A closed path adds the segment from the last point back to the first, which j reaches by
        // wrapping.
        int segs = closed ? n : n - 1;
        for (int seg = 0; seg < segs; seg++)
        {
            int j = (seg + 1) % n;
            double x0 = xy[2 * seg], y0 = xy[2 * seg + 1];
            double x1 = xy[2 * j], y1 = xy[2 * j + 1];
            double dist = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // The unit direction is also handed to the sink as the direction at the dash's end.
            px = (x1 - x0) / dist;
            py = (y1 - y0) / dist;
            double cur = 0;
            // The strict comparison leaves a boundary that falls exactly on a segment's end with
            // remaining at 0, so the switch happens at the start of the next segment.
            while (dist - cur > remaining)
            {
                cur += remaining;
                double cx = x0 + px * cur, cy = y0 + py * cur;
                if (++_switches > MaxDashes)
                {
                    throw new ImageLimitException(
                        $"The dash pattern cuts the stroke into more than {MaxDashes} dashes.");
                }
                if (started)
                {
                    Append(cx, cy);
                    Finish(sink, closed, startedOn, px, py, last: false);
                    cutLastEnd = true;
                }
                else
                {
                    Begin(cx, cy);
                }
                started = !started;
                phase = (phase + 1) % _pattern.Length;
                remaining = _pattern[phase];
            }
            // The unused part of this entry carries over to the next segment.
            remaining -= dist - cur;
            if (started)
            {
                Append(x1, y1);
            }
        }

        if (started)
        {
            if (closed && startedOn && !cutLastEnd)
            {
                // No cut on a closed path: the whole loop is one closed dash.
                sink.Dash(_cur, _curCount, true, px, py);
            }
            else if (closed && startedOn && _first != null)
            {
                // Join the last dash with the held-back first one across the starting vertex.
                int total = _curCount + _firstCount - 1;
                // The first dash's first point is the start vertex, where the last dash already
                // ends, so that point is dropped: dashes of 3 and 4 points join into 6.
                var joinedDash = new double[2 * total];
                Array.Copy(_cur, joinedDash, 2 * _curCount);
                Array.Copy(_first!, 2, joinedDash, 2 * _curCount, 2 * (_firstCount - 1));
                sink.Dash(joinedDash, total, false, _firstDx, _firstDy);
                _first = null;
            }
            else
            {
                // Passing last: true makes Finish emit the dash instead of holding it back.
                Finish(sink, closed, startedOn, px, py, last: true);
            }
        }
        if (_first != null)
        {
            // The held-back first dash was not joined: emit it on its own.
            sink.Dash(_first, _firstCount, false, _firstDx, _firstDy);
            _first = null;
        }
    }

    private void Begin(double x, double y)
    {
        _curCount = 0;
        Append(x, y);
    }

    private void Append(double x, double y)
    {
        // The buffer doubles when the next pair would not fit.
        if (2 * (_curCount + 1) > _cur.Length)
        {
            Array.Resize(ref _cur, _cur.Length * 2);
        }
        _cur[2 * _curCount] = x;
        _cur[2 * _curCount + 1] = y;
        _curCount++;
    }

    private void Finish(IDashSink sink, bool closed, bool startedOn, double dx, double dy, bool last)
    {
        // Only the first completed dash of a closed path that started on is held; _firstTaken
        // sends every later dash straight to the sink.
        if (closed && startedOn && _first == null && !_firstTaken && !last)
        {
            // Hold the first on dash until the last end is known.
            _first = new double[2 * _curCount];
            Array.Copy(_cur, _first, 2 * _curCount);
            _firstCount = _curCount;
            _firstDx = dx;
            _firstDy = dy;
            _firstTaken = true;
        }
        else
        {
            sink.Dash(_cur, _curCount, false, dx, dy);
        }
    }
}
