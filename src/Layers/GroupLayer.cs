/*
 * A group owns an ordered list of child layers and keeps each child's Parent link in step with
 * that list. Insert, Remove and Move validate the request, edit the list and then call
 * ChangedAround. ChangedAround invalidates the affected children or, when clipping links are
 * involved, the whole group. Bounds and ChildReach are recomputed from the children on each read,
 * so they follow the current tree. Describe recurses through DescribeChildren, and Dispose
 * disposes each child after detaching the group.
 */
using System.Numerics;
using OneImage.Drawing;

namespace OneImage.Layers;

/// <summary>A layer that renders its children, composited per its own opacity and blend mode.</summary>
public sealed class GroupLayer : Layer, IDisposable
{
    /// <summary>
    /// Limits nesting, counted as the ancestors of the target group plus the height of an inserted
    /// group.
    /// </summary>
    public const int MaxDepth = 64;

    private readonly List<Layer> _children = [];
    /// <summary>
    /// Groups start as pass-through.
    /// </summary>
    private bool _passThrough = true;

    internal GroupLayer(Document document, string name) : base(document, LayerKind.Group, name) { }

    public IReadOnlyList<Layer> Children => _children;
    internal List<Layer> ChildList => _children;

    /// <summary>
    /// Composites children directly against the document instead of flattening the group first.
    /// <c>false</c> renders the children as their own compositing, so their blend modes see each
    /// other rather than the backdrop's pixels.
    /// </summary>
    public bool PassThrough
    {
        get => _passThrough;
        set
        {
            if (_passThrough != value)
            {
                _passThrough = value;
                Changed(Bounds);
            }
        }
    }

    /// <summary>The largest reach of any child.</summary>
    internal override int ChildReach
    {
        get
        {
            int reach = 0;
            // Each child's Reach already includes its own children, so this takes the maximum over
            // the whole subtree.
            foreach (var child in _children) reach = Math.Max(reach, child.Reach);
            return reach;
        }
    }

    /// <summary>The bounding rectangle of the children.</summary>
    public override ImageRect Bounds
    {
        get
        {
            ImageRect? b = null;
            foreach (var child in _children)
            {
                var r = child.Bounds;
                // Empty children are skipped so they don't pull the union toward their origin; a
                // group with no non-empty children reports an empty rectangle at the origin.
                if (!r.IsEmpty) b = b is { } existing ? Union(existing, r) : r;
            }
            return b ?? new ImageRect(0, 0, 0, 0);
        }
    }

    /// <summary>Appends a layer and returns it, for nesting calls.</summary>
    public T Add<T>(T layer) where T : Layer => Insert(_children.Count, layer);

    public T Insert<T>(int index, T layer) where T : Layer
    {
        ArgumentNullException.ThrowIfNull(layer);
        // The unsigned cast turns negative indices into large values, so one test rejects both
        // below zero and past Count; Count itself is allowed and appends.
        if ((uint)index > (uint)_children.Count) throw new ArgumentOutOfRangeException(nameof(index));
        if (!ReferenceEquals(layer.Document, Document))
            throw new ArgumentException("The layer belongs to another document.", nameof(layer));
        // The root can't be inserted anywhere, even though its Parent is null.
        if (layer.Parent is not null || ReferenceEquals(layer, Document.Root))
            throw new ArgumentException("The layer already has a parent; remove it first.", nameof(layer));
        // Depth bounds both the render-time recursion and a patch's textual form.
        int depth = Depth();
        // If this group has 63 ancestors and the inserted group holds one nested group (height 2),
        // 63 + 2 = 65 exceeds 64 and the insert throws; a non-group layer adds nothing.
        if (depth + (layer is GroupLayer g ? g.Height() : 0) > MaxDepth)
            throw new ArgumentException($"Groups may nest at most {MaxDepth} deep.", nameof(layer));
        // Walks from this group to the top, because inserting this group or any of its ancestors
        // would form a cycle.
        for (GroupLayer? p = this; p is not null; p = p.Parent)
            if (ReferenceEquals(p, layer)) throw new ArgumentException("A group cannot contain itself.", nameof(layer));

        _children.Insert(index, layer);
        layer.Parent = this;
        // The layer is linked first, so IsAttached and the group's Bounds include it when the
        // change is reported.
        ChangedAround(index, index, layer);
        return layer;
    }

    public bool Remove(Layer layer)
    {
        int i = _children.IndexOf(layer);
        if (i < 0) return false;
        // Reported before unlinking, while the layer is still attached and counted in Bounds.
        ChangedAround(i, i, layer);
        _children.RemoveAt(i);
        layer.Parent = null;
        return true;
    }

