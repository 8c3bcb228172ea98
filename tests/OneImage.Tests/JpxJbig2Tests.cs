using OneImage;
using Xunit;

namespace OneImage.Tests;

/// <summary>
/// JPEG 2000 and JBIG2 reached through Image.Load and Image.Identify. The JPEG 2000 files were made
/// with Debian's opj_compress from an 8x8 gray ramp (v = (16x + 5y) mod 256, gray.pgm) and a 16x16 RGB
/// ramp (r = 16x, g = 16y, b = 8(x + y), rgb.ppm):
///   opj_compress -i gray.pgm -o gray.jp2 -n 3
///   opj_compress -i rgb.ppm -o rgb-tiles.j2k -t 8,8 -n 3
///   opj_compress -i rgb.ppm -o rgb-97.jp2 -I -n 3
/// The MMR JBIG2 file is written byte by byte below; the arithmetic-coded ones are in Data/jbig2.
/// </summary>
public class JpxJbig2Tests
{
    private static byte[] Jpx(string name) => File.ReadAllBytes(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "jpx", name));

    [Theory]
    [InlineData("gray.jp2", 0)]       // JP2, gray, reversible 5/3
    [InlineData("rgb-tiles.j2k", 0)]  // raw codestream, RGB, four tiles
    [InlineData("rgb-97.jp2", 2)]     // irreversible 9/7, lossy
    public void Jpeg2000LoadsWithTheRightPixels(string name, int tolerance)
    {
        byte[] data = Jpx(name);
        bool gray = name.StartsWith("gray");
        int size = gray ? 8 : 16;
        ImageInfo info = Image.Identify(data);
        Assert.Equal((size, size, 1), (info.Frames[0].Width, info.Frames[0].Height, info.Frames.Count));

        Image image = Image.Load(data);
        if (gray)
        {
            Gray8[] pixels = image.ToArray<Gray8>();
            for (int i = 0; i < pixels.Length; i++)
                Assert.Equal((i % 8 * 16 + i / 8 * 5) & 255, pixels[i].V);
            return;
        }

        Rgb24[] rgb = image.ToArray<Rgb24>();
        for (int i = 0; i < rgb.Length; i++)
        {
            int x = i % 16, y = i / 16;
            Assert.InRange(rgb[i].R, x * 16 - tolerance, x * 16 + tolerance);
            Assert.InRange(rgb[i].G, y * 16 - tolerance, y * 16 + tolerance);
            Assert.InRange(rgb[i].B, (x + y) * 8 - tolerance, (x + y) * 8 + tolerance);
        }
    }

    [Fact]
    public void TruncatedOrCorruptFilesRaiseTheFormatException()
    {
        byte[] jpx = Jpx("rgb-tiles.j2k");
        Assert.ThrowsAny<ImageFormatException>(() => Image.Load(jpx.AsMemory(0, 60)).ToArray<Rgb24>());
        // Cut inside the tile data: the codec only flags the image as damaged, and loading refuses it.
        byte[] jp2 = Jpx("rgb-97.jp2");
        foreach (var cut in new[] { jpx.AsMemory(0, 300), jp2.AsMemory(0, jp2.Length / 2) })
        {
            Assert.ThrowsAny<ImageFormatException>(() => Image.Load(cut).ToArray<Rgb24>());
            Assert.False(Image.TryLoad(cut, out _, new LoadOptions { Validate = true }));
        }
        byte[] jbig2 = MmrFile();
        Assert.ThrowsAny<ImageFormatException>(() => Image.Load(jbig2.AsMemory(0, jbig2.Length - 30)).ToArray<Gray8>());
    }

    [Fact]
    public void DecodeOnlyFormatsRefuseToSave()
    {
        Image image = Image.Load(Jpx("gray.jp2"));
        Assert.Throws<ImageOperationException>(() => image.Save(new MemoryStream(), JpxFormat.Instance));
    }

    /// <summary>An 8x2 page: row 0 is white 2, black 3, white 3; row 1 is black.</summary>
    private static readonly string[] s_expected = ["..###...", "########"];

    [Fact]
    public void Jbig2MmrGenericRegionLoads()
    {
        byte[] file = MmrFile();
        ImageInfo info = Image.Identify(file);
        Assert.Equal((8, 2), (info.Frames[0].Width, info.Frames[0].Height));
        Image image = Image.Load(file);
        AssertPage(image, s_expected);
    }

    /// <summary>
    /// Data/jbig2/arith-generic.jb2: a 67x41 page holding one immediate generic region coded with the
    /// MQ arithmetic coder (template 0, nominal AT pixels, no TPGDON), written by a short encoder
    /// script and checked with Debian's jbig2dec. Black is a disc XOR a checker strip on the left.
    /// </summary>
    [Fact]
    public void Jbig2ArithmeticGenericRegionLoads()
    {
        Image image = Image.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "jbig2", "arith-generic.jb2"));
        var rows = new string[41];
        for (int y = 0; y < rows.Length; y++)
        {
            var row = new char[67];
            for (int x = 0; x < row.Length; x++)
                row[x] = ((x - 33) * (x - 33) + (y - 20) * (y - 20) < 169) ^ ((x / 8 + y / 8) % 2 == 0 && x < 16) ? '#' : '.';
            rows[y] = new string(row);
        }
        AssertPage(image, rows);
    }

    /// <summary>
    /// Data/jbig2/text-region.jb2: an arithmetic-coded symbol dictionary (a T and a box, one height
    /// class, both exported) and a text region placing them five times on a 20x12 page (top-left
    /// reference corner, one-row strips), made by the same script and checked with jbig2dec.
    /// </summary>
    [Fact]
    public void Jbig2TextRegionPlacesDictionarySymbols()
    {
        Image image = Image.Load(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "jbig2", "text-region.jb2"));
        AssertPage(image, [
            "....................",
            ".###..####..###.....",
            "..#...#..#...#......",
            "..#...#..#...#......",
            "..#...#..#...#......",
            "..#...####...#......",
            "....................",
            "...####........###..",
            "...#..#.........#...",
            "...#..#.........#...",
            "...#..#.........#...",
            "...####.........#...",
        ]);
    }

    /// <summary>
    /// Data/jbig2/halftone.jb2: an arithmetic-coded pattern dictionary of four 4x4 patterns (blank, a
    /// top bar, an L, full) and an immediate halftone region placing them on a 4x3 grid with a 4-pixel
    /// step (gray values 0 1 2 3 / 3 2 1 0 / 1 3 0 2, two Gray-coded planes, no skip) on a 16x12 page,
    /// made by make_halftone.py and checked with jbig2dec.
    /// </summary>
    [Fact]
    public void Jbig2HalftoneRegionPlacesDictionaryPatterns()
    {
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "jbig2", "halftone.jb2");
        ImageInfo info = Image.Identify(File.ReadAllBytes(path));
        Assert.Equal((16, 12), (info.Frames[0].Width, info.Frames[0].Height));
        AssertPage(Image.Load(path), [
            "....###.#...####",
            "........#...####",
            "........##..####",
            "............####",
            "#####...###.....",
            "#####...........",
            "######..........",
            "####............",
            "###.####....#...",
            "....####....#...",
            "....####....##..",
            "....####........",
        ]);
    }

    private static void AssertPage(Image image, string[] rows)
    {
        Gray8[] pixels = image.ToArray<Gray8>();
        int width = rows[0].Length;
        for (int i = 0; i < pixels.Length; i++)
            Assert.Equal(rows[i / width][i % width] == '#' ? 0 : 255, pixels[i].V);
    }

    /// <summary>
    /// T.6 rows: row 0 in horizontal mode (001, white 2 0111, black 3 10; 001, white 3 1000,
    /// black 0 0000110111), row 1 by vertical modes on row 0 (VL2 000010, VR3 0000011), then EOFB.
    /// </summary>
    private static byte[] MmrFile()
    {
        byte[] mmr = Bits("001 0111 10 001 1000 0000110111 000010 0000011 000000000001 000000000001");
        return Jbig2File(
            Segment(0, 48, [.. U32(8), .. U32(2), .. U32(0), .. U32(0), 0, 0, 0]),
            Segment(1, 38, [.. RegionInfo(8, 2), 0x01, .. mmr]),
            Segment(2, 49, []),
            Segment(3, 51, []));
    }

    internal static byte[] Bits(string bits)
    {
        string s = bits.Replace(" ", "");
        var bytes = new byte[(s.Length + 7) / 8];
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '1') bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }

    internal static byte[] U32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    internal static byte[] RegionInfo(uint width, uint height) => [.. U32(width), .. U32(height), .. U32(0), .. U32(0), 0];

    /// <summary>A segment header (one-byte page association, referred segments given) and its data.</summary>
    internal static byte[] Segment(uint number, byte type, byte[] data, params byte[] referred) =>
        [.. U32(number), type, (byte)(referred.Length << 5), .. referred, 1, .. U32((uint)data.Length), .. data];

    /// <summary>The file header (sequential, one page) followed by the segments.</summary>
    internal static byte[] Jbig2File(params byte[][] segments) =>
        [0x97, 0x4A, 0x42, 0x32, 0x0D, 0x0A, 0x1A, 0x0A, 0x01, 0, 0, 0, 1, .. segments.SelectMany(s => s)];
}
