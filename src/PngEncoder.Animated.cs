/*
 * Writes APNG files. Every frame must have the first frame's size, which becomes the canvas, and
 * is read whole in the first frame's format. The first frame is the default image in IDAT; each
 * later frame is cut to the rectangle that differs from the frame before it and written as fdAT
 * data with blend op source and dispose op none, so the rectangle simply replaces those pixels.
 * acTL carries the frame count and the loop count (0 = forever); fcTL and fdAT share one sequence
 * counter starting at 0.
 */
using System.Buffers.Binary;

namespace OneImage;

internal sealed partial class PngEncoder {
    /// <summary>Writes the frames as an APNG animation that plays loop times, 0 meaning forever.</summary>
    private static void EncodeAnimated(Stream dest, IReadOnlyList<ImageFrameReader> frames, int loop, ImageMetadata meta, PngEncoderOptions options, CancellationToken ct) {
        if (frames.Count == 0) throw new ImageOperationException("There is no frame to write.");
        int width = frames[0].Width, height = frames[0].Height;
        PixelFormat format = frames[0].Format;
        foreach (ImageFrameReader f in frames)
            if (f.Width != width || f.Height != height)
                throw new ImageOperationException("All animation frames must have the canvas size.");
        (int colorType, int depth) = Layout(format);
        int bpp = format.BytesPerPixel, stride = width * bpp;

        dest.Write(PngChunk.Signature);
        WriteHeader(dest, width, height, depth, colorType);
        Span<byte> actl = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(actl, (uint)frames.Count);
        BinaryPrimitives.WriteUInt32BigEndian(actl[4..], (uint)Math.Max(0, loop));
        WriteChunk(dest, PngChunk.acTL, actl);
        WriteMetadata(dest, meta, null);

        int[] sequence = [0];
        if ((long)stride * height > Array.MaxLength) throw new ImageLimitException("The frame is too large to encode as APNG.");
        byte[] prev = new byte[stride * height], cur = new byte[stride * height];
        Span<byte> fctl = stackalloc byte[26];
        for (int i = 0; i < frames.Count; i++) {
            ct.ThrowIfCancellationRequested();
            ReadFrame(frames[i], format, cur, stride, ct);
            int x = 0, y = 0, w = width, h = height;
            if (i > 0) DiffBounds(prev, cur, width, height, bpp, out x, out y, out w, out h);
            (ushort num, ushort den) = EncodeDelay(frames[i].Delay);
            BinaryPrimitives.WriteInt32BigEndian(fctl, sequence[0]++);
            BinaryPrimitives.WriteUInt32BigEndian(fctl[4..], (uint)w);
            BinaryPrimitives.WriteUInt32BigEndian(fctl[8..], (uint)h);
            BinaryPrimitives.WriteUInt32BigEndian(fctl[12..], (uint)x);
            BinaryPrimitives.WriteUInt32BigEndian(fctl[16..], (uint)y);
            BinaryPrimitives.WriteUInt16BigEndian(fctl[20..], num);
            BinaryPrimitives.WriteUInt16BigEndian(fctl[22..], den);
            fctl[24] = 0;
            fctl[25] = 0;
            WriteChunk(dest, PngChunk.fcTL, fctl);

            byte[] source = cur;
            int rx = x, ry = y, rowBytes = w * bpp;
            // Rows of the rectangle are copied out of the whole frame.
            void Rows(int row, int count, Span<byte> target) {
                for (int r = 0; r < count; r++)
                    source.AsSpan((ry + row + r) * stride + rx * bpp, rowBytes).CopyTo(target.Slice(r * rowBytes, rowBytes));
            }

            WriteCompressed(dest, i == 0 ? PngChunk.IDAT : PngChunk.fdAT, i == 0 ? null : sequence, Rows, w, h, format, null, 0, options, ct);

            (prev, cur) = (cur, prev);
        }

        WriteChunk(dest, PngChunk.IEND, ReadOnlySpan<byte>.Empty);
    }
}
