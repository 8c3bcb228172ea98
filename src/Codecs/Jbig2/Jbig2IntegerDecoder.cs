/*
 * The integer arithmetic decoding of T.88 Annex A: Jbig2IntegerDecoder is one IAx procedure with
 * its own 512 contexts, Jbig2IdDecoder the IAID procedure for symbol ids, and Jbig2IntegerContexts
 * the set a symbol dictionary or text region decodes with.
 */
namespace OneImage.Codecs.Jbig2;

/// <summary>
/// Each IAx procedure owns its 512 contexts, so Dh, Dw and the other procedures never share
/// statistics.
/// </summary>
internal sealed class Jbig2IntegerDecoder
{
    private readonly byte[] _cx = new byte[512];

    /// <summary>Decodes one value; false for the out-of-band value.</summary>
    public bool Decode(Jbig2ArithmeticDecoder mq, out int value)
    {
        // prev is the PREV context: it starts at 1 and gathers every decoded bit, so each decision
        // is coded in the context of the bits before it.
        int prev = 1;
        int Bit()
        {
            int d = mq.Decode(_cx, prev);
            // Below 256 each bit is shifted in; from then on only the low 8 bits are kept with bit
            // 8 set, so prev stays in 256..511. Example: prev 300, bit 1 gives 601 & 511 = 89,
            // then 89 | 256 = 345.
            prev = prev < 256 ? (prev << 1) | d : (((prev << 1) | d) & 511) | 256;
            return d;
        }

        int sign = Bit();
        int bits, offset;
        // Each prefix bit of 1 moves to a wider range. Example: prefix 1 then 0 reads 4 bits at
        // offset 4, giving magnitudes 4 to 19.
        if (Bit() == 0) (bits, offset) = (2, 0);
        else if (Bit() == 0) (bits, offset) = (4, 4);
        else if (Bit() == 0) (bits, offset) = (6, 20);
        else if (Bit() == 0) (bits, offset) = (8, 84);
        else if (Bit() == 0) (bits, offset) = (12, 340);
        else (bits, offset) = (32, 4436);
        uint v = 0;
        for (int i = 0; i < bits; i++) v = (v << 1) | (uint)Bit();
        long magnitude = (long)v + offset;
        // A negative sign with magnitude 0 is the out-of-band value.
        if (sign != 0 && magnitude == 0)
        {
            value = 0;
            return false;
        }

        value = (int)(sign != 0 ? -magnitude : magnitude);
        return true;
    }
}

internal sealed class Jbig2IdDecoder(int codeLength)
{
    private readonly byte[] _cx = new byte[1 << codeLength];

    public int Decode(Jbig2ArithmeticDecoder mq)
    {
        int prev = 1;
        for (int i = 0; i < codeLength; i++) prev = (prev << 1) | mq.Decode(_cx, prev);
        // prev starts at 1, so after codeLength bits that leading 1 sits at bit codeLength and is
        // subtracted off. Example: length 3, bits 101 give prev 13, and 13 - 8 = 5.
        return prev - (1 << codeLength);
    }
}

internal sealed class Jbig2IntegerContexts(int symbolBits)
{
    public Jbig2IntegerDecoder Dh { get; } = new();
    public Jbig2IntegerDecoder Dw { get; } = new();
    public Jbig2IntegerDecoder Ex { get; } = new();
    public Jbig2IntegerDecoder Ai { get; } = new();
    public Jbig2IntegerDecoder Dt { get; } = new();
    public Jbig2IntegerDecoder Fs { get; } = new();
    public Jbig2IntegerDecoder Ds { get; } = new();
    public Jbig2IntegerDecoder It { get; } = new();
    public Jbig2IntegerDecoder Ri { get; } = new();
    public Jbig2IntegerDecoder Rdw { get; } = new();
    public Jbig2IntegerDecoder Rdh { get; } = new();
    public Jbig2IntegerDecoder Rdx { get; } = new();
    public Jbig2IntegerDecoder Rdy { get; } = new();
    public Jbig2IdDecoder Id { get; } = new(symbolBits);
}
