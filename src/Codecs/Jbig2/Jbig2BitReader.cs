/*
 * Reads a slice of a byte array as a bit stream, most significant bit first, tracking the position
 * as a bit index that never passes the end byte. Align and SkipBytes move to byte boundaries so
 * byte-aligned fields that follow coded bits can be located.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>Reads the bit sequences of JBIG2 segment data, most-significant bit first.</summary>
internal sealed class Jbig2BitReader
{
    private readonly long _endBit;

    private long _bit;

    public Jbig2BitReader(byte[] data, int start, int end)
    {
        Data = data;
        _bit = start * 8L;
        _endBit = end * 8L;
    }

    /// <summary>Gets the next unread byte (after <see cref="Align"/>).</summary>
    public int BytePosition => (int)((_bit + 7) >> 3);

    /// <summary>Gets one past the last byte of the readable area.</summary>
    public int End => (int)(_endBit >> 3);

    public byte[] Data { get; }

    /// <summary>
    /// Reading at or past the end throws rather than returning padding.
    /// </summary>
    public int ReadBit()
    {
        if (_bit >= _endBit)
        {
            throw new ImageFormatException("JBIG2 data ended inside a Huffman-coded value.");
        }

        int bit = (Data[(int)(_bit >> 3)] >> (7 - (int)(_bit & 7))) & 1;
        _bit++;
        return bit;
    }

    /// <summary>
    /// Bits are read in order, the first one becoming the most significant of the result.
    /// </summary>
    public uint ReadBits(int count)
    {
        ulong value = 0;
        for (int i = 0; i < count; i++)
        {
            value = (value << 1) | (uint)ReadBit();
        }

        return (uint)value;
    }

    /// <summary>
    /// Rounds up to the next byte boundary, or stays put if already aligned; for example, bit 9
    /// becomes 16.
    /// </summary>
    public void Align() => _bit = (_bit + 7) & ~7L;

    /// <summary>
    /// Alignment happens before the range check, so the check counts from the aligned byte; a
    /// negative count is rejected.
    /// </summary>
    public void SkipBytes(int bytes)
    {
        Align();
        if (bytes < 0 || _bit + (long)bytes * 8 > _endBit)
        {
            throw new ImageFormatException("A JBIG2 size field points past the end of the segment.");
        }

        _bit += (long)bytes * 8;
    }
}
