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
        var raw = new MemoryStream();
        for (int y = 0; y < 2; y++)
        {
            raw.WriteByte(0);
            for (int x = 0; x < 3; x++) raw.Write(new[] { (byte)(10 * x), (byte)(100 * y), (byte)7 });
        }
        var z = new MemoryStream();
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

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
        data.CopyTo(body, 4);
        var len = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        s.Write(body);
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

    private static string TempPath(string ext) => Path.Combine(Path.GetTempPath(), $"core-{Guid.NewGuid():N}{ext}");

    [Fact]
    public void Load_FromBytes_DecodesPixels()
    {
        var image = Image.Load(Png());
        Assert.Equal((3, 2, 1), (image.Width, image.Height, image.FrameCount));
        Assert.Equal("png", image.SourceFormat!.Name);
        var px = image.ToArray<Rgb24>();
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
        Assert.Equal((2, 3), (image.Width, image.Height));
        Assert.Equal(1, image.Metadata.Orientation);
        var upright = Image.Load(Png(exif: true), new LoadOptions { AutoOrient = false });
        Assert.Equal((3, 2), (upright.Width, upright.Height));
    }

    [Fact]
    public void UnknownData_RaisesTheFormatException()
    {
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
        Assert.Equal(stream.ToArray(), writer.WrittenSpan.ToArray());
        Assert.Equal(image.ToArray<Rgb24>(), Image.Load(writer.WrittenMemory).ToArray<Rgb24>());
    }

    [Fact]
    public void Save_WritesMetadataThatLoadReadsBack()
    {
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
}
