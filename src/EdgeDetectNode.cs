/*
 * Computes per-pixel edge strength for gray or RGB images tile by tile, and finds the bounding box
 * of strong edges. The constructor looks up a detector's kernels, sizes the halo from their reach
 * and turns each kernel into sparse tap lists. ComputeTile converts the needed input rows to float
 * once and pads them, evaluates each kernel row by row through its taps, merges the responses with
 * Combine, copies alpha back from the source, and converts to the output format. EntropyScan runs
 * a Sobel EdgeDetectNode over an image band by band and merges the band boxes into one rectangle.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using OneImage.Kernels;

namespace OneImage;

/// <summary>Tiled edge detection: per output tile, the rows it reads are converted from the
/// source format to a float working format once, into a band with a halo as wide as the
/// largest kernel reach, padded along the image edges, convolved with each kernel of the
/// detector, and the responses combined. Grayscale mode on RGB8 input converts to Gray8
/// first.</summary>
internal sealed class EdgeDetectNode : Node
{
    private readonly EdgeKernel[] _kernels;
    private readonly EdgeCombine _combine;
    private readonly bool _grayscale;
    private readonly EdgeMode _edge;
    private readonly PixelFormat _work;
    private readonly int _margin;
    // Per-kernel sparse tap tables (row, column, weight), zero weights elided.
    private readonly int[][] _dy, _dx;
    private readonly float[][] _w;

    public EdgeDetectNode(Node input, EdgeDetector detector, bool grayscale, EdgeMode edge)
        : base(input.Width, input.Height, OutputFormat(input.Format, grayscale),
            new OpDescriptor("detect_edges",
                new OpParameter("detector", detector.ToString().ToLowerInvariant()),
                new OpParameter("grayscale", grayscale), new OpParameter("edge", edge.ToString().ToLowerInvariant())),
            input)
    {
        FilterEdge.Validate(edge);
        // Models other than gray and RGB fail here, before any kernel is looked up.
        if (input.Format.Model is not (ColorModel.Gray or ColorModel.Rgb))
            throw new ImageOperationException($"Edge detection is defined for gray and RGB images, not {input.Format.Model}.");
        (_kernels, _combine) = EdgeKernels.For(detector);
        _grayscale = grayscale;
        _edge = edge;
        // The working format keeps the output's model and alpha with float samples. With grayscale
        // on, working rows have one channel even for RGB input; with alpha present, it is the last
        // channel.
        _work = new PixelFormat(Format.Model, SampleType.F32, Format.Alpha);
        // The halo must cover the largest offset any tap of any operator kernel reaches.
        foreach (EdgeKernel k in _kernels)
            _margin = global::System.Math.Max(_margin, global::System.Math.Max(global::System.Math.Max(k.AnchorX, k.Width - 1 - k.AnchorX), global::System.Math.Max(k.AnchorY, k.Height - 1 - k.AnchorY)));
        // Margin examples: a 2x2 kernel anchored at (1, 1) reaches one pixel up and left and none
        // down or right, giving 1. The 3x3 kernels also give 1 and the 5x5 ones give 2.
        _dy = new int[_kernels.Length][];
        _dx = new int[_kernels.Length][];
        _w = new float[_kernels.Length][];
        for (int i = 0; i < _kernels.Length; i++)
        {
            EdgeKernel k = _kernels[i];
            var dys = new List<int>();
            var dxs = new List<int>();
            var ws = new List<float>();
            for (int ky = 0; ky < k.Height; ky++)
                for (int kx = 0; kx < k.Width; kx++)
                {
                    float w = k.Weights[ky * k.Width + kx];
                    // Taps are offsets from the anchor. For the Sobel x kernel the zero middle
                    // column is dropped, leaving six taps with dx -1 or 1 and dy -1, 0 or 1.
                    if (w == 0f) continue;
                    dys.Add(ky - k.AnchorY);
                    dxs.Add(kx - k.AnchorX);
                    ws.Add(w);
                }
            _dy[i] = dys.ToArray();
            _dx[i] = dxs.ToArray();
            _w[i] = ws.ToArray();
        }
    }

    // Grayscale detection ends in one gray channel without alpha; colour detection keeps
    // the model of the input and its alpha, as straight alpha.
    private static PixelFormat OutputFormat(PixelFormat f, bool grayscale)
        => grayscale ? new PixelFormat(ColorModel.Gray, f.Sample, AlphaMode.None)
                     : new PixelFormat(f.Model, f.Sample, f.HasAlpha ? AlphaMode.Straight : AlphaMode.None);

    public override ImageRect RequiredInput(int inputIndex, ImageRect output)
        => FilterEdge.Need(output, _margin, _margin, Inputs[0].Width, Inputs[0].Height);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        ImageRect tile = TileRect(tx, ty);
        Node input = Inputs[0];
        int margin = _margin;
        ImageRect required = RequiredInput(0, tile);
        int channels = _work.ChannelCount;
        bool workAlpha = _work.HasAlpha;
        int inBpp = input.Format.BytesPerPixel;
        int outBpp = Format.BytesPerPixel;
        // These count the halo columns the input region does not supply, which FillRowPadding
        // fills under the edge mode; inside the image both are 0.
        int leftPad = required.X - (tile.X - margin), rightPad = tile.Right + margin - required.Right;
        int bufWidth = (tile.Width + 2 * margin) * channels;
        int rowFloats = tile.Width * channels;
        int maxTaps = 1;
        foreach (float[] ws in _w) maxTaps = global::System.Math.Max(maxTaps, ws.Length);

        byte[] raw = Pools<byte>.Pool.Rent(required.Width * required.Height * inBpp);
        float[] linear = Pools<float>.Pool.Rent((required.Height + 1) * bufWidth);
        float[] responses = Pools<float>.Pool.Rent(_kernels.Length * rowFloats);
        float[] combined = Pools<float>.Pool.Rent(rowFloats);
        int[] tapRows = Pools<int>.Pool.Rent(maxTaps);
        // The u8 gray scratch row is rented only for grayscale work on RGB input with U8 samples.
        // Every other input converts straight into the working format.
        byte[]? gray = (_grayscale && input.Format.Sample == SampleType.U8 && input.Format.Model == ColorModel.Rgb)
            ? Pools<byte>.Pool.Rent(required.Width) : null;
        Tile output = Tile.Rent(Tile.ByteSize(Format), false);
        try
        {
            Render.ReadRegion(input, required, raw.AsSpan(), required.Width * inBpp, input.Format, context);
            for (int row = 0; row < required.Height; row++)
            {
                ReadOnlySpan<byte> source = raw.AsSpan(row * required.Width * inBpp, required.Width * inBpp);
                Span<float> dest = linear.AsSpan(row * bufWidth, bufWidth);
                // The float row past the left pad is viewed as bytes, so ConvertRow writes float
                // samples directly into the padded band.
                Span<byte> destBytes = SpanCast.AsBytes(dest.Slice(leftPad * channels));
                // Grayscale conversion happens in u8 (Rgb8 -> Gray8) and only then lifts
                // into the float working format.
                if (gray != null)
                {
                    OneImage.Kernels.ConvertKernel.ConvertRow(source, input.Format, gray, PixelFormat.Gray8, required.Width);
                    OneImage.Kernels.ConvertKernel.ConvertRow(gray.AsSpan(0, required.Width), PixelFormat.Gray8, destBytes, _work, required.Width);
                }
                else
                    OneImage.Kernels.ConvertKernel.ConvertRow(source, input.Format, destBytes, _work, required.Width);
                FilterEdge.FillRowPadding(dest, channels, tile.X - margin, leftPad, rightPad, required.X, required.Width, input.Width, _edge);
            }
            // Taps whose LocalRow is negative are pointed at this zeroed row and read zeros.
            linear.AsSpan(required.Height * bufWidth, bufWidth).Clear();
            for (int row = 0; row < tile.Height; row++)
            {
                for (int k = 0; k < _kernels.Length; k++)
                {
                    float[] ws = _w[k];
                    for (int n = 0; n < ws.Length; n++)
                    {
                        int r = FilterEdge.LocalRow(tile.Y + row + _dy[k][n], input.Height, required.Y, required.Height, _edge);
                        // Each tap becomes an index into linear: the start of its band row plus
                        // the column shift for output pixel 0. With margin 1 and 3 channels, dx -1
                        // gives offset 0, dx 0 gives 3 and dx 1 gives 6.
                        tapRows[n] = (r < 0 ? required.Height : r) * bufWidth + (_dx[k][n] + margin) * channels;
                    }
                    OneImage.Kernels.FilterKernel.SumTaps(
                        linear, tapRows.AsSpan(0, ws.Length), ws.AsSpan(),
                        responses.AsSpan(k * rowFloats, rowFloats));
                }
                // responses holds one run of rowFloats per kernel, in kernel order, which is how
                // Combine indexes them.
                Combine(responses, _kernels.Length, rowFloats, _combine, combined);
                if (workAlpha)
                {
                    // Alpha passes through from the input pixel under the output pixel,
                    // rows clamped at the image edges.
                    int anchor = FilterEdge.LocalRow(tile.Y + row, input.Height, required.Y, required.Height, EdgeMode.Clamp);
                    // Whatever Combine left in the alpha slot is replaced. For output pixel x the
                    // source alpha sits at band column x + margin of the anchor row, past the left
                    // halo.
                    int alphaChannel = channels - 1;
                    for (int x = 0; x < tile.Width; x++)
                        combined[x * channels + alphaChannel] = linear[anchor * bufWidth + (x + margin) * channels + alphaChannel];
                }
                OneImage.Kernels.ConvertKernel.ConvertRow(SpanCast.AsBytes(combined.AsSpan(0, rowFloats)),
                    _work, output.Span.Slice(row * 128 * outBpp, tile.Width * outBpp), Format, tile.Width);
            }
            return output;
        }
        catch
        {
            // Pooled scratch, including the optional gray row, is returned in every case; output
            // leaves only on success.
            output.Release();
            throw;
        }
        finally
        {
            Pools<byte>.Pool.Return(raw);
            Pools<float>.Pool.Return(linear);
            Pools<float>.Pool.Return(responses);
            Pools<float>.Pool.Return(combined);
            Pools<int>.Pool.Return(tapRows);
            if (gray != null) Pools<byte>.Pool.Return(gray);
        }
    }

    // Combine the per-kernel responses of a row: magnitude (the Euclidean magnitude of the
    // kernel pair: the response at offset 0 is x, the one at offset `len` is y),
    // max (per-pixel maximum across the compass directions, floored at zero), or a single
    // response floored at zero. The alpha channel of the result is written by the caller
    // afterwards.
    private static void Combine(float[] resp, int count, int len, EdgeCombine mode, float[] result)
    {
        // Whole vectors run first and a scalar loop applies the same three rules to the rest.
        // Magnitude reads only the first two responses whatever count is, so x = 3 and y = 4 give
        // 5. Max over responses -2 and -5 gives 0 after the floor.
        int lanes = Vector<float>.Count;
        int x = 0;
        for (; x + lanes <= len; x += lanes)
        {
            Vector<float> value = new(resp.AsSpan(x, lanes));
            switch (mode)
            {
                case EdgeCombine.Magnitude:
                    Vector<float> y = new(resp.AsSpan(len + x, lanes));
                    value = Vector.SquareRoot(value * value + y * y);
                    break;
                case EdgeCombine.Max:
                    for (int k = 1; k < count; k++)
                        value = Vector.Max(value, new Vector<float>(resp.AsSpan(k * len + x, lanes)));
                    value = Vector.Max(value, Vector<float>.Zero);
                    break;
                default:
                    value = Vector.Max(value, Vector<float>.Zero);
                    break;
            }
            value.CopyTo(result.AsSpan(x, lanes));
        }
        for (; x < len; x++)
        {
            float value = resp[x];
            switch (mode)
            {
                case EdgeCombine.Magnitude:
                    float y = resp[len + x];
                    value = global::System.MathF.Sqrt(value * value + y * y);
                    break;
                case EdgeCombine.Max:
                    for (int k = 1; k < count; k++)
                        value = global::System.MathF.Max(value, resp[k * len + x]);
                    value = global::System.MathF.Max(value, 0f);
                    break;
                default:
                    value = global::System.MathF.Max(value, 0f);
                    break;
            }
            result[x] = value;
        }
    }
}

/// <summary>The bounding box of the strong pixels of a Sobel edge map: the map is read in
/// fixed 128-row bands, in parallel when the context allows, and the per-band boxes are
/// folded in band order.</summary>
internal static class EntropyScan
{
    /// <summary>
    /// Band height in rows. A 300-row map gives three bands of 128, 128 and 44 rows.
    /// </summary>
    private const int Band = 128;

    public static ImageRect Find(Node node, float threshold, RenderContext context)
    {
        // Sobel runs on every colour channel with clamped edges, so the map keeps the input's
        // model; the bands read it back as Rgba8.
        Node edges = new EdgeDetectNode(node, EdgeDetector.Sobel, grayscale: false, EdgeMode.Clamp);
        int bands = (edges.Height + Band - 1) / Band;
        var boxes = new (int Left, int Right, int Top, int Bottom)[bands];
        // Bands run in order on this thread when the edge node streams, when the degree is 1 or
        // less, or when there is a single band.
        if (edges.Streaming || context.Degree <= 1 || bands == 1)
        {
            for (int band = 0; band < bands; band++)
                boxes[band] = ScanBand(edges, band * Band, threshold, context);
        }
        else
        {
            // Each band writes only its own slot of boxes, so the parallel scans share no other
            // mutable state; nested scans use context.Nested and the context's degree and
            // cancellation token.
            RenderContext nested = context.Nested;
            var options = new ParallelOptions { MaxDegreeOfParallelism = context.Degree, CancellationToken = context.CancellationToken };
            try { Parallel.For(0, bands, options, band => boxes[band] = ScanBand(edges, band * Band, threshold, nested)); }
            catch (AggregateException ex) when (ex.InnerExceptions.Count > 0) { ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw(); throw; }
        }
        // Bands whose right is -1 found nothing and are skipped; if all are skipped, the empty
        // rectangle (0, 0, 0, 0) is returned. Edges are inclusive, so pixels at x 10 through 19
        // give width 10.
        int minX = int.MaxValue, maxX = -1, minY = int.MaxValue, maxY = -1;
        foreach ((int left, int right, int top, int bottom) in boxes)
        {
            if (right < 0) continue;
            minX = global::System.Math.Min(minX, left);
            maxX = global::System.Math.Max(maxX, right);
            minY = global::System.Math.Min(minY, top);
            maxY = global::System.Math.Max(maxY, bottom);
        }
        return maxX < 0 ? new ImageRect(0, 0, 0, 0) : new ImageRect(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    // BT.709 luminance of each pixel, rounded half up, against the threshold scaled to
    // 0-255; reported as the smallest box covering every qualifying pixel, with Right = -1
    // when none qualifies.
    private static (int Left, int Right, int Top, int Bottom) ScanBand(Node edges, int y, float threshold, RenderContext context)
    {
        int width = edges.Width;
        int rows = global::System.Math.Min(Band, edges.Height - y);
        byte[] raw = Pools<byte>.Pool.Rent(width * rows * 4);
        try
        {
            Render.ReadRegion(edges, new ImageRect(0, y, width, rows), raw, width * 4, PixelFormat.Rgba8, context);
            // The threshold is a fraction of full scale. 0.5 gives 127.5, so a pixel passes when
            // its rounded luminance is 128 or more.
            float scaled = threshold * 255f;
            int left = int.MaxValue, right = -1, top = int.MaxValue, bottom = -1;
            for (int row = 0; row < rows; row++)
            {
                ReadOnlySpan<byte> line = raw.AsSpan(row * width * 4, width * 4);
                for (int x = 0; x < width; x++)
                {
                    // Byte 3, alpha, is ignored. Pure green 255 gives 182.376, which rounds to
                    // 182.
                    float luminance = 0.2126f * line[x * 4] + 0.7152f * line[x * 4 + 1] + 0.0722f * line[x * 4 + 2];
                    if ((int)(luminance + 0.5f) >= scaled)
                    {
                        left = global::System.Math.Min(left, x);
                        right = global::System.Math.Max(right, x);
                        // Top and bottom are image rows offset by the band start y, so the boxes
                        // of different bands fold together directly.
                        top = global::System.Math.Min(top, y + row);
                        bottom = global::System.Math.Max(bottom, y + row);
                    }
                }
            }
            return (left, right, top, bottom);
        }
        finally
        {
            Pools<byte>.Pool.Return(raw);
        }
    }
}
