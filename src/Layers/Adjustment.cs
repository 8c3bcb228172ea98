/*
 * An adjustment is a named point operation on an image, with the parameters that describe it.
 * The operation runs on whatever an adjustment layer covers and must keep the image's size and
 * format, which TileJob checks on every use.
 */
namespace OneImage.Layers;

/// <summary>
/// What an <see cref="AdjustmentLayer"/> does to the layers beneath it: a point operation such as
/// <c>img => img.Levels(0, 1, 1, 0.5)</c>, with a name and parameters for the layer's description.
/// </summary>
public sealed class Adjustment
{
    private readonly Func<Image, Image> _apply;

    public Adjustment(string name, Func<Image, Image> apply, params OpParameter[] parameters)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(apply);
        Name = name;
        _apply = apply;
        Parameters = parameters.ToArray();
    }

    public string Name { get; }

    public IReadOnlyList<OpParameter> Parameters { get; }

    /// <summary>Runs the operation over an image of the covered pixels.</summary>
    internal Image Apply(Image input) => _apply(input);
}
