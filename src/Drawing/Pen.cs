/*
 * The stroke settings Image.Draw takes: the brush painting the outline, the line width, the join
 * at corners, the cap at open ends, the miter limit and an optional dash pattern with its offset.
 * Describe lists them for the graph description of a stroke.
 */
using System.Globalization;

namespace OneImage.Drawing;

/// <summary>How a path is stroked: brush, width, joins, caps and dashes.</summary>
public sealed class Pen
{
    private readonly float[] _dash;

    /// <param name="brush">Paints the stroke outline.</param>
    /// <param name="width">Full line width, in path units.</param>
    /// <param name="join">Corner shape.</param>
    /// <param name="cap">Shape of open ends.</param>
    /// <param name="miterLimit">Longest miter, in half widths, before a corner is bevelled.</param>
    /// <param name="dash">Alternating on and off lengths in path units; empty or null strokes solid.</param>
    /// <param name="dashOffset">How far into the dash pattern the stroke starts.</param>
    public Pen(Brush brush, float width, StrokeJoin join = StrokeJoin.Miter, StrokeCap cap = StrokeCap.Butt,
        float miterLimit = 4f, float[]? dash = null, float dashOffset = 0f)
    {
        ArgumentNullException.ThrowIfNull(brush);
        if (!(width >= 0f) || !float.IsFinite(width))
            throw new ArgumentOutOfRangeException(nameof(width));
        if (join is not (StrokeJoin.Miter or StrokeJoin.Round or StrokeJoin.Square))
            throw new ArgumentOutOfRangeException(nameof(join));
        if (cap is not (StrokeCap.Butt or StrokeCap.Round or StrokeCap.Square))
            throw new ArgumentOutOfRangeException(nameof(cap));
        if (!(miterLimit >= 1f) || !float.IsFinite(miterLimit))
            throw new ArgumentOutOfRangeException(nameof(miterLimit));
        if (!float.IsFinite(dashOffset))
            throw new ArgumentOutOfRangeException(nameof(dashOffset));
        _dash = dash is null ? [] : (float[])dash.Clone();
        // A dash pattern needs finite, non-negative lengths adding up to a positive period.
        var period = 0f;
        foreach (var d in _dash)
        {
            if (!(d >= 0f) || !float.IsFinite(d))
                throw new ArgumentOutOfRangeException(nameof(dash));
            period += d;
        }

        if (_dash.Length > 0 && !(period > 0f && float.IsFinite(period)))
            throw new ArgumentOutOfRangeException(nameof(dash));
        Brush = brush;
        Width = width;
        Join = join;
        Cap = cap;
        MiterLimit = miterLimit;
        DashOffset = dashOffset;
    }

    /// <summary>A solid-colored pen with miter joins and butt caps.</summary>
    public static Pen Solid(Rgba32 color, float width) => new(Brush.Solid(color), width);

    public Brush Brush { get; }
    public float Width { get; }
    public StrokeJoin Join { get; }
    public StrokeCap Cap { get; }
    public float MiterLimit { get; }
    public float DashOffset { get; }

    /// <summary>The dash pattern; empty for a solid stroke.</summary>
    public ReadOnlySpan<float> Dash => _dash;

    /// <summary>Parameters of the stroke for the graph description.</summary>
    internal OpParameter[] Describe() =>
    [
        new("width", (double)Width),
        new("join", Join.ToString().ToLowerInvariant()),
        new("cap", Cap.ToString().ToLowerInvariant()),
        new("miter-limit", (double)MiterLimit),
        new("dash", string.Join(",", Array.ConvertAll(_dash, d => d.ToString(CultureInfo.InvariantCulture)))),
        new("dash-offset", (double)DashOffset),
    ];
}
