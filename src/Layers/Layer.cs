/*
 * Holds the state every layer shares, plus its one optional mask, and turns each state change into
 * a redraw request. Setters go through Set or Changed, which compare against the old value and
 * then ask the document to invalidate the layer's bounds, grown by its reach. They do so only
 * while the layer hangs under the document root. Describe gathers the common parameters, then the
 * subclass's own, then the mask's and the style's, so two descriptions can be compared entry by
 * entry. LayerMask feeds rendering through Capture, which reports changed tiles and reuses a
 * cached MaskState until its grid or parameters change.
 */
using System.Globalization;
using System.Numerics;
using OneImage.Drawing;

namespace OneImage.Layers;

/// <summary>A layer's full state: its kind, its parameters in a fixed order, and its children's descriptions.</summary>
public sealed record LayerDescription(
    string Kind,
    IReadOnlyList<OpParameter> Parameters,
    IReadOnlyList<LayerDescription> Children);

/// <summary>
/// A layer in a <see cref="Document"/>'s tree. The class is sealed to the four kinds below; the
/// behavior they share — visibility, opacity, blending, clipping, masks, and styles — lives here.
/// </summary>
public abstract class Layer
{
    private string _name;
    /// <summary>
    /// New layers start visible at full opacity and full fill opacity, so they show as soon as they
    /// are attached.
    /// </summary>
    private bool _visible = true;
    private float _opacity = 1;
    private float _fillOpacity = 1;
    private BlendMode _blend;
    private bool _clip;
    private LayerMask? _mask;
    private LayerStyle? _style;

    /// <summary>
    /// Only subclasses in this assembly construct layers; a null name is stored as an empty string,
    /// so Name never returns null.
    /// </summary>
    internal Layer(Document document, LayerKind kind, string name)
    {
        Document = document;
        Kind = kind;
        _name = name ?? string.Empty;
    }

    public Document Document { get; }
    public LayerKind Kind { get; }
    /// <summary>The containing group; <c>null</c> when the layer isn't in the draw tree.</summary>
    public GroupLayer? Parent { get; internal set; }

    public string Name
    {
        get => _name;
        set => _name = value ?? string.Empty;
    }

    public bool Visible
    {
        get => _visible;
        set => Set(ref _visible, value);
    }

    public float Opacity
    {
        get => _opacity;
        // CheckUnit runs before the equality test, so an out-of-range or NaN value throws even
        // when the stored value would not change.
        set => Set(ref _opacity, CheckUnit(value));
    }

    /// <summary>A second opacity multiplier that doesn't take part in effect blending.</summary>
    public float FillOpacity
    {
        get => _fillOpacity;
        set => Set(ref _fillOpacity, CheckUnit(value));
    }