    public void Move(Layer layer, int newIndex)
    {
        int i = _children.IndexOf(layer);
        if (i < 0) throw new ArgumentException("Not a child of this group.", nameof(layer));
        // Unlike Insert, newIndex must name an existing slot, since the layer is removed and then
        // re-inserted at its final index.
        if ((uint)newIndex >= (uint)_children.Count) throw new ArgumentOutOfRangeException(nameof(newIndex));
        if (i == newIndex) return;
        _children.RemoveAt(i);
        _children.Insert(newIndex, layer);
        // Every child between the old and new slots changes stacking position, so the whole range
        // is passed, with no edited layer.
        ChangedAround(Math.Min(i, newIndex), Math.Max(i, newIndex), null);
    }

    public void Dispose()
    {
        Parent?.Remove(this);
        // Iterates a copy because each child's Dispose removes that child from this list.
        foreach (var child in _children.ToArray())
            (child as IDisposable)?.Dispose();
        DisposeContent();
    }

    /// <summary>
    /// Pass-through takes the place of the stored blend mode in the description.
    /// </summary>
    internal override string BlendLabel() =>
        _passThrough ? "pass-through" : base.BlendLabel();

    internal override void DescribeSelf(List<OpParameter> parameters) =>
        parameters.Add(new OpParameter("pass-through", _passThrough));

    internal override IReadOnlyList<LayerDescription> DescribeChildren()
    {
        var result = new List<LayerDescription>(_children.Count);
        foreach (var child in _children) result.Add(child.Describe());
        return result;
    }

    /// <summary>
    /// Invalidates the box around a change to children <paramref name="from"/>..<paramref name="to"/>
    /// (and <paramref name="edited"/>, if it's the layer whose properties changed). When one of
    /// those layers clips to the one below, the whole children box is stale too.
    /// </summary>
    private void ChangedAround(int from, int to, Layer? edited)
    {
        if (!IsAttached) return;
        // A clipping relation ties a layer to its neighbor, so the children just outside the range
        // are checked too; a change at index 3 checks children 2 through 4.
        bool cascade = edited is { ClipToBelow: true };
        for (int i = Math.Max(0, from - 1); i <= Math.Min(_children.Count - 1, to + 1); i++)
            cascade |= _children[i].ClipToBelow;
        if (cascade)
        {
            // The whole group box, grown by the group's reach, covers every layer a clip chain
            // could affect; the edited layer's own grown area is added as well.
            Changed(Bounds);
            if (edited is not null) Document.Invalidate(Widen(edited.Bounds, edited.Reach));
            return;
        }
        if (edited is not null) Document.Invalidate(Widen(edited.Bounds, edited.Reach));
        // Without clipping, only the edited layer and the children in range are redrawn, each
        // grown by its own reach.
        for (int i = from; i <= Math.Min(to, _children.Count - 1); i++)
            Document.Invalidate(Widen(_children[i].Bounds, _children[i].Reach));
    }

    /// <summary>
    /// Counts ancestors, so the root and any detached top-level group have depth 0.
    /// </summary>
    private int Depth()
    {
        int d = 0;
        for (GroupLayer? g = Parent; g is not null; g = g.Parent) d++;
        return d;
    }

    /// <summary>
    /// Depth-first walk with an explicit stack, counting this group as 1, so a group with no child
    /// groups has height 1.
    /// </summary>
    private int Height()
    {
        int max = 0;
        var stack = new Stack<(GroupLayer Group, int Depth)>();
        stack.Push((this, 1));
        while (stack.Count > 0)
        {
            var (g, d) = stack.Pop();
            if (d > max) max = d;
            foreach (var child in g._children)
                if (child is GroupLayer sub) stack.Push((sub, d + 1));
        }
        return max;
    }

    private static ImageRect Union(ImageRect a, ImageRect b)
    {
        // Edges are computed as long so Right and Bottom can't overflow, and width and height are
        // capped at int.MaxValue; (0,0,10,10) and (20,5,5,5) give (0,0,25,10).
        long x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y);
        long x1 = Math.Max((long)a.Right, b.Right), y1 = Math.Max((long)a.Bottom, b.Bottom);
        return new ImageRect((int)x0, (int)y0, (int)Math.Min(x1 - x0, int.MaxValue), (int)Math.Min(y1 - y0, int.MaxValue));
    }
}
