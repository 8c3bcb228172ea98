/*
 * Collects flattened points into growable arrays and groups them into figures. AddPoint appends
 * one xy pair to the current figure, rounding it to the grid if SnapToGrid is set. EndFigure
 * records the running point count as that figure's end, so each figure's points run from the
 * previous end up to its own.
 */
namespace OneImage.Drawing;

// Polyline output of Flattener. Points are interleaved xy floats, stored relative to OriginX and
// OriginY when the path was flattened relative to its origin.
internal sealed class FlatPath
{
    /// <summary>
    /// Maximum number of stored points; AddPoint throws once a new point would go past it.
    /// </summary>
    private readonly int _limit;
    private int _figureCount;

    public float[] Xy { get; private set; } = new float[64];
    public int[] Ends { get; private set; } = new int[4];
    public bool[] Closed { get; private set; } = new bool[4];

    public FlatPath(int limit) => _limit = limit;

    // Lets one instance be reused, keeping the arrays it has already grown.
    public void Reset()
    {
        _figureCount = 0;
        PointCount = 0;
        OriginX = 0;
        OriginY = 0;
        SnapToGrid = false;
    }

    public bool SnapToGrid { get; set; }

    // Double so a distant path's translate stays exact; the flatten subtracts it from the
    // coordinates in double and stores the small relative residue.
    public double OriginX { get; set; }

    public double OriginY { get; set; }

    public int PointCount { get; private set; }
    public int FigureCount => _figureCount;

    /// <summary>
    /// Index of the first point of the figure being built, which is where the previous figure
    /// ended.
    /// </summary>
    public int CurrentFigureStart => _figureCount == 0 ? 0 : Ends[_figureCount - 1];

    // A flattened coordinate on the snap grid, for the relative path. The rounding is done in
    // double before the point is stored as float, so two nearly equal gaps land on the grid
    // consistently.
    public void AddPoint(double x, double y)
    {
        if (SnapToGrid)
        {
            // Rounds to the nearest 4096th: 1.00012 gives 4096.49 steps, adding 0.5 and flooring
            // gives 4096, so the point becomes 1.0.
            x = Math.Floor((x * Flattener.GridSteps) + 0.5) / Flattener.GridSteps;
            y = Math.Floor((y * Flattener.GridSteps) + 0.5) / Flattener.GridSteps;
        }

        var last = PointCount;

        // A curve whose first step lands back on the point before it would add a zero length one.
        if (last > CurrentFigureStart && Xy[(2 * last) - 2] == (float)x && Xy[(2 * last) - 1] == (float)y)
        {
            return;
        }

        // The repeat check comes first, so a dropped duplicate never counts toward the limit.
        if (last >= _limit)
        {
            throw new ImageLimitException($"The path flattens to more than {_limit} points.");
        }

        if ((2 * (last + 1)) > Xy.Length)
        {
            Xy = Grow(Xy, 2 * (last + 1));
        }

        Xy[2 * last] = (float)x;
        Xy[(2 * last) + 1] = (float)y;
        PointCount = last + 1;
    }

    public void EndFigure(bool closed)
    {
        if (_figureCount == Ends.Length)
        {
            Ends = Grow(Ends, _figureCount + 1);
            Closed = Grow(Closed, _figureCount + 1);
        }

        Ends[_figureCount] = PointCount;
        Closed[_figureCount] = closed;
        _figureCount++;
    }

    private static T[] Grow<T>(T[] a, int min)
    {
        // Doubles the array unless that is still below the needed size: a 64-float Xy that needs
        // 66 grows to 128.
        var b = new T[Math.Max(min, a.Length * 2)];
        a.AsSpan().CopyTo(b);
        return b;
    }
}
