/*
 * Applies a colour matrix to rows of pixels in one of two ways. 8-bit RGB rows without
 * premultiplied alpha go to a byte kernel; other rows take a float path over separate R, G, B and
 * A planes. The constructor validates the entries and precomputes two flags from the alpha column:
 * _alphaIdentity when alpha passes through unchanged, and _addsAlpha when an opaque input would
 * come out with colour-dependent or reduced alpha. These flags decide the output format and
 * whether alpha is written at all. In the float path, colour outputs are left unclamped while
 * alpha outputs are clamped to 0..1.
 */
namespace OneImage;

using System.Numerics;
using OneImage.Kernels;

/// <summary>Applies a <see cref="ColorMatrix"/> to RGB rows, with a SIMD path; 8-bit straight RGB bytes go to the shared <see cref="ColorMatrixKernel"/>. The output gains straight alpha when the matrix produces alpha.</summary>
internal sealed class ColorMatrixStep : ToneStep
{
    private const float Limit = 1000000f;
    private readonly ColorMatrix _matrix;
    private readonly float[] _m = new float[20];
    private readonly bool _alphaIdentity;
    private readonly bool _addsAlpha;

    public ColorMatrixStep(ColorMatrix matrix)
    {
        matrix.CopyTo(_m);
        foreach (var entry in _m)
        {
            // Written as a negated <= so that NaN, which fails every comparison, is rejected along
            // with infinities and magnitudes above Limit.
            if (!(float.Abs(entry) <= Limit))
            {
                throw new ArgumentOutOfRangeException(nameof(matrix), "Matrix values must be finite and at most 1,000,000 in magnitude.");
            }
        }

        _matrix = matrix;
        // Alpha passes through exactly when the alpha column is (0, 0, 0, 1) with zero offset.
        _alphaIdentity = _m[3] == 0 && _m[7] == 0 && _m[11] == 0 && _m[15] == 1 && _m[19] == 0;
        // An input without alpha is treated as alpha 1, so when the colour weights into alpha are
        // zero, its output alpha is M44 + M54. Below 1 the result is no longer opaque and needs an
        // alpha channel. Opacity(0.5) gives 0.5 and adds alpha; Identity gives 1 and does not.
        var translate = _m[15] + _m[19];
        _addsAlpha = _m[3] != 0 || _m[7] != 0 || _m[11] != 0 || translate < 1;
    }

    public override string Name => "color_matrix";

    public override OpParameter[] Parameters() => [P("matrix", _matrix.ToParameter())];

    public override bool IsNoOp(PixelFormat input) => _matrix.IsIdentity;

    public override bool ModifiesAlpha => !_alphaIdentity;

    public override PixelFormat Output(PixelFormat input)
    {
        // Existing alpha keeps its mode. The model is always RGB, so a gray input comes out as
        // RGB.
        var alpha = input.HasAlpha ? input.Alpha : _addsAlpha ? AlphaMode.Straight : AlphaMode.None;
        return new(ColorModel.Rgb, input.Sample, alpha);
    }

    public override bool TryApplyBytes(
        ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat input, int width)
    {
        if (input.Sample != SampleType.U8 || input.Model != ColorModel.Rgb || input.Alpha == AlphaMode.Premultiplied)
        {
            return false;
        }

        var output = Output(input);
        // With input alpha, alpha is written only when the matrix changes it. Without input alpha,
        // it is written only when a new channel is added.
        var growsAlpha = input.HasAlpha ? !_alphaIdentity : _addsAlpha;
        ColorMatrixKernel.Apply8(source, destination, width, input.ChannelCount, output.ChannelCount, growsAlpha, _m);
        return true;
    }

    public override void Apply(ref ToneRow row)
    {
        // A gray row is widened to RGB by copying the gray plane into green and blue before
        // mixing.
        if (row.Colors == 1)
        {
            Span<float> value = row.Plane(0);
            value.CopyTo(row.Plane(1));
            value = row.Plane(0);
            value.CopyTo(row.Plane(2));
            row.Colors = 3;
        }

        var hadAlpha = row.HasAlpha;
        var growsAlpha = hadAlpha ? !_alphaIdentity : _addsAlpha;
        var r = row.Plane(0);
        var g = row.Plane(1);
        var b = row.Plane(2);
        var a = row.Plane(3);
        if (!hadAlpha)
        {
            // A missing alpha counts as opaque, so the matrix's alpha row contributes as it would
            // for a fully opaque pixel.
            a.Fill(1);
        }

        var m = _m;
        var count = r.Length;
        var i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var width = Vector<float>.Count;
            // Each entry is broadcast once into a vector, so the loop below handles a whole vector
            // of pixels per multiply.
            Vector<float> m00 = new(m[0]),
                m01 = new(m[1]),
                m02 = new(m[2]),
                m03 = new(m[3]),
                m10 = new(m[4]),
                m11 = new(m[5]),
                m12 = new(m[6]),
                m13 = new(m[7]),
                m20 = new(m[8]),
                m21 = new(m[9]),
                m22 = new(m[10]),
                m23 = new(m[11]),
                m30 = new(m[12]),
                m31 = new(m[13]),
                m32 = new(m[14]),
                m33 = new(m[15]),
                m40 = new(m[16]),
                m41 = new(m[17]),
                m42 = new(m[18]),
                m43 = new(m[19]);
            // Handles full vectors only. The scalar loop below picks up the remaining count %
            // Vector<float>.Count pixels, for example 3 of 19 with eight lanes.
            for (; i <= count - width; i += width)
            {
                // All four inputs are loaded before any plane is written, so G, B and A are
                // computed from the original red, not the new one.
                var rv = new Vector<float>(r[i..]);
                var gv = new Vector<float>(g[i..]);
                var bv = new Vector<float>(b[i..]);
                var av = new Vector<float>(a[i..]);
                var result = (rv * m00) + (gv * m10) + (bv * m20) + (av * m30) + m40;
                result.CopyTo(r[i..]);
                result = (rv * m01) + (gv * m11) + (bv * m21) + (av * m31) + m41;
                result.CopyTo(g[i..]);
                result = (rv * m02) + (gv * m12) + (bv * m22) + (av * m32) + m42;
                result.CopyTo(b[i..]);
                if (growsAlpha)
                {
                    result = Vector.Min(Vector.Max((rv * m03) + (gv * m13) + (bv * m23) + (av * m33) + m43, Vector<float>.Zero), Vector<float>.One);
                    result.CopyTo(a[i..]);
                }
            }
        }

        for (; i < count; i++)
        {
            // As in the vector path, the inputs are saved before the planes are overwritten.
            var x = r[i];
            var y = g[i];
            var z = b[i];
            var q = a[i];
            r[i] = (x * m[0]) + (y * m[4]) + (z * m[8]) + (q * m[12]) + m[16];
            g[i] = (x * m[1]) + (y * m[5]) + (z * m[9]) + (q * m[13]) + m[17];
            b[i] = (x * m[2]) + (y * m[6]) + (z * m[10]) + (q * m[14]) + m[18];
            if (growsAlpha)
            {
                var result = (x * m[3]) + (y * m[7]) + (z * m[11]) + (q * m[15]) + m[19];
                a[i] = Math.Min(Math.Max(result, 0), 1);
            }
        }

        // Once the matrix adds alpha, the row keeps an alpha plane; an existing alpha plane is
        // never removed here.
        row.HasAlpha = hadAlpha || _addsAlpha;
    }
}