    public BlendMode BlendMode
    {
        get => _blend;
        set
        {
            // Values the blend-name table doesn't define are rejected before anything is stored.
            if (!BlendNames.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
            Set(ref _blend, value);
        }
    }

    /// <summary>Use this layer's coverage as the opacity of the layer directly below it.</summary>
    public bool ClipToBelow
    {
        get => _clip;
        set
        {
            // Goes through Changed, so nothing is invalidated while detached and the area is grown
            // by this layer's reach; a layer with no parent falls back to its own bounds.
            if (_clip != value)
            {
                _clip = value;
                // The whole interval between this layer and the one it clips changes, not just
                // this layer's own bounds.
                Changed(Parent?.Bounds ?? Bounds);
            }
        }
    }

    public LayerLocks Locks { get; set; }

    public LayerStyle? Style
    {
        get => _style;
        set
        {
            // Only a different style instance counts as a change; assigning the same object again
            // does nothing, even if its contents were edited.
            if (ReferenceEquals(_style, value)) return;
            // Styles render onto their layer's buffer, so a style change is a change to the
            // layer's own bounds: whatever a displayed outline or stroke touches has to be
            // invalidated, or the view grows stale.
            int oldReach = Math.Max(_style?.DirtyReach ?? 0, value?.DirtyReach ?? 0);
            _style = value;
            // The larger of the old and new reach is used, so an outline that shrinks or
            // disappears is still cleared; old reach 8 and new reach 2 on bounds (0,0,100,100)
            // invalidate (-8,-8,116,116).
            if (IsAttached) Document.Invalidate(Widen(Bounds, Math.Max(oldReach, ChildReach)));
        }
    }

    /// <summary>The layer's one mask, or <c>null</c>.</summary>
    public LayerMask? Mask => _mask;

    /// <summary>Opacity after the second fill opacity has been folded in — what effects see.</summary>
    internal float EffectiveOpacity => _opacity * _fillOpacity;

    public abstract ImageRect Bounds { get; }

    /// <summary>
    /// Adds a mask the size of this layer's content (or <paramref name="area"/>) — revealing
    /// everything by default, so adding it doesn't change how the layer looks. Throws when there's
    /// already one; remove it first.
    /// </summary>
    public LayerMask AddMask(bool revealAll = true, ImageRect? area = null)
    {
        if (_mask is not null) throw new InvalidOperationException("The layer already has a mask.");
        // Pixel layers get a mask clipped to the part of their buffer that lies on the canvas;
        // other kinds span the whole document.
        var a = area
            ?? (Kind == LayerKind.Pixel ? Bounds.Intersect(Document.Bounds) : Document.Bounds);
        // A pixel layer lying fully off the canvas gives an empty intersection, so a 1x1 mask at
        // the origin keeps the mask canvas non-empty.
        if (a.IsEmpty) a = new ImageRect(0, 0, 1, 1);
        var mask = new LayerMask(this, a, revealAll);
        _mask = mask;
        // The mask is stored before the change is reported, so the redraw already sees it.
        Changed(Bounds);
        return mask;
    }

    public void RemoveMask()
    {
        if (_mask is null) return;
        var m = _mask;
        // The field is cleared before the canvas is disposed, so Mask stops returning the mask
        // before its pixels go away.
        _mask = null;
        m.Dispose();
        Changed(Bounds);
    }

    /// <summary>Full per-layer state, in a fixed order, for a patch or a diff.</summary>
    public LayerDescription Describe()
    {
        // Base parameters come first in a fixed order. DescribeSelf then appends the kind's own
        // entries, followed by mask and style entries only when those exist, so a masked layer's
        // list is longer than an unmasked one's.
        var p = new List<OpParameter>
        {
            new("name", _name),
            new("visible", _visible),
            new("opacity", (double)_opacity),
            new("fill-opacity", (double)_fillOpacity),
            new("blend", BlendLabel()),
            new("clip-to-below", _clip),
            new("lock-transparent-pixels", (Locks & LayerLocks.TransparentPixels) != 0),
            new("lock-pixels", (Locks & LayerLocks.Pixels) != 0),
            new("lock-position", (Locks & LayerLocks.Position) != 0),
        };
        DescribeSelf(p);
        _mask?.Describe(p);
        _style?.Describe(p);
        // Non-group layers report an empty child list.
        return new LayerDescription(KindName(Kind), p, DescribeChildren());
    }

    /// <summary>
    /// Any kind other than pixel, group or fill is labelled adjustment.
    /// </summary>
    internal static string KindName(LayerKind kind) => kind switch
    {
        LayerKind.Pixel => "pixel",
        LayerKind.Group => "group",
        LayerKind.Fill => "fill",
        _ => "adjustment",
    };

    /// <summary>Tell the document this layer changed in part or all of <paramref name="area"/>.</summary>
    internal void Changed(ImageRect area)
    {
        // Detached layers report nothing; otherwise the area is grown by Reach on every side
        // before the document invalidates it.
        if (IsAttached) Document.Invalidate(Widen(area, Reach));
    }

    /// <summary>
    /// How far outside its own buffer this layer's displayed area reaches: past its style's
    /// bounds, or — for a group, where display bounds come from whatever children are visible,
    /// which the parent otherwise doesn't know — past any child's reach.
    /// </summary>
    internal int Reach => Math.Max(_style?.DirtyReach ?? 0, ChildReach);
    /// <summary>
    /// Zero for layers without children; GroupLayer overrides it with the largest reach among its
    /// children, recursively.
    /// </summary>
    internal virtual int ChildReach => 0;

    /// <summary>
    /// Grows the rectangle by the margin on every side, e.g. (10,10,5,5) with margin 3 becomes
    /// (7,7,11,11); a zero margin returns the rectangle unchanged.
    /// </summary>
    internal static ImageRect Widen(ImageRect r, int margin) =>
        margin == 0 ? r : new ImageRect(r.X - margin, r.Y - margin, r.Width + 2 * margin, r.Height + 2 * margin);

    /// <summary>True when the layer is in the draw tree — only then do its edits invalidate a view.</summary>
    internal bool IsAttached
    {
        get
        {
            // Climbs parent links to the topmost ancestor. The layer counts as attached only when
            // that ancestor is the document's root, which also makes the root itself attached.
            Layer? top = this;
            while (top.Parent is not null) top = top.Parent;
            return ReferenceEquals(top, Document.Root);
        }
    }

    /// <summary>
    /// Groups override this to report pass-through; otherwise a mode with no registered name is
    /// labelled normal.
    /// </summary>
    internal virtual string BlendLabel() => BlendNames.Name(_blend) ?? "normal";

    internal virtual void DescribeSelf(List<OpParameter> parameters) { }

    internal virtual IReadOnlyList<LayerDescription> DescribeChildren() => [];

    /// <summary>
    /// Frees only the mask canvas; each subclass's Dispose frees its own content and calls this
    /// last.
    /// </summary>
    internal virtual void DisposeContent() => _mask?.Dispose();

    /// <summary>Shortest round-trip decimal, for a patch.</summary>
    internal static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The pattern test is false for NaN, so NaN throws along with anything outside 0 to 1.
    /// </summary>
    private static float CheckUnit(float value) =>
        value is >= 0 and <= 1 ? value : throw new ArgumentOutOfRangeException(nameof(value), "The value must be between 0 and 1.");

    /// <summary>
    /// Shared setter for value-type properties: it stores the value and reports the layer's current
    /// bounds only when the value actually differs, so repeated assignments cost no redraw.
    /// </summary>
    private void Set<T>(ref T field, T value) where T : struct
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            Changed(Bounds);
        }
    }
}

