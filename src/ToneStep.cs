/*
 * Defines what a single point operation fused by ToneNode must provide, plus a base for operations
 * that map each colour plane on its own. A step reports its output format, validates its input,
 * says whether it is a no-op or channel-wise, and can run over a whole float row, one plane of
 * floats, or raw bytes. ChannelStep makes per-plane mapping its only behaviour and can wrap it in
 * sRGB decoding and encoding. ToneRow is the planar float buffer that the row methods share.
 */
using System.Globalization;
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// One point operation that belongs to a <see cref="ToneNode"/>.
/// </summary>
internal abstract class ToneStep
{
    /// <summary>Descriptor name of the operation.</summary>
    public abstract string Name { get; }

    /// <summary>Parameters recorded on the node, so two different operations stay different.</summary>
    public abstract OpParameter[] Parameters();

    /// <summary>Format produced from <paramref name="input"/>. Stays equal to the input for in-place steps.</summary>
    public virtual PixelFormat Output(PixelFormat input) => input;

    /// <summary>Throws when the step cannot take <paramref name="input"/>.</summary>
    public virtual void Validate(PixelFormat input) => RequireGrayOrRgb(input);

    /// <summary>True when the step cannot change a pixel.</summary>
    public virtual bool IsNoOp(PixelFormat input) => false;

    /// <summary>True when the step is a function of the pixel alone and can run through a channel in isolation.</summary>
    public virtual bool ChannelWise(PixelFormat input) => false;

    /// <summary>
    /// True when the step rewrites alpha as well as colour, so a following row pass must not
    /// dequantise it into premultiplication (see <see cref="ToneKernel.QuantizeRow"/>).
    /// </summary>
    public virtual bool ModifiesAlpha => false;

    /// <summary>Runs the step over one colour plane; only channel-wise steps support it.</summary>
    public virtual void ApplyChannel(int channel, Span<float> values)
        => throw new InvalidOperationException("Not a channel-wise step.");

    /// <summary>Runs the step over one row; a channel-wise step suffices for anything that maps each channel on its own.</summary>
    public virtual void Apply(ref ToneRow row)
    {
        // Only colour planes are visited, so alpha passes through untouched unless a subclass
        // overrides Apply.
        for (var c = 0; c < row.Colors; c++)
        {
            ApplyChannel(c, row.Plane(c));
        }
    }

    /// <summary>
    /// Runs a chain of exactly this step on one row of bytes, when the step has a format it handles
    /// directly. Returns false otherwise.
    /// </summary>
    public virtual bool TryApplyBytes(ReadOnlySpan<byte> source, Span<byte> destination, PixelFormat input, int width) => false;

    /// <summary>The descriptor the node records, so two different operations never share a key.</summary>
    public OpDescriptor Descriptor() => new(Name, Parameters());

    /// <summary>
    /// Any model other than gray or RGB throws, with a message asking for a conversion first.
    /// </summary>
    protected static void RequireGrayOrRgb(PixelFormat f)
    {
        if (f.Model is not (ColorModel.Gray or ColorModel.Rgb))
        {
            throw new ImageOperationException("Color and tone operations support gray and RGB images; convert CMYK or Lab first.");
        }
    }

    protected static OpParameter P(string name, double value) => new(name, value);
    protected static OpParameter P(string name, bool value) => new(name, value);
    protected static OpParameter P(string name, string value) => new(name, value);
    protected static OpParameter P(string name, long value) => new(name, value);
    /// <summary>
    /// Uses round-trip formatting with the invariant culture, so a value prints the same under any
    /// locale and different doubles print differently.
    /// </summary>
    protected static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
}

/// <summary>
/// A step that maps one colour plane independently of the others and of the pixel's position.
/// </summary>
internal abstract class ChannelStep : ToneStep
{
    protected ChannelStep(bool linear) => Linear = linear;

    /// <summary>When true the channel is decoded from sRGB, transformed, and encoded back rather than operated in the file's own encoding.</summary>
    public bool Linear { get; }

    /// <summary>
    /// Sealed as true, so every step derived from ChannelStep can be compiled into tables whatever
    /// the input format.
    /// </summary>
    public sealed override bool ChannelWise(PixelFormat input) => true;

    /// <summary>Override to skip channels the step leaves alone.</summary>
    protected virtual bool AppliesTo(int channel) => true;

    public sealed override void ApplyChannel(int channel, Span<float> values)
    {
        // A skipped channel keeps its values, so its lookup table reproduces the input ramp.
        if (!AppliesTo(channel))
        {
            return;
        }
        // In linear mode Map sees linear light, and the result is re-encoded so the span ends in
        // the file's encoding again.
        if (Linear)
        {
            SrgbTransfer.Decode(values);
            Map(values);
            SrgbTransfer.EncodeExact(values);
        }
        else
        {
            Map(values);
        }
    }

    /// <summary>Transforms the channel in place. In linear mode the span already holds linear light.</summary>
    protected abstract void Map(Span<float> values);

    /// <summary>
    /// Appends the linear flag after the subclass's own parameters, so the sRGB and linear forms of
    /// one operation get different descriptors. For example, one parameter in gives two out, with
    /// linear last.
    /// </summary>
    protected OpParameter[] With(params OpParameter[] parameters)
    {
        var all = new OpParameter[parameters.Length + 1];
        parameters.CopyTo(all, 0);
        all[^1] = P("linear", Linear);
        return all;
    }
}

/// <summary>A control point of a tone curve.</summary>
/// <param name="X">Input value.</param>
/// <param name="Y">Output value.</param>
public readonly record struct CurvePoint(double X, double Y);

/// <summary>
/// One row of samples as floats, stored planar: each plane starts 128 floats after the one before.
/// </summary>
internal ref struct ToneRow
{
    public Span<float> Buf;
    public int Width;
    public int Colors;
    public bool HasAlpha;
    public SampleType Sample;

    /// <summary>
    /// Planes sit 128 floats apart, so Width must not exceed 128 and Buf needs 128 floats per
    /// plane. ToneNode's 512-float buffer covers four planes.
    /// </summary>
    public readonly Span<float> Plane(int plane) => Buf.Slice(plane * 128, Width);
}
