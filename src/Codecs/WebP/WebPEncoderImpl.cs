/*
 * Turns a frame read through an ImageFrameReader into a WebP payload: either a VP8L lossless ARGB
 * stream, or a VP8 lossy stream with an optional separately coded alpha plane. The streaming paths
 * pull rows in batches (16 rows, or about a megapixel for lossless), so pixels are converted as
 * they arrive. EncodeSub instead works on an RGBA buffer already in memory. With a degree above
 * one, ARGB packing, the alpha filter candidates and the alpha encode run on extra threads and
 * join before the frame is returned. Small helpers write RIFF-style chunks, find the rectangle
 * that changed between frames and crop it.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OneImage.Codecs.WebP;

internal sealed partial class WebPEncoderImpl : IImageEncoder
{
    private const uint Vp8 = 0x20385056, Vp8L = 0x4C385056, Vp8X = 0x58385056, Alph = 0x48504C41;
    private const uint Anim = 0x4D494E41, Anmf = 0x464D4E41, Iccp = 0x50434349, Exif = 0x46495845, Xmp = 0x20504D58;
    public bool SupportsMultipleFrames => true;
    public IReadOnlyList<PixelFormat> SupportedFormats { get; } = [PixelFormat.Rgba8, PixelFormat.Rgb8];

    /// <summary>
    /// Writes the low 24 bits of v, least significant byte first; 70000 (0x011170) appends 0x70,
    /// 0x11, 0x01, and any higher bits are dropped.
    /// </summary>
    private static void WriteUInt24(List<byte> list, int v) { list.Add((byte)v); list.Add((byte)(v >> 8)); list.Add((byte)(v >> 16)); }
    /// <summary>
    /// Appends an 8-byte header (the four-character code, then the payload length, both
    /// little-endian), then the payload, then one zero pad byte when the length is odd. The stored
    /// length excludes the pad, so a 5-byte payload adds 14 bytes: 8 of header, 5 of data and 1 of
    /// pad.
    /// </summary>
    private static void AppendChunk(List<byte> output, uint fourCc, byte[] data)
    {
        Span<byte> hdr = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr, fourCc);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr[4..], (uint)data.Length);
        foreach (var b in hdr) output.Add(b);
        output.AddRange(data);
        if ((data.Length & 1) != 0) output.Add(0);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static byte[] ReadRgba(ImageFrameReader fr)
    {
        int w = fr.Width, h = fr.Height, bpp = fr.Format.BytesPerPixel;
        // checked makes an oversized w*h*4 throw OverflowException instead of allocating an array
        // of wrapped-around length.
        byte[] rgba = new byte[checked(w * h * 4)];
        byte[] tmp = new byte[w * bpp * 16];
        for (int y = 0; y < h; y += 16)
        {
            int n = Math.Min(16, h - y);
            // In the last batch only n rows are filled; the tail of tmp keeps older bytes, which
            // are never read.
            fr.ReadRows(y, n, tmp);
            for (int r = 0; r < n; r++)
            {
                var src = tmp.AsSpan(r * w * bpp, w * bpp);
                var dst = rgba.AsSpan((y + r) * w * 4, w * 4);
                if (bpp == 4) src.CopyTo(dst);
                else for (int x = 0; x < w; x++) { dst[x * 4] = src[x * 3]; dst[x * 4 + 1] = src[x * 3 + 1]; dst[x * 4 + 2] = src[x * 3 + 2]; dst[x * 4 + 3] = 255; }
            }
        }
        return rgba;
    }

    /// <summary>
    /// Result of one frame encode. Data is the VP8L or VP8 bitstream, as Lossless says, and Alpha
    /// holds the ALPH payload only for a lossy frame with translucent pixels. A lossless frame
    /// carries its alpha inside Data and reports it through HasAlpha.
    /// </summary>
    private sealed class EncodedFrame
    {
        public byte[] Data = Array.Empty<byte>();
        public byte[]? Alpha { get; set; }
        public bool Lossless;
        public bool HasAlpha;
    }

    /// <summary>
    /// Chooses the coder from options.Lossless; both paths take the thread degree from the reader.
    /// </summary>
    private static EncodedFrame EncodeFrame(ImageFrameReader fr, WebPEncoderOptions options, CancellationToken token)
        => options.Lossless ? EncodeLosslessStreaming(fr, options, token) : EncodeLossyStreaming(fr, options, token);

    /// <summary>
    /// Converts the frame batch by batch into one ARGB array, so the only staging is a row buffer,
    /// then hands the whole array to the VP8L coder. The translucency flag is ORed across batches,
    /// so one translucent pixel anywhere marks the frame.
    /// </summary>
    private static EncodedFrame EncodeLosslessStreaming(ImageFrameReader fr, WebPEncoderOptions options, CancellationToken token)
    {
        int w = fr.Width, h = fr.Height, bpp = fr.Format.BytesPerPixel, degree = fr.Degree;
        var argb = new uint[checked(w * h)];
        // The batch holds about 2^20 pixels, rounded down to a multiple of 16 rows and never below
        // 16. For w=1000: 1048576/1000=1048, /16*16 gives 1040 rows, capped at h. For w=100000 the
        // division gives 0, so 16 rows are used.
        int chunk = Math.Max(16, Math.Min(h, (1 << 20) / w / 16 * 16));
        byte[] rows = new byte[checked(w * bpp * chunk)];
        bool hasAlpha = false;
        for (int y = 0; y < h; y += chunk)
        {
            token.ThrowIfCancellationRequested();
            int n = Math.Min(chunk, h - y);
            fr.ReadRows(y, n, rows);
            // The offset y * w places each batch at its image position, while PackArgb reads the
            // rows buffer from index zero.
            hasAlpha |= PackArgb(rows, bpp, argb, y * w, n * w, options.Exact, degree);
        }
        var lo = new VP8LEncodeOptions { Effort = options.Effort, Degree = degree };
        byte[] compressed = VP8LEncoder.EncodeArray(argb, w, h, hasAlpha, lo, token);
        return new EncodedFrame { Data = compressed, Lossless = true, HasAlpha = hasAlpha };
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static EncodedFrame EncodeLossyStreaming(ImageFrameReader fr, WebPEncoderOptions options, CancellationToken token)
    {
        int w = fr.Width, h = fr.Height, bpp = fr.Format.BytesPerPixel, degree = fr.Degree;
        var enc = VP8Encoder.Create(w, h, options.Quality, options.Effort, token, degree);
        byte[] rows = new byte[checked(w * bpp * 16)];
        byte[]? plane = null;
        for (int y = 0; y < h; y += 16)
        {
            token.ThrowIfCancellationRequested();
            int n = Math.Min(16, h - y);
            fr.ReadRows(y, n, rows);
            enc.AddRows(rows, bpp, y, n);
            if (bpp != 4) continue;
            var src = rows.AsSpan(0, w * n * 4);
            if (plane is null)
            {
                // Sources are opaque until a translucent row appears; allocate at the first one.
                bool allOpaque = true;
                for (int a = 3; a < src.Length; a += 4) { if (src[a] != 255) { allOpaque = false; break; } }
                if (allOpaque) continue;
                plane = new byte[checked(w * h)];
                // All rows before this batch were opaque, which is why the prefix can be filled
                // with 255 instead of being read back.
                plane.AsSpan(0, y * w).Fill(255);
            }
            var planeRows = plane.AsSpan(y * w, w * n);
            // Once the plane exists, every later batch is copied into it, whether opaque or not.
            for (int q = 0; q < planeRows.Length; q++) planeRows[q] = src[q * 4 + 3];
        }
        bool hasAlpha = plane is not null;
        // The alpha encode starts only after all rows have been read, and overlaps with Finish.
        // With a degree of 1 it runs afterwards on this thread.
        var alphaTask = hasAlpha && degree > 1
            ? Task.Run(() => EncodeAlpha(plane!, w, h, options.Effort, degree, token), token)
            : null;
        byte[] compressed = enc.Finish();
        byte[]? encodedAlpha = null;
        if (hasAlpha)
        {
            encodedAlpha = alphaTask is not null
                ? alphaTask.GetAwaiter().GetResult()
                : EncodeAlpha(plane!, w, h, options.Effort, degree, token);
        }
        return new EncodedFrame { Data = compressed, Alpha = encodedAlpha, Lossless = false, HasAlpha = hasAlpha };
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static EncodedFrame EncodeSub(byte[] rgba, int w, int h, WebPEncoderOptions options, int degree, CancellationToken token)
    {
        if (options.Lossless)
        {
            var argb = new uint[w * h];
            bool translucent = PackArgb(rgba, 4, argb, 0, argb.Length, options.Exact, degree);
            var lo = new VP8LEncodeOptions { Effort = options.Effort, Degree = degree };
            byte[] compressed = VP8LEncoder.EncodeArray(argb, w, h, translucent, lo, token);
            return new EncodedFrame { Data = compressed, Lossless = true, HasAlpha = translucent };
        }
        else
        {
            bool hasAlpha = false;
            for (int i = 3; i < rgba.Length; i += 4) if (rgba[i] != 255) { hasAlpha = true; break; }
            return LossyEncode(rgba, w, h, hasAlpha, options, degree, token);
        }
    }

    // Converts a 4-byte RGBA or 3-byte RGB run into `argb` and reports whether any pixel is
    // translucent, with the alpha-0 red/green/blue zeroing (unless exact). With a degree above
    // one and at least four chunks, chunks convert in parallel - each writes its own range - and
    // join before returning; the flag is the only shared state, initialized on this thread
    // before the workers start, and raised through racing writes of the same value.
    private static bool PackArgb(byte[] src, int bpp, uint[] argb, int offset, int count, bool exact, int degree)
    {
        const int Chunk = 1 << 16;
        // This is a ceiling division into 65536-pixel chunks: 300000 pixels give
        // (300000+65535)/65536 = 5 chunks, the last one partial.
        int chunks = (count + Chunk - 1) / Chunk;
        int translucent = 0;
        void Range(int c)
        {
            int end = Math.Min(count, (c + 1) * Chunk);
            bool found = false;
            for (int i = c * Chunk; i < end; i++)
            {
                uint r = src[i * bpp], g = src[i * bpp + 1], b = src[i * bpp + 2], a = bpp == 4 ? src[i * 4 + 3] : 255u;
                if (a != 255) found = true;
                if (a == 0 && !exact) r = g = b = 0;
                // Packs as 0xAARRGGBB; r=1, g=2, b=3, a=255 gives 0xFF010203.
                argb[offset + i] = a << 24 | r << 16 | g << 8 | b;
            }
            if (found) Volatile.Write(ref translucent, 1);
        }
        // Fewer than four chunks, meaning at most 196608 pixels, stay on this thread even when a
        // degree is given.
        if (degree <= 1 || chunks < 4) { for (int c = 0; c < chunks; c++) Range(c); }
        else Parallel.For(0, chunks, new ParallelOptions { MaxDegreeOfParallelism = degree }, Range);
        return Volatile.Read(ref translucent) != 0;
    }

    /// <summary>
    /// Lossy encode of a full RGBA buffer. The caller decides hasAlpha, and without it no alpha
    /// plane is gathered or encoded.
    /// </summary>
    private static EncodedFrame LossyEncode(byte[] rgba, int w, int h, bool hasAlpha, WebPEncoderOptions options, int degree, CancellationToken token)
    {
        // The alpha plane codec (filters and candidate encodes) runs on the task pool
        // alongside the VP8 encode; the result is identical either way.
        var alphaTask = hasAlpha && degree > 1
            ? Task.Run(() => EncodeAlpha(GatherAlpha(rgba), w, h, options.Effort, degree, token), token)
            : null;
        byte[] vp8 = VP8Encoder.Encode(rgba, w, h, options.Quality, options.Effort, token, degree);
        byte[]? alpha = null;
        if (hasAlpha)
        {
            alpha = alphaTask is not null
                ? alphaTask.GetAwaiter().GetResult()
                : EncodeAlpha(GatherAlpha(rgba), w, h, options.Effort, degree, token);
        }
        return new EncodedFrame { Data = vp8, Alpha = alpha, Lossless = false, HasAlpha = hasAlpha };
    }

    private static byte[] GatherAlpha(byte[] rgba)
    {
        byte[] alpha = new byte[rgba.Length / 4];
        for (int i = 0; i < alpha.Length; i++) alpha[i] = rgba[i * 4 + 3];
        return alpha;
    }

    // The best spatial filter of {none, horizontal, vertical, gradient} under the lossless
    // coder, prefixed with the one-byte ALPH header (preprocessing 0, compression lossless).
    private static byte[] EncodeAlpha(byte[] plane, int w, int h, int effort, int degree, CancellationToken token)
    {
        // The plane coder's effort is capped at 4 whatever the frame's effort is.
        var alphaOptions = new VP8LEncodeOptions { Effort = Math.Min(effort, 4) };
        // Filter ids 0-3 are none, horizontal, vertical and gradient; below effort 2 only none and
        // gradient are tried.
        int[] filters = effort < 2 ? new[] { 0, 3 } : new[] { 0, 1, 2, 3 };
        // Each job writes only its own slot, so the array needs no lock.
        var encoded = new byte[filters.Length][];
        // One candidate per job.
        void Candidate(int k)
        {
            byte[] filtered = new byte[plane.Length];
            ApplyAlphaFilter(filters[k], plane, filtered, w, h);
            encoded[k] = VP8LEncoder.EncodePlane(filtered, w, h, alphaOptions, token);
        }
        if (degree > 1)
            Parallel.For(0, filters.Length,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(degree, filters.Length), CancellationToken = token }, Candidate);
        else
            for (int k = 0; k < filters.Length; k++) Candidate(k);
        byte[]? best = null; int bestFilter = 0;
        // The strict < keeps the earliest candidate on a tie, so filter 0 wins when sizes are
        // equal.
        for (int k = 0; k < filters.Length; k++) if (best is null || encoded[k].Length < best.Length) { best = encoded[k]; bestFilter = filters[k]; }
        byte[] result;
        if (best!.Length >= plane.Length)
        {
            // The filter stream would outgrow the raw plane (the noise case): the
            // compression-0 layout stores the plane as-is and decodes without the coder.
            result = new byte[1 + plane.Length];
            // result[0] stays 0 here, meaning compression 0 with filter 0, so the plane follows
            // unfiltered.
            plane.CopyTo(result, 1);
        }
        else
        {
            result = new byte[1 + best.Length];
            // Bits 0-1 hold compression 1 and bits 2-3 hold the filter: gradient (3) gives 1 | 12
            // = 13.
            result[0] = (byte)(1 | bestFilter << 2);
            best.CopyTo(result, 1);
        }
        return result;
    }

    /// <summary>
    /// Writes each pixel's residual, the source value minus its prediction modulo 256, always
    /// predicting from the unfiltered source so a decoder can rebuild the plane left to right and
    /// top to bottom. For filters 1-3 the first row predicts from the left, the first column
    /// predicts from above, and the top-left pixel predicts 0.
    /// </summary>
    private static void ApplyAlphaFilter(int filter, byte[] src, byte[] dst, int w, int h)
    {
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                int pred;
                if (filter == 0) pred = 0;
                else if (y == 0) pred = x > 0 ? src[i - 1] : 0;
                else if (x == 0) pred = src[i - w];
                else if (filter == 1) pred = src[i - 1];
                else if (filter == 2) pred = src[i - w];
                else pred = Math.Clamp(src[i - 1] + src[i - w] - src[i - w - 1], 0, 255);
                dst[i] = (byte)(src[i] - pred);
            }
        }
    }

    /// <summary>
    /// Finds the bounding rectangle of the pixels that differ between two same-size RGBA frames;
    /// with no previous frame the whole canvas counts. The left and top edges are rounded down to
    /// even values, and the width and height grow so that they still reach the last changed pixel.
    /// </summary>
    private static void ChangedRect(byte[]? prev, byte[] cur, int w, int h, out int x, out int y, out int rw, out int rh)
    {
        if (prev is null) { x = 0; y = 0; rw = w; rh = h; return; }
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int yy = 0; yy < h; yy++)
        {
            var a = prev.AsSpan(yy * w * 4, w * 4);
            var b = cur.AsSpan(yy * w * 4, w * 4);
            if (!a.SequenceEqual(b))
            {
                minY = Math.Min(minY, yy); maxY = yy;
                // CommonPrefixLength counts equal bytes, so dividing by 4 gives the first
                // differing pixel. The loop below then walks in from the right edge, never going
                // past px.
                int px = a.CommonPrefixLength(b) / 4;
                int sx = w - 1;
                while (sx > px && a.Slice(sx * 4, 4).SequenceEqual(b.Slice(sx * 4, 4))) sx--;
                minX = Math.Min(minX, px); maxX = Math.Max(maxX, sx);
            }
        }
        // Identical frames give a 1x1 rectangle at the origin rather than an empty one.
        if (maxX < 0) { minX = 0; minY = 0; maxX = 0; maxY = 0; }
        // Changes spanning x 5..9 and y 3..4 give x=4, y=2, rw=6, rh=3.
        x = minX & ~1; y = minY & ~1; rw = maxX - x + 1; rh = maxY - y + 1;
    }

    /// <summary>
    /// Copies a w-by-h window at (x, y) out of an RGBA buffer whose rows are stride pixels wide.
    /// When the window covers the whole buffer, the same array is returned rather than a copy.
    /// </summary>
    private static byte[] Crop(byte[] rgba, int stride, int x, int y, int w, int h)
    {
        if (x == 0 && y == 0 && w * 4 == stride * 4 && rgba.Length == w * h * 4) return rgba;
        byte[] dst = new byte[w * h * 4];
        for (int r = 0; r < h; r++)
            rgba.AsSpan(((y + r) * stride + x) * 4, w * 4).CopyTo(dst.AsSpan(r * w * 4, w * 4));
        return dst;
    }
}
