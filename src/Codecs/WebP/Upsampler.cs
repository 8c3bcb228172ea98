/*
 * Turns decoded Y, U and V planes into output pixel rows, with vertical chroma upsampling done in
 * pairs. Chroma row cr (cr ≥ 1) and the row above it feed luma rows 2cr−1 and 2cr, while row 0 is
 * produced once on its own. Advance is called again and again as rows finish: it resumes at _next
 * and gathers converted rows in a rented batch. The batch goes to the sink once it holds 16 or
 * more rows, and again on the last call. Dispose returns both rented buffers.
 */
using OneImage.Kernels;

namespace OneImage.Codecs.WebP;

/// <summary>
/// Pipelined colour conversion with chroma upsampling; converted rows
/// leave in batches.
/// </summary>
internal sealed class Upsampler : IDisposable
{
    /// <summary>
    /// The batch holds Batch + 2 rows because the count runs 1, 3, ..., 15, 17 before the flush at
    /// 16 or more.
    /// </summary>
    private const int Batch = 16;

    private readonly IRowSink _sink;
    private readonly int _width;
    private readonly int _height;
    private readonly int _bpp;
    private readonly int _rowBytes;
    private readonly CancellationToken _token;
    private readonly byte[] _batch;
    /// <summary>
    /// Scratch for four upsampled rows, each one width long: top U, bottom U, top V and bottom V.
    /// </summary>
    private readonly byte[] _chroma;
    private int _start;
    private int _count;
    private bool _rowZero;
    /// <summary>
    /// Pairing starts at chroma row 1, since chroma row 0 serves only as the upper row.
    /// </summary>
    private int _next = 1;

    public Upsampler(IRowSink sink, int width, int height, CancellationToken token)
    {
        _sink = sink;
        _width = width;
        _height = height;
        _bpp = sink.Format.BytesPerPixel;
        _rowBytes = width * _bpp;
        _token = token;
        _batch = Pools<byte>.Pool.Rent(_rowBytes * (Batch + 2));
        _chroma = Pools<byte>.Pool.Rent(4 * width);
    }

    public void Dispose()
    {
        Pools<byte>.Pool.Return(_batch);
        Pools<byte>.Pool.Return(_chroma);
    }

    private void Flush()
    {
        if (_count > 0)
        {
            _sink.WriteRows(_start, _batch.AsSpan(0, _count * _rowBytes), _count);
            _start += _count;
            _count = 0;
        }
    }

    /// <summary>
    /// Converts the rows that have completed chroma, given the highest
    /// chroma row whose planes are finished. Pipeline row indices are
    /// relative to the given bases.
    /// </summary>
    public void Advance(byte[] yp, byte[] up, byte[] vp, int ys, int uvs,
        int lumaBase, int chromaBase, int finalChroma, byte[]? alpha, bool last)
    {
        int width = _width;

        // Row 0 uses chroma row 0 both as its own and as the one above.
        if (!_rowZero && (finalChroma >= 1 || last))
        {
            Pair(
                yp, (0 - lumaBase) * ys, -1,
                up, vp, (0 - chromaBase) * uvs, (0 - chromaBase) * uvs,
                _batch.AsSpan(0, _rowBytes), default, width, _bpp, _chroma, alpha, 0);
            _count = 1;
            _rowZero = true;
        }

        if (!_rowZero)
        {
            return;
        }

        // Height 5 gives the pairs 1–2 and 3–4. Height 4 gives the pair 1–2, then row 3 alone,
        // because hasBot is false there.
        for (int cr = _next; 2 * cr - 1 < _height; cr++)
        {
            int topRow = 2 * cr - 1;
            bool hasBot = topRow + 1 < _height;
            // Outside the last call, only chroma rows below finalChroma are used.
            if (!last && cr >= finalChroma)
            {
                break;
            }

            if ((cr & 7) == 0)
            {
                _token.ThrowIfCancellationRequested();
            }

            // Offsets are taken relative to the bases, so the planes may hold a window of rows
            // instead of the whole image.
            int topUv = (cr - 1 - chromaBase) * uvs;
            // With no bottom row, the top chroma row is passed for both inputs.
            int curUv = hasBot ? (cr - chromaBase) * uvs : topUv;
            var topDst = _batch.AsSpan(_count * _rowBytes, _rowBytes);
            var botDst = hasBot ? _batch.AsSpan((_count + 1) * _rowBytes, _rowBytes) : default;
            Pair(
                yp, (topRow - lumaBase) * ys, hasBot ? (topRow + 1 - lumaBase) * ys : -1,
                up, vp, topUv, curUv, topDst, botDst, width, _bpp, _chroma, alpha, topRow);
            _count += hasBot ? 2 : 1;
            _next = cr + 1;

            if (_count >= Batch)
            {
                Flush();
            }
        }

        if (last)
        {
            Flush();
        }
    }

    /// <summary>
    /// chromaSpan is ceil(width / 2), so width 7 reads 4 chroma samples. A negative yBot means that
    /// only the top row is converted. Alpha is indexed by the absolute image row, so it must be a
    /// full plane.
    /// </summary>
    private static void Pair(byte[] yp, int yTop, int yBot, byte[] up, byte[] vp,
        int topUv, int curUv, Span<byte> dstTop, Span<byte> dstBot,
        int width, int bpp, byte[] chroma, byte[]? alpha, int rowTop)
    {
        bool hasBot = yBot >= 0;
        int chromaSpan = ((width - 1) >> 1) + 1;
        var c = chroma.AsSpan();
        var tu = c[..width];
        var bu = c[width..(2 * width)];
        var tv = c[(2 * width)..(3 * width)];
        var bv = c[(3 * width)..(4 * width)];

        WebPYuvKernel.Chroma(up.AsSpan(topUv, chromaSpan), up.AsSpan(curUv, chromaSpan), width, tu, bu, hasBot);
        WebPYuvKernel.Chroma(vp.AsSpan(topUv, chromaSpan), vp.AsSpan(curUv, chromaSpan), width, tv, bv, hasBot);

        var ay = alpha is null ? default : alpha.AsSpan(rowTop * width, width);
        WebPYuvKernel.YuvRow(yp.AsSpan(yTop, width), tu, tv, ay, dstTop, width, bpp);
        if (hasBot)
        {
            var abot = alpha is null ? default : alpha.AsSpan((rowTop + 1) * width, width);
            WebPYuvKernel.YuvRow(yp.AsSpan(yBot, width), bu, bv, abot, dstBot, width, bpp);
        }
    }
}
