/*
 * Defines the float32 stages that a color transform pipeline chains together: each stage reads n
 * interleaved pixels of In channels and writes n pixels of Out channels. The per-channel stages
 * (curves, scale and clamp) work on any channel count. The matrix and Lab/XYZ stages fix three
 * channels, and the gray stages convert between one and three. MatrixStage keeps double
 * coefficients, so Compose and ScaleStage.ToMatrix can fold neighbouring affine steps exactly; it
 * rounds to float only for Apply. CurveStage can swap its curves for lookup tables through
 * Tabulated.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// One stage of a color transform pipeline: maps n interleaved float pixels with In channels
/// to n pixels with Out channels.
/// </summary>
internal abstract class Stage
{
    /// <summary>
    /// In and Out fix the per-pixel channel counts that Apply uses to index src and dst, so src
    /// needs at least n·In floats and dst at least n·Out.
    /// </summary>
    protected Stage(int inChannels, int outChannels)
    {
        In = inChannels;
        Out = outChannels;
    }

    public int In { get; }
    public int Out { get; }

    /// <summary>Transform n pixels in float32: src holds In channels, dst Out channels, interleaved.</summary>
    public abstract void Apply(ReadOnlySpan<float> src, Span<float> dst, int n);
}

/// <summary>One tone curve per channel.</summary>
internal sealed class CurveStage : Stage
{
    private readonly ToneCurve[] _curves;

    public CurveStage(ToneCurve[] curves) : base(curves.Length, curves.Length) => _curves = curves;

    /// <summary>
    /// All returns true on an empty array, so a stage with no curves also counts as identity.
    /// </summary>
    public bool IsIdentity => _curves.All(c => c.IsIdentity);

    /// <summary>The same stage with every curve compiled into a lookup table
    /// (see <see cref="ToneCurve.Tabulate"/>).</summary>
    public CurveStage Tabulated() => new(_curves.Select(c => c.Tabulate()).ToArray());

    /// <summary>
    /// Walks the buffer one channel at a time with stride c, so a single curve stays fixed through
    /// the inner loop; with 3 channels, channel 1 touches indices 1, 4, 7 and so on. Each output
    /// reads only the input at the same index, so one buffer can serve as both src and dst.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        int c = _curves.Length;
        for (int ch = 0; ch < c; ch++)
        {
            var curve = _curves[ch];
            int s = 0;
            int d = ch;
            while (s < n)
            {
                dst[d] = curve.Eval(src[d]);
                s++;
                d += c;
            }
        }
    }
}

/// <summary>A 3x3 matrix plus offset over interleaved three-channel pixels.</summary>
internal sealed class MatrixStage : Stage
{
    /// <summary>
    /// Apply reads only this float copy: the row-major 3x3 matrix sits in _f[0..8] and the offsets
    /// in _f[9..11]. M and O keep the doubles for exact composition.
    /// </summary>
    private readonly float[] _f; // 9 matrix + 3 offset, float32 operands

    /// <summary>
    /// m must hold at least nine row-major coefficients. offset may be shorter than three: missing
    /// entries stay 0, and entries past the third are ignored.
    /// </summary>
    public MatrixStage(ReadOnlySpan<double> m, ReadOnlySpan<double> offset) : base(3, 3)
    {
        M = m.ToArray();
        O = new double[3];
        for (int i = 0; i < 3 && i < offset.Length; i++)
        {
            O[i] = offset[i];
        }

        _f = new float[12];
        for (int i = 0; i < 9; i++)
        {
            _f[i] = (float)M[i];
        }

        for (int i = 0; i < 3; i++)
        {
            _f[9 + i] = (float)O[i];
        }
    }

    public double[] M { get; }
    public double[] O { get; }

    /// <summary>Exact matrix/offset composition (first applied, then second).</summary>
    public static MatrixStage Compose(MatrixStage first, MatrixStage second)
    {
        // Builds first-then-second as one stage: the matrix is second.M × first.M and the offset
        // is second.M × first.O + second.O. Example: if first maps x to 2x + 1 and second adds 3
        // to x, the result maps x to 2x + 4.
        var m = new double[9];
        var o = new double[3];
        for (int r = 0; r < 3; r++)
        {
            for (int c = 0; c < 3; c++)
            {
                // Row r of second times column c of first, with both arrays row-major.
                m[r * 3 + c] = second.M[r * 3] * first.M[c] +
                               second.M[r * 3 + 1] * first.M[3 + c] +
                               second.M[r * 3 + 2] * first.M[6 + c];
            }

            o[r] = second.M[r * 3] * first.O[0] + second.M[r * 3 + 1] * first.O[1] +
                   second.M[r * 3 + 2] * first.O[2] + second.O[r];
        }

        return new MatrixStage(m, o);
    }

    /// <summary>
    /// All three inputs of a pixel are read before any output is written, so the stage works in
    /// place; the arithmetic uses the float-rounded coefficients.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        var f = _f;
        for (int i = 0; i < n; i++)
        {
            int p = i * 3;
            float x = src[p];
            float y = src[p + 1];
            float z = src[p + 2];
            dst[p] = f[0] * x + f[1] * y + f[2] * z + f[9];
            dst[p + 1] = f[3] * x + f[4] * y + f[5] * z + f[10];
            dst[p + 2] = f[6] * x + f[7] * y + f[8] * z + f[11];
        }
    }
}

/// <summary>Per-channel affine scale and offset.</summary>
internal sealed class ScaleStage : Stage
{
    private readonly float[] _s;
    private readonly float[] _o;

    /// <summary>
    /// The channel count comes from scale; offset must hold at least as many entries, or the copy
    /// loop throws.
    /// </summary>
    public ScaleStage(ReadOnlySpan<double> scale, ReadOnlySpan<double> offset) : base(scale.Length, scale.Length)
    {
        Scale = scale.ToArray();
        Offset = offset.ToArray();
        _s = new float[scale.Length];
        _o = new float[scale.Length];
        for (int i = 0; i < _s.Length; i++)
        {
            _s[i] = (float)scale[i];
            _o[i] = (float)offset[i];
        }
    }

    public double[] Scale { get; }
    public double[] Offset { get; }

    /// <summary>The three-channel scale and offset as an equivalent diagonal MatrixStage.</summary>
    public MatrixStage ToMatrix() => new(stackalloc double[] { Scale[0], 0, 0, 0, Scale[1], 0, 0, 0, Scale[2] }, Offset);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        int c = _s.Length;
        int i = 0;
        for (int p = 0; p < n; p++)
        {
            for (int ch = 0; ch < c; ch++)
            {
                // i runs over the flat interleaved buffer while ch picks the coefficient; with 2
                // channels, element 5 uses _s[1] and _o[1].
                dst[i] = src[i] * _s[ch] + _o[ch];
                i++;
            }
        }
    }
}

/// <summary>Multidimensional LUT; delegates to GridKernel.</summary>
internal sealed class GridStage : Stage
{
    private readonly Grid _grid;

    public GridStage(Grid grid) : base(grid.Inputs, grid.Outputs) => _grid = grid;

    /// <summary>
    /// The grid fixes the channel counts, and GridKernel.Eval does all the work.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
        => GridKernel.Eval(_grid, src, dst, n, true);
}

/// <summary>XYZ → CIELAB relative to the D50 white point.</summary>
internal sealed class XyzToLabStage : Stage
{
    public XyzToLabStage() : base(3, 3)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        for (int p = 0; p < n; p++)
        {
            int i = p * 3;
            // X and Z are divided by the D50 white (0.9642, 1, 0.8249), so the white point itself
            // gives fx = fy = fz = 1 and therefore L = 100, a = 0, b = 0.
            float fx = LabF(src[i] / 0.9642f);
            float fy = LabF(src[i + 1]);
            float fz = LabF(src[i + 2] / 0.8249f);
            dst[i] = 116 * fy - 16;
            dst[i + 1] = 500 * (fx - fy);
            dst[i + 2] = 200 * (fy - fz);
        }
    }

    /// <summary>
    /// CIE piecewise function: the cube root above 216/24389 (about 0.008856), otherwise
    /// (24389/27·t + 16)/116. Both branches give 24/116 at the threshold, and the linear branch
    /// stays finite for negative t.
    /// </summary>
    private static float LabF(float t)
        => t > 216.0f / 24389 ? DeterministicMath.CbrtF(t) : (24389.0f / 27 * t + 16) / 116;
}

/// <summary>CIELAB → XYZ relative to the D50 white point.</summary>
internal sealed class LabToXyzStage : Stage
{
    public LabToXyzStage() : base(3, 3)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        for (int p = 0; p < n; p++)
        {
            int i = p * 3;
            // Inverts XyzToLab: l is fy, and a and b shift it to fx and fz. Example: L = 100 and a
            // = b = 0 give fx = fy = fz = 1, so X, Y, Z = 0.9642, 1, 0.8249.
            float l = (src[i] + 16) / 116;
            float fx = l + src[i + 1] / 500;
            float fz = l - src[i + 2] / 200;
            dst[i] = Inv(fx) * 0.9642f;
            dst[i + 1] = Inv(l);
            dst[i + 2] = Inv(fz) * 0.8249f;
        }
    }

    /// <summary>
    /// Inverse of LabF: the cube is kept above the same threshold; below it, the linear segment is
    /// undone with the factor 27/24389.
    /// </summary>
    private static float Inv(float f)
    {
        float c = f * f * f;
        return c > 216.0f / 24389 ? c : (116 * f - 16) * (27.0f / 24389);
    }
}

/// <summary>Gray → XYZ: the gray value as Y, scaled to the D50 white point.</summary>
internal sealed class GrayToXyzStage : Stage
{
    public GrayToXyzStage() : base(1, 3)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        for (int p = 0; p < n; p++)
        {
            // With one input channel, the pixel index p is also the source index; the output
            // stride is 3.
            float y = src[p];
            dst[p * 3] = y * 0.9642f;
            dst[p * 3 + 1] = y;
            dst[p * 3 + 2] = y * 0.8249f;
        }
    }
}

/// <summary>XYZ → Gray: the luminance Y.</summary>
internal sealed class XyzToGrayStage : Stage
{
    public XyzToGrayStage() : base(3, 1)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        for (int p = 0; p < n; p++)
        {
            // Keeps the Y channel, offset 1 of each XYZ triple, and drops X and Z.
            dst[p] = src[p * 3 + 1];
        }
    }
}

/// <summary>Clamp every channel to [0,1]; NaN becomes 0.</summary>
internal sealed class ClampStage : Stage
{
    public ClampStage(int channels) : base(channels, channels)
    {
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public override void Apply(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        int total = n * In;
        for (int i = 0; i < total; i++)
        {
            float v = src[i];
            // NaN fails v > 0 and becomes 0, as negatives do; values above 1 become 1. For
            // example, -0.2, 0.5 and 1.7 become 0, 0.5 and 1.
            dst[i] = v > 0 ? (v > 1 ? 1 : v) : 0;
        }
    }
}
