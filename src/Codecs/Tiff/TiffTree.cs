/*
 * Holds directory entries in an editable tree form, plus a growable byte buffer for laying out
 * directory data before it is written. TiffByteBuilder appends data and zero padding, aligns to
 * even offsets, and lets bytes already written be patched through At.
 */
namespace OneImage.Codecs.Tiff;

internal sealed class TiffTreeEntry(int tag, int type, long count, byte[] value)
{
    /// <summary>The tag number of this directory entry.</summary>
    public int Tag { get; } = tag;
    /// <summary>The TIFF type of this entry's value.</summary>
    public int Type { get; set; } = type;
    /// <summary>How many values of that type the entry holds.</summary>
    public long Count { get; set; } = count;

    // For ordinary entries, the raw value bytes. For SubIFD entries, the decoded
    // child directories (and Value is null until write time).
    public byte[]? Value { get; set; } = value;
    public List<TiffTreeEntry>? Sub { get; set; }
}

internal sealed class TiffByteBuilder()
{
    public int Length { get; private set; }
    /// <summary>
    /// Written and At return views into the current array, and an append that grows it replaces
    /// that array, so such spans must not be held across appends.
    /// </summary>
    public ReadOnlySpan<byte> Written => _buf.AsSpan(0, Length);

    public void Append(ReadOnlySpan<byte> data)
    {
        Reserve(data.Length);
        data.CopyTo(_buf.AsSpan(Length));
        Length += data.Length;
    }

    public void AppendZeros(int n)
    {
        Reserve(n);
        _buf.AsSpan(Length, n).Clear();
        Length += n;
    }

    public void AlignEven()
    {
        // TIFF values start on even (word) offsets, so one zero byte is added when Length is odd.
        if ((Length & 1) != 0) AppendZeros(1);
    }

    /// <summary>
    /// At is not checked against Length, so it can reach reserved but unwritten bytes; positions
    /// past the array throw.
    /// </summary>
    public Span<byte> At(int pos, int len) => _buf.AsSpan(pos, len);

    private void Reserve(int n)
    {
        // The sum is taken in long so it cannot overflow; growth doubles the array or jumps
        // straight to the needed size, whichever is larger, so a 256-byte buffer holding 200 bytes
        // grows to 600 for a 400-byte append.
        if ((long)Length + n > (1 << 30) - 1)
            throw new ImageLimitException("The TIFF directory data is too large.");   // directory data must stay small
        if (Length + n > _buf.Length)
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + n));
    }

    private byte[] _buf = new byte[256];
}
