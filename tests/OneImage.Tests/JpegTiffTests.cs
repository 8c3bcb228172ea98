using System.Runtime.InteropServices;
using OneImage;
using Xunit;

// Data/jpeg and Data/tiff were made from a 32x24 gradient (Data/tiff/src.ppm, its gray src.pgm) and a
// checker bitmap (Data/tiff/bw.pbm) with libjpeg-turbo-progs 2.1.5 and libtiff-tools:
//   cjpeg -quality 90 -sample 1x1 src.ppm > base444.jpg     (-sample 2x1: base422, default 2x2: base420)
//   cjpeg -quality 90 -progressive|-arithmetic|-grayscale src.ppm > prog.jpg|arith.jpg|gray.jpg
//   djpeg -pnm X.jpg > X.pnm                                (the expected pixels of each JPEG)
//   ppm2tiff src.ppm rgb0.tif; ppm2tiff src.pgm gray0.tif; ppm2tiff bw.pbm bw0.tif; ppm2tiff inv.ppm inv0.tif
//   tiffcp -c none -r 8 rgb0.tif rgb-none-strips.tif;  tiffcp -c lzw:2 -r 8 rgb0.tif rgb-lzw-pred-strips.tif
//   tiffcp -c zip:2 -t -w 16 -l 16 rgb0.tif rgb-zip-tiles.tif;  tiffcp -c packbits -r 8 gray0.tif gray-packbits-strips.tif
//   tiffcp -c lzw -t -w 16 -l 16 gray0.tif gray-lzw-tiles.tif
//   tiffcp -c jpeg:90 -t -w 16 -l 16 rgb0.tif ycbcr-jpeg-tiles.tif;  tiffcp -c jpeg:90:r -r 16 rgb0.tif rgb-jpeg-strips.tif
//   tiffcp -c jpeg:90 -r 8 gray0.tif gray-jpeg-strips.tif
//   tiffcp -c g3:1d|g3:2d|g4 bw0.tif bw-g3-1d.tif|bw-g3-2d.tif|bw-g4.tif
//   tiffcp -c lzw rgb0.tif inv0.tif multipage.tif           (inv.ppm is src.ppm with every sample inverted)
//   tiff2rgba -c none ycbcr-jpeg-tiles.tif, alpha dropped, as ycbcr-jpeg-tiles.ppm (libtiff's own decode)
public class JpegTiffTests
{
    private static byte[] Read(string dir, string name) =>
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", dir, name));

    // The samples of a binary PNM (P4, P5 or P6); P4 bits become 0 (black, bit 1) or 255.
    private static byte[] Pnm(string dir, string name)
    {
        byte[] d = Read(dir, name);
        int pos = 0, fields = d[1] == (byte)'4' ? 3 : 4;
        for (int f = 0; f < fields; f++)
        {
            while (char.IsWhiteSpace((char)d[pos])) pos++;
            while (!char.IsWhiteSpace((char)d[pos])) pos++;
        }
        byte[] body = d[(pos + 1)..];
        return d[1] == (byte)'4'
            ? Enumerable.Range(0, body.Length * 8).Select(i => (body[i >> 3] & (0x80 >> (i & 7))) != 0 ? (byte)0 : (byte)255).ToArray()
            : body;
    }

    private static byte[] Bytes<T>(Image image) where T : unmanaged, IPixel<T> =>
        MemoryMarshal.AsBytes(image.ToArray<T>().AsSpan()).ToArray();

    private static byte[] Samples(Image image) =>
        image.Format.Model == ColorModel.Gray ? Bytes<Gray8>(image) : Bytes<Rgb24>(image);

    private static void Close(byte[] expected, byte[] actual, double meanTolerance)
    {
        Assert.Equal(expected.Length, actual.Length);
        double mean = expected.Zip(actual, (a, b) => Math.Abs(a - b)).Average();
        Assert.True(mean <= meanTolerance, $"mean difference {mean:F2} > {meanTolerance}");
    }

