/*
 * Tests the PNG, BMP and GIF codecs against files built byte by byte in the test itself, as well
 * as against files written by the library. Png writes scanlines, with optional Adam7 passes,
 * through zlib into IHDR, IDAT and IEND chunks, and relies on CoreTests.Chunk to frame each chunk.
 * Gif emits a fixed three-frame animation with hand-packed 3-bit LZW codes, which
 * AssertGifAnimation checks for delays, loop count and pixels. Each test either loads a built file
 * and compares its pixels with known values, or saves an image, loads it back and requires the
 * same pixels and metadata.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using OneImage;
using Xunit;

public class PngBmpGifTests
{
    // Builds a PNG of color type type whose pixel (x, y) has the bytes px(x, y), optionally Adam7-interlaced.
    private static byte[] Png(int w, int h, int type, Func<int, int, byte[]> px, bool adam7 = false, int depth = 8,
        params (string Type, byte[] Data)[] extra)
    {
        // The standard Adam7 start offsets and steps of the seven passes.
        int[] x0 = { 0, 4, 0, 2, 0, 1, 0 }, y0 = { 0, 0, 4, 0, 2, 0, 1 }, dx = { 8, 8, 4, 4, 2, 2, 1 }, dy = { 8, 8, 8, 4, 4, 2, 2 };
        var raw = new MemoryStream();
        // A pass whose first column lies past the width produces no rows and so no filter bytes,
        // which matters for images narrower than 8.
        for (int p = 0; p < (adam7 ? 7 : 1); p++)
            for (int y = adam7 ? y0[p] : 0; y < h && (!adam7 || x0[p] < w); y += adam7 ? dy[p] : 1)
            {
                // Filter type 0 leaves each scanline unfiltered.
                raw.WriteByte(0);
                for (int x = adam7 ? x0[p] : 0; x < w; x += adam7 ? dx[p] : 1) raw.Write(px(x, y));
            }
        var z = new MemoryStream();
        // The zlib stream must be disposed before z is read, so that its final block is flushed;
        // leaveOpen keeps z usable.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        (ihdr[8], ihdr[9], ihdr[12]) = ((byte)depth, (byte)type, (byte)(adam7 ? 1 : 0));
        CoreTests.Chunk(png, "IHDR", ihdr);
        // Extra chunks go between IHDR and IDAT, where the metadata tests need them.
        foreach (var (t, d) in extra) CoreTests.Chunk(png, t, d);
        CoreTests.Chunk(png, "IDAT", z.ToArray());
        CoreTests.Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    // A 6x4 RGBA image of 24 distinct colors with varying alpha.
    private static Image Source() =>
        Image.Load(Png(6, 4, 6, (x, y) => new[] { (byte)(x * 40), (byte)(y * 60), (byte)(255 - x * 30), (byte)(100 + x * 20 + y * 10) }));

    internal static byte[] Save(Image image, IImageFormat format, ImageEncoderOptions? options = null)
    {
        using var s = new MemoryStream();
        image.Save(s, format, new SaveOptions { EncoderOptions = options });
        return s.ToArray();
    }

    // A 2x2 GIF: palette red, green, blue, white; frames [0 1 / 2 3] (10 cs), then [0 1 / 3 3] twice (20, 30 cs); NETSCAPE count 2.
    private static byte[] Gif()
    {
        var g = new MemoryStream();
        g.Write("GIF89a"u8);
        g.Write(new byte[] { 2, 0, 2, 0, 0x81, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255 });
        g.Write(new byte[] { 0x21, 0xFF, 11 });
        g.Write("NETSCAPE2.0"u8);
        g.Write(new byte[] { 3, 1, 2, 0, 0 });
        foreach (var (delay, idx) in new[] { (10, new[] { 0, 1, 2, 3 }), (20, new[] { 0, 1, 3, 3 }), (30, new[] { 0, 1, 3, 3 }) })
        {
            g.Write(new byte[] { 0x21, 0xF9, 4, 0, (byte)delay, 0, 0, 0, 0x2C, 0, 0, 0, 0, 2, 0, 2, 0, 0, 2 });
            // 3-bit LZW codes: clear, a, b, clear, c, d, end -- the clears keep the code width fixed.
            int bits = 0, acc = 0;
            var data = new List<byte>();
            foreach (int code in new[] { 4, idx[0], idx[1], 4, idx[2], idx[3], 5 })
            {
                acc |= code << bits;
                // Every time at least 8 bits are gathered, the low byte is emitted. For frame 1,
                // codes 4, 0, 1 give 4 | 0 << 3 | 1 << 6 = 68 after 9 bits, so 68 is written and 1
                // bit carries over.
                for (bits += 3; bits >= 8; bits -= 8, acc >>= 8) data.Add((byte)acc);
            }
            // Seven codes of 3 bits are 21 bits, so a partial third byte remains.
            if (bits > 0) data.Add((byte)acc);
            // The packed codes fit one sub-block, preceded by its length and followed by a
            // zero-length terminator.
            g.WriteByte((byte)data.Count);
            g.Write(data.ToArray());
            g.WriteByte(0);
        }
        // The GIF trailer ends the file.
        g.WriteByte(0x3B);
        return g.ToArray();
    }

    private static readonly Rgba32 R = new(255, 0, 0), G = new(0, 255, 0), B = new(0, 0, 255), W = new(255, 255, 255);

    private static void AssertGifAnimation(Image gif)
    {
        // The header's repeat count of 2 is expected back as a LoopCount of 3.
        Assert.Equal((3, 3), (gif.FrameCount, gif.LoopCount));
        // Delays are stored in hundredths of a second, so 10 becomes 100 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(100), gif.Frames[0].Delay);
        Assert.Equal(TimeSpan.FromMilliseconds(200), gif.Frames[1].Delay);
        Assert.Equal(TimeSpan.FromMilliseconds(300), gif.Frames[2].Delay);
        Assert.Equal(new[] { R, G, B, W }, gif.Frames[0].ToArray<Rgba32>());
        // Frames 2 and 3 both use indices 0, 1, 3, 3, so white fills their bottom row.
        Assert.Equal(new[] { R, G, W, W }, gif.Frames[1].ToArray<Rgba32>());
        Assert.Equal(new[] { R, G, W, W }, gif.Frames[2].ToArray<Rgba32>());
    }

    [Theory]
    [InlineData("Gray8", 0)]
    [InlineData("GrayAlpha8", 6)]
    [InlineData("Rgb8", 1)]
    [InlineData("Rgba8", 6)]
    [InlineData("Gray16", 6)]
    [InlineData("GrayAlpha16", 9)]
    [InlineData("Rgb16", 6)]
    [InlineData("Rgba16", 9)]
    public void Png_RoundTripsEachColorTypeAndDepth(string name, int level)
    {
        // The theory names a static PixelFormat property, which is read by reflection.
        var format = (PixelFormat)typeof(PixelFormat).GetProperty(name)!.GetValue(null)!;
        var big = Image.Load(Png(70, 50, 6, (x, y) => new[] { (byte)(x * y), (byte)(x ^ y), (byte)(x * 3), (byte)(255 - y) }));
        var image = big.ConvertTo(format).Gamma(1.3); // gamma gives 16-bit samples whose two bytes differ
        // The level sets the encoder's compression, so several settings are exercised.
        var back = Image.Load(Save(image, PngFormat.Instance, new PngEncoderOptions { CompressionLevel = level }));
        Assert.Equal(format, back.Format);
        // For 16-bit formats at least one green sample must not be a multiple of 257, so the round
        // trip really carries distinct low bytes.
        if (name.EndsWith("16")) Assert.Contains(image.ToArray<Rgba64>(), p => p.G % 257 != 0);
        // The comparison is made at 16 bits per channel, so an 8-bit truncation would fail it.
        Assert.Equal(image.ToArray<Rgba64>(), back.ToArray<Rgba64>());
    }

    // 2, 4 and 16 colors allow 1-, 2- and 4-bit indices; 24 colors with alpha need 8 bits and tRNS.
    [Theory]
    [InlineData(2, 1)]
    [InlineData(4, 2)]
    [InlineData(16, 4)]
    [InlineData(24, 8)]
    public void Png_IndexedColorMode_WritesAPaletteImageThatDecodesTheSame(int colors, int depth)
    {
        var image = colors == 24 ? Source()
            : Image.Load(Png(9, 3, 2, (x, y) => new[] { (byte)((x + 9 * y) % colors * 15), (byte)7, (byte)99 }));
        var png = Save(image, PngFormat.Instance, new PngEncoderOptions { ColorMode = PngColorMode.Indexed });
        // IHDR data begins at byte 16, so byte 24 is the bit depth and 25 the color type; 3 marks
        // an indexed image.
        Assert.Equal((depth, 3), (png[24], png[25]));
        Assert.Equal(image.ToArray<Rgba32>(), Image.Load(png).ToArray<Rgba32>());
    }

    [Theory]
    [InlineData(0, 8)]
    [InlineData(2, 8)]
    [InlineData(4, 8)]
    [InlineData(6, 8)]
    [InlineData(2, 16)]
    [InlineData(6, 16)]
    public void Png_Adam7Interlaced_DecodesLikeTheProgressiveFile(int type, int depth)
    {
        // Samples per pixel for color types 0, 2, 4 and 6 are 1, 3, 2 and 4, scaled to bytes; type
        // 2 at 16 bits gives 6.
        int n = new[] { 1, 0, 3, 0, 2, 0, 4 }[type] * depth / 8;
        Func<int, int, byte[]> px = (x, y) => Enumerable.Range(0, n).Select(c => (byte)(x * 25 + y * 20 * c + c)).ToArray();
        var interlaced = Image.Load(Png(10, 11, type, px, true, depth));
        Assert.Equal(Image.Load(Png(10, 11, type, px, false, depth)).ToArray<Rgba64>(), interlaced.ToArray<Rgba64>());
        // 16-bit samples are read big-endian; 8-bit ones are widened by 257, so 255 becomes 65535.
        var v = px(7, 9).Chunk(depth / 8).Select(c => (ushort)(depth == 16 ? c[0] << 8 | c[1] : c[0] * 257)).ToArray();
        // Gray types repeat one value in R, G and B; types without alpha expect full opacity.
        var expected = type < 2 || type == 4 ? new Rgba64(v[0], v[0], v[0], type == 4 ? v[1] : (ushort)65535)
            : new Rgba64(v[0], v[1], v[2], type == 6 ? v[3] : (ushort)65535);
        // Pixel (7, 9) of the 10-wide image is element 97.
        Assert.Equal(expected, interlaced.ToArray<Rgba64>()[9 * 10 + 7]);
    }

    [Fact]
    public void Png_AnimatedFramesDelaysAndLoopCountRoundTrip()
    {
        var apng = Save(Image.Load(Gif()), PngFormat.Instance);
        // Identify must report the three frames without decoding the pixels.
        Assert.Equal(3, Image.Identify(apng).Frames.Count);
        AssertGifAnimation(Image.Load(apng));
    }

    [Fact]
    public void Png_IccExifAndXmpRoundTrip()
    {
        var exif = new byte[] { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 };
        var xmp = Encoding.UTF8.GetBytes("<x:xmpmeta xmlns:x='adobe:ns:meta/'/>");
        // The XMP keyword is followed by five zero bytes: the keyword terminator, the compression
        // flag and method, and the empty language tag and translated keyword.
        var itxt = Encoding.ASCII.GetBytes("XML:com.adobe.xmp").Concat(new byte[5]).Concat(xmp).ToArray();
        // AutoOrient is turned off so the orientation stays in the metadata instead of being
        // applied to the pixels.
        var image = Image.Load(Png(3, 2, 2, (x, y) => new[] { (byte)x, (byte)y, (byte)7 }, false, 8, ("eXIf", exif), ("iTXt", itxt)),
            new LoadOptions { AutoOrient = false }).AssignProfile(ColorProfile.DisplayP3);
        var back = Image.Load(Save(image, PngFormat.Instance), new LoadOptions { AutoOrient = false }).Metadata;
        Assert.Equal(ColorProfile.DisplayP3.IccBytes.ToArray(), back.IccProfile.ToArray());
        // The orientation of 6 must survive the save into the new file.
        Assert.Equal(6, back.Orientation);
        Assert.Equal(xmp, back.Xmp.ToArray());
    }

    [Theory]
    [InlineData("Rgb8")]
    [InlineData("Rgba8")]
    public void Bmp_SaveAndLoad(string name)
    {
        var image = Source().ConvertTo((PixelFormat)typeof(PixelFormat).GetProperty(name)!.GetValue(null)!);
        var back = Image.Load(Save(image, BmpFormat.Instance));
        // The loaded image records the format it was decoded from.
        Assert.Equal("bmp", back.SourceFormat!.Name);
        Assert.Equal(image.ToArray<Rgba32>(), back.ToArray<Rgba32>());
    }

    // 3x2 bitmaps whose top row is [1 0 1] and bottom row [0 1 1], color 0 = (0, 66, 132), color 1 = (255, 132, 66)
    // (exact in 5 bits per channel too).
    [Theory]
    [InlineData(1, 0, new byte[] { 0x60, 0, 0, 0, 0xA0, 0, 0, 0 })]
    [InlineData(4, 0, new byte[] { 0x01, 0x10, 0, 0, 0x10, 0x10, 0, 0 })]
    [InlineData(8, 0, new byte[] { 0, 1, 1, 0, 1, 0, 1, 0 })]
    [InlineData(8, 1, new byte[] { 1, 0, 2, 1, 0, 0, 1, 1, 1, 0, 1, 1, 0, 0, 0, 1 })]
    [InlineData(4, 2, new byte[] { 1, 0x00, 2, 0x11, 0, 0, 3, 0x10, 0, 0, 0, 1 })]
    [InlineData(16, 0, new byte[] { 0x10, 1, 8, 0x7E, 8, 0x7E, 0, 0, 8, 0x7E, 0x10, 1, 8, 0x7E, 0, 0 })]
    [InlineData(24, 0, null)]
    [InlineData(32, 0, null)]
    public void Bmp_LoadsEachPixelLayout(int bpp, int compression, byte[]? data)
    {
        // Colors are stored in BMP's blue, green, red order with a fourth byte.
        byte[][] colors = { new byte[] { 132, 66, 0, 255 }, new byte[] { 66, 132, 255, 255 } };
        // BMP rows with a positive height run bottom-up, so the first row listed is the bottom row
        // [0 1 1].
        int[][] rows = { new[] { 0, 1, 1 }, new[] { 1, 0, 1 } };
        // For 24 and 32 bits the pixel data is built here; 3 pixels of 3 bytes take 9 bytes,
        // padded with 3 to the 4-byte row boundary.
        data ??= rows.SelectMany(r => r.SelectMany(i => colors[i].Take(bpp / 8)).Concat(new byte[bpp == 24 ? 3 : 0])).ToArray();
        // The palette holds only the two colors, each ending in a zero byte.
        var pal = bpp <= 8 ? colors.SelectMany(c => c.Take(3).Append((byte)0)).ToArray() : Array.Empty<byte>();
        var bmp = new byte[54 + pal.Length + data.Length];
        var s = bmp.AsSpan();
        (bmp[0], bmp[1]) = ((byte)'B', (byte)'M');
        BinaryPrimitives.WriteInt32LittleEndian(s[2..], bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(s[10..], 54 + pal.Length);
        // Header fields at offsets 14, 18, 22, 34 and 46: info header size, width, height, image
        // size and colors used.
        foreach (var (at, v) in new[] { (14, 40), (18, 3), (22, 2), (34, data.Length), (46, pal.Length / 4) })
            BinaryPrimitives.WriteInt32LittleEndian(s[at..], v);
        (bmp[26], bmp[28], bmp[30]) = (1, (byte)bpp, (byte)compression);
        pal.CopyTo(s[54..]);
        data.CopyTo(s[(54 + pal.Length)..]);
        Rgba32 c0 = new(0, 66, 132), c1 = new(255, 132, 66);
        // The decoded pixels come top row first: [1 0 1] then [0 1 1].
        Assert.Equal(new[] { c1, c0, c1, c0, c1, c1 }, Image.Load(bmp).ToArray<Rgba32>());
    }

    [Fact]
    public void Gif_LoadsAHandBuiltAnimation()
    {
        AssertGifAnimation(Image.Load(Gif()));
    }

    [Fact]
    public void Gif_SavesSeveralFramesThatLoadBack()
    {
        var gif = Save(Image.Load(Gif()), GifFormat.Instance);
        // Identify must name the format from the saved bytes.
        Assert.Equal("gif", Image.Identify(gif).Format.Name);
        AssertGifAnimation(Image.Load(gif));
    }

    [Fact]
    public void Gif_SavesAStillImage()
    {
        var image = Source().ConvertTo(PixelFormat.Rgb8);
        var back = Image.Load(Save(image, GifFormat.Instance));
        // A single image saves as a one-frame GIF.
        Assert.Equal(1, back.FrameCount);
        // Source has 24 colors, which fit a GIF palette, so the pixels must come back exactly.
        Assert.Equal(image.ToArray<Rgba32>(), back.ToArray<Rgba32>());
    }

    [Fact]
    public void Gif_QuantizesMoreThan256ColorsToAClosePalette()
    {
        // Red and green each take 32 values, so there are 1024 colors, more than a GIF palette can
        // hold.
        var image = Image.Load(Png(32, 32, 2, (x, y) => new[] { (byte)(x * 8), (byte)(y * 8), (byte)128 }));
        var src = image.ToArray<Rgba32>();
        var back = Image.Load(Save(image, GifFormat.Instance)).ToArray<Rgba32>();
        Assert.InRange(back.Distinct().Count(), 2, 256);
        double error = src.Zip(back, (a, b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B)).Average();
        // The mean per-pixel sum of channel differences must stay within 12.
        Assert.InRange(error, 0, 12);
    }

    // percent < 0 corrupts the file instead: the first deflate block (PNG) or LZW code (GIF) becomes invalid.
    [Theory]
    [InlineData("png", 20)]
    [InlineData("png", 60)]
    [InlineData("png", -1)]
    [InlineData("bmp", 20)]
    [InlineData("bmp", 60)]
    [InlineData("gif", 10)]
    [InlineData("gif", 40)]
    [InlineData("gif", -1)]
    public void TruncatedOrCorruptFiles_RaiseTheFormatException(string format, int percent)
    {
        var image = Image.Load(Png(16, 16, 2, (x, y) => new[] { (byte)(x * 16), (byte)(y * 16), (byte)(x ^ y) }));
        var file = format == "gif" ? Gif() : Save(image, format == "png" ? PngFormat.Instance : BmpFormat.Instance);
        // For PNG, IDAT data starts 4 bytes past the chunk type and its first 2 bytes are the zlib
        // header, so offset 6 hits the first deflate byte.
        if (percent < 0) file[format == "png" ? file.AsSpan().IndexOf("IDAT"u8) + 6 : 64] = 0xFF;
        else file = file[..(file.Length * percent / 100)];
        // Decoding may be deferred, so pixels are read inside the call and either stage must raise
        // the format exception.
        Assert.Throws<ImageFormatException>(() => Image.Load(file).ToArray<Rgba32>());
    }
}
