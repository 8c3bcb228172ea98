/*
 * Writes JPEG entropy-coded data. JpegBitWriter packs codes into a 64-bit accumulator and emits
 * 32-bit big-endian words. To a stream it inserts a 0x00 after each 0xFF; in memory it keeps them
 * unstuffed, and AppendRaw later replays them into a stream writer. JpegEntropyEncoder turns
 * 64-coefficient blocks into Huffman symbols for baseline and progressive scans. With Counting
 * set, the same calls only tally symbol frequencies in each table's Freq, so a first pass can feed
 * BuildOptimal. EOB runs and correction bits carry across blocks and stay unwritten until
 * EmitEobRun runs.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace OneImage.Codecs.Jpeg;

internal sealed class JpegBitWriter : IDisposable
{
    /// <summary>
    /// A null stream selects in-memory mode: the buffer grows instead of flushing, and words are
    /// not stuffed.
    /// </summary>
    private readonly Stream? _stream;
    private byte[] _buf;
    private int _pos;

    public JpegBitWriter(Stream stream)
    {
        _stream = stream;
        _buf = Pools<byte>.Pool.Rent(1 << 16);
    }

    public JpegBitWriter()
    {
        _buf = Pools<byte>.Pool.Rent(1 << 16);
    }

    /// <summary>
    /// When set, PutBits and AlignWithOnes do nothing.
    /// </summary>
    public bool Counting { get; set; }
    /// <summary>
    /// Pending bits are the low Bits bits of Acc, and higher bits are ignored. WriteWord fires at
    /// 32, so Bits stays below 32 between calls.
    /// </summary>
    public ulong Acc;
    public int Bits;

    public void Reset()
    {
        _pos = 0;
        Acc = 0;
        Bits = 0;
    }

    /// <summary>
    /// In in-memory mode this holds whole unstuffed words.
    /// </summary>
    public ReadOnlySpan<byte> RawWords => _buf.AsSpan(0, _pos);

    public void AppendRaw(JpegBitWriter raw)
    {
        ReadOnlySpan<byte> bytes = raw.RawWords;
        // Each stored word is replayed as 32 bits, so this writer does the stuffing. The raw
        // writer's leftover bits follow, masked to its Bits count.
        for (var i = 0; i + 4 <= bytes.Length; i += 4)
            PutBits(BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(i, 4)), 32);
        if (raw.Bits > 0) PutBits((uint)(raw.Acc & ((1UL << raw.Bits) - 1)), raw.Bits);
    }

    public void PutBits(uint code, int size)
    {
        if (Counting || size == 0) return;
        // code must have no set bits above size. Since Bits is below 32 on entry, the sum fits in
        // 64 bits.
        Acc = (Acc << size) | code;
        Bits += size;
        if (Bits >= 32) WriteWord();
    }

    public void WriteWord()
    {
        // Eight bytes: four for the word plus up to four stuffing bytes.
        if (_pos + 8 > _buf.Length)
        {
            if (_stream is null)
            {
                // Doubles the capacity, for example from 65536 to 131072, and keeps the words
                // already written.
                byte[] grown = Pools<byte>.Pool.Rent(checked(_buf.Length * 2));
                _buf.AsSpan(0, _pos).CopyTo(grown);
                Pools<byte>.Pool.Return(_buf);
                _buf = grown;
            }
            else
            {
                Flush();
            }
        }

        Bits -= 32;
        // Takes the top 32 pending bits: with Bits at 40, the shift by 8 writes bits 39 to 8 and
        // leaves 8 pending.
        var word = (uint)(Acc >> Bits);
        if (_stream is null)
        {
            BinaryPrimitives.WriteUInt32BigEndian(_buf.AsSpan(_pos), word);
            _pos += 4;
            return;
        }

        // A 0x00 stuffing byte is needed only when one of the four bytes is 0xFF. Test all four with
        // the SWAR zero-byte trick: the high bit of v - 0x01010101 is set iff some byte of v is 0,
        // and masking with ~v removes the false positives caused by borrows lower in the word.
        const uint Ones = 0x01010101;
        // Inverting turns each 0xFF byte into 0x00, so the zero-byte test below finds them.
        var v = ~word;
        if (((v - Ones) & ~v & 0x80808080) == 0)
        {
            BinaryPrimitives.WriteUInt32BigEndian(_buf.AsSpan(_pos), word);
            _pos += 4;
            return;
        }

        // The slow path writes the bytes most significant first and stuffs after each 0xFF.
        for (var shift = 24; shift >= 0; shift -= 8)
        {
            var b = (byte)(word >> shift);
            _buf[_pos++] = b;
            if (b == 0xFF) _buf[_pos++] = 0;
        }
    }

    public void AlignWithOnes()
    {
        if (Counting) return;
        // Pads to a byte boundary with 1 bits; with Bits at 13, fill is 3, and two whole bytes are
        // written.
        var fill = (8 - (Bits & 7)) & 7;
        if (fill > 0)
        {
            Acc = (Acc << fill) | (uint)((1 << fill) - 1);
            Bits += fill;
        }

        // At most four bytes remain after padding, and with stuffing they need no more than eight.
        if (_pos + 16 > _buf.Length) Flush();
        while (Bits > 0)
        {
            Bits -= 8;
            var b = (byte)(Acc >> Bits);
            _buf[_pos++] = b;
            if (b == 0xFF) _buf[_pos++] = 0;
        }
    }

    /// <summary>
    /// Bytes go straight into the buffer, so bits still pending in Acc would land after them.
    /// </summary>
    public void WriteByte(int b)
    {
        if (_pos + 1 > _buf.Length) Flush();
        _buf[_pos++] = (byte)b;
    }

    public void WriteMarker(int marker)
    {
        WriteByte(0xFF);
        WriteByte(marker);
    }

    /// <summary>
    /// Big-endian, high byte first.
    /// </summary>
    public void WriteUInt16(int v)
    {
        WriteByte((v >> 8) & 0xFF);
        WriteByte(v & 0xFF);
    }

    public void WriteBytes(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            if (_pos >= _buf.Length) Flush();
            var take = Math.Min(data.Length, _buf.Length - _pos);
            data.Slice(0, take).CopyTo(_buf.AsSpan(_pos));
            _pos += take;
            data = data[take..];
        }
    }

    /// <summary>
    /// Needs a stream, and it leaves the bits in Acc untouched.
    /// </summary>
    public void Flush()
    {
        if (_pos > 0)
        {
            _stream!.Write(_buf, 0, _pos);
            _pos = 0;
        }
    }

    public void Dispose()
    {
        // Swapping in an empty array keeps a second Dispose from returning the buffer twice.
        byte[] buf = _buf;
        _buf = [];
        if (buf.Length > 0) Pools<byte>.Pool.Return(buf);
    }
}

internal sealed class JpegEntropyEncoder
{
    private readonly JpegBitWriter _w;

    public JpegEntropyEncoder(JpegBitWriter writer) => _w = writer;

    public bool Counting
    {
        get => _w.Counting;
        set => _w.Counting = value;
    }

    /// <summary>
    /// Drops a pending EOB run and its buffered correction bits without writing them.
    /// </summary>
    public void Reset()
    {
        _eobRun = 0;
        _bufferedBitCount = 0;
    }
    private int _eobRun;

    private void Symbol(JpegHuffmanEncodeTable t, int sym)
    {
        // The frequency counted here is what BuildOptimal later turns into code lengths.
        if (_w.Counting)
        {
            t.Freq[sym]++;
            return;
        }

        int size = t.Size[sym];
        // A size of 0 means the table has no code for this symbol.
        if (size == 0) throw new ImageOperationException("JPEG encoder produced a symbol without a Huffman code.");
        _w.PutBits(t.Code[sym], size);
    }

    /// <summary>
    /// Magnitude category: 0 gives 0, 5 gives 3, 255 gives 8.
    /// </summary>
    private static int BitLength(int v) => 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)v);

    /// <summary>
    /// Bit k is set when block[k] is non-zero; block needs at least 64 entries. The vector path
    /// compares 16 values per group and inverts the equal-to-zero bits.
    /// </summary>
    private static ulong NonZeroMask(ReadOnlySpan<short> block)
    {
        ulong mask = 0;
        if (Vector256.IsHardwareAccelerated)
        {
            for (var group = 0; group < 4; group++)
            {
                Vector256<short> zeros = Vector256.Equals(Vector256.Create(block.Slice(group * 16, 16)), Vector256<short>.Zero);
                uint bits = Vector256.ExtractMostSignificantBits(zeros);
                mask |= (ulong)(~bits & 0xFFFF) << (group * 16);
            }

            return mask;
        }

        for (var k = 0; k < 64; k++)
        {
            if (block[k] != 0) mask |= 1UL << k;
        }

        return mask;
    }

    /// <summary>
    /// When set, counting skips the AC frequencies.
    /// </summary>
    public bool DcOnly { get; set; }
    private int _bufferedBitCount;
    /// <summary>
    /// Correction bits waiting for an EOB run; EncodeAcRefine emits the run before fewer than 64
    /// free slots remain.
    /// </summary>
    private readonly byte[] _correctionBits = new byte[1024];

    public static void CountAc(ReadOnlySpan<short> block, ulong nonZero, long[] freq)
    {
        // Mirrors the AC path of EncodeBaseline. With non-zero values 3 at k=1 and -1 at k=20, it
        // counts 0x02, then one 0xF0 and 0x21, then EOB 0x00 because the run ends before 63.
        var run = 0;
        while (nonZero != 0)
        {
            int k = System.Numerics.BitOperations.TrailingZeroCount(nonZero);
            nonZero &= nonZero - 1;
            int pairs = k - run - 1;
            while (pairs > 15)
            {
                freq[0xF0]++;
                pairs -= 16;
            }

            int v = block[k];
            freq[(pairs << 4) | BitLength(v < 0 ? -v : v)]++;
            run = k;
        }

        if (run < 63) freq[0x00]++;
    }

    /// <summary>
    /// Bit 0 is cleared so the DC coefficient is not counted as AC.
    /// </summary>
    public static void CountAc(ReadOnlySpan<short> block, long[] freq) => CountAc(block[..64], NonZeroMask(block) & ~1UL, freq);

    public void EncodeBaseline(ReadOnlySpan<short> block, ref int pred, JpegHuffmanEncodeTable dc, JpegHuffmanEncodeTable ac)
    {
        block = block[..64];
        int diff = block[0] - pred;
        // The next block of this component is predicted from this DC value.
        pred = block[0];
        int s = BitLength(diff < 0 ? -diff : diff);

        // Bit 0 is DC; AC coefficients occupy bits 1..63. TrailingZeroCount returns coefficients in
        // zigzag order.
        ulong nonZero = NonZeroMask(block) & ~1UL;
        if (_w.Counting)
        {
            dc.Freq[s]++;
            if (!DcOnly) CountAc(block, nonZero, ac.Freq);
            return;
        }

        int dcSize = dc.Size[s];
        if (dcSize == 0) throw new ImageOperationException("JPEG encoder produced a symbol without a Huffman code.");

        uint[] acCode = ac.Code;
        byte[] acSize = ac.Size;

        // The local accumulator is stored and flushed whenever it holds 32 bits or more after a
        // symbol and its extra bits, so it never overflows 64 bits.
        ulong acc = (_w.Acc << (dcSize + s)) | ((uint)dc.Code[s] << s) | (uint)((diff < 0 ? diff - 1 : diff) & ((1 << s) - 1));
        var bits = _w.Bits + dcSize + s;
        // WriteWord takes 32 bits from the writer, so the local copies are reloaded from it.
        if (bits >= 32) { Store(acc, bits); acc = _w.Acc; bits = _w.Bits; }

        var run = 0;
        while (nonZero != 0)
        {
            var k = System.Numerics.BitOperations.TrailingZeroCount(nonZero);
            nonZero &= nonZero - 1;
            int pairs = k - run - 1;
            while (pairs > 15)
            {
                int l = acSize[0xF0];
                if (l == 0) throw new ImageOperationException("JPEG encoder produced a symbol without a Huffman code.");
                acc = (acc << l) | acCode[0xF0];
                bits += l;
                if (bits >= 32) { Store(acc, bits); acc = _w.Acc; bits = _w.Bits; }
                pairs -= 16;
            }

            int v = block[k];
            int nbits = BitLength(v < 0 ? -v : v);
            int rs = (pairs << 4) | nbits;
            int l2 = acSize[rs];
            if (l2 == 0) throw new ImageOperationException("JPEG encoder produced a symbol without a Huffman code.");
            acc = (acc << (l2 + nbits)) | (acCode[rs] << nbits) | (uint)((v < 0 ? v - 1 : v) & ((1 << nbits) - 1));
            bits += l2 + nbits;
            if (bits >= 32) { Store(acc, bits); acc = _w.Acc; bits = _w.Bits; }
            run = k;
        }

        // A block whose last coefficient is non-zero needs no EOB.
        if (run < 63)
        {
            int l = acSize[0x00];
            if (l == 0) throw new ImageOperationException("JPEG encoder produced a symbol without a Huffman code.");
            acc = (acc << l) | acCode[0x00];
            bits += l;
        }

        _w.Acc = acc;
        _w.Bits = bits;
        // Leaves the writer's Bits below 32.
        if (bits >= 32) _w.WriteWord();
    }

    private void Store(ulong acc, int bits)
    {
        _w.Acc = acc;
        _w.Bits = bits;
        _w.WriteWord();
    }

    // First DC scan: the point-transformed DC value minus the component's predictor.
    public void EncodeDcFirst(ReadOnlySpan<short> block, ref int pred, JpegHuffmanEncodeTable dc, int al)
    {
        // al is the point transform; the arithmetic shift rounds negative values downward.
        int dc1 = block[0] >> al;
        int diff = dc1 - pred;
        pred = dc1;
        int v = diff < 0 ? -diff : diff;
        int s = BitLength(v);
        Symbol(dc, s);
        if (s > 0) _w.PutBits((uint)(diff < 0 ? diff - 1 : diff) & ((1u << s) - 1), s);
    }

    // Refinement DC scans carry one bit per block, in scan order.
    public void EncodeDcRefine(ReadOnlySpan<short> block, int al)
    {
        // Sends bit al of the DC value; DC 13 with al = 2 sends 1.
        _w.PutBits((uint)((block[0] >> al) & 1), 1);
    }

    public bool HasPendingEobRun => _eobRun > 0;

    // First AC scan over one spectral band, implementing the run coding of JPEG Annex G:
    // a run of zero coefficients is terminated by the next non-zero one, EOBn groups trailing zeros.
    public void EncodeAcFirst(ReadOnlySpan<short> block, JpegHuffmanEncodeTable ac, int ss, int se, int al)
    {
        var zeroRun = 0;
        for (var k = ss; k <= se; k++)
        {
            int c = block[k];
            int bitsValue;
            if (c < 0)
            {
                // A negative value is shifted as a magnitude, so -3 with al = 1 gives 1 rather
                // than -2. Its extra bits are the one's complement: -5 with al = 0 sends 010.
                c = -c >> al;
                bitsValue = ~c;
            }
            else
            {
                c >>= al;
                bitsValue = c;
            }

            if (c == 0)
            {
                zeroRun++;
                continue;
            }

            while (_eobRun > 0) EmitEobRun(ac);
            // A pending EOB run is written before any non-zero symbol of this block.
            while (zeroRun > 15)
            {
                Symbol(ac, 0xF0);
                zeroRun -= 16;
            }

            int nbits = BitLength(c);
            Symbol(ac, (zeroRun << 4) | nbits);
            _w.PutBits((uint)bitsValue & ((1u << nbits) - 1), nbits);
            zeroRun = 0;
        }

        // A band ending in zeros extends the EOB run instead of writing EOB. A run of 0x7FFF has
        // bit length 15, which is the longest one symbol 0xE0 with 14 extra bits holds.
        if (zeroRun > 0)
        {
            _eobRun++;
            if (_eobRun == 0x7FFF) EmitEobRun(ac);
        }
    }

    // Writes buffered correction bits, in scan order.
    private void EmitBufferedBits(int start, int count)
    {
        // Correction bits are raw bits, not symbols, so counting skips them.
        if (_w.Counting) return;
        for (var i = 0; i < count; i++) _w.PutBits(_correctionBits[start + i], 1);
    }

    public void EncodeAcRefine(ReadOnlySpan<short> block, JpegHuffmanEncodeTable ac, int ss, int se, int al)
    {
        Span<int> absValues = stackalloc int[64];
        // endOfBand is the last coefficient that becomes non-zero in this scan, with magnitude
        // exactly 1.
        var endOfBand = 0;
        for (var k = ss; k <= se; k++)
        {
            int value = block[k];
            if (value < 0) value = -value;
            value >>= al;
            absValues[k] = value;
            if (value == 1) endOfBand = k;
        }

        var zeroRun = 0;
        var correction = 0;
        int buffered = _bufferedBitCount;

        for (var k = ss; k <= se; k++)
        {
            // Magnitudes above 1 were already non-zero in earlier scans; they add no zeroRun and
            // get only a correction bit.
            int value = absValues[k];
            if (value is 0)
            {
                zeroRun++;
                continue;
            }

            // A ZRL goes out only while a newly non-zero coefficient still follows; otherwise the
            // zeros fold into the EOB run.
            while (zeroRun > 15 && k <= endOfBand)
            {
                EmitEobRun(ac);
                Symbol(ac, 0xF0);
                zeroRun -= 16;
                EmitBufferedBits(buffered, correction);
                correction = 0;
                buffered = _bufferedBitCount;
            }

            if (value > 1)
            {
                _correctionBits[buffered + correction] = (byte)(value & 1);
                correction++;
                continue;
            }

            // Any earlier run, with its own correction bits, has to be written before this symbol.
            EmitEobRun(ac);
            Symbol(ac, (zeroRun << 4) | 1);
            // Sign bit: 1 for positive, 0 for negative.
            _w.PutBits(block[k] >= 0 ? 1u : 0u, 1);
            EmitBufferedBits(buffered, correction);
            correction = 0;
            buffered = _bufferedBitCount;
            zeroRun = 0;
        }

        // A block that ends with zeros or unsent corrections joins the EOB run. Its corrections
        // already sit at offset _bufferedBitCount, so adding the count keeps them. One block adds
        // at most 63 bits, which is why the run is flushed 64 slots before the buffer is full.
        if (zeroRun > 0 || correction > 0)
        {
            _eobRun++;
            _bufferedBitCount += correction;
            if (_eobRun == 0x7FFF || _bufferedBitCount > _correctionBits.Length - 64) EmitEobRun(ac);
        }
    }

    public void EmitEobRun(JpegHuffmanEncodeTable ac)
    {
        if (_eobRun <= 0) return;
        // A run of 5 (101) gives nbits 2, symbol 0x20, and extra bits 01.
        int nbits = BitLength(_eobRun) - 1;
        Symbol(ac, nbits << 4);
        if (nbits > 0) _w.PutBits((uint)_eobRun & ((1u << nbits) - 1), nbits);
        _eobRun = 0;
        // The corrections of every block in the run follow the run symbol.
        EmitBufferedBits(0, _bufferedBitCount);
        _bufferedBitCount = 0;
    }
}
