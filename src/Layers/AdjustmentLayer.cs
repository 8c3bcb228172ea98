/*
 * An adjustment layer holds an Adjustment value and no pixels. Its bounds are the document's, so
 * any change to it invalidates the whole canvas.
 */
namespace OneImage.Layers;

/// <summary>
/// A layer that transforms whatever is composited beneath it, inside its scope (the layers below,
/// or the group it's in). It renders nothing of its own.
/// </summary>
public sealed class AdjustmentLayer : Layer, IDisposable
{
    private Adjustment _adjustment;

    internal AdjustmentLayer(Document document, string name, Adjustment adjustment)
        : base(document, LayerKind.Adjustment, name) => _adjustment = adjustment;

    /// <summary>What the adjustment does.</summary>
    public Adjustment Adjustment
    {
        get => _adjustment;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Every assignment, even of the same adjustment, is reported as a change.
            _adjustment = value;
            Changed(Bounds);
        }
    }

    public override ImageRect Bounds => Document.Bounds;

    public void Dispose()
    {
        Parent?.Remove(this);
        DisposeContent();
    }

    internal override void DescribeSelf(List<OpParameter> parameters)
    {
        // The adjustment's name comes first, followed by its parameters prefixed with adjustment.
        parameters.Add(new OpParameter("adjustment", _adjustment.Name));
        foreach (var p in _adjustment.Parameters) parameters.Add(new OpParameter("adjustment." + p.Name, p.Value));
    }
}
