/*
 * Checks that ExifData reads tags from a small hand-built TIFF block, both on its own and behind
 * an Exif header, and that TryParse fails on bytes with no byte-order mark.
 */
using OneImage;
using Xunit;

public class ExifTests
{
    // A little-endian TIFF block with one IFD: Orientation = 6 (Short) and Make = "Cam" (Ascii, inline).
    private static byte[] Block(bool prefix)
    {
        var tiff = new List<byte> { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 2, 0 };
        tiff.AddRange(new byte[] { 0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0 });
        tiff.AddRange(new byte[] { 0x0F, 0x01, 2, 0, 4, 0, 0, 0, (byte)'C', (byte)'a', (byte)'m', 0 });
        tiff.AddRange(new byte[] { 0, 0, 0, 0 });
        // The header goes in front only after the block is built, so the IFD offsets are still
        // counted from the TIFF header and Parse must skip the prefix.
        if (prefix) tiff.InsertRange(0, "Exif\0\0"u8.ToArray());
        return tiff.ToArray();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Parse_ReadsOrientationAndMake(bool prefix)
    {
        var exif = ExifData.Parse(Block(prefix));
        Assert.Equal(6, exif.Orientation);
        Assert.Equal("Cam", exif.Make);
    }

    [Fact]
    public void TryParse_RejectsAStreamWithoutByteOrderMark()
    {
        // These eight bytes start with neither "II" nor "MM", so TryParse returns false and leaves
        // the output null.
        Assert.False(ExifData.TryParse(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, out var data));
        Assert.Null(data);
    }
}
