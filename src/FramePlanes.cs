/*
 * Keeps whole decoded frames of a streaming node in memory, so tile reads copy from a resident
 * byte plane instead of reading the source again for each tile. TryRead finds or creates a plane
 * under one lock, then fills it down to the tile's bottom under the plane's own fill lock and
 * copies or converts the rectangle out. At most one plane is held at a time, and creations are
 * capped until Release resets the counters. Once a plane is fully filled, its decode sources drop
 * their decoded data.
 */
using OneImage.Engine;

namespace OneImage;

/// <summary>
/// Resident planar scanlines for one whole frame of one source node, so forward tile reads over a
/// streaming source read the image once instead of once per tile. <see cref="ImageEngine.RegionCacheBytes"/>
/// caps whether a frame starts staging: past it <see cref="TryRead"/> returns false and the per-tile path
/// handles the frame unchanged.
/// </summary>
internal sealed class FramePlanes
{
    /// <summary>
    /// Each fill pass reads this many 128-pixel tile rows, so 256 scanlines at a time.
    /// </summary>
    private const int ChunkRows = 2; // 256-row fills
    /// <summary>
    /// Counts planes created since the last Release; once the cap is reached, formats without a
    /// plane fall back to per-tile reads.
    /// </summary>
    private const int MaxCreations = 3;

    private readonly Node _node;
    private readonly object _gate = new();
    private readonly List<Plane> _planes = [];
    private int _reads;
    private int _creations;
    /// <summary>
    /// Holds 0 until computed, then 1 when planes apply and 2 when they do not.
    /// </summary>
    private int _applies;
    private List<DecodeSourceNode>? _sources;

    public FramePlanes(Node node) => _node = node;

    /// <summary>Whether resident planes apply at all — computed once.</summary>
    public bool Applies
    {
        get
        {
            var value = Volatile.Read(ref _applies);
            if (value == 0)
            {
                var sources = Node.DecodeSources(_node);
                _sources = sources;
                // Planes apply only when the node streams and at least one decode source under it
                // decodes as a stream; the source list is kept and later passed to each new Plane.
                value = _node.Streaming && sources.Exists(static s => s.IsStreamingDecode) ? 1 : 2;
                Volatile.Write(ref _applies, value);
            }

            return value == 1;
        }
    }

    /// <summary>Copies a tile rectangle (already intersected with the image) from a resident plane.</summary>
    public bool TryRead(PixelFormat format, ImageRect rect, Span<byte> destination,
        RenderContext context, bool create = true)
    {
        if (!Applies)
            return false;

        // Counts creating reads so that a plane is built only from the second one on; a lone first
        // tile read stays on the per-tile path.
        var reads = create ? Interlocked.Increment(ref _reads) : 0;
        Plane? plane;
        lock (_gate)
        {
            plane = FindLocked(format);
            if (plane is null)
            {
                if (!create || reads < 2 || _creations >= MaxCreations)
                    return false; // one-shot tiles stay per-tile once the plane budget is spent
                plane = CreateLocked(format);
                if (plane is null)
                    return false;
            }
        }

        // Filling runs after the gate is released, serialized by the plane's own lock, so lookups
        // for other formats are not held while scanlines are read.
        plane.EnsureFilled(rect.Bottom, context);
        plane.CopyTo(rect, destination, format);
        return true;
    }

    /// <summary>Copies the whole frame only when its resident plane is already complete (bulk save).</summary>
    public bool TryReadWhole(PixelFormat format, Span<byte> destination)
    {
        Plane? plane;
        lock (_gate)
            plane = FindLocked(format);

        if (plane is null || !plane.Complete)
            return false;

        plane.CopyTo(new(0, 0, _node.Width, _node.Height), destination, format);
        return true;
    }

    public long PlaneBytes
    {
        get
        {
            lock (_gate)
            {
                long total = 0;
                foreach (var plane in _planes)
                    total += plane.Bytes;
                return total;
            }
        }
    }

    /// <summary>Drops every resident copy (save path) and permits a fresh staging pass later.</summary>
    public void Release()
    {
        lock (_gate)
        {
            _planes.Clear();
            _creations = 0;
            Volatile.Write(ref _reads, 0);
        }
    }

    /// <summary>
    /// Returns the plane in the requested format, else one in the node's own format that CopyTo
    /// converts from, else null.
    /// </summary>
    private Plane? FindLocked(PixelFormat format)
    {
        Plane? native = null;
        foreach (var plane in _planes)
        {
            if (plane.Format == format)
                return plane; // exact match may still be filling — its caller joins the fill lock
            if (plane.Format == _node.Format)
                native = plane;
        }

        return native;
    }

