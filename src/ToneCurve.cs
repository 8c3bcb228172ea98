/*
 * Holds one transfer curve in one of three forms: a sampled table, a parametric power curve with
 * an optional linear toe, or the algebraic inverse of a parametric curve marked by _inverse. Eval
 * checks in that order: any table comes first, then the identity shortcut, then the inverse
 * formula, then the forward one. Inverse flips the flag on a parametric copy but builds a new
 * 4097-entry table for sampled curves. Tabulate turns a parametric or inverted curve into a
 * 16385-entry table; a pure-power inverse gets square-root indexing, so its steep start near zero
 * is sampled densely.
 */
namespace OneImage;

/// <summary>
/// A color-space transfer. Pure gamma curves and ICC parametric types 0-4 use closed-form
/// transfer math, as do their inverses. Sampled curves are interpolated linearly and
/// invert into a sampled table by monotonic linear interpolation.
/// </summary>
internal sealed class ToneCurve
{
    private readonly float[] _table;
    /// <summary>
    /// When set, Eval looks up sqrt(x) instead of x; only Tabulate sets it.
    /// </summary>
    private readonly bool _sqrtIndexed; // table is indexed by sqrt(x)
    /// <summary>
    /// Assigned only by the object initializer in Inverse, which is why it cannot be readonly; when
    /// set, Eval routes to EvalInverse.
    /// </summary>
    private bool _inverse;

    // parametric fields: Y = (a·X + b)^g + e for X >= d, otherwise Y = c·X + f
    private readonly double _g, _a, _b, _c, _d, _e, _f;

    private ToneCurve(float[] table, double g, double a, double b, double c, double d,
                      double e, double f, bool sqrtIndexed = false)
    {
        _table = table;
        _sqrtIndexed = sqrtIndexed;
        _g = g; _a = a; _b = b; _c = c; _d = d; _e = e; _f = f;
    }

    /// <summary>True when this is a pass-through with a normalized [0,1] domain.
    /// Inverted curves are never identities.</summary>
    public bool IsIdentity => !_inverse && _table == null && _g == 1 && _a == 1 && _b == 0 &&
                              double.IsNegativeInfinity(_d) && _e == 0;

    /// <summary>
    /// A break at negative infinity sends every x into the power branch, so with g = a = 1 and b =
    /// e = 0 the formula returns x.
    /// </summary>
    public static ToneCurve Identity { get; } = new(null, 1, 1, 0, 0, double.NegativeInfinity, 0, 0);

    public static ToneCurve Gamma(double g) => new(null, g, 1, 0, 0, double.NegativeInfinity, 0, 0);

    /// <summary>Sampled curve (ICC type 0 / MFT lut): identity when the table is empty.</summary>
    public static ToneCurve FromTable(float[] table) => table.Length == 0 ? Identity : new ToneCurve(table, 1, 1, 0, 0, 0, 0, 0);

    /// <summary>
    /// Maps ICC parametric types onto the shared form. Type 1 breaks at d = -b/a, where a·x + b
    /// reaches 0, so the curve is 0 below it. Type 2 adds p[3] after the power and also uses it as
    /// the constant f below the break. Type 3 takes c and d from p[3] and p[4]. Any other type
    /// reads seven parameters. When a is 0, the break is 0.
    /// </summary>
    public static ToneCurve Parametric(int type, ReadOnlySpan<double> p) => type switch
    {
        0 => Gamma(p[0]),
        1 => new(null, p[0], p[1], p[2], 0, p[1] != 0 ? -p[2] / p[1] : 0, 0, 0),
        2 => new(null, p[0], p[1], p[2], 0, p[1] != 0 ? -p[2] / p[1] : 0, p[3], p[3]),
        3 => new(null, p[0], p[1], p[2], p[3], p[4], 0, 0),
        _ => new(null, p[0], p[1], p[2], p[3], p[4], p[5], p[6]),
    };

    /// <summary>Compiles the curve into a 16385-entry table. Sampled and identity curves
    /// are returned as they are.</summary>
    public ToneCurve Tabulate()
    {
        // Tables are already lookups, and identity needs none.
        if (_table != null || IsIdentity)
        {
            return this;
        }

        var t = new float[16385];
        if (_inverse && double.IsNegativeInfinity(_d))
        {
            // The inverse of a pure power is steep near zero: sample it on a square-root index.
            for (int i = 0; i <= 16384; i++)
            {
                double y = i / 16384.0;
                // Entry i holds the value at x = (i/16384)², which is where Eval's sqrt lookup
                // lands: x = 0.25 has sqrt 0.5, position 8192, and entry 8192 = Eval(0.25).
                t[i] = Eval((float)(y * y));
            }

            return new ToneCurve(t, 1, 1, 0, 0, 0, 0, 0, true);
        }

        for (int i = 0; i <= 16384; i++)
        {
            // Entry i holds the curve at i/16384; the table does not belong to this object, so
            // Eval still uses the parametric or inverse formula here.
            t[i] = Eval(i / 16384f);
        }

        return new ToneCurve(t, 1, 1, 0, 0, 0, 0, 0);
    }

