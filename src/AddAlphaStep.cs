/*
 * Fills the alpha plane of each row with one constant and marks the row as having alpha. An input
 * that already has alpha counts as a no-op and keeps its format.
 */
namespace OneImage;

/// <summary>Adds a constant alpha channel to an image that has none.</summary>
internal sealed class AddAlphaStep(double alpha) : ToneStep
{
    private double _alpha = alpha;

    public override string Name => "add_alpha";

    public override OpParameter[] Parameters() => [P("alpha", _alpha)];

    public override PixelFormat Output(PixelFormat input) => input.HasAlpha
        ? input
        : new PixelFormat(input.Model, input.Sample, AlphaMode.Straight);

    public override bool IsNoOp(PixelFormat input) => input.HasAlpha;

    public override bool ModifiesAlpha => true;

    public override void Apply(ref ToneRow row)
    {
        var alpha = row.Plane(3);
        // The value is written as given, with no clamping to 0..1.
        alpha.Fill((float)_alpha);
        row.HasAlpha = true;
    }
}
