/*
 * Cuts a base image's alpha with a mask placed at an integer offset. Each mask pixel yields a
 * coverage from 0 to 255, taken from its alpha or from its luminance times its alpha, and the base
 * pixel's opacity is scaled by that coverage. Base pixels outside the mask's footprint come out
 * fully transparent. The mask is read as Rgba8 for each tile; Rgba8 bases are scaled in 8-bit
 * integers and other formats through premultiplied F32.
 */
namespace OneImage;

sealed class MaskNode : Node
{
    // ITU-R BT.709, Q16, zbir 65536: luminance maske.
    private const int WeightR = 13926, WeightG = 46885, WeightB = 4725;

    /// <summary>
    /// Both tables map an 8-bit channel onto 0..65535. s_encoded scales linearly, since 255×257 is
    /// 65535, while s_linear first applies the sRGB decoding curve; 255 maps to 65535 in both.
    /// </summary>
    private static readonly int[] s_encoded = BuildTable(false), s_linear = BuildTable(true);

    private readonly int _x, _y;
    private readonly MaskChannel _channel;
    private readonly bool _linear;
    private readonly PixelFormat _work;   // F32, isti model, premultiplied

    public MaskNode(Node baseNode, Node mask, int x, int y, MaskChannel channel, bool linear)
        : base(baseNode.Width, baseNode.Height, baseNode.Format,
            new OpDescriptor("mask", new OpParameter("channel", channel == MaskChannel.Alpha ? "alpha" : "luminance"),
                new OpParameter("linear", linear), new OpParameter("x", (long)x), new OpParameter("y", (long)y)),
            baseNode, mask)
    {
        _x = x;
        _y = y;
        _channel = channel;
        _linear = linear;
        _work = new PixelFormat(baseNode.Format.Model, SampleType.F32, AlphaMode.Premultiplied);
    }

    private static int[] BuildTable(bool linear)
    {
        var table = new int[256];
        for (int v = 0; v < 256; v++)
        {
            if (!linear)
            {
                table[v] = v * 257;
                continue;
            }
            double c = v / 255.0, d = c <= 0.04045 ? c / 12.92 : DeterministicMath.Pow((c + 0.055) / 1.055, 2.4);
            table[v] = (int)Math.Round(d * 65535.0);
        }
        return table;
    }

    private ImageRect Hit(ImageRect output)
    {
        var mask = Inputs[1];
        long x0 = Math.Max((long)output.X, _x), y0 = Math.Max((long)output.Y, _y);
        long x1 = Math.Min((long)output.Right, (long)_x + mask.Width);
        long y1 = Math.Min((long)output.Bottom, (long)_y + mask.Height);
        return x0 < x1 && y0 < y1
            ? new ImageRect((int)(x0 - _x), (int)(y0 - _y), (int)(x1 - x0), (int)(y1 - y0))
            : new ImageRect(0, 0, 0, 0);
    }