    private static Image FromPixels<T>(PixelFormat format, T[] pixels) where T : unmanaged, IPixel<T>
    {
        using var canvas = new Canvas(32, 24, format);
        canvas.CopyFrom<T>(pixels, new ImageRect(0, 0, 32, 24));
        return canvas.Snapshot();
    }

    private static Image Source() =>
        FromPixels(PixelFormat.Rgb8, MemoryMarshal.Cast<byte, Rgb24>(Pnm("tiff", "src.ppm")).ToArray());

    // base444.jpg with an APP1 Exif segment (big-endian, Orientation 6) spliced in after SOI.
    private static byte[] JpegWithOrientation6()
    {
        byte[] app1 = [0xFF, 0xE1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        byte[] jpeg = Read("jpeg", "base444.jpg");
        return [.. jpeg[..2], .. app1, .. jpeg[2..]];
    }

    [Theory]
    [InlineData("base444")]
    [InlineData("base422")]
    [InlineData("base420")]
    [InlineData("prog")]
    [InlineData("arith")]
    [InlineData("gray")]
    public void Jpeg_Load_MatchesDjpeg(string name)
    {
        var image = Image.Load(Read("jpeg", name + ".jpg"));
        Assert.Equal((32, 24), (image.Width, image.Height));
        Assert.Equal(name == "gray" ? PixelFormat.Gray8 : PixelFormat.Rgb8, image.Format);
        Close(Pnm("jpeg", name + ".pnm"), Samples(image), 0.25);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Jpeg_CmykAndYcck_Load(bool ycck)
    {
        // The library's encoder writes Adobe CMYK (transform 0), stored inverted. With M = Y = 127
        // the stored planes 1 and 2 are 128, neutral chroma, so relabelling the file YCCK
        // (transform 2) reads the stored 255 - C as luma: C, M and Y all decode to 255 - C.
        var cmyk = new Cmyk32[32 * 24];
        for (int i = 0; i < cmyk.Length; i++)
            cmyk[i] = ycck ? new((byte)(i % 32 * 7), 127, 127, (byte)(i / 32 * 10)) : new((byte)(i % 32 * 7), (byte)(i / 32 * 10), 200, 30);
        byte[] jpeg = PngBmpGifTests.Save(FromPixels(PixelFormat.Cmyk8, cmyk), JpegFormat.Instance,
            new JpegEncoderOptions { Quality = 95, Subsampling = JpegSubsampling.Yuv444 });
        if (ycck) jpeg[jpeg.AsSpan().IndexOf("Adobe"u8) + 11] = 2;
        var image = Image.Load(jpeg);
        Assert.Equal(PixelFormat.Cmyk8, image.Format);
        var expected = ycck ? cmyk.Select(p => new Cmyk32((byte)(255 - p.C), (byte)(255 - p.C), (byte)(255 - p.C), p.K)).ToArray() : cmyk;
        Close(MemoryMarshal.AsBytes(expected.AsSpan()).ToArray(), Bytes<Cmyk32>(image), 1.0);
    }

    [Fact]
    public void Jpeg_Identify_ReportsSizeAndOrientation_AndLoadAutoOrients()
    {
        byte[] jpeg = JpegWithOrientation6();
        var info = Image.Identify(jpeg);
        Assert.Equal((32, 24), (info.Frames[0].Width, info.Frames[0].Height));
        Assert.Equal(6, info.Metadata.Orientation);
        var upright = Image.Load(jpeg);
        Assert.Equal((24, 32, 1), (upright.Width, upright.Height, upright.Metadata.Orientation));
        var stored = Image.Load(jpeg, new LoadOptions { AutoOrient = false }).ToArray<Rgb24>();
        var shown = upright.ToArray<Rgb24>();
        // Orientation 6: the displayed (x, y) is the stored (y, 23 - x).
        Assert.Equal(stored[(23 - 5) * 32 + 7], shown[7 * 24 + 5]);
        Assert.Equal(stored[(23 - 20) * 32 + 30], shown[30 * 24 + 20]);
    }

    [Theory]
    [InlineData(90, JpegSubsampling.Yuv444, false, 0x11)]
    [InlineData(90, JpegSubsampling.Yuv422, true, 0x21)]
    [InlineData(75, JpegSubsampling.Yuv420, false, 0x22)]
    [InlineData(75, JpegSubsampling.Yuv440, true, 0x12)]
    public void Jpeg_SaveWithOptions_LoadsBackClose(int quality, JpegSubsampling subsampling, bool progressive, int lumaSampling)
    {
        var source = Source();
        byte[] jpeg = PngBmpGifTests.Save(source, JpegFormat.Instance,
            new JpegEncoderOptions { Quality = quality, Subsampling = subsampling, Progressive = progressive });
        int sof = jpeg.AsSpan().IndexOf(progressive ? new byte[] { 0xFF, 0xC2 } : [0xFF, 0xC0]);
        Assert.True(sof > 0);
        Assert.Equal(lumaSampling, jpeg[sof + 11]);
        Close(Bytes<Rgb24>(source), Bytes<Rgb24>(Image.Load(jpeg)), quality >= 90 ? 2.5 : 4.0);
    }

    [Theory]
    [InlineData(TiffCompression.None, false)]
    [InlineData(TiffCompression.Lzw, false)]
    [InlineData(TiffCompression.Lzw, true)]
    [InlineData(TiffCompression.Deflate, true)]
    [InlineData(TiffCompression.PackBits, false)]
    public void Tiff_SaveEachCompression_LoadsBackIdentical(TiffCompression compression, bool predictor)
    {
        byte[] rgb = Pnm("tiff", "src.ppm");
        var images = new[]
        {
            FromPixels(PixelFormat.Gray8, Pnm("tiff", "src.pgm").Select(v => new Gray8(v)).ToArray()),
            FromPixels(PixelFormat.Gray16, Pnm("tiff", "src.pgm").Select((v, i) => new Gray16((ushort)(v * 257 + i))).ToArray()),
            Source(),
            FromPixels(PixelFormat.Rgba8, Enumerable.Range(0, 768).Select(i => new Rgba32(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], (byte)(i % 32 * 8))).ToArray()),
        };
        var options = new TiffEncoderOptions { Compression = compression, UsePredictor = predictor, RowsPerStrip = 5 };
        foreach (var image in images)
        {
            var back = Image.Load(PngBmpGifTests.Save(image, TiffFormat.Instance, options));
            Assert.Equal(image.Format, back.Format);
            if (image.Format == PixelFormat.Gray16) Assert.Equal(image.ToArray<Gray16>(), back.ToArray<Gray16>());
            else Assert.Equal(Bytes<Rgba32>(image), Bytes<Rgba32>(back));
        }
    }

    [Fact]
    public void Tiff_MultiPage_LoadsAndSavesEveryFrame()
    {
        byte[] src = Pnm("tiff", "src.ppm"), inv = src.Select(v => (byte)(255 - v)).ToArray();
        var image = Image.Load(Read("tiff", "multipage.tif"));
        Assert.Equal(2, image.FrameCount);
        var back = Image.Load(PngBmpGifTests.Save(image, TiffFormat.Instance));
        Assert.Equal(2, back.FrameCount);
        foreach (var img in new[] { image, back })
        {
            Assert.Equal(src, MemoryMarshal.AsBytes(img.Frames[0].ToArray<Rgb24>().AsSpan()).ToArray());
            Assert.Equal(inv, MemoryMarshal.AsBytes(img.Frames[1].ToArray<Rgb24>().AsSpan()).ToArray());
        }
    }

    [Fact]
    public void Tiff_Metadata_SurvivesSaveAndLoad()
    {
        var image = Image.Load(JpegWithOrientation6(), new LoadOptions { AutoOrient = false })
            .AssignProfile(ColorProfile.DisplayP3);
        var info = Image.Identify(PngBmpGifTests.Save(image, TiffFormat.Instance));
        Assert.Equal(6, info.Metadata.Orientation);
        Assert.False(info.Metadata.Exif.IsEmpty);
        Assert.Equal(image.Metadata.IccProfile.ToArray(), info.Metadata.IccProfile.ToArray());
    }

    [Theory]
    [InlineData("rgb-none-strips.tif", "src.ppm", 0)]
    [InlineData("rgb-lzw-pred-strips.tif", "src.ppm", 0)]
    [InlineData("rgb-zip-tiles.tif", "src.ppm", 0)]
    [InlineData("gray-packbits-strips.tif", "src.pgm", 0)]
    [InlineData("gray-lzw-tiles.tif", "src.pgm", 0)]
    [InlineData("bw-g3-1d.tif", "bw.pbm", 0)]
    [InlineData("bw-g3-2d.tif", "bw.pbm", 0)]
    [InlineData("bw-g4.tif", "bw.pbm", 0)]
    [InlineData("ycbcr-jpeg-tiles.tif", "ycbcr-jpeg-tiles.ppm", 1.0)]
    [InlineData("rgb-jpeg-strips.tif", "src.ppm", 1.0)]
    [InlineData("gray-jpeg-strips.tif", "src.pgm", 1.0)]
    public void Tiff_LoadsLibtiffStripsAndTiles(string file, string expected, double tolerance)
    {
        var image = Image.Load(Read("tiff", file));
        Assert.Equal((32, 24), (image.Width, image.Height));
        Close(Pnm("tiff", expected), Samples(image), tolerance);
    }

    /// <summary>
    /// An 8x2 CCITT RLE (compression 2) strip written by hand, each row byte-aligned with no EOL: row 0 is
    /// white 2 (0111), black 3 (10), white 3 (1000); row 1 is white 0 (00110101) and black 8 (000101).
    /// </summary>
    [Fact]
    public void Tiff_CcittRle_LoadsByteAlignedRows()
    {
        var tiff = new List<byte> { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 9, 0 };
        void Entry(int tag, int type, int value)
        {
            tiff.AddRange(BitConverter.GetBytes((ushort)tag));
            tiff.AddRange(BitConverter.GetBytes((ushort)type));
            tiff.AddRange(BitConverter.GetBytes(1));
            tiff.AddRange(type == 3 ? [.. BitConverter.GetBytes((ushort)value), 0, 0] : BitConverter.GetBytes(value));
        }
        Entry(256, 3, 8); Entry(257, 3, 2); Entry(258, 3, 1); Entry(259, 3, 2); Entry(262, 3, 0);
        Entry(273, 4, 8 + 2 + 9 * 12 + 4); Entry(277, 3, 1); Entry(278, 3, 2); Entry(279, 4, 4);
        tiff.AddRange(new byte[] { 0, 0, 0, 0, 0x7A, 0x00, 0x35, 0x14 });
        var px = Image.Load(tiff.ToArray()).ConvertTo(PixelFormat.Gray8).ToArray<Gray8>().Select(p => p.V);
        Assert.Equal(new byte[] { 255, 255, 0, 0, 0, 255, 255, 255, 0, 0, 0, 0, 0, 0, 0, 0 }, px);
    }

    [Theory]
    [InlineData("jpeg", "base420.jpg", 400, false)]
    [InlineData("jpeg", "prog.jpg", 300, false)]
    [InlineData("jpeg", "base444.jpg", 0, true)]
    [InlineData("tiff", "rgb-zip-tiles.tif", 600, false)]
    [InlineData("tiff", "rgb-none-strips.tif", 0, true)]
    public void Corrupt_RaisesImageFormatException(string dir, string name, int keep, bool scramble)
    {
        byte[] data = Read(dir, name);
        if (keep > 0) data = data[..keep];
        // Scrambling keeps the signature but overwrites everything past the first 4 bytes.
        if (scramble) for (int i = 4; i < data.Length; i++) data[i] = (byte)(i * 37);
        Assert.Throws<ImageFormatException>(() => Image.Load(data).ToArray<Rgb24>());
    }
}
