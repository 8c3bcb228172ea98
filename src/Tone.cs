/*
 * Per-row tone steps that only rearrange the planes of a float ToneRow: dropping alpha, converting
 * between gray and RGB with or without alpha, and keeping a single channel. Each step reports its
 * output format and when it is a no-op separately from Apply, which mutates the row in place by
 * copying planes and updating its Colors and HasAlpha fields. Colors occupy planes 0 to 2, and
 * alpha lives in plane 3 whatever the color count.
 */
namespace OneImage;

// Alpha and channel steps: the ones that do not depend on tile position.

/// <summary>
/// remove_alpha: drops the alpha channel, which simply discards it (no alpha multiplication).
/// </summary>
internal sealed class RemoveAlphaStep : ToneStep
{
    public override string Name => "remove_alpha";
    public override OpParameter[] Parameters() => [];
    public override PixelFormat Output(PixelFormat input) => new(input.Model, input.Sample, AlphaMode.None);
    public override bool IsNoOp(PixelFormat input) => !input.HasAlpha;
    public override bool ModifiesAlpha => true;
    /// <summary>
    /// Only the flag is cleared; the values in plane 3 are left as they are.
    /// </summary>
    public override void Apply(ref ToneRow row) => row.HasAlpha = false;
}

/// <summary>
/// convert: changes the pixel format to the named one: a color model, a sample type and whether to
/// keep alpha. Going from RGB to gray uses the BT.709 luma weights; going from gray to RGB copies
/// the gray into all three channels.
/// </summary>
internal sealed class ConvertStep : ToneStep
{
    private readonly PixelFormat _out;
    public ConvertStep(PixelFormat target) => _out = target;

    public override string Name => "convert";
    public override OpParameter[] Parameters() => [
        P("model", _out.Model.ToString().ToLowerInvariant()),
        P("sample", _out.Sample.ToString().ToLowerInvariant()),
        P("alpha", _out.Alpha.ToString().ToLowerInvariant()),
    ];
    public override PixelFormat Output(PixelFormat input) => _out;
    /// <summary>
    /// The step is skipped only when model, sample and alpha all already match the target.
    /// </summary>
    public override bool IsNoOp(PixelFormat input) => input == _out;
    public override bool ModifiesAlpha => true;

    public override void Validate(PixelFormat input)
    {
        // Both the incoming format and the target are checked, not just one side.
        RequireGrayOrRgb(input);
        RequireGrayOrRgb(_out);
    }

    public override void Apply(ref ToneRow row)
    {
        // Gray to RGB: the gray plane is copied into the other two color planes.
        if (row.Colors == 1 && _out.Model == ColorModel.Rgb)
        {
            row.Plane(0).CopyTo(row.Plane(1));
            row.Plane(0).CopyTo(row.Plane(2));
            row.Colors = 3;
        }
        // RGB to gray: BT.709 weights.
        else if (row.Colors == 3 && _out.Model == ColorModel.Gray)
        {
            var r = row.Plane(0); var g = row.Plane(1); var b = row.Plane(2);
            // Luma overwrites plane 0 in place; each x reads r[x] before writing it, so the
            // original red is used.
            for (var x = 0; x < r.Length; x++) r[x] = 0.2126f * r[x] + 0.7152f * g[x] + 0.0722f * b[x];
            row.Colors = 1;
        }

        // Adding alpha fills the alpha plane as opaque.
        if (_out.HasAlpha && !row.HasAlpha) row.Plane(3).Fill(1.0f);
        row.HasAlpha = _out.HasAlpha;
    }
}

/// <summary>
/// extract_channel: keeps one channel, and what is left is a gray image with no alpha.
/// </summary>
internal sealed class ExtractChannelStep : ToneStep
{
    private readonly int _channel;
    public ExtractChannelStep(int channel) => _channel = channel;

    public override string Name => "extract_channel";
    public override OpParameter[] Parameters() => [P("channel", (long)_channel)];
    public override PixelFormat Output(PixelFormat input) => new(ColorModel.Gray, input.Sample, AlphaMode.None);
    public override bool ModifiesAlpha => false;

    public override void Validate(PixelFormat input)
    {
        RequireGrayOrRgb(input);
        // The unsigned compare rejects negatives too: channel -1 becomes a huge uint, above any
        // channel count.
        if ((uint)_channel >= (uint)input.ChannelCount) throw new ImageOperationException("The image has no such channel.");
    }

    // A color channel is plane _channel; the channel after the colors is alpha, in plane 3.
    public override void Apply(ref ToneRow row)
    {
        // Example: gray with alpha and channel 1, where 1 is not below Colors 1, so plane 3 is
        // copied; channel 0 needs no copy at all.
        var from = _channel < row.Colors ? _channel : 3;
        if (from != 0) row.Plane(from).CopyTo(row.Plane(0));
        row.Colors = 1;
        row.HasAlpha = false;
    }
}
