/*
 * Serializes a color-management profile into one byte array. Callers construct the writer with
 * header fields and Add tag payloads in the order the tag table should list them. They build those
 * payloads with the static helpers or Text, then call Build. Build lays out a 128-byte header, a
 * tag count, and 12-byte table entries, and then the payloads. Byte-identical payloads are stored
 * once and padded to a multiple of 4.
 */
using System.Buffers.Binary;
using System.Text;

namespace OneImage;

/// <summary>
/// Minimal ICC v2/v4 profile writer: header, tag table,
/// and the common tag types (XYZ, text/mluc, curv, para).
/// </summary>
internal sealed class IccWriter
{
    /// <summary>
    /// Insertion order here becomes tag-table order in Build.
    /// </summary>
    private readonly List<(uint Sig, byte[] Data)> _tags = new();
    private readonly Dictionary<uint, int> _shared = new();

    public IccWriter(uint deviceClass, string space, string pcs, int major, int minor, uint renderingIntent = 0)
    {
        DeviceClass = deviceClass; Space = space; PcsSig = pcs; Major = major; Minor = minor;
        RenderingIntent = renderingIntent;
    }

    public uint DeviceClass { get; }
    public string Space { get; }
    public string PcsSig { get; }
    public int Major { get; }
    public int Minor { get; }
    public uint RenderingIntent { get; }

    public void Add(string sig, byte[] data) => _tags.Add((IccData.Sig(sig), data));

    public static byte[] Xyz(double x, double y, double z)
    {
        // The payload is a type signature, 4 zero bytes, then three S15Fixed16 values; x = 0.9642
        // becomes round(63189.8) = 63190.
        var b = new byte[8 + 12];
        Put(b, 0, "XYZ ");
        S15(b, 8, x); S15(b, 12, y); S15(b, 16, z);
        return b;
    }

    public byte[] Text(string text, bool description)
    {
        // From major version 4, this writes an mluc payload with one enUS record: count 1, record
        // size 12, then its length and offset 28, which points just past that record; the UTF-16BE
        // text has no terminator, so "Hi" gives a 32-byte array.
        if (Major >= 4)
        {
            var utf16 = Encoding.BigEndianUnicode.GetBytes(text);
            var d = new byte[16 + 12 + utf16.Length];
            Put(d, 0, "mluc");
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(8), 1);
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(12), 12);
            Put(d, 16, "enUS");
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(20), (uint)utf16.Length);
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(24), 28);
            utf16.CopyTo(d, 28);
            return d;
        }
        var ascii = Encoding.ASCII.GetBytes(text);
        if (description)
        {
            // The stored length counts a NUL that the zeroed array supplies, and the fixed 78
            // bytes after it stay zero; "sRGB" gives 12 + 5 + 78 = 95 bytes.
            var d = new byte[12 + ascii.Length + 1 + 4 + 4 + 3 + 67];
            Put(d, 0, "desc");
            BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(8), (uint)(ascii.Length + 1));
            ascii.CopyTo(d, 12);
            return d;
        }
        // The terminating NUL comes from the zero-initialized array; characters outside ASCII are
        // encoded as '?'.
        var t = new byte[8 + ascii.Length + 1];
        Put(t, 0, "text");
        ascii.CopyTo(t, 8);
        return t;
    }

    /// <summary>'para' parametric curve; params are S15Fixed16.</summary>
    public static byte[] ParametricCurve(int type, params double[] p)
    {
        var b = new byte[12 + p.Length * 4];
        Put(b, 0, "para");
        // The function type is a 16-bit value at offset 8, bytes 10–11 stay zero, and each
        // parameter takes 4 bytes from offset 12.
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(8), (ushort)type);
        for (var i = 0; i < p.Length; i++) S15(b, 12 + i * 4, p[i]);
        return b;
    }

    /// <summary>'curv' sampled curve.</summary>
    public static byte[] SampledCurve(ReadOnlySpan<ushort> table)
    {
        var b = new byte[12 + table.Length * 2];
        Put(b, 0, "curv");
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), (uint)table.Length);
        for (var i = 0; i < table.Length; i++) BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12 + i * 2), table[i]);
        return b;
    }

    /// <summary>
    /// A curv payload with zero entries encodes an identity curve.
    /// </summary>
    public static byte[] IdentityCurve() => SampledCurve(ReadOnlySpan<ushort>.Empty);
    public static byte[] GammaCurve(double gamma)
    {
        // A single entry is read as a u8Fixed8 gamma, so 2.2 becomes round(563.2) = 563.
        ushort g = (ushort)Math.Round(gamma * 256.0);
        return SampledCurve(new ReadOnlySpan<ushort>(in g));
    }

    public byte[] Build()
    {
        int tagCount = _tags.Count;
        // Payloads start after the header, count and table; with 3 tags the first one sits at 168.
        int dataOffset = 128 + 4 + tagCount * 12;
        // Reuse: identical payloads share an offset (4-byte alignment).
        var offsets = new int[tagCount];
        var sizes = new int[tagCount];
        var shared = new List<(byte[] Data, int Off)>();
        for (var i = 0; i < tagCount; i++)
        {
            var d = _tags[i].Data; int off = -1;
            // This is a linear byte-wise search, so each tag is compared against every distinct
            // payload stored so far.
            foreach (var s in shared) if (s.Data.AsSpan().SequenceEqual(d)) { off = s.Off; break; }
            if (off >= 0) { offsets[i] = off; }
            else { offsets[i] = dataOffset; shared.Add((d, dataOffset)); dataOffset += (d.Length + 3) & ~3; }
            // The table records the unpadded length, even when the offset is shared.
            sizes[i] = d.Length;
        }
        var b = new byte[dataOffset];
        BinaryPrimitives.WriteUInt32BigEndian(b, (uint)dataOffset);
        // The major version goes in byte 8 and the minor in the high nibble of byte 9, so 4.3 is
        // written as 04 30.
        b[8] = (byte)Major; b[9] = (byte)(Minor << 4);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), DeviceClass);
        Put(b, 16, Space); Put(b, 20, PcsSig);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(24), 2024); // creation date
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(26), 1);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(28), 1);
        Put(b, 36, "acsp");
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(64), RenderingIntent);
        S15(b, 68, 0.9642); S15(b, 72, 1.0); S15(b, 76, 0.8249); // D50 illuminant
        // Tag table.
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(128), (uint)tagCount);
        for (var i = 0; i < tagCount; i++)
        {
            var p = 132 + i * 12;
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p), _tags[i].Sig);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p + 4), (uint)offsets[i]);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(p + 8), (uint)sizes[i]);
        }
        // Payloads are copied only after the offsets are fixed, and padding bytes stay zero.
        foreach (var s in shared) s.Data.CopyTo(b, s.Off);
        return b;
    }

    public static void Put(byte[] b, int offset, string sig)
    {
        // The signature needs at least four characters, and each one is truncated to its low byte.
        for (var i = 0; i < 4; i++) b[offset + i] = (byte)sig[i];
    }

    public static void S15(byte[] b, int offset, double v)
        => BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(offset), (int)Math.Round(v * 65536.0));
}
