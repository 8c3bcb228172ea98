/*
 * Writes BMP data from RGB or RGBA rows. Pixels are stored as 24-bit, or as 32-bit when the image
 * has alpha. Encode passes only the first frame to WriteBmp. WriteBmp picks the header variant,
 * fills it in and writes it. It then fetches source rows in batches through a PngRowReader and
 * writes them bottom-up, with each row padded to 4 bytes. After the pixels come an icon's 1-bit
 * AND mask or an embedded ICC profile. With the icon flag set and no file header, the same routine
 * yields the bitmap part of an icon entry.
 */
using System.Buffers.Binary;

namespace OneImage;

/// <summary>BMP writer: 24-bit, or 32-bit with an alpha mask when the image has transparency.</summary>
internal sealed class BmpEncoder : IImageEncoder
{
    public static BmpEncoder Instance { get; } = new();

    public bool SupportsMultipleFrames => false;
    public IReadOnlyList<PixelFormat> SupportedFormats { get; } = new[] { PixelFormat.Rgba8, PixelFormat.Rgb8 };

    public void Encode(ImageEncodeRequest request, Stream destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(destination);
        // Only frame 0 is written, as SupportsMultipleFrames is false.
        var frame = request.Frames[0];
        WriteBmp(destination, new PngRowReader(frame.ReadRows), frame.Width, frame.Height, frame.Format, request.Metadata, true, cancellationToken);
    }