    /// <summary>
    /// The whole output of the base is needed, but only the part of the mask that overlaps it.
    /// </summary>
    public override ImageRect RequiredInput(int inputIndex, ImageRect output) =>
        inputIndex == 0 ? output : Hit(output);

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var tile = TileRect(tx, ty);
        var hit = Hit(tile);
        var baseTile = Inputs[0].GetTile(tx, ty, context);
        Tile result = null!; byte[]? maskBytes = null;
        try
        {
            result = Tile.Rent(baseTile.Length, clear: true);   // izvan preseka ostaje (0,0,0,0)
            // With no overlap, the all-zero tile is returned, and the finally block still releases
            // the base tile.
            if (hit.IsEmpty)
                return result;
            int maskBpp = OneImage.PixelFormat.Rgba8.BytesPerPixel;
            int maskRow = hit.Width * maskBpp;
            maskBytes = Pools<byte>.Pool.Rent(maskRow * hit.Height);
            // The mask region is read into a pooled buffer as tightly packed Rgba8 rows of
            // hit.Width × 4 bytes.
            Render.ReadRegion(Inputs[1], hit, maskBytes, maskRow, OneImage.PixelFormat.Rgba8, context);
            int bpp = Format.BytesPerPixel, row = 128 * bpp;
            // hit is in mask coordinates, and adding the mask offset converts it to image
            // coordinates. Example: tile X 128, _x 100 and hit.X 28 give dx 0.
            int dx = hit.X + _x - tile.X, dy = hit.Y + _y - tile.Y;
            bool isRgba8 = Format == OneImage.PixelFormat.Rgba8;
            var lut = _linear ? s_linear : s_encoded;
            int[]? cov = null; float[]? outF = null;
            try
            {
                cov = Pools<int>.Pool.Rent(hit.Width);
                if (!isRgba8)
                    outF = Pools<float>.Pool.Rent(hit.Width * _work.ChannelCount);
                for (int r = 0; r < hit.Height; r++)
                {
                    var maskRowSpan = maskBytes.AsSpan(r * maskRow, maskRow);
                    Coverage(maskRowSpan, cov, hit.Width, lut);
                    int offset = (dy + r) * row + dx * bpp;
                    var srcRow = baseTile.Span.Slice(offset, hit.Width * bpp);
                    var dstRow = result.Span.Slice(offset, hit.Width * bpp);
                    if (isRgba8)
                    {
                        for (int x = 0; x < hit.Width; x++)
                        {
                            // Color bytes are copied unchanged and only alpha is scaled. Pixels
                            // whose kept alpha is 0 are skipped, so they stay all zero.
                            int kept = Mul255(srcRow[x * 4 + 3], cov[x]);
                            if (kept != 0)
                            {
                                dstRow[x * 4] = srcRow[x * 4];
                                dstRow[x * 4 + 1] = srcRow[x * 4 + 1];
                                dstRow[x * 4 + 2] = srcRow[x * 4 + 2];
                                dstRow[x * 4 + 3] = (byte)kept;
                            }
                        }
                    }
                    else
                    {
                        int kc = _work.ChannelCount, len = hit.Width * kc;
                        var f = outF!;
                        var srcBytes = Kernels.SpanCast.AsBytes<float>(f.AsSpan(0, len));
                        Kernels.ConvertKernel.ConvertRow(srcRow, Format, srcBytes, _work, hit.Width);
                        for (int x = 0; x < hit.Width; x++)
                        {
                            // In premultiplied form, multiplying every channel, alpha included, by
                            // coverage/255 scales opacity while leaving the unpremultiplied color
                            // the same.
                            float factor = cov[x] / 255.0f;
                            for (int k = 0; k < kc; k++)
                                f[x * kc + k] *= factor;
                        }
                        Kernels.ConvertKernel.ConvertRow(srcBytes, _work, dstRow, Format, hit.Width);
                    }
                }
            }
            finally
            {
                if (cov is not null)
                    Pools<int>.Pool.Return(cov);
                if (outF is not null)
                    Pools<float>.Pool.Return(outF);
            }
            return result;
        }
        catch
        {
            result?.Release();
            throw;
        }
        finally
        {
            baseTile.Release();
            if (maskBytes is not null)
                Pools<byte>.Pool.Return(maskBytes);
        }
    }

    /// <summary>
    /// Alpha mode copies the mask's alpha. Luminance mode first weights the 16-bit looked-up
    /// channels; the weights sum to 65536, and + binds tighter than &gt;&gt;, so the sum is rounded
    /// before the shift. It then multiplies by mask alpha and divides by 65535 with rounding, so
    /// opaque white gives 65535 and then 255.
    /// </summary>
    private void Coverage(ReadOnlySpan<byte> row, int[] cover, int width, int[] lut)
    {
        if (_channel == MaskChannel.Alpha)
        {
            for (int x = 0; x < width; x++)
                cover[x] = row[x * 4 + 3];
            return;
        }
        for (int x = 0; x < width; x++)
        {
            int p = x * 4;
            long lum = (long)WeightR * lut[row[p]] + (long)WeightG * lut[row[p + 1]] + (long)WeightB * lut[row[p + 2]] + 32768 >> 16;
            cover[x] = (int)((lum * row[p + 3] + 32767) / 65535);
        }
    }

    /// <summary>
    /// Computes a·b/255 rounded, without a division. Example: 255·255 gives 255, and 128·128 gives
    /// 64, which is 64.25 rounded.
    /// </summary>
    private static int Mul255(int a, int b)
    {
        int t = a * b + 128;
        return t + (t >> 8) >> 8;
    }
}
