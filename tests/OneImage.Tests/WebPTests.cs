using OneImage;
using Xunit;

namespace OneImage.Tests;

public class WebPTests
{
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", "webp", name);

    // The 16x16 source of the still test files: R = 16x, G = 16y, B = 8(x + y) (mod 256); with
    // alpha, A = 255 left of x = 8 and 64 + 8y right of it.
    private static Rgba32 Source(int x, int y, bool alpha) =>
        new((byte)(x * 16), (byte)(y * 16), (byte)((x + y) * 8), alpha && x >= 8 ? (byte)(64 + y * 8) : (byte)255);

    private static Rgba32[] Pixels(Image image) => image.ToArray<Rgba32>();

    // cwebp -q 90 rgb.pam -o lossy.webp ; cwebp -q 90 rgba.pam -o lossy-alpha.webp
    [Theory]
    [InlineData("lossy.webp", false)]
    [InlineData("lossy-alpha.webp", true)]
    public void LoadsLossyFilesMadeByCwebp(string file, bool alpha)
    {
        var image = Image.Load(DataPath(file));
        Assert.Equal((16, 16), (image.Width, image.Height));
        var px = Pixels(image);
        // Lossy: colours stay near the source; alpha is coded losslessly.
        int off = 0;
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                var s = Source(x, y, alpha);
                var p = px[y * 16 + x];
                off = Math.Max(off, Math.Max(Math.Abs(p.G - s.G), Math.Abs(p.B - s.B)));
                Assert.Equal(s.A, p.A);
            }
        Assert.True(off < 48, $"largest difference {off}");
    }

    // cwebp -lossless rgba.pam -o lossless.webp
    [Fact]
    public void LoadsLosslessFileMadeByCwebpExactly()
    {
        var image = Image.Load(DataPath("lossless.webp"));
        var px = Pixels(image);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
                Assert.Equal(Source(x, y, true), px[y * 16 + x]);
    }

    // img2webp -loop 3 -lossless -d 100 f1.pam -d 250 f2.pam -o anim.webp
    // (f1: 8x8 red; f2: left half blue, right half red)
    [Fact]
    public void LoadsAnimationFramesDelaysAndLoopCount()
    {
        var image = Image.Load(DataPath("anim.webp"));
        Assert.Equal(2, image.FrameCount);
        Assert.Equal(3, image.LoopCount);
        Assert.Equal(TimeSpan.FromMilliseconds(100), image.Frames[0].Delay);
        Assert.Equal(TimeSpan.FromMilliseconds(250), image.Frames[1].Delay);
        var info = Image.Identify(DataPath("anim.webp"));
        Assert.Equal(2, info.Frames.Count);
    }

    [Fact]
    public void IdentifyReportsSizeAndFormat()
    {
        var info = Image.Identify(DataPath("lossless.webp"));
        Assert.Same(WebPFormat.Instance, info.Format);
        Assert.Equal((16, 16), (info.Frames[0].Width, info.Frames[0].Height));
    }

    [Theory]
    [InlineData("lossless.webp")]
    [InlineData("lossy.webp")]
    public void LosslessSaveRoundTripsExactly(string file)
    {
        var image = Image.Load(DataPath(file));
        var before = Pixels(image);
        var ms = new MemoryStream();
        image.Save(ms, WebPFormat.Instance, new SaveOptions { EncoderOptions = new WebPEncoderOptions { Lossless = true } });
        ms.Position = 0;
        var back = Image.Load(ms);
        Assert.Equal(before, Pixels(back));
    }

    [Fact]
    public void LosslessSaveOfNoiseRoundTripsExactly()
    {
        // Uniform noise gives prefix codes whose lengths are all 8, written with repeat codes alone.
        var random = new Random(1);
        var noise = new Rgba32[128 * 128];
        for (int i = 0; i < noise.Length; i++)
            noise[i] = new Rgba32((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        using var canvas = new Canvas(128, 128, PixelFormat.Rgba8);
        canvas.CopyFrom<Rgba32>(noise, new ImageRect(0, 0, 128, 128));
        var ms = new MemoryStream();
        canvas.Snapshot().Save(ms, WebPFormat.Instance, new SaveOptions { EncoderOptions = new WebPEncoderOptions { Lossless = true } });
        ms.Position = 0;
        Assert.Equal(noise, Pixels(Image.Load(ms)));
    }

    [Theory]
    [InlineData("lossy.webp")]
    [InlineData("lossy-alpha.webp")]
    public void LossySaveRoundTripsCloselyWithAlpha(string file)
    {
        var image = Image.Load(DataPath(file));
        var before = Pixels(image);
        var ms = new MemoryStream();
        image.Save(ms, WebPFormat.Instance, new SaveOptions { EncoderOptions = new WebPEncoderOptions { Quality = 90 } });
        ms.Position = 0;
        var back = Image.Load(ms);
        var after = Pixels(back);
        for (int i = 0; i < before.Length; i++)
        {
            Assert.Equal(before[i].A, after[i].A);
            Assert.InRange(after[i].G - before[i].G, -48, 48);
        }
    }

    [Fact]
    public void TruncatedOrCorruptFileRaisesFormatException()
    {
        var data = File.ReadAllBytes(DataPath("lossless.webp"));
        Assert.ThrowsAny<ImageFormatException>(() => Image.Load(data.AsMemory(0, data.Length / 2)));
        var bad = (byte[])data.Clone();
        // The VP8L signature byte follows the 12-byte RIFF header and the 8-byte chunk header.
        bad[20] = 0;
        Assert.ThrowsAny<ImageFormatException>(() => Image.Load(bad.AsMemory()));
    }
}