/// <summary>A layer's single grayscale mask, with the rectangle it covers on the canvas.</summary>
public sealed class LayerMask : IDisposable
{
    private readonly Layer _owner;
    private int _x, _y;
    private byte _outside;
    private float _feather;
    private float _density = 1;
    private bool _enabled = true;
    /// <summary>
    /// The grid seen by the previous Capture, which the next snapshot is diffed against.
    /// </summary>
    private TileGrid? _lastGrid;
    /// <summary>
    /// The last coverage state built, and the grid instance it was built from.
    /// </summary>
    private MaskState? _state;
    private TileGrid? _stateGrid;

    internal LayerMask(Layer owner, ImageRect area, bool revealAll)
    {
        _owner = owner;
        _x = area.X;
        _y = area.Y;
        // The outside value matches the initial fill, 255 when revealing all and 0 otherwise, so
        // the mask is uniform inside and out.
        _outside = revealAll ? byte.MaxValue : byte.MinValue;
        // A single-channel canvas the size of the area; only the reveal case is cleared
        // explicitly.
        Pixels = owner.Document.CreateCanvas(area.Width, area.Height, PixelFormat.Gray8);
        if (revealAll) Pixels.Clear(new Rgba32(255, 255, 255, 255));
    }

    public Canvas Pixels { get; }

    public int X
    {
        get => _x;
        set
        {
            // Moving the footprint shifts where the same pixels apply; like the other setters, it
            // invalidates the owner's bounds rather than the mask area.
            if (_x != value) { _x = value; _owner.Changed(_owner.Bounds); }
        }
    }

    public int Y
    {
        get => _y;
        set
        {
            if (_y != value) { _y = value; _owner.Changed(_owner.Bounds); }
        }
    }

    /// <summary>The coverage value outside the mask's footprint.</summary>
    public byte OutsideValue
    {
        get => _outside;
        set
        {
            if (_outside != value) { _outside = value; _owner.Changed(_owner.Bounds); }
        }
    }

    public float Density
    {
        get => _density;
        set
        {
            // NaN and values outside 0 to 1 throw before anything is stored.
            if (value is not (>= 0 and <= 1)) throw new ArgumentOutOfRangeException(nameof(value));
            if (_density != value) { _density = value; _owner.Changed(_owner.Bounds); }
        }
    }

