/*
 * A 1-bit image as the JBIG2 decoders build it: rows padded to whole bytes, the leftmost pixel in
 * bit 7, bit 1 black. Pixels outside the bitmap read as 0, and writes or compositions outside it are
 * clipped.
 */
namespace OneImage.Codecs.Jbig2;

internal sealed class Jbig2Bitmap
{
    public Jbig2Bitmap(int width, int height)
    {
        Width = width;
        Height = height;
        Stride = (width + 7) >> 3;
        Data = new byte[(long)Stride * height];
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Bytes per row.</summary>
    public int Stride { get; }

    /// <summary>The packed rows, Stride bytes each.</summary>
    public byte[] Data { get; }

    public int Get(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return 0;
        return (Data[y * Stride + (x >> 3)] >> (7 - (x & 7))) & 1;
    }

    public void Set(int x, int y, int value)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return;
        int bit = 0x80 >> (x & 7);
        ref byte b = ref Data[y * Stride + (x >> 3)];
        b = (byte)(value != 0 ? b | bit : b & ~bit);
    }

    /// <summary>Sets every pixel to the value, 0 or 1.</summary>
    public void Fill(int value) => Array.Fill(Data, value != 0 ? (byte)0xFF : (byte)0);

    /// <summary>A copy with another height: rows that exist are kept, new rows get the default pixel.</summary>
    public Jbig2Bitmap Resized(int height, int defaultPixel)
    {
        var result = new Jbig2Bitmap(Width, height);
        int kept = Math.Min(height, Height) * Stride;
        Array.Copy(Data, result.Data, kept);
        if (defaultPixel != 0) Array.Fill(result.Data, (byte)0xFF, kept, result.Data.Length - kept);
        return result;
    }

    /// <summary>The rectangle at (x, y) as a new bitmap; parts outside this one read as 0.</summary>
    public Jbig2Bitmap Extract(int x, int y, int width, int height)
    {
        var result = new Jbig2Bitmap(width, height);
        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                if (Get(x + col, y + row) != 0) result.Set(col, row, 1);
            }
        }

        return result;
    }

    /// <summary>Combines the source into this bitmap with its top-left corner at (x, y).</summary>
    public void Compose(Jbig2Bitmap source, long x, long y, Jbig2CombinationOperator op)
    {
        if (x >= Width || y >= Height || x + source.Width <= 0 || y + source.Height <= 0) return;
        int x0 = (int)Math.Max(0, -x), x1 = (int)Math.Min(source.Width, Width - x);
        int y0 = (int)Math.Max(0, -y), y1 = (int)Math.Min(source.Height, Height - y);
        for (int row = y0; row < y1; row++)
        {
            for (int col = x0; col < x1; col++)
            {
                int tx = (int)(x + col), ty = (int)(y + row);
                int s = source.Get(col, row), d = Get(tx, ty);
                int v = op switch
                {
                    Jbig2CombinationOperator.Or => d | s,
                    Jbig2CombinationOperator.And => d & s,
                    Jbig2CombinationOperator.Xor => d ^ s,
                    _ => (d ^ s) ^ 1,
                };
                if (v != d) Set(tx, ty, v);
            }
        }
    }
}
