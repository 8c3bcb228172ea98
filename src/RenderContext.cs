/*
 * Bundles what one render pass needs: parallelism, a cancellation token, a cache for in-memory
 * nodes, a cache for streaming nodes, a flag for keeping decoded data and a row-miss counter.
 * Contexts do not change after creation, so each variant is a new object copying these settings.
 * Nested and WithRetainDecode reuse the same RowMisses instance, so counts from inner passes add
 * to the outer one, while WithoutKeptRows starts a new counter.
 */
using OneImage.Engine;

namespace OneImage;

/// <summary>Per-render execution context: parallelism, cancellation, tile caches and shared row-miss counting.</summary>
sealed class RenderContext
{
    /// <summary>
    /// Passes one cache for both roles, so CacheFor returns it for streaming and in-memory nodes
    /// alike.
    /// </summary>
    public RenderContext(int degree, TileCache cache, CancellationToken cancellationToken) : this(degree, cache, cache, cancellationToken)
    {
    }

    public RenderContext(int degree, TileCache cache, TileCache streamCache, CancellationToken cancellationToken)
    {
        Degree = degree;
        // OuterDegree starts equal to Degree; Nested replaces it with the degree of the pass that
        // spawned it, and the copying methods carry it over.
        OuterDegree = degree;
        CancellationToken = cancellationToken;
        Cache = cache;
        StreamCache = streamCache;
    }

    public int Degree { get; }
    public int OuterDegree { get; private init; }
    public CancellationToken CancellationToken { get; }
    /// <summary>The cache for in-memory nodes.</summary>
    public TileCache Cache { get; }

    /// <summary>The cache for streaming file-source nodes.</summary>
    public TileCache StreamCache { get; }

    /// <summary>The cache a node renders into: <see cref="StreamCache"/> for a streaming node, else <see cref="Cache"/>.</summary>
    public TileCache CacheFor(Node node) => node.Streaming ? StreamCache : Cache;
    public bool RetainDecode { get; private init; }
    /// <summary>Row-miss counter shared across the render and its nested contexts.</summary>
    public RowMisses Misses { get; private init; }

    /// <summary>The single-threaded context for a nested pass, created once and reused; a context of degree 1 is its own nested context.</summary>
    public RenderContext Nested
    {
        get
        {
            // Built on the first read and stored in the property's backing field; it keeps the
            // caches, token, retain flag and miss counter and records this Degree as its
            // OuterDegree.
            if (Degree != 1)
                return field ??= new RenderContext(1, Cache, StreamCache, CancellationToken)
                {
                    OuterDegree = Degree,
                    RetainDecode = RetainDecode,
                    Misses = Misses
                };
            return this;
        }
    }

    /// <summary>Returns a copy with <see cref="RetainDecode"/> set, or this when already retaining.</summary>
    public RenderContext WithRetainDecode() => RetainDecode
        ? this
        : new RenderContext(Degree, Cache, StreamCache, CancellationToken) { OuterDegree = OuterDegree, RetainDecode = true, Misses = Misses };

    /// <summary>Returns a retaining copy with a fresh row-miss counter.</summary>
    public RenderContext WithoutKeptRows() => new(Degree, Cache, StreamCache, CancellationToken)
    {
        OuterDegree = OuterDegree,
        RetainDecode = true,
        Misses = new RowMisses()
    };

    /// <summary>Fresh top-level context on <see cref="TileCache.Global"/> and <see cref="TileCache.Streaming"/>.</summary>
    public static RenderContext Create(int maxDegree, CancellationToken cancellationToken) => new(ImageEngine.ResolveDegree(maxDegree), TileCache.Global, TileCache.Streaming, cancellationToken);
}
/// <summary>A thread-safe row-miss counter.</summary>
sealed class RowMisses
{
    /// <summary>
    /// Incremented with Interlocked and read with Volatile, so parallel workers can count without a
    /// lock.
    /// </summary>
    int _count;

    public int Count => Volatile.Read(ref _count);

    public void Add() => Interlocked.Increment(ref _count);
}