    /// <summary>Gaussian blur sigma applied to the coverage when it's used, not stored in it.</summary>
    public float Feather
    {
        get => _feather;
        set
        {
            if (value is not (>= 0 and <= 1000)) throw new ArgumentOutOfRangeException(nameof(value));
            if (_feather != value) { _feather = value; _owner.Changed(_owner.Bounds); }
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled != value) { _enabled = value; _owner.Changed(_owner.Bounds); }
        }
    }

    /// <summary>The rectangle the mask covers.</summary>
    public ImageRect Area => new(_x, _y, Pixels.Width, Pixels.Height);

    /// <summary>
    /// Frees only the pixel canvas; the owner's Mask keeps pointing here unless RemoveMask cleared
    /// it.
    /// </summary>
    public void Dispose() => Pixels.Dispose();

    /// <summary>
    /// Appends the mask's entries after the layer's own, with integers as long and fractions as
    /// double, like the other Describe methods.
    /// </summary>
    internal void Describe(List<OpParameter> p)
    {
        p.Add(new OpParameter("mask-x", (long)_x));
        p.Add(new OpParameter("mask-y", (long)_y));
        p.Add(new OpParameter("mask-width", (long)Pixels.Width));
        p.Add(new OpParameter("mask-height", (long)Pixels.Height));
        p.Add(new OpParameter("mask-outside", (long)_outside));
        p.Add(new OpParameter("mask-density", (double)_density));
        p.Add(new OpParameter("mask-feather", (double)_feather));
        p.Add(new OpParameter("mask-enabled", _enabled));
    }

    /// <summary>
    /// The mask, feathered and scaled by density, as a coverage node; or <c>null</c> when the mask
    /// is disabled. Changed areas of the shared-tile grid are reported to <paramref name="dirty"/>.
    /// While the grid and the parameters hold still, the previous state is reused, so blur and
    /// levels run once rather than on every call.
    /// </summary>
    internal MaskState? Capture(Action<ImageRect> dirty)
    {
        // The grid is snapshotted and recorded on every call, even when the mask is disabled, so a
        // later re-enable diffs against the current content.
        var grid = Pixels.SnapshotGrid();
        // Covers how far a blur spreads a tile change: four sigma rounded up, plus two. A feather
        // of 2.5 gives 12 pixels; no feather means no spread.
        int reach = _feather > 0 ? (int)Math.Ceiling(_feather * 4) + 2 : 0;
        // Reports where this snapshot differs from the previous one, placed at the mask's position
        // and grown by reach.
        Document.DiffGrids(_lastGrid, grid, _x, _y, reach, dirty);
        _lastGrid = grid;
        if (!_enabled) return null;
        // Reused only when the same grid instance was captured and density, feather, outside value
        // and area all match; enabled isn't compared because a disabled mask has already returned.
        if (_state is not null && ReferenceEquals(_stateGrid, grid) && _state.Matches(this)) return _state;
        var image = Image.FromNode(new GridSourceNode(grid));
        if (_feather > 0) image = image.GaussianBlur(_feather);
        // Density scales the coverage linearly.
        if (_density < 1) image = image.Levels(0, 1, 1, 1 - _density);
        // The state records the parameters it was built from, which Matches compares on the next
        // call.
        _state = new MaskState(image.Root, Area, _outside, _density, _feather);
        _stateGrid = grid;
        return _state;
    }
}

/// <summary>A mask's coverage node with its parameters and resulting outside value.</summary>
internal sealed class MaskState
{
    private readonly byte _rawOutside;
    private readonly float _density, _feather;

    public MaskState(Node node, ImageRect area, byte rawOutside, float density, float feather)
    {
        Node = node;
        Area = area;
        _rawOutside = rawOutside;
        _density = density;
        _feather = feather;
        // Blends the raw outside value toward 255 by one minus density, then rounds half up: raw 0
        // at density 0.5 gives 127.5, which becomes 128; density 1 keeps the raw value and density
        // 0 gives 255.
        double scaled = rawOutside * (double)density + 255 * (1 - (double)density);
        Outside = (byte)Math.Clamp((int)Math.Floor(scaled + 0.5), 0, 255);
    }

    public Node Node { get; }
    public ImageRect Area { get; }
    public byte Outside { get; }

    /// <summary>
    /// Uses exact equality, so any change to density, feather, outside value, position or size
    /// forces a rebuild.
    /// </summary>
    public bool Matches(LayerMask m) =>
        m.Density == _density && m.Feather == _feather && m.OutsideValue == _rawOutside && m.Area == Area;
}