    private Plane? CreateLocked(PixelFormat format)
    {
        var budget = ImageEngine.RegionCacheBytes;
        // The first plane takes the requested format; later ones the node's own format.
        var planeFormat = _planes.Count == 0 && _creations == 0 ? format : _node.Format;
        // Both checks use the same size: a 1000x1000 frame at 4 bytes per pixel needs 4,000,000
        // bytes, which must fit within the region cache budget and within a single array.
        if ((long)_node.Width * _node.Height * planeFormat.BytesPerPixel > budget)
            return null; // the image alone cannot be held: serve per tile instead
        if ((long)_node.Width * _node.Height * planeFormat.BytesPerPixel > Array.MaxLength)
            return null;

        _planes.Clear(); // single resident copy before staging
        _creations++;
        var plane = new Plane(_node, _sources!, planeFormat);
        _planes.Add(plane);
        return plane;
    }

    /// <summary>One decoded plane filled a few scanlines at a time on first demand.</summary>
    private sealed class Plane
    {
        private readonly Node _source;
        private readonly List<DecodeSourceNode> _sources;
        private readonly byte[] _data;
        private readonly int _stride;
        private readonly object _fill = new();
        private int _filledRows;

        public Plane(Node source, List<DecodeSourceNode> sources, PixelFormat format)
        {
            _source = source;
            _sources = sources;
            Format = format;
            _stride = checked(source.Width * format.BytesPerPixel);
            _data = GC.AllocateUninitializedArray<byte>(checked(_stride * source.Height));
        }

        public PixelFormat Format { get; }
        public long Bytes => _data.Length;
        public bool Complete => Volatile.Read(ref _filledRows) >= _source.Height;

        public void EnsureFilled(int bottom, RenderContext context)
        {
            // Rounds the bottom up to a whole tile row: a bottom of 300 fills at least 384 rows,
            // capped at the frame height.
            var target = Math.Min(_source.Height, (bottom + 127) / 128 * 128);
            // This is an unlocked fast path; the Volatile write after each chunk publishes the row
            // count only after those rows' bytes are written.
            if (Volatile.Read(ref _filledRows) >= target)
                return;

            lock (_fill)
            {
                // The first fill of this plane starts a forward pass on every decode source before
                // any rows are read.
                if (_filledRows == 0)
                    foreach (var source in _sources)
                        source.BeginForwardPass();

                var fill = context.WithRetainDecode();
                // While any source still retains its decoded backing, filling continues past the
                // target to the end of the frame, after which every source releases it.
                while (_filledRows < target ||
                       (_filledRows < _source.Height && AnyRetaining()))
                {
                    var row = _filledRows;
                    var rows = Math.Min(ChunkRows * 128, _source.Height - row);
                    Render.ReadRegion(_source, new ImageRect(0, row, _source.Width, rows),
                        _data.AsSpan(row * _stride, rows * _stride), _stride, Format, fill);
                    Volatile.Write(ref _filledRows, row + rows);
                }

                // A complete plane makes the decoded backing redundant, so every source drops it.
                if (_filledRows >= _source.Height)
                    foreach (var source in _sources)
                        source.ReleaseDecoded();
            }
        }

        public void CopyTo(ImageRect rect, Span<byte> destination, PixelFormat destinationFormat)
        {
            var bpp = Format.BytesPerPixel;
            // Destination rows are packed: their stride is exactly the rectangle width in the
            // destination format.
            var destStride = rect.Width * destinationFormat.BytesPerPixel;
            var convert = destinationFormat == Format
                ? null
                : KernelRegistry.Get<ConvertRowKernel>("convert");
            for (var row = 0; row < rect.Height; row++)
            {
                // Rows are read from the plane at a stride of the full frame width in this plane's
                // format, offset by the rectangle's X.
                var span = _data.AsSpan((rect.Y + row) * _stride + rect.X * bpp, rect.Width * bpp);
                var target = destination.Slice(row * destStride, destStride);
                if (convert is null)
                    span.CopyTo(target);
                else
                    convert(span, Format, target, destinationFormat, rect.Width);
            }
        }

        // Whether any source still retains its decoded backing.
        private bool AnyRetaining()
        {
            foreach (var source in _sources)
                if (source.Retaining)
                    return true;
            return false;
        }
    }
}
