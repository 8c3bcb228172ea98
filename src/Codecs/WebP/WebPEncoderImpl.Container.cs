/*
 * The container half of the WebP encoder. A single frame without alpha-plane or metadata goes out
 * as a plain RIFF with one VP8 or VP8L chunk. Anything else gets a VP8X header with its flags and
 * canvas size, then ICCP, the image (ALPH before VP8 for a lossy frame with alpha) or ANIM plus one
 * ANMF per frame, then EXIF and XMP. Animation frames after the first store only the rectangle that
 * changed from the previous frame, composited without blending.
 */
namespace OneImage.Codecs.WebP;

internal sealed partial class WebPEncoderImpl
{
    public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destination);
        var options = request.Options as WebPEncoderOptions ??
                      (request.Options is null ? new WebPEncoderOptions() :
                          throw new ArgumentException("WebP encoding needs WebPEncoderOptions.", nameof(request)));
        var frames = request.Frames;
        if (frames.Count == 0) throw new ImageOperationException("There is no frame to encode.");
        var meta = request.Metadata;
        int cw = frames[0].Width, ch = frames[0].Height;
        if (cw > 16384 || ch > 16384) throw new ImageOperationException("WebP images are at most 16384 pixels wide and high.");
        var body = new List<byte>();
        bool animated = frames.Count > 1;
        bool hasAlpha = false;

        if (!animated)
        {
            var f = EncodeFrame(frames[0], options, cancellationToken);
            hasAlpha = f.HasAlpha;
            if (f.Alpha is null && meta.IccProfile.IsEmpty && meta.Exif.IsEmpty && meta.Xmp.IsEmpty)
            {
                AppendChunk(body, f.Lossless ? Vp8L : Vp8, f.Data);
                WriteRiff(destination, body);
                return;
            }
            AppendFrameChunks(body, f);
        }
        else
        {
            var anim = new List<byte>();
            // Background colour 0 (transparent black) and the loop count.
            for (int i = 0; i < 4; i++) anim.Add(0);
            anim.Add((byte)request.LoopCount);
            anim.Add((byte)(request.LoopCount >> 8));
            AppendChunk(body, Anim, anim.ToArray());
            byte[]? prev = null;
            for (int i = 0; i < frames.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fr = frames[i];
                if (fr.Width != cw || fr.Height != ch)
                    throw new ImageOperationException("All animation frames must have the canvas size.");
                byte[] rgba = ReadRgba(fr);
                ChangedRect(prev, rgba, cw, ch, out int x, out int y, out int rw, out int rh);
                var f = EncodeSub(Crop(rgba, cw, x, y, rw, rh), rw, rh, options, fr.Degree, cancellationToken);
                hasAlpha |= f.HasAlpha;
                var frame = new List<byte>();
                WriteUInt24(frame, x / 2);
                WriteUInt24(frame, y / 2);
                WriteUInt24(frame, rw - 1);
                WriteUInt24(frame, rh - 1);
                WriteUInt24(frame, (int)Math.Min(0xFFFFFF, Math.Max(0, fr.Delay.TotalMilliseconds)));
                // Bit 1 set: no blending, the rectangle replaces the canvas; no disposal.
                frame.Add(2);
                AppendFrameChunks(frame, f);
                AppendChunk(body, Anmf, frame.ToArray());
                prev = rgba;
            }
        }

        var head = new List<byte>();
        var vp8x = new byte[10];
        // Flags: ICC 0x20, alpha 0x10, EXIF 0x08, XMP 0x04, animation 0x02.
        vp8x[0] = (byte)((meta.IccProfile.IsEmpty ? 0 : 0x20) | (hasAlpha ? 0x10 : 0) |
                         (meta.Exif.IsEmpty ? 0 : 0x08) | (meta.Xmp.IsEmpty ? 0 : 0x04) | (animated ? 0x02 : 0));
        var size = new List<byte>();
        WriteUInt24(size, cw - 1);
        WriteUInt24(size, ch - 1);
        size.CopyTo(vp8x, 4);
        AppendChunk(head, Vp8X, vp8x);
        if (!meta.IccProfile.IsEmpty) AppendChunk(head, Iccp, meta.IccProfile.ToArray());
        head.AddRange(body);
        if (!meta.Exif.IsEmpty) AppendChunk(head, Exif, meta.Exif.ToArray());
        if (!meta.Xmp.IsEmpty) AppendChunk(head, Xmp, meta.Xmp.ToArray());
        WriteRiff(destination, head);
    }

    /// <summary>ALPH (for a lossy frame with an alpha plane) followed by the VP8 or VP8L chunk.</summary>
    private static void AppendFrameChunks(List<byte> output, EncodedFrame f)
    {
        if (!f.Lossless && f.Alpha is not null) AppendChunk(output, Alph, f.Alpha);
        AppendChunk(output, f.Lossless ? Vp8L : Vp8, f.Data);
    }

    private static void WriteRiff(Stream destination, List<byte> chunks)
    {
        Span<byte> hdr = stackalloc byte[12];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr, 0x46464952); // "RIFF"
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr[4..], (uint)(chunks.Count + 4));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(hdr[8..], 0x50424557); // "WEBP"
        destination.Write(hdr);
        destination.Write(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(chunks));
    }
}
