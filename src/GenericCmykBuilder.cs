/*
 * Turns an embedded binary resource into a CMYK-to-Lab print profile. The resource must start with
 * a fixed four-byte tag, followed by a white point as three little-endian doubles at offsets 4, 12
 * and 20, then two length-prefixed table blobs from offset 28. One blob serves all three A2B tags
 * and the other all three B2A tags, so every intent converts alike, and the written bytes are
 * parsed back through ColorProfile.FromBytes.
 */
using System.Buffers.Binary;
using OneImage.Kernels;

namespace OneImage;

/// <summary>Builds the library's built-in generic CMYK print profile (ICC v2 ‘prtr’, CMYK↔Lab) from tables embedded in the library, without relying on any system profile.</summary>
internal static class GenericCmykBuilder
{
    public static ColorProfile Build()
    {
        using var stream = typeof(GenericCmykBuilder).Assembly.GetManifestResourceStream("generic-cmyk.bin")
            ?? throw new ImageOperationException("The generic CMYK tables are missing from the library.");
        var bin = new byte[stream.Length];
        // Throws if the stream ends before the buffer is full.
        stream.ReadExactly(bin);
        var span = bin.AsSpan();
        if (BinaryPrimitives.ReadUInt32LittleEndian(span) != 0x31504D43u) throw new ImageOperationException("The generic CMYK tables are corrupt.");
        Span<double> white = stackalloc double[]
        {
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(span[4..])),
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(span[12..])),
            BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(span[20..]))
        };
        // 28 is the 4-byte tag plus three 8-byte doubles.
        int pos = 28;
        var toLab = ReadBlob(bin, ref pos);
        var fromLab = ReadBlob(bin, ref pos);
        var writer = new IccWriter(IccData.Sig("prtr"), "CMYK", "Lab ", 2, 4, 0);
        writer.Add("desc", writer.Text(ColorProfile.Name("Generic CMYK (derived from FOGRA39 characterization data)"), description: true));
        writer.Add("cprt", writer.Text("Derived from FOGRA39 characterization data published by Fogra (www.fogra.org). Not a Fogra profile; no certification, approval or endorsement by Fogra is implied.", description: false));
        writer.Add("wtpt", IccWriter.Xyz(white[0], white[1], white[2]));
        foreach (var tag in new[] { "A2B0", "A2B1", "A2B2" }) writer.Add(tag, toLab);
        foreach (var tag in new[] { "B2A0", "B2A1", "B2A2" }) writer.Add(tag, fromLab);
        return ColorProfile.FromBytes(writer.Build());
    }

    private static byte[] ReadBlob(byte[] bin, ref int pos)
    {
        // Reads a 32-bit little-endian length, copies that many bytes and advances pos past both;
        // a negative length or one running past the buffer makes the slice throw.
        int length = BinaryPrimitives.ReadInt32LittleEndian(bin.AsSpan(pos)); pos += 4;
        var blob = bin.AsSpan(pos, length).ToArray(); pos += length;
        return blob;
    }
}
