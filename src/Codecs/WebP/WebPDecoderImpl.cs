/*
 * Parses the WebP container in ReadInfo and keeps the result in a DecoderState carried by
 * ImageInfo, so DecodeFrame only seeks to stored offsets and decodes. Still images go straight to
 * the caller's sink through the lossy or lossless decoder. Animated frames are decoded one at a
 * time into a pooled RGBA buffer and composited onto a canvas kept in that state between calls.
 * The canvas is then sent to the sink in 16-row batches. Asking for an earlier frame clears the
 * canvas and composites again from frame 0.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.WebP;

internal sealed class WebPDecoderImpl : IImageDecoder
{
    private readonly IImageFormat _format;

    public WebPDecoderImpl(IImageFormat format) => _format = format;

    public DecoderCapabilities Capabilities => DecoderCapabilities.None;

    // ---- Header and metadata ----

    public ImageInfo ReadInfo(Stream source, ImageLimits limits)
    {
        WebPFileInfo file = WebPContainer.Parse(source, limits);
        var frames = new List<FrameInfo>(file.Frames.Count);
        // Animated frames are reported at canvas size in RGBA, because callers receive the
        // composited canvas, not the frame rectangle.
        if (file.Animated)
        {
            foreach (var f in file.Frames)
                frames.Add(new FrameInfo(file.CanvasWidth, file.CanvasHeight,
                    PixelFormat.Rgba8, TimeSpan.FromMilliseconds(f.DurationMs)));
        }
        else
        {
            // A still image is reported as RGB unless the container or bitstream signals alpha.
            frames.Add(new FrameInfo(file.CanvasWidth, file.CanvasHeight,
                file.HasAlpha ? PixelFormat.Rgba8 : PixelFormat.Rgb8));
        }

        // The parse result travels inside ImageInfo, so DecodeFrame never re-parses the container.
        var state = new DecoderState(file);
        var info = new ImageInfo(_format, frames, file.LoopCount, file.Metadata, state);
        limits.Check(info);
        return info;
    }

    public void DecodeFrame(Stream source, ImageInfo info, int frameIndex,
        in DecodeRequest request, IRowSink sink, ImageLimits limits, CancellationToken cancellationToken)
    {
        // info must come from this decoder's ReadInfo; any other state object fails the cast.
        var state = (DecoderState)info.DecoderState!;
        WebPFileInfo file = state.File;
        // The unsigned compare also rejects negative indexes.
        if ((uint)frameIndex >= (uint)file.Frames.Count)
            throw new ArgumentOutOfRangeException(nameof(frameIndex));

        if (!file.Animated)
        {
            // A still image has one frame, so only index 0 gets here.
            DecodeFrameImage(source, file.Frames[0], sink, limits, cancellationToken);
            return;
        }

        // Compositing is stateful, so frames are produced sequentially up to the requested one.
        lock (state)
        {
            AnimationCanvas canvas = state.Canvas ??= new AnimationCanvas(file.CanvasWidth, file.CanvasHeight);
            // Last is -1 before any frame is drawn; requesting the current frame again skips the
            // loop and re-emits the canvas.
            if (frameIndex < canvas.Last)
                canvas.Reset();

            while (canvas.Last < frameIndex)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The previous frame's disposal flag is applied just before the next frame is
                // drawn onto the canvas.
                int idx = canvas.Last + 1;

                // Dispose: what to do with the area of the previous frame
                if (idx > 0 && file.Frames[idx - 1].DisposeToBackground)
                    canvas.ClearRect(file.Frames[idx - 1]);

                var f = file.Frames[idx];
                // The rented array may be larger than requested; BufferSink and Draw use only the
                // first Width*Height*4 bytes.
                byte[] tmp = Pools<byte>.Pool.Rent(checked(f.Width * f.Height * 4));
                try
                {
                    var buf = new BufferSink(f.Width, f.Height, PixelFormat.Rgba8, tmp);
                    DecodeFrameImage(source, f, buf, limits, cancellationToken);
                    canvas.Draw(f, tmp);
                }
                finally
                {
                    Pools<byte>.Pool.Return(tmp);
                }

                // Advanced only after a successful draw, so a failed decode leaves Last on the
                // previous frame.
                canvas.Last = idx;
            }

            // Rows go out in batches of 16; a 40-row canvas is sent as 16, 16 and 8 rows.
            int stride = file.CanvasWidth * 4;
            for (int y = 0; y < file.CanvasHeight; y += 16)
            {
                int n = Math.Min(16, file.CanvasHeight - y);
                sink.WriteRows(y, canvas.Pixels.AsSpan(y * stride, n * stride), n);
            }
        }
    }

    private static void DecodeFrameImage(Stream source, WebPFrameRecord f, IRowSink sink, ImageLimits limits, CancellationToken token)
    {
        limits.CheckFrame(f.Width, f.Height);
        // The sink must match the frame rectangle, not the canvas.
        if (sink.Width != f.Width || sink.Height != f.Height)
            throw new ImageOperationException("The sink size does not match the frame.");

        // Pooled buffers can be longer than DataLength, so the length is passed along explicitly.
        byte[] data = Pools<byte>.Pool.Rent(f.DataLength);
        byte[]? alpha = null;
        try
        {
            source.Position = f.DataOffset;
            WebPContainer.ReadExactly(source, data.AsSpan(0, f.DataLength));

            if (f.Lossless)
            {
                using var d = new VP8LDecoder(data, 0, f.DataLength, limits, token);
                var adapter = new ArgbToRowSink(sink);
                d.DecodeWithHeader(adapter, out _, out _);
                // Pushes the last partial batch of fewer than 16 rows.
                adapter.Flush();
            }
            else
            {
                // ALPH data is read only for lossy frames, since Parse never sets it for lossless
                // ones.
                if (f.AlphaLength > 0)
                {
                    alpha = Pools<byte>.Pool.Rent(f.AlphaLength);
                    source.Position = f.AlphaOffset;
                    WebPContainer.ReadExactly(source, alpha.AsSpan(0, f.AlphaLength));
                }

                VP8Decoder.Decode(data, f.DataLength, alpha, f.AlphaLength, sink, limits, token);
            }
        }
        finally
        {
            Pools<byte>.Pool.Return(data);
            if (alpha is not null) Pools<byte>.Pool.Return(alpha);
        }
    }

    // ---- Private classes ----

    private sealed class DecoderState
    {
        public DecoderState(WebPFileInfo file) => File = file;
        public WebPFileInfo File { get; }
        public AnimationCanvas? Canvas { get; set; }
    }

    /// <summary>
    /// The canvas starts as all-zero RGBA, which is transparent black.
    /// </summary>
    private sealed class AnimationCanvas
    {
        private readonly int _width, _height;
        public AnimationCanvas(int width, int height)
        {
            _width = width;
            _height = height;
            Pixels = new byte[checked(width * height * 4)];
        }
        public byte[] Pixels { get; }
        /// <summary>
        /// -1 means nothing has been composited yet.
        /// </summary>
        public int Last { get; set; } = -1;
        public void Reset()
        {
            Array.Clear(Pixels);
            Last = -1;
        }

        /// <summary>
        /// Zeroes the rectangle to transparent; bounds rely on Parse having rejected frames outside
        /// the canvas.
        /// </summary>
        public void ClearRect(WebPFrameRecord f)
        {
            for (int y = 0; y < f.Height; y++)
                Pixels.AsSpan(((f.Y + y) * _width + f.X) * 4, f.Width * 4).Clear();
        }

        public void Draw(WebPFrameRecord f, byte[] src)
        {
            // Frames without alpha, or with blending off, replace their rectangle outright.
            bool blend = f.Blend && f.HasAlpha;
            for (int y = 0; y < f.Height; y++)
            {
                Span<byte> dst = Pixels.AsSpan(((f.Y + y) * _width + f.X) * 4, f.Width * 4);
                ReadOnlySpan<byte> s = src.AsSpan(y * f.Width * 4, f.Width * 4);
                if (!blend)
                {
                    s.CopyTo(dst);
                    continue;
                }
                for (int x = 0; x < f.Width * 4; x += 4)
                    BlendPixel(s.Slice(x, 4), dst.Slice(x, 4));
            }
        }

        // Source-over blending
        private static void BlendPixel(ReadOnlySpan<byte> src, Span<byte> dst)
        {
            // Applies the source pixel over the destination pixel, channel by channel.
            int sa = src[3];
            if (sa == 255)
            {
                src.CopyTo(dst);
                return;
            }

            // Over a transparent destination, the source is copied as is, even when its alpha is
            // 0.
            if (dst[3] == 0)
            {
                src.CopyTo(dst);
                return;
            }

            if (sa == 0)
                return;

            // Destination alpha scaled by (1 - source alpha), approximated with 256 and a shift;
            // sa 128 over alpha 255 gives da 127 and oa 255.
            int da = dst[3] * (256 - sa) >> 8;
            int oa = sa + da;
            // Divide by the output alpha through a fixed-point reciprocal
            uint recip = (1u << 24) / (uint)oa;
            // num never exceeds 255 * oa, so num * recip stays within 255 * 2^24 and fits in a
            // uint; with oa 255, recip is 65793.
            for (int i = 0; i < 3; i++)
            {
                uint num = (uint)(src[i] * sa + dst[i] * da);
                dst[i] = (byte)((num * recip) >> 24);
            }

            dst[3] = (byte)oa;
        }
    }

    private sealed class BufferSink : IRowSink
    {
        private readonly byte[] _buffer;
        public BufferSink(int width, int height, PixelFormat format, byte[] buffer)
        {
            Width = width;
            Height = height;
            Format = format;
            _buffer = buffer;
        }

        public int Width { get; }
        public int Height { get; }
        public PixelFormat Format { get; }

        /// <summary>
        /// Rows are placed at offset y * Width * bytes-per-pixel in the target buffer.
        /// </summary>
        public void WriteRows(int y, ReadOnlySpan<byte> rows, int rowCount)
        {
            int start = 0, length = rowCount * Width;
            rows.Slice(start, length * Format.BytesPerPixel)
                .CopyTo(_buffer.AsSpan(y * Width * Format.BytesPerPixel));

        }
    }

    /// <summary>
    /// Adapter that converts ARGB output (WebP-Lossless) into any row sink.
    /// </summary>
    private sealed class ArgbToRowSink : IArgbRowSink
    {
        private const int Batch = 16;
        private readonly IRowSink _sink;
        private readonly int _bpp;
        private readonly byte[] _buffer;
        /// <summary>
        /// _start is the y of the first buffered row; batches assume rows arrive in ascending
        /// consecutive order.
        /// </summary>
        private int _start, _count;

        public ArgbToRowSink(IRowSink sink)
        {
            _sink = sink;
            _bpp = sink.Format.BytesPerPixel;
            _buffer = new byte[checked(sink.Width * _bpp * Batch)];
        }

        public void WriteRow(int y, ReadOnlySpan<uint> argb)
        {
            if (_count == 0)
                _start = y;
            Span<byte> dst = _buffer.AsSpan(_count * _sink.Width * _bpp, _sink.Width * _bpp);
            // ARGB words become R, G, B, A bytes; 0x80FF0000 becomes FF 00 00 80.
            if (_bpp == 4)
            {
                for (int x = 0; x < argb.Length; x++)
                {
                    uint p = argb[x];
                    dst[x * 4] = (byte)(p >> 16);
                    dst[x * 4 + 1] = (byte)(p >> 8);
                    dst[x * 4 + 2] = (byte)p;
                    dst[x * 4 + 3] = (byte)(p >> 24);
                }
            }
            else
            {
                // Any other format is written as three RGB bytes, dropping alpha.
                for (int x = 0; x < argb.Length; x++)
                {
                    uint p = argb[x];
                    dst[x * 3] = (byte)(p >> 16);
                    dst[x * 3 + 1] = (byte)(p >> 8);
                    dst[x * 3 + 2] = (byte)p;
                }
            }

            if (++_count == Batch)
                Flush();
        }

        /// <summary>
        /// Must be called after the last row, or up to 15 buffered rows never reach the sink.
        /// </summary>
        public void Flush()
        {
            if (_count > 0)
            {
                _sink.WriteRows(_start, _buffer.AsSpan(0, _count * _sink.Width * _bpp), _count);
                _count = 0;
            }
        }
    }
}
