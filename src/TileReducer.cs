/*
 * Runs a per-tile map over every tile of a node and feeds the results to a reduce callback in
 * raster order. Tiles are fetched in batches of whole tile rows, in parallel when the context
 * allows, into a reused partials buffer. Each batch is reduced on the calling thread before the
 * next one starts.
 */
using System.Runtime.ExceptionServices;

namespace OneImage;

/// <summary>
/// Single-pass reduce across an upstream node's tiles. Rows of tiles are
/// decoded in parallel, but partials are reduced in raster order so the result
/// does not depend on scheduling; floating-point addition is not associative.
/// </summary>
internal static class TileReducer
{
    /// <param name="map">Runs concurrently; reads only immutable node state.</param>
    /// <param name="reduce">Runs on the calling thread, in raster order.</param>
    public static void Run<TPartial>(
        Node node, RenderContext context, TileMap<TPartial> map, Action<TPartial> reduce)
    {
        var tilesX = node.TilesX;
        var tilesY = node.TilesY;
        var degree = context.Degree;
        // Rows per batch are 2 × degree / tilesX, at least 1. Degree 8 with 4 tiles across gives 4
        // rows (16 tiles), and 32 tiles across gives 1 row.
        var chunk  = degree > 1 ? Math.Max(1, 2 * degree / tilesX) : 1;

        // Bound the rows in flight for streaming sources so the footprint
        // stays a property of the pipeline rather than of the group width.
        if (node.Streaming) chunk = Math.Min(chunk, 2);

        var partials = new TPartial[tilesX * chunk];

        for (var ty0 = 0; ty0 < tilesY; ty0 += chunk)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var n = (Math.Min(chunk, tilesY - ty0)) * tilesX;

            // A batch of one tile skips the parallel setup.
            if (degree <= 1 || n == 1)
            {
                for (var ci = 0; ci < n; ci++)
                    partials[ci] = One(node, ci % tilesX, ty0 + (ci / tilesX), map, context);
            }
            else
            {
                var nested = context.Nested;
                var opts = new ParallelOptions { MaxDegreeOfParallelism = degree, CancellationToken = context.CancellationToken };
                var rowStart = ty0;
                try
                {
                    Parallel.For(0, n, opts, ci =>
                    {
                        partials[ci] = One(node, ci % tilesX, rowStart + (ci / tilesX), map, nested);
                    });
                }
                catch (AggregateException ae) when (ae.InnerExceptions.Count > 0)
                {
                    // Rethrows the first inner exception with its original stack instead of the
                    // aggregate.
                    ExceptionDispatchInfo.Capture(ae.InnerExceptions[0]).Throw();
                    throw;
                }
            }

            for (var ci = 0; ci < n; ci++)
            {
                reduce(partials[ci]);
                // Clearing the slot drops the reference before the next batch reuses the buffer.
                partials[ci] = default!;
            }
        }
    }

    private static TPartial One<TPartial>(Node node, int tx, int ty, TileMap<TPartial> map, RenderContext context)
    {
        var tile = node.GetTile(tx, ty, context);
        try
        {
            // The span is only valid during map, because the tile is released right after, also
            // when map throws.
            return map(node.TileRect(tx, ty), tile.Span);
        }
        finally
        {
            tile.Release();
        }
    }
}
