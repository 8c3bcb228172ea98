/*
 * A fill layer paints a brush over the whole document. It keeps the rendered result as a node and
 * rebuilds it lazily after the brush changes. Its bounds always equal the document's, and its
 * description lists the brush's parameters under a brush prefix.
 */
using System.Numerics;
using OneImage.Drawing;

namespace OneImage.Layers;

/// <summary>
/// A layer filled with a brush, covering the document's bounds. The rendered fill is cached
/// until the brush changes.
/// </summary>
public sealed class FillLayer : Layer, IDisposable
{
    private Brush _brush;
    private Node? _node;

    internal FillLayer(Document document, string name, Brush brush)
        : base(document, LayerKind.Fill, name) => _brush = brush;

    public Brush Brush
    {
        get => _brush;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            _brush = value;
            // Dropping the cached node makes ContentNode render the new brush on next use; a
            // change is reported even if the same brush is assigned again.
            _node = null;
            Changed(Bounds);
        }
    }

    public override ImageRect Bounds => Document.Bounds;

    public void Dispose()
    {
        Parent?.Remove(this);
        DisposeContent();
    }

    /// <summary>The fill as rendered once, cached until the brush changes.</summary>
    internal Node ContentNode()
    {
        if (_node is null)
        {
            // The temporary canvas is disposed when the method returns; only the resulting node is
            // kept.
            using var tmp = new Canvas(Document.Width, Document.Height, Document.Format);
            _node = tmp.Snapshot().Fill(_brush, OneImage.Drawing.Path.Rectangle(0, 0, Document.Width, Document.Height)).Root;
        }
        return _node;
    }

    internal override void DescribeSelf(List<OpParameter> parameters)
    {
        foreach (var p in _brush.Describe()) parameters.Add(new OpParameter("brush." + p.Name, p.Value));
    }
}
