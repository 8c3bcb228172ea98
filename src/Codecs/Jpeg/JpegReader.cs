/*
 * Reads a JPEG stream through a pooled buffer. The byte half serves the marker parser: single
 * bytes, big-endian words, segment lengths, skips and exact reads, and NextMarker, which passes
 * over fill bytes and stuffed zeros to the next marker code. The bit half serves the entropy
 * decoders: a 64-bit buffer filled from the top with 0xFF00 unstuffed to 0xFF. A marker inside
 * the entropy data ends filling: it is held as pending, zero bits are fed in its place, and
 * consuming those bits sets Overrun. ProcessRestart drops the buffered bits and consumes an RSTn.
 * The Huffman routines decode one block of a baseline or progressive scan. For parallel decoding,
 * CopyEntropyIntervals copies whole restart intervals into a pooled array, and a detached reader,
 * which has no stream, decodes such an array after Attach.
 */
using System.Runtime.CompilerServices;

namespace OneImage.Codecs.Jpeg;

/// <summary>Marker codes the decoder dispatches on between scans.</summary>
internal static class Markers
{
    public const int TEM = 0x01;
    public const int SOI = 0xD8;
    public const int EOI = 0xD9;
    public const int SOS = 0xDA;
}

/// <summary>
/// Byte and bit reader over a JPEG stream, or over an attached array when detached.
/// </summary>
internal sealed class JpegReader : IDisposable
{
    private const int BufferSize = 1 << 16;

    private readonly Stream? _stream;
    private byte[] _buf;
    private readonly bool _ownsBuffer;
    private int _pos, _len;
    /// <summary>Stream bytes that came before _buf[0].</summary>
    private long _base;
    private bool _eof;

    /// <summary>
    /// Bits not yet consumed, left-aligned: the next bit is bit 63. _padBits of the _bitCount bits
    /// are zeros fed in after the data ended.
    /// </summary>
    private ulong _bits;
    private int _bitCount;
    private int _padBits;
    /// <summary>A marker met inside entropy data and already consumed, or -1.</summary>
    private int _marker = -1;

    public JpegReader(Stream source)
    {
        _stream = source;
        _buf = Pools<byte>.Pool.Rent(BufferSize);
        _ownsBuffer = true;
    }

    private JpegReader()
    {
        _buf = Array.Empty<byte>();
        _eof = true;
    }

    /// <summary>A reader without a stream; it reads only what Attach gives it.</summary>
    public static JpegReader CreateDetached() => new();

    /// <summary>
    /// Points a detached reader at length bytes of data from offset, with no bits buffered and no
    /// marker pending.
    /// </summary>
    public void Attach(byte[] data, int offset, int length)
    {
        _buf = data;
        _pos = offset;
        _len = offset + length;
        _base = -offset;
        _marker = -1;
        ResetBits();
    }

    /// <summary>Bytes consumed so far, counted from the start of the stream.</summary>
    public long BytesRead => _base + _pos;

    public void Dispose()
    {
        if (_ownsBuffer && _buf.Length != 0) Pools<byte>.Pool.Return(_buf);
        _buf = Array.Empty<byte>();
        _pos = _len = 0;
    }

    // ---- Bytes ----

    private bool Refill()
    {
        if (_eof || _stream is null)
        {
            _eof = true;
            return false;
        }

        _base += _len;
        _pos = 0;
        _len = _stream.Read(_buf, 0, _buf.Length);
        if (_len > 0) return true;
        _len = 0;
        _eof = true;
        return false;
    }

    /// <summary>The next byte, or -1 at the end of the data.</summary>
    public int TryReadByte()
    {
        if (_pos >= _len && !Refill()) return -1;
        return _buf[_pos++];
    }

    public int ReadByte()
    {
        var b = TryReadByte();
        if (b < 0) throw new ImageFormatException("JPEG data ended unexpectedly.");
        return b;
    }

    public int ReadUInt16()
    {
        var hi = ReadByte();
        return (hi << 8) | ReadByte();
    }