    internal static void WriteBmp(Stream dest, PngRowReader rows, int width, int height, PixelFormat format, ImageMetadata meta,
                                  bool includeFileHeader, CancellationToken ct, bool icon = false)
    {
        // Alpha is kept for all RGBA icons, and for other RGBA images only if ScanAlpha finds a
        // pixel that is not fully opaque. That check reads every row once before the main pass.
        bool alpha = format == PixelFormat.Rgba8 && (icon || ScanAlpha(rows, width, height, ct));
        int bpp = alpha ? 32 : 24;
        int srcBpp = format.BytesPerPixel;
        long stride = Stride(width, bpp);
        bool v5 = !icon && meta.IccProfile.Length > 0;
        // A 124-byte V5 header is used when an ICC profile must be embedded, a 108-byte V4 header
        // for alpha masks, and a 40-byte header otherwise; icons always get 40.
        int headerSize = v5 ? 124 : alpha ? 108 : 40;
        if (icon) headerSize = 40;                       // the icon's real mask follows the pixels
        long pixLen = stride * height;
        // Each mask row is one bit per pixel, padded to 4 bytes; for example, a width of 20 gives
        // (20 + 31) / 32 * 4 = 4 bytes.
        long maskStride = icon ? Stride(width, 1) : 0;   // 1bpp, 32-bit aligned
        long maskLen = maskStride * height;
        long iccLength = v5 ? meta.IccProfile.Length : 0;
        long prefix = includeFileHeader ? 14 : 0;
        long total = prefix + headerSize + pixLen + maskLen + iccLength;
        // The file size is stored in a 32-bit field, so larger outputs are refused before anything
        // is written.
        if (total > uint.MaxValue) throw new ImageLimitException("The image is too large for a BMP file.");
        // Growing a writable MemoryStream once to the final size avoids repeated regrowth during
        // row writes.
        if (dest is MemoryStream ms && ms.CanWrite && total <= Array.MaxLength - ms.Position && ms.Capacity < ms.Position + total)
            ms.Capacity = (int)(ms.Position + total);

        // BITMAPINFOHEADER (or its v4/v5 successors), bottom-up to match the file.
        var header = new byte[prefix + headerSize];
        if (includeFileHeader)
        {
            header[0] = (byte)'B'; header[1] = (byte)'M';
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(2), (uint)total);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(10), (uint)(prefix + headerSize));
        }
        var h = header.AsSpan((int)prefix);
        BinaryPrimitives.WriteUInt32LittleEndian(h, (uint)headerSize);
        BinaryPrimitives.WriteInt32LittleEndian(h[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(h[8..], icon ? height * 2 : height);   // icons count the AND mask
        BinaryPrimitives.WriteUInt16LittleEndian(h[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h[14..], (ushort)bpp);
        // Compression 3 tells readers to use the alpha mask written below; 24-bit output and
        // 40-byte headers use 0.
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], (uint)(headerSize >= 108 && alpha ? 3 : 0));
        BinaryPrimitives.WriteUInt32LittleEndian(h[20..], (uint)(pixLen + maskLen));
        if (headerSize >= 108)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(h[40..], 0x00FF0000);
            BinaryPrimitives.WriteUInt32LittleEndian(h[44..], 0x0000FF00);
            BinaryPrimitives.WriteUInt32LittleEndian(h[48..], 0x000000FF);
            BinaryPrimitives.WriteUInt32LittleEndian(h[52..], alpha ? 0xFF000000u : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(h[56..], v5 ? 0x4D424544u : 0x73524742u);   // "MBED" / "sRGB"
            if (v5)
            {
                // PROFILE_EMBEDDED points at the ICC bytes stored after the pixels.
                BinaryPrimitives.WriteUInt32LittleEndian(h[104..], 0);
                BinaryPrimitives.WriteUInt32LittleEndian(h[108..], 4);   // rendering intent
                // The profile offset counts from the start of the info header; non-icon output has
                // no mask, so the profile follows the pixels directly.
                BinaryPrimitives.WriteUInt32LittleEndian(h[112..], (uint)(headerSize + pixLen));
                BinaryPrimitives.WriteUInt32LittleEndian(h[116..], (uint)iccLength);
            }
        }
        dest.Write(header);

        // A batch holds about 1 MiB of source rows, and at least one row.
        int batch = Math.Max(1, Math.Min(height, (1 << 20) / Math.Max(1, width * srcBpp)));
        var buf = Pools<byte>.Pool.Rent(batch * width * srcBpp);
        var outBuf = Pools<byte>.Pool.Rent((int)(batch * stride));
        var mask = icon ? Pools<byte>.Pool.Rent((int)maskLen) : null;
        try
        {
            // Batches are taken from the bottom of the image upward, and each batch is written in
            // reverse. For example, height 10 with batch 4 writes image rows 9, 8, 7, 6, then 5 to
            // 2, then 1 and 0.
            for (int drawn = height; drawn > 0;)
            {
                ct.ThrowIfCancellationRequested();
                int rc = Math.Min(batch, drawn);
                int top = drawn - rc;             // first image row of this (bottom-up) batch
                rows(top, rc, buf);
                for (int i = 0; i < rc; i++)
                {
                    var src = ((ReadOnlySpan<byte>)buf).Slice((rc - 1 - i) * width * srcBpp, width * srcBpp);
                    var d = outBuf.AsSpan(i * (int)stride, (int)stride);
                    if (alpha) Kernels.BmpPixels.Swap4(src, d, width);
                    else if (srcBpp == 4) Kernels.BmpPixels.Narrow4(src, d, width);
                    else Kernels.BmpPixels.Swap3(src, d, width);
                    d.Slice(width * (alpha ? 4 : 3)).Clear();   // keep the padding deterministic
                    if (mask is not null)
                    {
                        // The image row being written is top+rc-1-i; its mask row is counted from
                        // the bottom, so image row 9 of 10 goes to mask row 0.
                        int imageRow = height - 1 - (top + rc - 1 - i);
                        var m = mask.AsSpan((int)(imageRow * maskStride), (int)maskStride);
                        m.Clear();
                        // A set mask bit, most significant bit first, marks a fully transparent
                        // pixel; without alpha the mask stays all zero.
                        if (alpha) for (int x = 0; x < width; x++) if (src[x * 4 + 3] == 0) m[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }
                dest.Write(outBuf, 0, (int)(rc * stride));
                drawn = top;
            }
            if (mask is not null) dest.Write(mask, 0, (int)maskLen);
        }
        finally
        {
            Pools<byte>.Pool.Return(buf);
            Pools<byte>.Pool.Return(outBuf);
            if (mask is not null) Pools<byte>.Pool.Return(mask);
        }
        if (v5) dest.Write(meta.IccProfile.Span);
    }

    private static long Stride(int width, int bpp) => ((long)width * bpp + 31) / 32 * 4;

    private static bool ScanAlpha(PngRowReader rows, int width, int height, CancellationToken ct)
    {
        // ScanAlpha is only reached for Rgba8 input, hence 4 bytes per pixel and batches of about
        // 1 MiB.
        int batch = Math.Max(1, Math.Min(height, (1 << 20) / (width * 4)));
        var buf = Pools<byte>.Pool.Rent(batch * width * 4);
        try
        {
            for (int y = 0; y < height; y += batch)
            {
                ct.ThrowIfCancellationRequested();
                int rc = Math.Min(batch, height - y);
                rows(y, rc, buf);
                var span = ((ReadOnlySpan<byte>)buf).Slice(0, rc * width * 4);
                // Scanning stops at the first alpha byte other than 255.
                for (int i = 3; i < span.Length; i += 4) if (span[i] != 255) return true;
            }
            return false;
        }
        finally { Pools<byte>.Pool.Return(buf); }
    }
}
