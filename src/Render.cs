/*
 * Copies any rectangle of a node into a caller buffer by fetching each tile the rectangle touches
 * and copying, or converting, the overlapping pixels into place. Single-tile reads, staged reads
 * and reads with a degree of 1 or less run on the calling thread. Otherwise tile rows are
 * processed in sequential batches, and the tiles of each batch are fetched and copied in parallel
 * under the context's degree and cancellation token. CopyJob holds the per-read geometry and
 * releases each tile after its copy.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using OneImage.Kernels;

namespace OneImage;

internal static class Render
{
    /// <summary>Copies <paramref name="region"/> of <paramref name="node"/> into packed rows of a caller buffer.</summary>
    public static void ReadRegion(Node node, ImageRect region, Span<byte> destination, int destinationStride,
        PixelFormat destinationFormat, RenderContext context)
    {
        if (!region.IsInside(node.Width, node.Height))
            throw new ArgumentOutOfRangeException(nameof(region), "Region lies outside the image.");
        if (region.IsEmpty)
            return;

        var destinationBpp = destinationFormat.BytesPerPixel;
        var rowBytes = (long)region.Width * destinationBpp;
        // A stride of 0 means packed rows of exactly the region width.
        if (destinationStride == 0)
            destinationStride = checked((int)rowBytes);
        if (destinationStride < rowBytes)
            throw new ArgumentException("Stride is smaller than a row.", nameof(destinationStride));
        // The last row needs only its pixels, not a full stride: a 10x4 region at 4 bytes per
        // pixel with stride 48 needs 3*48+40 = 184 bytes.
        if ((long)(region.Height - 1) * destinationStride + rowBytes > destination.Length)
            throw new ArgumentException("Destination is too small for the region.", nameof(destination));

        var whole = region.X == 0 && region.Y == 0 && region.Width == node.Width && region.Height == node.Height
            && !node.Streaming;
        // Whole-frame reads of non-streaming nodes bypass the cache.
        var job = new CopyJob(node, region, destinationStride, destinationFormat,
            node.Format == destinationFormat ? null : KernelRegistry.Get<ConvertRowKernel>("convert"),
            useCache: !whole);

        // Tile spans are inclusive: X=100 with width 200 gives a right edge of 300, so tile
        // columns 0 through 2.
        var tx0 = region.X / 128;
        var tx1 = (region.Right - 1) / 128;
        var ty0 = region.Y / 128;
        var ty1 = (region.Bottom - 1) / 128;
        // Streaming nodes take two tile rows per batch, in top-down order; other nodes put every
        // tile row in one batch.
        var chunkTiles = node.Streaming ? 2 : ty1 - ty0 + 1;
        var rows = ty1 - ty0 + 1;
        var perRow = tx1 - tx0 + 1;
        var tileCount = perRow * rows;
        const long StagingBytes = 4L << 20;
        // Nodes that hold their own backing read serially when the region is under 4 MiB.
        var stage = node.DirectStorage && (long)region.Width * region.Height * destinationBpp < StagingBytes;

        if (context.Degree <= 1 || tileCount == 1 || stage)
        {
            for (var ty = ty0; ty <= ty1; ty++)
                for (var tx = tx0; tx <= tx1; tx++)
                    job.CopyTile(tx, ty, destination, node.GetTile(tx, ty, context, job.UseCache));
            return;
        }

        var nestedContext = context.Nested;
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = context.Degree, CancellationToken = context.CancellationToken };
        try
        {
            // A span cannot be captured by the worker lambda, so the workers get a
            // PinnedDestination over it instead.
            PinnedDestination.Run(destination, 0, (pinned, _) =>
            {
                for (var chunk = ty0; chunk <= ty1; chunk += chunkTiles)
                {
                    var first = chunk;
                    var chunkRows = Math.Min(chunkTiles, ty1 - chunk + 1);

                    // Workers write disjoint pixels of the destination.
                    Parallel.For(0, chunkRows * perRow, parallel, i =>
                    {
                        // This maps the flat index to a tile: with 3 tiles per row, i = 4 is the
                        // second tile of the batch's second row.
                        var tx = tx0 + i % perRow;
                        var ty = first + i / perRow;
                        job.CopyTile(tx, ty, pinned, node.GetTile(tx, ty, nestedContext, job.UseCache));
                    });
                }
            });
        }
        catch (AggregateException error) when (error.InnerExceptions.Count > 0)
        {
            // Callers see the original exception type.
            ExceptionDispatchInfo.Capture(error.InnerExceptions[0]).Throw();
            throw;
        }
    }

    private sealed class CopyJob
    {
        private readonly Node _node;
        private readonly ImageRect _region;
        private readonly int _stride;
        private readonly PixelFormat _destFormat;
        private readonly ConvertRowKernel? _converter;
        private readonly int _src_bpp;
        private readonly int _dest_bpp;

        public CopyJob(Node node, ImageRect region, int stride, PixelFormat destinationFormat, ConvertRowKernel? converter,
            bool useCache)
        {
            _node = node;
            _region = region;
            _stride = stride;
            _destFormat = destinationFormat;
            _converter = converter;
            _src_bpp = _node.Format.BytesPerPixel;
            _dest_bpp = _destFormat.BytesPerPixel;
            UseCache = useCache;
        }

        public bool UseCache { get; }

        public void CopyTile(int tx, int ty, Span<byte> destination, Tile tile)
        {
            using var _ = tile.EnterRead();
            try
            {
                Prepare(tx, ty, out var part, out var first, out var length);
                Copy(tile, tx, ty, part, destination.Slice(first, length));
            }
            finally
            {
                // The job takes ownership of the tile and releases it here, whether the copy
                // succeeds or throws.
                tile.Release();
            }
        }

        public void CopyTile(int tx, int ty, PinnedDestination destination, Tile tile)
        {
            using var _ = tile.EnterRead();
            try
            {
                Prepare(tx, ty, out var part, out var first, out var length);
                Copy(tile, tx, ty, part, destination.Slice(first, length));
            }
            finally
            {
                tile.Release();
            }
        }

        /// <summary>
        /// The tile rect is taken at the full 128 size, and intersecting it with the region, which
        /// lies inside the image, clips it. first is the part's byte offset in the destination, and
        /// length runs only to the end of its last pixel, so the slice fits a tightly sized buffer.
        /// </summary>
        private void Prepare(int tx, int ty, out ImageRect part, out int first, out int length)
        {
            var tileRect = new ImageRect(tx * 128, ty * 128, 128, 128);
            part = _region.Intersect(tileRect);
            first = (part.Y - _region.Y) * _stride + (part.X - _region.X) * _dest_bpp;
            length = (part.Height - 1) * _stride + part.Width * _dest_bpp;
        }

        private void Copy(Tile tile, int tx, int ty, ImageRect part, Span<byte> block)
        {
            var source = tile.Span;
            // These are offsets inside the tile, whose rows sit at a fixed 128-pixel stride:
            // region X=100 in tile column 0 starts 100 pixels in.
            var ox = part.X - tx * 128;
            var oy = part.Y - ty * 128;
            var destRow = part.Width * _dest_bpp;
            for (var row = 0; row < part.Height; row++)
            {
                var srcSpan = source.Slice(((oy + row) * 128 + ox) * _src_bpp, part.Width * _src_bpp);
                var dstSpan = block.Slice(row * _stride, destRow);
                if (_converter is null)
                    srcSpan.CopyTo(dstSpan);
                else
                    _converter(srcSpan, _node.Format, dstSpan, _destFormat, part.Width);
            }
        }
    }
}
