/*
 * Reduces an 8-bit RGB or RGBA image to at most 256 colors and returns a PngPalette holding both
 * the colors and one index per pixel. The rows are read twice through the same pooled band
 * buffers. The first pass feeds ColorQuantizer and the second maps pixels through PaletteMapper.
 * The palette is then renumbered into the order PNG chunks favor.
 */
using System.Buffers.Binary;
using JetBrains.Annotations;
using OneImage.Ops.Quantize;

namespace OneImage;

/// <summary>Two-pass color-quantization bridge: scan the image, build the palette, remap each pixel to a palette index.</summary>
internal static class PngQuantizerHook {
    [CanBeNull]
    public static PngPalette TryQuantize(PngRowReader rows, int width, int height, PixelFormat format) {
        int bpp = format.BytesPerPixel;
        // Returns null for sample types other than 8-bit, for layouts other than 3 or 4 bytes per
        // pixel, and for images with more pixels than an array can index.
        if (format.Sample != SampleType.U8 || bpp is not (3 or 4) || (long)width * height > Array.MaxLength) return null;
        int stride = width * bpp;
        int band = Math.Max(1, Math.Min(height, 262_144 / stride));
        byte[] source = Pools<byte>.Pool.Rent(band * stride), rgba = Pools<byte>.Pool.Rent(band * width * 4);

        try {
            ColorQuantizer quantizer = new(256, format.HasAlpha ? QuantizeAlpha.Preserve : QuantizeAlpha.FoldIntoColors);
            for (int y = 0; y < height; y += band) {
                int n = Math.Min(band, height - y);
                rows(y, n, source);
                ToRgba(source, rgba, n * width, bpp);
                quantizer.AddRows(rgba.AsSpan(0, n * width * 4));
            }

            QuantizedPalette palette = quantizer.BuildPalette();
            PaletteMapper mapper = new(palette, width, Dither.None);
            // One index byte per pixel for the whole image, filled row by row during the second
            // pass.
            byte[] indices = new byte[width * height];
            for (int y = 0; y < height; y += band) {
                int n = Math.Min(band, height - y);
                rows(y, n, source);
                ToRgba(source, rgba, n * width, bpp);
                for (int k = 0; k < n; k++) mapper.MapRow(y + k, rgba.AsSpan(k * width * 4, width * 4), indices.AsSpan((y + k) * width, width));
            }

            // Renumbers entries so non-opaque colors come first, keeping their relative order,
            // which keeps tRNS short; e.g. alphas 255, 128, 255, 0 give toFile 2, 0, 3, 1.
            int count = palette.Count;
            int[] toFile = new int[count];
            int pos = 0;
            for (int i = 0; i < count; i++) if (palette.Rgba[i * 4 + 3] != 255) toFile[i] = pos++;
            for (int i = 0; i < count; i++) if (palette.Rgba[i * 4 + 3] == 255) toFile[i] = pos++;

            uint[] ordered = new uint[count];
            // Each entry becomes the same little-endian RGBA word that PngPalette.Lookup and
            // ScanPalette use.
            for (int i = 0; i < count; i++) ordered[toFile[i]] = BinaryPrimitives.ReadUInt32LittleEndian(palette.Rgba.AsSpan(i * 4, 4));
            byte[] remap = new byte[256];
            for (int i = 0; i < count; i++) remap[i] = (byte)toFile[i];
            // Indices produced by the mapper are rewritten to match the new file order.
            for (int i = 0; i < indices.Length; i++) indices[i] = remap[indices[i]];
            return new PngPalette(ordered, indices);
        } finally {
            Pools<byte>.Pool.Return(source);
            Pools<byte>.Pool.Return(rgba);
        }
    }

    /// <summary>
    /// Widens RGB to RGBA with alpha 255, or copies RGBA bands unchanged.
    /// </summary>
    private static void ToRgba(byte[] source, byte[] destination, int pixels, int bpp) {
        if (bpp == 4) { source.AsSpan(0, pixels * 4).CopyTo(destination); return; }
        for (int i = 0; i < pixels; i++) {
            destination[i * 4] = source[i * 3];
            destination[i * 4 + 1] = source[i * 3 + 1];
            destination[i * 4 + 2] = source[i * 3 + 2];
            destination[i * 4 + 3] = 255;
        }
    }
}