    /// <summary>Reads a segment length field and returns the payload bytes that follow it.</summary>
    public int ReadSegmentLength()
    {
        var len = ReadUInt16();
        if (len < 2) throw new ImageFormatException("Invalid JPEG segment length.");
        return len - 2;
    }

    public void Skip(int count)
    {
        while (count > 0)
        {
            if (_pos >= _len && !Refill()) throw new ImageFormatException("JPEG data ended unexpectedly.");
            var n = Math.Min(count, _len - _pos);
            _pos += n;
            count -= n;
        }
    }

    public void ReadExactly(Span<byte> dst)
    {
        while (dst.Length > 0)
        {
            if (_pos >= _len && !Refill()) throw new ImageFormatException("JPEG data ended unexpectedly.");
            var n = Math.Min(dst.Length, _len - _pos);
            _buf.AsSpan(_pos, n).CopyTo(dst);
            _pos += n;
            dst = dst[n..];
        }
    }

    /// <summary>
    /// Returns the pending marker if there is one, otherwise reads on to the next marker, passing
    /// over other bytes, fill bytes and stuffed zeros. Returns -1 when the data ends first.
    /// </summary>
    public int NextMarker()
    {
        if (_marker >= 0)
        {
            var m = _marker;
            _marker = -1;
            return m;
        }

        while (true)
        {
            var b = TryReadByte();
            if (b < 0) return -1;
            if (b != 0xFF) continue;
            do b = TryReadByte(); while (b == 0xFF);
            if (b < 0) return -1;
            if (b != 0) return b;
        }
    }

    /// <summary>
    /// Passes over a scan's entropy data, restart markers included, and holds the marker that ends
    /// it as pending.
    /// </summary>
    public void SkipEntropyData()
    {
        ResetBits();
        while (_marker < 0)
        {
            var m = NextMarker();
            if (m < 0) return;
            if (m is < 0xD0 or > 0xD7) _marker = m;
        }
    }

    // ---- Bits ----

    public int BitCount => _bitCount;

    /// <summary>True once a decoder has consumed bits past the end of the entropy data.</summary>
    public bool Overrun => _padBits > _bitCount;

    public void ResetBits()
    {
        _bits = 0;
        _bitCount = 0;
        _padBits = 0;
    }

    public void ClearPendingMarker() => _marker = -1;

    /// <summary>
    /// Tops the bit buffer up to more than 56 bits. After a marker or the end of the data it adds
    /// zero bytes and counts them as padding.
    /// </summary>
    public void Fill()
    {
        while (_bitCount <= 56)
        {
            int b;
            if (_marker >= 0 || (b = TryReadByte()) < 0)
            {
                _bitCount += 8;
                _padBits += 8;
                continue;
            }

            if (b == 0xFF)
            {
                int c;
                do c = TryReadByte(); while (c == 0xFF);
                if (c != 0)
                {
                    // A marker (or the end of the data) ends the entropy data; a marker is kept
                    // for NextMarker or ProcessRestart.
                    if (c > 0) _marker = c;
                    _bitCount += 8;
                    _padBits += 8;
                    continue;
                }
            }

            _bits |= (ulong)b << (56 - _bitCount);
            _bitCount += 8;
        }
    }

