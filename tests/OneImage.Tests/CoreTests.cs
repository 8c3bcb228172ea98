/*
 * Tests for loading, identifying, saving, metadata, pixel access, canvases and color conversion,
 * all driven by a tiny PNG assembled in memory. Png builds the file and Chunk frames each chunk,
 * so every assertion below can be checked against pixel values derived by hand from the formula
 * (10x, 100y, 7). Pixels come back from ToArray in row-major order, so the pixel at (x, y) is at
 * index y * 3 + x. Tests that write files use TempPath for unique names and delete the files in
 * finally blocks.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using OneImage;
using Xunit;

public class CoreTests
{
    // A 3x2 RGB PNG whose pixel (x, y) is (10x, 100y, 7), optionally with an eXIf chunk giving Orientation 6.
    private static byte[] Png(bool exif = false)
    {
        // Each row of the raw image data is a filter-type byte followed by three RGB triples; type
        // 0 stores the bytes unfiltered.
        var raw = new MemoryStream();
        for (int y = 0; y < 2; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < 3; x++) raw.Write(new[] { (byte)(10 * x), (byte)(100 * y), (byte)7 });
        }
        var z = new MemoryStream();
        // The ZLibStream must be disposed before z is read, so that it flushes its final block;
        // leaveOpen keeps z usable afterwards.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(zs);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, 3, 0, 0, 0, 2, 8, 2, 0, 0, 0 });
        if (exif)
            Chunk(png, "eXIf", new byte[] { (byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1,
                0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 });
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: a big-endian length of the data only, then the type and data, then a
    /// CRC over the type and data.
    /// </summary>
    internal static void Chunk(Stream s, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
        data.CopyTo(body, 4);
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        s.Write(body);
        // This is the bitwise reflected CRC-32 that PNG uses: the register starts at all ones and
        // is inverted when written.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var c = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(c, ~crc);
        s.Write(c);
    }

    /// <summary>
    /// A fresh GUID in each name keeps tests that run in parallel from sharing a file.
    /// </summary>
    private static string TempPath(string ext) => Path.Combine(Path.GetTempPath(), $"core-{Guid.NewGuid():N}{ext}");

    [Fact]
    public void Load_FromBytes_DecodesPixels()
    {
        var image = Image.Load(Png());
        Assert.Equal((3, 2, 1), (image.Width, image.Height, image.FrameCount));
        Assert.Equal("png", image.SourceFormat!.Name);
        var px = image.ToArray<Rgb24>();
        // Index 5 is the pixel at (2, 1), which is (10·2, 100·1, 7).
        Assert.Equal(new Rgb24(20, 100, 7), px[5]);
    }

    [Fact]
    public void Load_FromPathAndStream_GiveTheSameImage()
    {
        var path = TempPath(".png");
        File.WriteAllBytes(path, Png());
        try
        {
            var fromPath = Image.Load(path).ToArray<Rgb24>();
            using var stream = new MemoryStream(Png());
            Assert.Equal(fromPath, Image.Load(stream).ToArray<Rgb24>());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task LoadAsync_FromStream_Decodes()
    {
        using var stream = new MemoryStream(Png());
        var image = await Image.LoadAsync(stream);
        // Index 1 is the pixel at (1, 0), which is (10, 0, 7).
        Assert.Equal(new Rgb24(10, 0, 7), image.ToArray<Rgb24>()[1]);
    }

    [Fact]
    public void Identify_ReportsFramesFormatAndMetadataWithoutDecoding()
    {
        var info = Image.Identify(Png(exif: true));
        Assert.Equal("png", info.Format.Name);
        var frame = Assert.Single(info.Frames);
        Assert.Equal((3, 2, PixelFormat.Rgb8), (frame.Width, frame.Height, frame.Format));
        Assert.Equal(6, info.Metadata.Orientation);
        Assert.False(info.Metadata.Exif.IsEmpty);
    }

    [Fact]
    public void Load_AppliesExifOrientationAndResetsIt()
    {
        var image = Image.Load(Png(exif: true));
        // Orientation 6 turns the image a quarter turn, so 3x2 becomes 2x3, and the stored
        // orientation goes back to 1 because the pixels are now upright.
        Assert.Equal((2, 3), (image.Width, image.Height));
        Assert.Equal(1, image.Metadata.Orientation);
        var upright = Image.Load(Png(exif: true), new LoadOptions { AutoOrient = false });
        Assert.Equal((3, 2), (upright.Width, upright.Height));
    }

    [Fact]
    public void UnknownData_RaisesTheFormatException()
    {
        // Sixteen bytes that do not begin with any known signature; the throwing and the Try forms
        // must both reject them.
        var junk = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };
        Assert.Throws<ImageFormatException>(() => Image.Load(junk));
        Assert.Throws<ImageFormatException>(() => Image.Identify(junk));
        Assert.False(Image.TryLoad(junk, out var image));
        Assert.Null(image);
        Assert.False(Image.TryIdentify(junk, out _));
    }

    [Fact]
    public void Save_ToPath_PicksTheFormatFromTheExtension()
    {
        // The extension is upper case, so the format must still be found when the case differs.
        var path = TempPath(".PNG");
        try
        {
            Image.Load(Png()).Save(path);
            Assert.Equal("png", Image.Identify(path).Format.Name);
            Assert.Equal(Image.Load(Png()).ToArray<Rgb24>(), Image.Load(path).ToArray<Rgb24>());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Save_ToPathWithUnknownExtension_ThrowsAndLeavesNoFile()
    {
        var path = TempPath(".xyz");
        Assert.Throws<ImageOperationException>(() => Image.Load(Png()).Save(path));
        // The format is chosen before the file is created, so a failed save leaves nothing behind.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Save_ToStreamAndBufferWriter_WithAGivenFormat()
    {
        var image = Image.Load(Png());
        using var stream = new MemoryStream();
        await image.SaveAsync(stream, PngFormat.Instance);
        var writer = new ArrayBufferWriter<byte>();
        image.Save(writer, PngFormat.Instance);
        // Saving to a stream and saving to a buffer writer must produce the same bytes.
        Assert.Equal(stream.ToArray(), writer.WrittenSpan.ToArray());
        Assert.Equal(image.ToArray<Rgb24>(), Image.Load(writer.WrittenMemory).ToArray<Rgb24>());
    }

    [Fact]
    public void Save_WritesMetadataThatLoadReadsBack()
    {
        // AutoOrient is turned off so that orientation 6 survives loading and can be checked after
        // a round trip through Save.
        var image = Image.Load(Png(exif: true), new LoadOptions { AutoOrient = false });
        using var stream = new MemoryStream();
        image.Save(stream, PngFormat.Instance);
        Assert.Equal(6, Image.Identify(stream.ToArray()).Metadata.Orientation);
    }

    [Fact]
    public void StripMetadata_RemovesExifAndOrientation()
    {
        var image = Image.Load(Png(exif: true), new LoadOptions { AutoOrient = false }).StripMetadata();
        Assert.True(image.Metadata.Exif.IsEmpty);
        Assert.Equal(1, image.Metadata.Orientation);
        using var stream = new MemoryStream();
        image.Save(stream, PngFormat.Instance);
        Assert.True(Image.Identify(stream.ToArray()).Metadata.Exif.IsEmpty);
    }

    [Fact]
    public void CopyPixelsTo_ConvertTo_AndCrop_ReadTheRightPixels()
    {
        var image = Image.Load(Png());
        var part = new Rgb24[2];
        // The rectangle (1, 1, 2, 1) covers pixels (1, 1) and (2, 1), which are (10, 100, 7) and
        // (20, 100, 7).
        image.CopyPixelsTo<Rgb24>(part, new ImageRect(1, 1, 2, 1));
        Assert.Equal(new[] { new Rgb24(10, 100, 7), new Rgb24(20, 100, 7) }, part);
        Assert.Equal(part, image.Crop(1, 1, 2, 1).ToArray<Rgb24>());
        var gray = image.ConvertTo(PixelFormat.Gray8);
        Assert.Equal(PixelFormat.Gray8, gray.Format);
        // Pixel 4 is (10, 100, 7), which weighs to about 74.2; the range allows for rounding.
        Assert.InRange(gray.ToArray<Gray8>()[4].V, 73, 75); // Rec. 709 weights: 0.2126·10 + 0.7152·100 + 0.0722·7
    }

    [Fact]
    public void ToCanvas_LockWritesShowInTheSnapshotOnly()
    {
        var image = Image.Load(Png());
        using var canvas = image.ToCanvas();
        using (var l = canvas.Lock<Rgb24>(new ImageRect(0, 0, 3, 1)))
        {
            // The lock sees the loaded pixel (2, 0), which is (20, 0, 7).
            Assert.Equal(new Rgb24(20, 0, 7), l.ReadRow(0)[2]);
            l.GetRow(0)[2] = new Rgb24(1, 2, 3);
        }
        // The snapshot holds the first write only; the write to (0, 0) made after it must not
        // reach it, and the source image stays as it was loaded.
        var snapshot = canvas.Snapshot();
        using (var l = canvas.Lock<Rgb24>(new ImageRect(0, 0, 1, 1))) l.GetRow(0)[0] = new Rgb24(9, 9, 9);
        Assert.Equal(new Rgb24(1, 2, 3), snapshot.ToArray<Rgb24>()[2]);
        Assert.Equal(new Rgb24(0, 0, 7), snapshot.ToArray<Rgb24>()[0]);
        Assert.Equal(new Rgb24(20, 0, 7), image.ToArray<Rgb24>()[2]);
        using var readOnly = canvas.Lock<Rgb24>(new ImageRect(0, 0, 1, 1), LockAccess.Read);
        // A lock taken with Read access rejects writable row access.
        Assert.Throws<ImageOperationException>(() => readOnly.GetRow(0));
    }

    [Fact]
    public void DescribeGraph_AndReleaseDecodedPixels_KeepTheResult()
    {
        var image = Image.Load(Png()).Crop(0, 0, 2, 2);
        var graph = image.DescribeGraph();
        Assert.Contains("2x2", graph);
        Assert.True(graph.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length >= 1);
        var before = image.ToArray<Rgb24>();
        // After the decoded pixels are released, ToArray must still return the same pixels as
        // before.
        image.ReleaseDecodedPixels();
        Assert.Equal(before, image.ToArray<Rgb24>());
    }

    [Fact]
    public void AssignProfile_ThenConvertColor_MapsIntoTheTargetSpace()
    {
        // Every pixel is filled with pure red and converted back to Rgb8, so pixel 0 stands for
        // the whole image.
        var red = Image.Load(Png()).Fill(new Rgba32(255, 0, 0, 255)).ConvertTo(PixelFormat.Rgb8);
        var p3 = red.AssignProfile(ColorProfile.DisplayP3);
        Assert.False(p3.Metadata.IccProfile.IsEmpty);
        var srgb = p3.ConvertColor(ColorProfile.Srgb).ToArray<Rgb24>()[0];
        Assert.Equal(255, srgb.R);                 // P3 red lies outside sRGB, clipped at full red
        Assert.True(srgb.G < 30 && srgb.B < 30);
        // Tagging the same red as sRGB and converting it to Display P3 moves it inward, away from
        // the P3 primary.
        var back = red.AssignProfile(ColorProfile.Srgb).ConvertColor(ColorProfile.DisplayP3).ToArray<Rgb24>()[0];
        Assert.True(back.R < 250 && back.G > 20);  // sRGB red sits inside P3, less saturated there
    }

    [Fact]
    public void GenericCmyk_TakesWhiteToNoInkBlackToKAndMidColorsBack()
    {
        // Fills the whole image with one color and reads the first CMYK pixel.
        Cmyk32 ToCmyk(Rgba32 color) => Image.Load(Png()).Fill(color).ConvertTo(PixelFormat.Cmyk8).ToArray<Cmyk32>()[0];
        var white = ToCmyk(new Rgba32(255, 255, 255, 255));
        Assert.True(white.C + white.M + white.Y + white.K <= 8, white.ToString());
        Assert.True(ToCmyk(new Rgba32(0, 0, 0, 255)).K > 200);

        // Mid-range colors convert to CMYK and back to RGB, and each channel must land within 4 of
        // where it started.
        foreach (var color in new[] { new Rgba32(160, 110, 80, 255), new Rgba32(90, 140, 120, 255), new Rgba32(128, 128, 128, 255) })
        {
            var back = Image.Load(Png()).Fill(color).ConvertTo(PixelFormat.Cmyk8).ConvertTo(PixelFormat.Rgb8).ToArray<Rgb24>()[0];
            Assert.True(Math.Abs(back.R - color.R) <= 4 && Math.Abs(back.G - color.G) <= 4 && Math.Abs(back.B - color.B) <= 4, $"{color} -> {back}");
        }
    }
}
