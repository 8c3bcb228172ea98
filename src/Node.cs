/*
 * Defines the base of the tile graph. Each node has a fixed size and format, a unique id and its
 * inputs, and it produces 128x128 tiles through ComputeTile, which GetTile wraps with bounds and
 * cancellation checks and the cache chosen by the render context. A node also builds a FramePlanes
 * when first asked for one. On its first cached read it creates a CacheReaper, whose finalizer
 * evicts its tiles. Static walks over the graph release decoded and materialized storage and evict
 * cache entries after a save.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace OneImage;

/// <summary>
/// A node in the demand-driven pixel graph. Every node produces 128x128 tiles on demand; tiles are cached
/// by <see cref="GetTile"/> under a per-node <see cref="CacheReaper"/> that evicts them when the node dies.
/// </summary>
internal abstract class Node
{
    private static long s_nextId;

    protected abstract Tile ComputeTile(int tx, int ty, RenderContext context);

    protected Node(int width, int height, PixelFormat format, OpDescriptor descriptor, params Node[] inputs)
    {
        ImageLimits.CheckEngine(width, height);

        // Ids come from a process-wide counter and key every cache entry for this node.
        Id = Interlocked.Increment(ref s_nextId);
        Width = width;
        Height = height;
        Format = format;
        Descriptor = descriptor;
        Inputs = inputs;
    }

    public long Id { get; }
    public int Width { get; }
    public int Height { get; }
    public PixelFormat Format { get; }
    public OpDescriptor Descriptor { get; }
    public Node[] Inputs { get; }
    /// <summary>
    /// Tile counts round up: a width of 300 gives 3 tile columns.
    /// </summary>
    public int TilesX => (Width + 127) / 128;
    public int TilesY => (Height + 127) / 128;

    public virtual bool Cacheable => true;

    /// <summary>True when this node or any ancestor performs an unbounded forward spatial dependency.</summary>
    public virtual bool Streaming
    {
        // The base only inherits: it is true when any input reports it, so the flag originates in
        // overrides lower in the graph.
        get
        {
            foreach (var input in Inputs)
                if (input.Streaming)
                    return true;
            return false;
        }
    }

    /// <summary>Source rectangle a tile's consumer needs from the given input (for crop support).</summary>
    public virtual ImageRect RequiredInput(int inputIndex, ImageRect output) => output;

    /// <summary>Lets the node fill caller bytes itself. The base node declines.</summary>
    public virtual bool TryReadDirect(Span<byte> destination, PixelFormat destinationFormat, int degree,
        CancellationToken cancellationToken) => false;

    public ImageRect TileRect(int tx, int ty)
    {
        var x = tx * 128;
        var y = ty * 128;
        // Edge tiles are clipped: with width 300, tile column 2 starts at 256 and is 44 pixels
        // wide.
        return new(x, y, Math.Min(128, Width - x), Math.Min(128, Height - y));
    }

    /// <summary>Node retains its own backing (decoded input).</summary>
    public virtual bool DirectStorage => false;

    protected virtual bool PipelinePrivate => true;
    protected virtual void ReleaseShared()
    {
    }

    /// <summary>Frees materialized pixel storage this node owns.</summary>
    protected virtual void ReleaseMaterialized()
    {
    }

    /// <summary>After an engine save: free every pipeline-private node under <paramref name="roots"/> and
    /// their cache entries.</summary>
    public static void ReleaseAfterSave(IEnumerable<Node> roots)
    {
        var seen = new HashSet<Node>(ReferenceEqualityComparer.Instance);
        var pipelineIds = new HashSet<long>();
        var stack = new Stack<Node>(roots);
        // This is an iterative walk keyed on reference identity, so a node shared by several
        // consumers is visited once.
        while (stack.TryPop(out var node))
        {
            if (!seen.Add(node))
                continue;

            // Pipeline-private nodes drop their materialized storage and have their tiles evicted;
            // other nodes only release what they share.
            if (node.PipelinePrivate)
            {
                pipelineIds.Add(node.Id);
                node.ReleaseMaterialized();
            }
            else
                node.ReleaseShared();

            foreach (var input in node.Inputs)
                stack.Push(input);
        }

        if (pipelineIds.Count > 0)
        {
            TileCache.Global.RemoveNodes(-1, pipelineIds);
            TileCache.Streaming.RemoveNodes(-1, pipelineIds);
        }
    }

    // Built lazily on first use.
    private CacheReaper? _reaper;
    private FramePlanes? _planes;
    public FramePlanes? PlanesIfCreated => Volatile.Read(ref _planes);
    /// <summary>
    /// Creation is lazy: if two threads race, the CompareExchange loser discards its instance and
    /// both return the stored one.
    /// </summary>
    public FramePlanes Planes => Volatile.Read(ref _planes)
        ?? Interlocked.CompareExchange(ref _planes, new(this), null) ?? _planes;

    /// <summary>Drops every decoded source's retained backing/contexts in the graph (save path ownership).</summary>
    public static void ReleaseDecoded(IEnumerable<Node> roots)
    {
        var seen = new HashSet<Node>(ReferenceEqualityComparer.Instance);
        var ids = new HashSet<long>();
        var stack = new Stack<Node>(roots);
        while (stack.TryPop(out var node))
        {
            if (!seen.Add(node))
                continue;

            // Unlike ReleaseAfterSave, this evicts every node in the graph, private or not, and
            // releases its resident planes first.
            ids.Add(node.Id);
            Volatile.Read(ref node._planes)?.Release();
            if (node is DecodeSourceNode decode)
                decode.ReleaseDecoded();
            else
                node.ReleaseMaterialized();
            foreach (var input in node.Inputs)
                stack.Push(input);
        }

        TileCache.Global.RemoveNodes(-1, ids);
        TileCache.Streaming.RemoveNodes(-1, ids);
    }

    /// <summary>Distinct decode sources under a graph.</summary>
    public static List<DecodeSourceNode> DecodeSources(Node root)
    {
        // This is a depth-first walk from the root, deduplicated by reference, so a decode source
        // reached along several paths is listed once.
        var list = new List<DecodeSourceNode>();
        var seen = new HashSet<Node>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.TryPop(out var node))
        {
            if (!seen.Add(node))
                continue;
            if (node is DecodeSourceNode decode)
                list.Add(decode);
            foreach (var input in node.Inputs)
                stack.Push(input);
        }

        return list;
    }

    public Tile GetTile(int tx, int ty, RenderContext context)
        => GetTile(tx, ty, context, true);

    /// <summary>
    /// With <paramref name="useCache"/> unset, a tile already in the cache is taken and otherwise computed
    /// without being published to the cache.
    /// </summary>
    public Tile GetTile(int tx, int ty, RenderContext context, bool useCache)
    {
        // The unsigned compare also rejects negative indices in the same test.
        if ((uint)tx >= (uint)TilesX || (uint)ty >= (uint)TilesY)
            throw new ArgumentOutOfRangeException(nameof(tx), "Tile outside the image.");

        context.CancellationToken.ThrowIfCancellationRequested();

        if (!Cacheable)
            return ComputeTile(tx, ty, context);

        if (!useCache)
            return context.CacheFor(this).TryGet(Id, tx, ty) ?? ComputeTile(tx, ty, context);

        var cache = context.CacheFor(this);
        // The reaper is created once per node, on its first cached read, and is tied to the cache
        // that read used.
        if (_reaper is null)
            Interlocked.CompareExchange(ref _reaper, new(Id, cache), null);
        // The static lambda receives the node, indices and context through the state tuple rather
        // than capturing them.
        return cache.GetOrCompute(Id, tx, ty, (node: this, tx, ty, context),
            static state => state.node.ComputeTile(state.tx, state.ty, state.context), context.CancellationToken);
    }
}

/// <summary>
/// One per cached node. Its finalizer purges the node's tiles once the node is garbage.
/// </summary>
internal sealed class CacheReaper
{
    private readonly long _nodeId;
    private readonly TileCache _cache;

    public CacheReaper(long nodeId, TileCache cache)
    {
        _nodeId = nodeId;
        _cache = cache;
    }

    ~CacheReaper()
    {
        // The reaper keeps only the id and the cache, so its finalizer can evict by id once the
        // node itself is unreachable.
        TileCache.Global.RemoveNode(_nodeId);
        TileCache.Streaming.RemoveNode(_nodeId);
        // A local cache holds its own tiles; purge those too.
        if (_cache != TileCache.Global && _cache != TileCache.Streaming)
            _cache.RemoveNode(_nodeId);
    }
}
