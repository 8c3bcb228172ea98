/*
 * Replaces each RGB pixel with a weighted luma. 8-bit RGB rows without premultiplied alpha go
 * through a byte kernel; other rows use a float path over separate planes. The result either stays
 * as three equal channels or the row shrinks to a single colour plane. Alpha is never touched.
 */
namespace OneImage;

using OneImage.Kernels;

/// <summary>Converts RGB to luma with BT.709 coefficients, optionally in linear light, and optionally to a single channel gray image.</summary>
internal sealed class GrayscaleStep(bool linear, bool toGrayFormat) : ToneStep
{
    private bool _linear = linear;

    private bool _toGrayFormat = toGrayFormat;

    public override string Name => "grayscale";

    public override OpParameter[] Parameters() => [P("linear", _linear), P("to_gray_format", _toGrayFormat)];

    public override PixelFormat Output(PixelFormat input) => _toGrayFormat && input.Model == ColorModel.Rgb
            ? new PixelFormat(ColorModel.Gray, input.Sample, input.Alpha) : input;

    public override bool IsNoOp(PixelFormat input) => input.Model == ColorModel.Gray;

    public override bool ModifiesAlpha => false;

    public override void Apply(ref ToneRow row)
    {
        var r = row.Plane(0);
        var g = row.Plane(1);
        var b = row.Plane(2);
        // For 8-bit rows the floats are rounded to 0..255 integers and passed to ToneKernel's
        // integer luma functions, choosing the linear or encoded variant by _linear.
        if (row.Sample == SampleType.U8)
        {
            for (var i = 0; i < r.Length; i++)
            {
                // Example: 0.5 becomes (int)(127.5 + 0.5) = 128.
                var ri = (int)(r[i] * 255f + 0.5f);
                var gi = (int)(g[i] * 255f + 0.5f);
                var bi = (int)(b[i] * 255f + 0.5f);
                r[i] = (_linear ? ToneKernel.Luma8(ri, gi, bi) : ToneKernel.LumaEncoded8(ri, gi, bi)) / 255f;
            }
        }
        else
        {
            // In linear mode the weights are applied to decoded values, and the sum is encoded
            // back afterwards.
            if (_linear)
            {
                SrgbTransfer.Decode(r);
                SrgbTransfer.Decode(g);
                SrgbTransfer.Decode(b);
            }

            for (var i = 0; i < r.Length; i++)
            {
                // Example in encoded mode: pure red (1, 0, 0) gives 0.2126.
                r[i] = ((0.2126f * r[i]) + (0.7152f * g[i])) + (0.0722f * b[i]);
            }

            if (_linear)
            {
                SrgbTransfer.EncodeExact(r);
            }
        }

        if (_toGrayFormat)
        {
            // Only the red plane holds the result, which is enough once the row reports a single
            // colour.
            row.Colors = 1;
        }
        else
        {
            // Otherwise the gray is copied into all three planes so the row stays RGB.
            r.CopyTo(g);
            r.CopyTo(b);
        }
    }

    /// <summary>Converts a row of 8-bit straight RGB bytes with the shared byte kernel.</summary>
    public override bool TryApplyBytes(
        ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat input, int width)
    {
        if (input.Sample != SampleType.U8 || input.Alpha == AlphaMode.Premultiplied || input.Model != ColorModel.Rgb)
        {
            return false;
        }

        ToneKernel.GrayscaleRow8(source, destination, width, input.ChannelCount, _toGrayFormat, _linear);
        return true;
    }
}
