/*
 * Mixes R, G and B through a 3x3 or 3x4 matrix given row major, one row per output channel. The
 * constructor checks the count and finiteness and repacks the values into a fixed 3x4 float
 * layout. Offsets stay 0 when only nine values are given. The original doubles are kept in Values
 * for parameters and the no-op check. Only RGB input passes Validate, and alpha is left untouched.
 */
namespace OneImage;

/// <summary>Remixes the RGB channels: with nine values every output channel is a weighted sum of all inputs, and twelve values add a per-channel offset. The weights are neither nonnegative nor bounded by 1, so the output is free to clip.</summary>
/// <remarks>Linear mode decodes, mixes and encodes; the default mixes the encoded values.</remarks>
internal sealed class ChannelMixerStep : ToneStep
{
    private readonly float[] _m;

    private readonly bool _linear;

    public ChannelMixerStep(ReadOnlySpan<double> matrix, bool linear)
    {
        // Any other length, including an empty span, is rejected before anything is stored.
        if (matrix.Length is not (9 or 12))
        {
            throw new ArgumentException("The matrix needs 9 values (3x3) or 12 values (3x4 with offsets), row-major.", nameof(matrix));
        }

        _m = new float[12];
        Values = matrix.ToArray();
        for (var i = 0; i < matrix.Length; i++)
        {
            if (!double.IsFinite(matrix[i]))
            {
                throw new ArgumentOutOfRangeException(nameof(matrix), "Matrix values must be finite.");
            }
        }

        for (var row = 0; row < 3; row++)
        {
            // Width is 3 or 4, and each output row lands at stride 4 in _m. For example, with nine
            // values matrix[3], green's first weight, goes to _m[4].
            var width = matrix.Length / 3;
            for (var i = 0; i < width; i++)
            {
                _m[(row * 4) + i] = (float)matrix[(row * width) + i];
            }
        }

        _linear = linear;
    }

    /// <summary>The coefficients as given.</summary>
    public double[] Values { get; }

    public override string Name => "channel_mixer";

    public override OpParameter[] Parameters() =>
        [P("matrix", string.Join(',', Values.Select(Num))), P("linear", _linear)];

    public override void Validate(PixelFormat input)
    {
        if (input.Model != ColorModel.Rgb)
        {
            throw new ImageOperationException("ChannelMixer needs an RGB image.");
        }
    }

    public override bool IsNoOp(PixelFormat input)
    {
        // Identity means the 3x3 unit matrix with all offsets zero; with twelve values, the last
        // three are compared against 0.
        var identity = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        for (var i = 0; i < Values.Length; i++)
        {
            var expected = i < 9 ? identity[i] : 0;
            if (Values[i] != expected)
            {
                return false;
            }
        }

        return true;
    }

    public override void Apply(ref ToneRow row)
    {
        var r = row.Plane(0);
        var g = row.Plane(1);
        var b = row.Plane(2);
        if (_linear)
        {
            SrgbTransfer.Decode(r);
            SrgbTransfer.Decode(g);
            SrgbTransfer.Decode(b);
        }

        var m = _m;
        for (var i = 0; i < r.Length; i++)
        {
            // The inputs are saved before red is overwritten, so green and blue still mix the
            // original red.
            var x = r[i];
            var y = g[i];
            var z = b[i];
            r[i] = (m[0] * x) + (m[1] * y) + (m[2] * z) + m[3];
            g[i] = (m[4] * x) + (m[5] * y) + (m[6] * z) + m[7];
            b[i] = (m[8] * x) + (m[9] * y) + (m[10] * z) + m[11];
        }

        if (_linear)
        {
            SrgbTransfer.EncodeExact(r);
            SrgbTransfer.EncodeExact(g);
            SrgbTransfer.EncodeExact(b);
        }
    }
}
