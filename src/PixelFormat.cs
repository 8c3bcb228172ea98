/*
 * Describes a pixel layout by colour model, sample type and alpha mode, and derives channel counts
 * and byte sizes from these for buffer sizing and kernel dispatch. Predefined combinations cover
 * common gray, RGB, CMYK and Lab layouts. Equality and hashing use all three fields, so two
 * formats built separately from the same values compare equal and can be used as keys.
 */
namespace OneImage;

/// <summary>
/// The shape of a raster: colour model, alpha and channel width.
/// </summary>
/// <remarks>
/// A node states the format it consumes and produces, and conversions are ordinary operations
/// in the graph.
/// </remarks>
public readonly struct PixelFormat : IEquatable<PixelFormat>
{
    /// <summary>
    /// Model or sample values above 3, or an alpha value above 2, throw ArgumentOutOfRangeException
    /// before any field is set.
    /// </summary>
    public PixelFormat(ColorModel model, SampleType sample, AlphaMode alpha = AlphaMode.None)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)model, 3);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)sample, 3);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)alpha, 2);
        Model = model;
        Sample = sample;
        Alpha = alpha;
    }

    /// <summary>
    /// Decides ColorChannels: gray has one, RGB and Lab have three, and any other model has four.
    /// </summary>
    public ColorModel Model { get; }

    /// <summary>
    /// Decides BytesPerSample: U8 is 1, U16 and F16 are 2, and anything else is 4. For example,
    /// Rgba16 has 4 channels × 2 bytes = 8 bytes per pixel.
    /// </summary>
    public SampleType Sample { get; }

    /// <summary>
    /// None means no alpha channel. Any other mode adds one channel to ChannelCount, so Rgba8
    /// counts 3 + 1 = 4.
    /// </summary>
    public AlphaMode Alpha { get; }

    /// <summary>Gray without alpha, 8-bit. One byte per pixel.</summary>
    public static PixelFormat Gray8 { get; } = new(ColorModel.Gray, SampleType.U8);
    /// <summary>Gray with separate straight alpha, 8-bit.</summary>
    public static PixelFormat GrayAlpha8 { get; } = new(ColorModel.Gray, SampleType.U8, AlphaMode.Straight);
    /// <summary>Gray, 16-bit.</summary>
    public static PixelFormat Gray16 { get; } = new(ColorModel.Gray, SampleType.U16);
    /// <summary>Gray with separate straight alpha, 16-bit.</summary>
    public static PixelFormat GrayAlpha16 { get; } = new(ColorModel.Gray, SampleType.U16, AlphaMode.Straight);
    /// <summary>Gray, 32-bit float.</summary>
    public static PixelFormat GrayF32 { get; } = new(ColorModel.Gray, SampleType.F32);

    /// <summary>RGB, 8-bit.</summary>
    public static PixelFormat Rgb8 { get; } = new(ColorModel.Rgb, SampleType.U8);
    /// <summary>RGBA, 8-bit straight.</summary>
    public static PixelFormat Rgba8 { get; } = new(ColorModel.Rgb, SampleType.U8, AlphaMode.Straight);
    /// <summary>RGBA, 8-bit premultiplied.</summary>
    public static PixelFormat Rgba8Premultiplied { get; } = new(ColorModel.Rgb, SampleType.U8, AlphaMode.Premultiplied);
    /// <summary>RGB, 16-bit.</summary>
    public static PixelFormat Rgb16 { get; } = new(ColorModel.Rgb, SampleType.U16);
    /// <summary>RGBA, 16-bit straight.</summary>
    public static PixelFormat Rgba16 { get; } = new(ColorModel.Rgb, SampleType.U16, AlphaMode.Straight);
    /// <summary>RGBA, half float straight.</summary>
    public static PixelFormat RgbaF16 { get; } = new(ColorModel.Rgb, SampleType.F16, AlphaMode.Straight);
    /// <summary>RGB, 32-bit float.</summary>
    public static PixelFormat RgbF32 { get; } = new(ColorModel.Rgb, SampleType.F32);
    /// <summary>RGBA, 32-bit float straight.</summary>
    public static PixelFormat RgbaF32 { get; } = new(ColorModel.Rgb, SampleType.F32, AlphaMode.Straight);
    /// <summary>RGBA, 32-bit float premultiplied.</summary>
    public static PixelFormat RgbaF32Premultiplied { get; } = new(ColorModel.Rgb, SampleType.F32, AlphaMode.Premultiplied);

    /// <summary>CMYK, 8-bit.</summary>
    public static PixelFormat Cmyk8 { get; } = new(ColorModel.Cmyk, SampleType.U8);
    /// <summary>CMYK, 16-bit.</summary>
    public static PixelFormat Cmyk16 { get; } = new(ColorModel.Cmyk, SampleType.U16);

    /// <summary>CIE L*a*b*, 32-bit float.</summary>
    public static PixelFormat LabF32 { get; } = new(ColorModel.Lab, SampleType.F32);

    /// <summary>True when pixels carry a separate alpha channel.</summary>
    public bool HasAlpha => Alpha != AlphaMode.None;

    /// <summary>Colour channels only, without alpha.</summary>
    public int ColorChannels => Model switch
    {
        ColorModel.Gray => 1,
        ColorModel.Rgb => 3,
        ColorModel.Lab => 3,
        _ => 4,
    };

    /// <summary>All channels a row of this format carries; kernels dispatch on this width.</summary>
    public int ChannelCount => ColorChannels + (HasAlpha ? 1 : 0);

    /// <summary>Bytes per stored sample, used for buffer sizing.</summary>
    public int BytesPerSample => Sample switch
    {
        SampleType.U8 => 1,
        SampleType.U16 => 2,
        SampleType.F16 => 2,
        _ => 4,
    };

    /// <summary>Stride in bytes for one pixel of this format.</summary>
    public int BytesPerPixel => ChannelCount * BytesPerSample;

    /// <summary>
    /// Equality compares all three fields. Rgba8 and Rgba8Premultiplied, for example, differ only
    /// in alpha and so are not equal.
    /// </summary>
    public static bool operator ==(PixelFormat left, PixelFormat right) => left.Equals(right);

    public static bool operator !=(PixelFormat left, PixelFormat right) => !left.Equals(right);

    public bool Equals(PixelFormat other) => Model == other.Model && Sample == other.Sample && Alpha == other.Alpha;

    public override bool Equals(object? obj) => obj is PixelFormat other && Equals(other);

    /// <summary>
    /// Each field gets its own byte: model in bits 16–23, sample in bits 8–15 and alpha in bits
    /// 0–7. Formats that pass the constructor's checks therefore never share a hash.
    /// </summary>
    public override int GetHashCode() => ((byte)Model << 16) | ((byte)Sample << 8) | (byte)Alpha;

    /// <summary>
    /// Prints the three enum names separated by slashes, for example Rgb/U8/Straight for Rgba8.
    /// </summary>
    public override string ToString() => $"{Model}/{Sample}/{Alpha}";
}