    /// <summary>Evaluate the curve at x. Sampled curves clamp to their end values outside (0,1).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public float Eval(float x)
    {
        if (_table != null)
        {
            // NaN and every value at or below 0 fail x > 0 and return the first entry.
            if (!(x > 0))
            {
                return _table[0];
            }

            if (x >= 1)
            {
                return _table[^1];
            }

            // x lies strictly inside (0,1) here, so pos < Length - 1 and index + 1 stays in range.
            // Example: x = 0.3 on 16385 entries gives pos 4915.2, which blends entries 4915 and
            // 4916 by 0.2.
            float pos = (_sqrtIndexed ? MathF.Sqrt(x) : x) * (_table.Length - 1);
            int index = (int)pos;
            float frac = pos - index;
            return _table[index] + (_table[index + 1] - _table[index]) * frac;
        }

        if (IsIdentity)
        {
            return x;
        }

        if (_inverse)
        {
            return EvalInverse(x);
        }

        double xd = x;
        // In the power segment, a non-positive base yields 0 instead of NaN before e is added;
        // below d, the linear segment c·x + f applies.
        if (xd >= _d)
        {
            double inner = _a * xd + _b;
            return (float)((inner > 0 ? DeterministicMath.Pow(inner, _g) : 0) + _e);
        }

        return (float)(_c * xd + _f);
    }

    /// <summary>
    /// Evaluates in place every stride-th element starting at offset, such as one channel of
    /// interleaved rows; count is the number of elements touched, not the span length.
    /// </summary>
    public void EvalRow(Span<float> data, int stride, int offset, int count)
    {
        for (int i = 0, o = offset; i < count; i++, o += stride)
        {
            data[o] = Eval(data[o]);
        }
    }

    /// <summary>The inverse curve: sampled tables invert into a 4097-entry table by monotonic
    /// linear interpolation; parametric curves invert algebraically.</summary>
    public ToneCurve Inverse() => _table != null ? InvertTable(_table) : IsIdentity ? this : new(null, _g, _a, _b, _c, _d, _e, _f) { _inverse = !_inverse };

    private static ToneCurve InvertTable(float[] t)
    {
        // Monotonic table → sampled inverse, linear between the bracketing samples.
        int count = t.Length;
        // Only the end points decide the direction. k only moves forward across the 4097 evenly
        // spaced targets, so the inversion is one pass over the table.
        bool increasing = t[^1] >= t[0];
        var inv = new float[4097];
        int k = 0;
        for (int i = 0; i <= 4096; i++)
        {
            float y = i / 4096f;
            if (increasing)
            {
                while (k < count - 2 && t[k + 1] < y)
                {
                    k++;
                }

                float lo = t[k], hi = t[k + 1];
                // frac places y between samples k and k+1, and the position is normalized to
                // [0,1]. Example: for the table {0, 0.5, 1} and y = 0.75, k = 1 and frac = 0.5, so
                // the inverse is 1.5/2 = 0.75. A flat segment snaps to one of its ends.
                float frac = hi > lo ? Math.Clamp((y - lo) / (hi - lo), 0, 1) : y <= lo ? 0 : 1;
                inv[i] = (k + frac) / (count - 1);
            }
            else
            {
                // A decreasing table mirrors the search: k advances while the next sample is still
                // above y.
                while (k < count - 2 && t[k + 1] > y)
                {
                    k++;
                }

                float lo = t[k], hi = t[k + 1];
                float frac = lo > hi ? Math.Clamp((lo - y) / (lo - hi), 0, 1) : 0;
                inv[i] = (k + frac) / (count - 1);
            }
        }

        return new ToneCurve(inv, 1, 1, 0, 0, 0, 0, 0);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    private float EvalInverse(float y)
    {
        // Closed-form inverse of the parametric transfer. Below the value the linear
        // segment reaches at d (c·d + f), the inverse is linear too.
        double linMax = double.IsNegativeInfinity(_d) ? double.NegativeInfinity : _c * _d + _f;
        double v = y;
        double x;
        // At or above the toe's top value, the power is inverted; with a zero g or a the power
        // cannot be inverted, so the linear branches take over.
        if (v >= linMax && _g != 0 && _a != 0)
        {
            // e is added after the power, so it is removed before the inverse power.
            double t = v - _e;
            x = ((t > 0 ? DeterministicMath.Pow(t, 1.0 / _g) : 0) - _b) / _a;
            // Raising x to d keeps the result inside the power segment's domain. Example: for a
            // pure gamma of 2.2 the floor is 0, and y = 0.25 gives 0.25^(1/2.2) ≈ 0.5325.
            double floor = double.IsNegativeInfinity(_d) ? 0 : _d;
            if (x < floor)
            {
                x = floor;
            }
        }
        else if (_c != 0)
        {
            // Below the toe's top value, the linear segment is undone as (v - f)/c.
            x = (v - _f) / _c;
        }
        else
        {
            // Neither segment can be inverted, so the result is the break point d, or 0 when there
            // is none.
            x = double.IsNegativeInfinity(_d) ? 0 : _d;
        }

        return (float)x;
    }
}
