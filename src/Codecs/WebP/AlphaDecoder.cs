/*
 * Decodes the alpha plane of an extended file. The first byte holds the filter in bits 2–3 and the
 * compression in bits 0–1. With compression 0 the filtered bytes follow as they are; with
 * compression 1 they come as the green channel of a headerless lossless image, collected by
 * GreenSink. Either way Unfilter runs row by row in order, because each row reads the finished row
 * above it from the plane. The returned plane is rented from the pool and may be longer than width
 * * height.
 */
namespace OneImage.Codecs.WebP;

/// <summary>Decodes the standalone alpha plane carried by extended files.</summary>
internal static class AlphaDecoder
{
    public static byte[] Decode(byte[] data, int length, int width, int height, ImageLimits limits, CancellationToken token)
    {
        if (length < 1)
        {
            throw new ImageFormatException("The alpha chunk is empty.");
        }

        int flags = data[0];
        // For example, flags 0x05 gives filter 1 and compression 1.
        int filter = flags >> 2 & 3;
        int compression = flags & 3;
        if (compression > 1)
        {
            throw new ImageFormatException("Unknown alpha compression method.");
        }

        if (compression == 0)
        {
            long count = (long)width * height;
            // The raw form needs width * height bytes after the flag byte.
            if (length - 1 < count)
            {
                throw new ImageFormatException("The alpha plane is truncated.");
            }

            var plane = Pools<byte>.Pool.Rent((int)count);
            for (int y = 0; y < height; y++)
            {
                Unfilter(filter, data.AsSpan(1 + (y * width), width), plane, y, width);
            }

            return plane;
        }

        // The lossless stream starts after the flag byte. If decoding throws, the sink's rented
        // plane is returned before the exception goes on.
        using var decoder = new VP8LDecoder(data, 1, length - 1, limits, token);
        var sink = new GreenSink(width, height, filter);
        try
        {
            decoder.DecodeHeaderless(width, height, sink);
        }
        catch
        {
            sink.Release();
            throw;
        }

        return sink.Plane;
    }

    private sealed class GreenSink : IArgbRowSink
    {
        private readonly long _total;
        private readonly int _width;
        private readonly int _filter;
        private readonly byte[] _row;

        public GreenSink(int width, int height, int filter)
        {
            _width = width;
            _filter = filter;
            _total = (long)width * height;
            _row = new byte[width];
            // Starts with at most 65536 bytes, which WriteRow grows as rows arrive.
            Plane = Pools<byte>.Pool.Rent((int)Math.Min(_total, 1 << 16));
        }

        public byte[] Plane { get; private set; }

        public void Release() => Pools<byte>.Pool.Return(Plane);

        public void WriteRow(int y, ReadOnlySpan<uint> argb)
        {
            // completed counts the bytes through row y. Growth asks for the larger of that count
            // and twice the current size, capped at the total, and copies the y rows already
            // written. For 1000 x 200 the requests run 65536, 131072, 200000.
            long completed = (y + 1L) * _width;
            if (completed > Plane.Length)
            {
                // Grow before the filter touches the new rows.
                var grown = Pools<byte>.Pool.Rent((int)Math.Min(Math.Max(completed, Plane.Length * 2L), _total));
                Plane.AsSpan(0, y * _width).CopyTo(grown);
                Pools<byte>.Pool.Return(Plane);
                Plane = grown;
            }

            for (int x = 0; x < _width; x++)
            {
                // Bits 8–15 of each ARGB value, the green channel, hold the filtered alpha.
                _row[x] = (byte)(argb[x] >> 8);
            }

            Unfilter(_filter, _row, Plane, y, _width);
        }
    }

    /// <summary>
    /// Reverses the prediction filter for one row. The above row is read
    /// from the plane itself.
    /// </summary>
    private static void Unfilter(int filter, ReadOnlySpan<byte> input, byte[] plane, int y, int width)
    {
        // Filter 0 copies. For other filters, row 0 always predicts from the left. After that,
        // filter 1 predicts from the left (the first pixel from above), 2 from above, and the rest
        // use a clamped gradient. Sums wrap modulo 256.
        var dst = plane.AsSpan(y * width, width);
        var above = y > 0 ? plane.AsSpan((y - 1) * width, width) : default;

        if (filter == 0)
        {
            input.CopyTo(dst);
            return;
        }

        if (y == 0)
        {
            dst[0] = input[0];
            for (int x = 1; x < width; x++)
            {
                dst[x] = (byte)(input[x] + dst[x - 1]);
            }

            return;
        }

        switch (filter)
        {
            case 1:
                dst[0] = (byte)(input[0] + above[0]);
                for (int x = 1; x < width; x++)
                {
                    dst[x] = (byte)(input[x] + dst[x - 1]);
                }

                break;
            case 2:
                for (int x = 0; x < width; x++)
                {
                    dst[x] = (byte)(input[x] + above[x]);
                }

                break;
            default:
                dst[0] = (byte)(input[0] + above[0]);
                for (int x = 1; x < width; x++)
                {
                    // Left 10, above 200 and above-left 5 give 205. Left 250, above 20 and
                    // above-left 5 give 265, which clamps to 255.
                    int p = dst[x - 1] + above[x] - above[x - 1];
                    dst[x] = (byte)(input[x] + (p < 0 ? 0 : p > 255 ? 255 : p));
                }

                break;
        }
    }
}