    public int GetBit()
    {
        if (_bitCount < 1) Fill();
        var bit = (int)(_bits >> 63);
        _bits <<= 1;
        _bitCount--;
        return bit;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int GetBits(int n)
    {
        if (_bitCount < n) Fill();
        var v = (int)(_bits >> (64 - n));
        _bits <<= n;
        _bitCount -= n;
        return v;
    }

    /// <summary>Decodes one Huffman symbol with the table's flat lookup when built.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int DecodeHuffman(JpegHuffmanTable table)
    {
        if (_bitCount < 16) Fill();
        var peek = (int)(_bits >> 48);
        int e;
        var look = table.BuiltLook;
        if (look != null)
        {
            e = look[peek];
        }
        else
        {
            e = table.Fast[peek >> (16 - JpegHuffmanTable.FastBits)];
            if (e == 0) e = table.DecodeSlow(peek);
        }

        if (e == 0) throw new ImageFormatException("Invalid JPEG Huffman code.");
        var n = e >> 8;
        _bits <<= n;
        _bitCount -= n;
        return e & 0xFF;
    }

    /// <summary>
    /// Reads s magnitude bits (s at least 1) and extends them to a signed value: with s 3, bits 010
    /// give -5 and 110 give 6.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int ReceiveExtend(int s)
    {
        var v = GetBits(s);
        return v < 1 << (s - 1) ? v - (1 << s) + 1 : v;
    }

    /// <summary>
    /// Byte-aligns at a restart: drops the buffered bits and consumes an RSTn, searching forward
    /// when none is pending. Any RSTn is taken; another marker stays pending, so the next decode
    /// overruns.
    /// </summary>
    public void ProcessRestart()
    {
        ResetBits();
        if (_marker < 0) _marker = NextMarker();
        if (_marker is >= 0xD0 and <= 0xD7) _marker = -1;
    }

    // ---- Blocks ----

    /// <summary>
    /// Decodes one sequential block into natural order. A DC-only block keeps its DC coefficient
    /// and reads past its AC data with the table's skip table.
    /// </summary>
    public void DecodeBlockBaseline(Span<short> block, ref int pred, JpegHuffmanTable dc, JpegHuffmanTable ac,
        bool dcOnly)
    {
        block = block[..64];
        block.Clear();
        if (_bitCount < 32) Fill();
        var s = DecodeHuffman(dc);
        if (s > 15) throw new ImageFormatException("Invalid JPEG DC coefficient size.");
        if (s != 0) pred += ReceiveExtend(s);
        block[0] = (short)pred;

        if (dcOnly)
        {
            var skip = ac.Skip;
            for (var k = 1; k < 64;)
            {
                if (_bitCount < 32) Fill();
                int e = skip[(int)(_bits >> 48)];
                if (e == 0) throw new ImageFormatException("Invalid JPEG Huffman code.");
                var n = e & 0xFF;
                _bits <<= n;
                _bitCount -= n;
                if (e >> 8 == 0) break;
                k += e >> 8;
            }

            return;
        }

        ReadOnlySpan<byte> zigzag = JpegConstants.Zigzag;
        for (var k = 1; k < 64; k++)
        {
            if (_bitCount < 32) Fill();
            var rs = DecodeHuffman(ac);
            int r = rs >> 4;
            s = rs & 15;
            if (s != 0)
            {
                k += r;
                if (k > 63) throw new ImageFormatException("Invalid JPEG AC coefficient run.");
                block[zigzag[k]] = (short)ReceiveExtend(s);
            }
            else
            {
                // ZRL passes 16 zeros; any other size-0 symbol ends the block.
                if (r != 15) break;
                k += 15;
            }
        }
    }

    /// <summary>
    /// First AC pass of a progressive scan over ss..se, with values scaled by 1 &lt;&lt; al. An
    /// EOBn symbol starts a run that skips this and the following blocks.
    /// </summary>
    public void DecodeAcFirst(Span<short> block, JpegHuffmanTable ac, int ss, int se, int al, ref int eobRun)
    {
        if (eobRun > 0)
        {
            eobRun--;
            return;
        }

        ReadOnlySpan<byte> zigzag = JpegConstants.Zigzag;
        for (var k = ss; k <= se; k++)
        {
            var rs = DecodeHuffman(ac);
            int r = rs >> 4, s = rs & 15;
            if (s != 0)
            {
                k += r;
                if (k > 63) throw new ImageFormatException("Invalid JPEG AC coefficient run.");
                block[zigzag[k]] = (short)(ReceiveExtend(s) * (1 << al));
            }
            else if (r == 15)
            {
                k += 15;
            }
            else
            {
                // EOBr: a run of 2^r + extra blocks, this one included.
                eobRun = (1 << r) - 1;
                if (r != 0) eobRun += GetBits(r);
                break;
            }
        }
    }

    /// <summary>
    /// AC refinement pass: adds one correction bit to each coefficient already nonzero and places
    /// newly nonzero coefficients of magnitude 1 &lt;&lt; al.
    /// </summary>
    public void DecodeAcRefine(Span<short> block, JpegHuffmanTable ac, int ss, int se, int al, ref int eobRun)
    {
        ReadOnlySpan<byte> zigzag = JpegConstants.Zigzag;
        var p1 = 1 << al;
        var m1 = -1 << al;
        var k = ss;
        if (eobRun == 0)
        {
            for (; k <= se; k++)
            {
                var rs = DecodeHuffman(ac);
                int r = rs >> 4, s = rs & 15;
                if (s != 0)
                {
                    // The size is always 1 here; the sign bit follows.
                    s = GetBit() != 0 ? p1 : m1;
                }
                else if (r != 15)
                {
                    eobRun = 1 << r;
                    if (r != 0) eobRun += GetBits(r);
                    break;
                }

                // Passes r zero coefficients, refining each nonzero one met on the way, then
                // stops on the zero position that receives the new value.
                do
                {
                    int z = zigzag[k];
                    if (block[z] != 0)
                    {
                        if (GetBit() != 0 && (block[z] & p1) == 0)
                            block[z] += (short)(block[z] >= 0 ? p1 : m1);
                    }
                    else
                    {
                        if (--r < 0) break;
                    }

                    k++;
                } while (k <= se);

                if (s != 0 && k <= se) block[zigzag[k]] = (short)s;
            }
        }

        if (eobRun > 0)
        {
            // Inside an EOB run only the correction bits of nonzero coefficients are present.
            for (; k <= se; k++)
            {
                int z = zigzag[k];
                if (block[z] != 0 && GetBit() != 0 && (block[z] & p1) == 0)
                    block[z] += (short)(block[z] >= 0 ? p1 : m1);
            }

            eobRun--;
        }
    }

    // ---- Parallel support ----

    /// <summary>
    /// Copies the entropy bytes of the next intervals restart intervals, stuffing and RSTn markers
    /// included, to data from len, growing data through the pool. noMore is set when the data ends
    /// or another marker ends the scan first; that marker is held as pending.
    /// </summary>
    public void CopyEntropyIntervals(int intervals, ref byte[] data, ref int len, out bool noMore)
    {
        noMore = false;
        var seen = 0;
        while (true)
        {
            if (_pos >= _len && !Refill())
            {
                noMore = true;
                return;
            }

            // Plain bytes up to the next 0xFF go across in one copy.
            var avail = _buf.AsSpan(_pos, _len - _pos);
            var ff = avail.IndexOf((byte)0xFF);
            var run = ff < 0 ? avail.Length : ff;
            if (run > 0)
            {
                Grow(ref data, len, run);
                avail[..run].CopyTo(data.AsSpan(len));
                len += run;
                _pos += run;
                continue;
            }

            _pos++;
            int c;
            do c = TryReadByte(); while (c == 0xFF);
            if (c < 0)
            {
                noMore = true;
                return;
            }

            if (c != 0 && c is < 0xD0 or > 0xD7)
            {
                _marker = c;
                noMore = true;
                return;
            }

            Grow(ref data, len, 2);
            data[len++] = 0xFF;
            data[len++] = (byte)c;
            if (c != 0 && ++seen == intervals) return;
        }
    }

    private static void Grow(ref byte[] data, int len, int extra)
    {
        if (len + extra <= data.Length) return;
        var bigger = Pools<byte>.Pool.Rent(Math.Max(len + extra, Math.Max(data.Length * 2, 4096)));
        data.AsSpan(0, len).CopyTo(bigger);
        if (data.Length != 0) Pools<byte>.Pool.Return(data);
        data = bigger;
    }
}
