/*
 * Expands LZW code streams in GIF or TIFF bit order. Decode works incrementally: it keeps its bit
 * buffer, dictionary and any undelivered expansion on the instance between calls. DecodeBlock
 * decodes a whole TIFF stream in one pass with its own table. Both build each new dictionary entry
 * from the previous code's expansion plus the first byte of the current one, and write expansions
 * with whole 8-byte stores, walking chunk links backwards for long entries. Reset, which the
 * constructor calls, sets the root size, the limits and the counters; every expansion counts
 * against a limit taken from the output cap and, when a ratio is set, from the input read so far.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace OneImage.Compression;

// Resumable LZW decoder: dictionary tables persist in the instance across
// Decode() calls; the caller's Span is the I/O buffer.

internal sealed class LzwDecoder
{
    /// <summary>
    /// With a ratio of 100 and 1000 input bytes taken, the limit is 100000 + 65536 = 165536 bytes.
    /// </summary>
    const long RatioGrace = 65536;          // covers the unemitted bit buffer

    // Each entry keeps the last (up to eight) bytes of its expansion in Tail and
    // links through ChunkPrev to the entry holding the eight bytes before them,
    // so expanding a code writes a whole 8-byte chunk per step.
    struct Entry
    {
        /// <summary>
        /// A chunk starts at every multiple of eight bytes into the expansion and byte i of the
        /// last chunk sits at bit 8i, so an entry of length 10 keeps bytes 8 and 9 here.
        /// </summary>
        public ulong Tail;                  // up to 8 bytes of the current run
        public short ChunkPrev;             // earlier bytes of what this code means, -1 = none
        /// <summary>
        /// Full expansion length; Emit places the last chunk ((Length - 1) &amp; 7) + 1 bytes
        /// before the end.
        /// </summary>
        public ushort Length;
        /// <summary>
        /// First byte of the expansion, appended to the previous code's bytes when a new entry is
        /// built.
        /// </summary>
        public byte First;
    }

    // Block-decode entry: the first sixteen bytes of the expansion are held in
    // Lo and Hi (byte i at bit 8i), so most codes are written with two stores.
    // Longer codes also keep their last chunk in Tail; `Meta` holds the length
    // in its low 32 bits and the chunk predecessor code plus one in its high 32 bits.
    struct BlockEntry
    {
        public ulong Lo;
        public ulong Hi;
        public ulong Meta;
        /// <summary>
        /// Used only when the length exceeds sixteen; holds the last chunk, with chunks starting at
        /// multiples of eight bytes.
        /// </summary>
        public ulong Tail;
    }

    readonly LzwVariant _variant;
    /// <summary>
    /// 1 for TIFF and 0 for GIF; added to _next when deciding whether the code width grows.
    /// </summary>
    readonly int _early;
    /// <summary>
    /// Dictionary for Decode, indexed by code; slots below _clear hold the literals and are filled
    /// by Reset.
    /// </summary>
    readonly Entry[] _t = new Entry[Lzw.MaxCodes];
    /// <summary>
    /// Holds an expansion that cannot go straight into the output; the 16 extra bytes take the
    /// 8-byte stores that run past the expansion end.
    /// </summary>
    readonly byte[] _scratch = new byte[4096 + 16];
    int _minSize, _clear, _eoi, _first;
    long _maxOutput;
    double _maxRatio;

    /// <summary>
    /// Range of _scratch still owed to the caller; nonempty only after an expansion did not fit in
    /// the output.
    /// </summary>
    int _pendPos, _pendLen;

    /// <summary>
    /// Unread code bits: TIFF keeps the next bit at bit 63, GIF at bit 0.
    /// </summary>
    ulong _bitbuf;
    int _bitcount, _codeSize;
    /// <summary>
    /// _next is the code the next dictionary entry gets; _prev is the last code decoded, -1 right
    /// after a clear, when no entry is added.
    /// </summary>
    int _next, _prev;
    bool _done;
    /// <summary>
    /// _total counts bytes expanded and _inTotal bytes taken since Reset, over all calls; both feed
    /// the limit checks.
    /// </summary>
    long _total;
    long _inTotal;

    /// <summary>
    /// DecodeBlock's own table, separate from _t.
    /// </summary>
    BlockEntry[]? _blk;

    const int TiffClear = 256, TiffFirst = TiffClear + 2;
    const int TiffMinBits = 9;   // smallest code size the format uses

    public LzwDecoder(LzwVariant variant, int minCodeSize = 8,
                      long maxOutputBytes = long.MaxValue,
                      double maxExpansionRatio = 0)
    {
        _variant = variant;
        _early = variant == LzwVariant.Tiff ? 1 : 0;
        Reset(minCodeSize, maxOutputBytes, maxExpansionRatio);
    }

    /// <summary>
    /// Includes an expansion still pending in scratch; after DecodeBlock it is the count that call
    /// returned.
    /// </summary>
    public long TotalOut => _total;

    public void Reset(int minCodeSize = 8, long maxOutputBytes = long.MaxValue,
                      double maxExpansionRatio = 0)
    {
        // Negative limits throw; a ratio of zero turns the ratio check off, and an infinite or NaN
        // ratio is mapped to zero below.
        ArgumentOutOfRangeException.ThrowIfNegative(maxOutputBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(maxExpansionRatio);
        _minSize = Lzw.RootBits(_variant, minCodeSize);
        _clear = 1 << _minSize;
        _eoi = _clear + 1;
        _first = _clear + 2;
        _maxOutput = maxOutputBytes;
        _maxRatio = double.IsFinite(maxExpansionRatio) ? maxExpansionRatio : 0;
        // Each literal expands to its own value: length 1, no chunk link. Slots above the control
        // codes are left as they are and overwritten as _next reaches them.
        for (int i = 0; i < _clear; i++)
            _t[i] = new Entry { Tail = (uint)i, ChunkPrev = -1, First = (byte)i, Length = 1 };
        _pendPos = _pendLen = 0;
        _bitbuf = 0;
        _bitcount = 0;
        _done = false;
        _total = 0;
        _inTotal = 0;
        ResetTable();
    }

    void ResetTable()
    {
        // Codes start one bit wider than the root symbols, e.g. 9 bits for 8-bit roots, so the
        // clear and end codes fit.
        _codeSize = _minSize + 1;
        _next = _first;
        _prev = -1;
    }

    // Decodes as much as possible. NeedInput means input.Length bytes were used
    // but more code bits are needed. Garbage at the stream end yields Done.
    public InflateStatus Decode(ReadOnlySpan<byte> input, Span<byte> output,
                                out int consumed, out int written)
    {
        int ip = 0, op = 0;
        consumed = 0;
        written = 0;
        // TIFF packs codes most significant bit first, GIF least significant bit first.
        bool tiff = _variant == LzwVariant.Tiff;

        // Recomputed after each refill with this call's ip added to the input count from earlier
        // calls, so the allowance grows as input is taken.
        long limit = Limit(0);

        while (true)
        {
            // Deliver anything already decoded first.
            if (_pendPos < _pendLen)
            {
                int n = Math.Min(_pendLen - _pendPos, output.Length - op);
                _scratch.AsSpan(_pendPos, n).CopyTo(output[op..]);
                _pendPos += n;
                op += n;
                // Nothing more is read until the caller supplies more output space and the pending
                // bytes are delivered.
                if (_pendPos < _pendLen) { _inTotal += ip; consumed = ip; written = op; return InflateStatus.NeedOutput; }
            }
            if (_done) break;

            // Refill only when fewer bits are buffered than one code needs.
            if (_bitcount < _codeSize)
            {
                if (ip <= input.Length - 8)
                {
                    // One unaligned 8-byte load tops the buffer up to at least
                    // 56 bits; only the whole bytes taken in advance `ip`.
                    _bitbuf |= tiff
                        ? BinaryPrimitives.ReadUInt64BigEndian(input[ip..]) >> _bitcount
                        : BinaryPrimitives.ReadUInt64LittleEndian(input[ip..]) << _bitcount;
                    // With 5 bits buffered, 7 bytes are counted and _bitcount becomes 61; with 10,
                    // it is 6 bytes and 58. Loaded bits past _bitcount belong to the byte at ip
                    // and are ORed in again, unchanged, on the next load.
                    ip += (63 - _bitcount) >> 3; _bitcount |= 56;
                }
                // Near the end of the span, single bytes are taken until one code is available.
                while (_bitcount < _codeSize && ip < input.Length)
                {
                    ulong b = input[ip++];
                    // TIFF buffers the earliest bits at the top; GIF at the bottom.
                    _bitbuf |= tiff ? b << (56 - _bitcount) : b << _bitcount;
                    _bitcount += 8;
                }
                // All input is used and a code is still incomplete: the partial bits stay, ip
                // counts as input, and the caller must supply more.
                if (_bitcount < _codeSize)
                {
                    ClearGarbage();
                    _inTotal += ip;
                    consumed = ip; written = op;
                    return InflateStatus.NeedInput;
                }
                limit = Limit(ip);
            }

            int code;
            // TIFF takes the code from the top of the buffer, GIF from the bottom; a 9-bit GIF
            // code is the low 9 bits, and the buffer then shifts right by 9.
            if (tiff) { code = (int)(_bitbuf >> (64 - _codeSize)); _bitbuf <<= _codeSize; }
            else { code = (int)(_bitbuf & ((1UL << _codeSize) - 1)); _bitbuf >>= _codeSize; }
            _bitcount -= _codeSize;

            // A clear restarts the width and the entry numbering; the literal slots are untouched.
            if (code == _clear) { ResetTable(); continue; }
            // The next pass delivers anything pending and leaves the loop, so bytes after the end
            // code are not decoded.
            if (code == _eoi) { _done = true; continue; }

            // The first code after a clear adds no entry, so it must be a literal.
            if (_prev < 0)
            {
                if (code >= _clear) throw new ImageFormatException("LZW stream does not start with a literal after a clear code.");
            }
            else
            {
                // code == _next is the one forward reference allowed, naming the entry this step
                // creates; once 4096 entries exist, no entry is created and that reference fails.
                if (code > _next || (code == _next && _next >= Lzw.MaxCodes))
                    throw new ImageFormatException("LZW code refers to an entry that does not exist yet.");
                // At 4096 entries the table is frozen and codes are only looked up until a clear.
                if (_next < Lzw.MaxCodes)
                {
                    int idx = _next++;
                    ref Entry prev = ref _t[_prev];
                    int pl = prev.Length;   // can exceed 4096 once the table is full
                    // wKwK: a code that names the entry being created ends in the
                    // prefix's own first byte.
                    ulong first = code < idx ? _t[code].First : prev.First;
                    ref Entry e = ref _t[idx];
                    e.First = prev.First;
                    e.Length = (ushort)(pl + 1);
                    // A 7-byte prefix plus one byte fills its chunk with the new byte at shift 56;
                    // an 8-byte prefix starts a chunk linked to the prefix code itself.
                    if ((pl & 7) == 0)                      // the prefix's last chunk is full: start a new one
                    { e.ChunkPrev = (short)_prev; e.Tail = first; }
                    else                                    // still filling that chunk
                    { e.ChunkPrev = prev.ChunkPrev; e.Tail = prev.Tail | first << (8 * (((pl - 1) & 7) + 1)); }
                    // TIFF switches a code early (M=1), at the last usable slot.
                    if (_next + _early == (1 << _codeSize) && _codeSize < Lzw.MaxBits) _codeSize++;
                }
            }
            // Becomes the prefix of the next entry.
            _prev = code;

            // The limit is checked before the code's bytes are written anywhere.
            int len = _t[code].Length;
            _total += len;
            if (_total > limit) ThrowLimit();
            // Emit stores whole 8-byte chunks that can run up to 7 bytes past len, so a direct
            // write needs len + 8 bytes of room.
            if (output.Length - op >= len + 8)
            {
                Emit(code, len, output[op..]);
                op += len;
            }
            else if (output.Length - op >= len)
            {
                // Near the end: chunks still go down whole, then trim.
                Emit(code, len, _scratch);
                _scratch.AsSpan(0, len).CopyTo(output[op..]);
                op += len;
            }
            else
            {
                // Does not fit at all: it is kept in scratch and handed out at the loop top, on
                // this call or later ones.
                Emit(code, len, _scratch);
                _pendPos = 0;
                _pendLen = len;
            }
        }

        // Give back the whole bytes that were loaded into the bit buffer but
        // not used, so the caller sees where the stream ended.
        int consumedBits = Math.Min(_bitcount >> 3, ip);
        ip -= consumedBits;
        _bitbuf = 0;
        _bitcount = 0;
        _inTotal += ip;
        consumed = ip; written = op;
        return InflateStatus.Done;
    }

    // Decodes a whole TIFF-packed stream into output and returns the byte
    // count.
    public int DecodeBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (_variant != LzwVariant.Tiff)
            throw new InvalidOperationException("DecodeBlock reads TIFF-packed streams only.");

        // Kept between calls without resetting: only codes below decNext are read, and each slot
        // from 258 up is rewritten before decNext passes it.
        BlockEntry[] t = _blk ??= NewBlockTable();

        int n = input.Length;
        // Last position from which an 8-byte load stays inside the input; negative for inputs
        // under 8 bytes, so only the byte loop runs.
        int ipRead = n - 8, op = 0;
        int ip = 0;
        ulong bitbuf = 0;
        // Starts as if just after a clear, with 8-bit roots, 9-bit codes and first free entry 258;
        // Decode's state is not used.
        int bitcount = 0, codeSize = TiffMinBits, decNext = TiffFirst;
        // prevLen 0 means no previous code, at the start and after each clear; prevLo and prevHi
        // copy its first sixteen bytes so entries are built without rereading the table.
        int prev = 0, prevLen = 0;
        ulong prevLo = 0, prevHi = 0;
        bool end = false;

        long limit = Limit(0);
        // A store path needing op + len + 16 <= safe then needs no separate bounds or limit test.
        int safe = (int)Math.Min((long)output.Length, limit);
        while (op < output.Length)
        {
            int burst;
            if (ip <= ipRead)
            {
                bitbuf |= BinaryPrimitives.ReadUInt64BigEndian(input.Slice(ip, 8)) >> bitcount;
                ip += (63 - bitcount) >> 3; bitcount |= 56;
                // At least 56 bits are buffered: enough for four 12-bit codes.
                burst = 4;
            }
            else
            {
                // Fewer than 8 bytes left: single bytes feed one code per round, and running out
                // of bits ends the decode without an error.
                while (bitcount < codeSize && ip < n)
                { bitbuf |= (ulong)input[ip++] << (56 - bitcount); bitcount += 8; }
                if (bitcount < codeSize) break;
                burst = 1;
            }

            for (int b = 0; b < burst; b++)
            {
                int code = (int)(bitbuf >> (64 - codeSize));
                bitbuf <<= codeSize;
                bitcount -= codeSize;

                ulong lo, hi;
                int len;

                // Common case: a literal or an existing entry while the table
                // still has room.
                ulong tail = 0;
                // code - 258 wraps for codes below 258, so the first test is 258 <= code <
                // decNext, and literals pass by the second. Clear, end, the entry being built and
                // every code once the table is full take the slow branch.
                if (((uint)(code - TiffFirst) < (uint)(decNext - TiffFirst) | (uint)code < 256) && decNext < Lzw.MaxCodes)
                {
                    ref BlockEntry e = ref t[code & 0xFFF];
                    lo = e.Lo; hi = e.Hi; len = (int)e.Meta;

                    // The new entry is `prev`'s bytes plus this code's first
                    // byte; the masks pick the word the byte lands in, or none
                    // once the entry is longer than sixteen bytes.
                    ulong ch = lo & 0xFF;
                    // prevLen 3 gives shift 24 and a mask that keeps only the Lo byte; prevLen 10
                    // gives shift 16 and keeps only the Hi byte; prevLen 20 zeroes both, and
                    // MakeLongEntry puts the byte in Tail.
                    ulong shift = 8UL * (uint)(prevLen & 7);
                    ulong belowChunk = (ulong)(prevLen - 8) >> 63;
                    ulong belowSplice = ~belowChunk & ((ulong)(prevLen - 16) >> 63);
                    ref BlockEntry ne = ref t[decNext & 0xFFF];
                    ne.Lo = prevLo | ((ch << (int)shift) & (ulong)-(long)belowChunk);
                    ne.Hi = prevHi | ((ch << (int)shift) & (ulong)-(long)belowSplice);
                    if (prevLen < 16)
                        ne.Meta = (uint)(prevLen + 1);
                    else
                        MakeLongEntry(t, ref ne, prev, prevLen, ch);
                    // -prevLen >>> 31 is 1 for any positive prevLen and 0 for zero, so the entry
                    // written right after a clear stays unnumbered and is later overwritten.
                    decNext += -prevLen >>> 31;     // no entry right after a clear
                    // Early switch: codes become 10 bits once decNext reaches 511.
                    if (decNext + 1 == (1 << codeSize) && codeSize < Lzw.MaxBits) codeSize++;
                }
                else
                {
                    // Matches only 256 (clear) and 257 (end).
                    if ((uint)(code - TiffClear) <= 1)
                    {
                        if (code != TiffClear) { end = true; break; }
                        codeSize = TiffMinBits; decNext = TiffFirst; prevLen = 0;
                        continue;
                    }
                    // A non-literal code with no previous code, at the start or right after a
                    // clear.
                    if (prevLen == 0) ThrowNoLiteral();
                    if (code > decNext) ThrowBadCode();

                    lo = hi = 0; len = 0;
                    if (code < decNext)
                    {
                        ref BlockEntry e = ref t[code & 0xFFF];
                        lo = e.Lo; hi = e.Hi; len = (int)e.Meta;
                    }
                    // KwKwK: the new entry starts with the previous code's first byte, the low
                    // byte of prevLo.
                    ulong ch = code == decNext ? prevLo : lo;
                    // With the table full, an existing code is copied out and no entry is added.
                    if (decNext < Lzw.MaxCodes)
                    {
                        ulong wlo = prevLo, whi = prevHi;
                        if (prevLen < 8) wlo |= (ch & 0xFF) << (8 * prevLen);
                        else if (prevLen < 16) whi |= (ch & 0xFF) << (8 * (prevLen - 8));

                        ref BlockEntry ne = ref t[decNext & 0xFFF];
                        ne.Lo = wlo; ne.Hi = whi;
                        if (prevLen < 16)
                            ne.Meta = (uint)(prevLen + 1);
                        else
                            MakeLongEntry(t, ref ne, prev, prevLen, ch & 0xFF);

                        if (code == decNext)    // wKwK is the only code without a resident value
                        { lo = wlo; hi = whi; len = prevLen + 1; }
                        decNext++;
                        if (decNext + 1 == (1 << codeSize) && codeSize < Lzw.MaxBits) codeSize++;
                    }
                }

                prev = code; prevLo = lo; prevHi = hi; prevLen = len;

                if (op + len + 16 <= safe)      // room for the two full stores
                {
                    Span<byte> dst = output.Slice(op, 16);
                    BinaryPrimitives.WriteUInt64LittleEndian(dst, lo);
                    BinaryPrimitives.WriteUInt64LittleEndian(dst[8..], hi);
                    // Bytes past sixteen come from the chunk chain; its last store ends at most 7
                    // bytes past len, inside the 16-byte margin.
                    if (len > 16) EmitChain(t, code, output, op, len);
                    op += len;
                }
                else
                {
                    // Near the output end or the limit; safe is refreshed because EmitCareful may
                    // raise the limit.
                    op = EmitCareful(t, code, len, output, op, ip, ref limit);
                    safe = (int)Math.Min((long)output.Length, limit);
                    // A full output ends the decode: remaining input is not read, and a cut-off
                    // expansion stays truncated.
                    if (op >= output.Length) break;
                }
            }   // burst
            if (end) break;
        }

        // The returned count also becomes TotalOut.
        _total = op;
        return op;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void MakeLongEntry(BlockEntry[] t, ref BlockEntry n, int prev, int pLen, ulong ch)
    {
        // Called for prefixes of 16 or more bytes. pLen 16 starts a chunk holding only ch, linked
        // to prev; pLen 19 puts ch at byte 3 of prev's Tail and keeps prev's link.
        ref BlockEntry p = ref t[prev & 0xFFF];
        if ((pLen & 7) == 0)                        // the chain closed the chunk: this code is the head
        { n.Tail = ch; n.Meta = ((ulong)(uint)(prev + 1) << 32) | (uint)(pLen + 1); }
        else
        { n.Tail = p.Tail | (ch << (8 * (pLen & 7))); n.Meta = (p.Meta & 0xFFFF_FFFF_0000_0000UL) | (uint)(pLen + 1); }
    }

    // Cold: writes the bytes past the first sixteen, walking the chunk links
    // back from the last chunk.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void EmitChain(BlockEntry[] t, int code, Span<byte> output, int op, int len)
    {
        ref BlockEntry e = ref t[code & 0xFFF];
        // Start of the last chunk: len 20 gives ((19) & 7) + 1 = 4, so the tail store goes at op +
        // 16, covering bytes 16 to 19 plus four spare.
        int dst = op + len - (((len - 1) & 7) + 1);
        BinaryPrimitives.WriteUInt64LittleEndian(output.Slice(dst, 8), e.Tail);
        int c = (int)(e.Meta >> 32) - 1;
        while (true)
        {
            ref BlockEntry cn = ref t[c & 0xFFF];
            // The chain ends at a 16-byte entry, whose bytes the Lo/Hi stores have already
            // written.
            if ((int)cn.Meta == 16) break;
            dst -= 8;
            BinaryPrimitives.WriteUInt64LittleEndian(output.Slice(dst, 8), cn.Tail);
            c = (int)(cn.Meta >> 32) - 1;
        }
    }

    // Rechecks the limit against the current input position, then expands the
    // code through scratch so nothing is written past the output's end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    int EmitCareful(BlockEntry[] t, int code, int len, Span<byte> output, int op, int ip, ref long limit)
    {
        // The allowance grows with input, so the check is repeated with the current ip before
        // failing; TotalOut then reports the size that would have been reached.
        if (op + (long)len > limit)
        {
            limit = Limit(ip);
            if (op + (long)len > limit) { _total = op + (long)len; ThrowLimit(); }
        }

        ref BlockEntry e = ref t[code & 0xFFF];
        Span<byte> w = _scratch;
        BinaryPrimitives.WriteUInt64LittleEndian(w, e.Lo);
        BinaryPrimitives.WriteUInt64LittleEndian(w[8..], e.Hi);
        if (len > 16) EmitChain(t, code, w, 0, len);

        // Only the bytes that fit are copied; the rest of the expansion is dropped.
        int c = Math.Min(len, output.Length - op);
        w.Slice(0, c).CopyTo(output.Slice(op));
        return op + c;
    }

    static void ThrowNoLiteral()
        => throw new ImageFormatException("LZW stream does not start with a literal after a clear code.");
    static void ThrowBadCode()
        => throw new ImageFormatException("LZW code refers to an entry that does not exist yet.");

    // Built on first use, kept on the instance.
    static BlockEntry[] NewBlockTable()
    {
        var t = new BlockEntry[Lzw.MaxCodes];
        // Only the 256 literals are set: length 1, the byte in Lo, and a high word of 0 for no
        // chain link.
        for (int i = 0; i < TiffClear; i++) { t[i].Lo = (uint)i; t[i].Meta = 1; }
        return t;
    }

    void Emit(int code, int len, Span<byte> dst)
    {
        // Writes the last chunk first, then each earlier chunk eight bytes lower via ChunkPrev
        // until a literal's -1. For len 10 it stores bytes 8 to 15 at offset 8, of which two are
        // used, then bytes 0 to 7. Stores can reach 7 bytes past len.
        int op = len - (((len - 1) & 7) + 1);
        var t = _t;
        BinaryPrimitives.WriteUInt64LittleEndian(dst[op..], t[code].Tail);
        int c = t[code].ChunkPrev;
        while (c >= 0)
        {
            op -= 8;
            BinaryPrimitives.WriteUInt64LittleEndian(dst[op..], t[c].Tail);
            c = t[c].ChunkPrev;
        }
    }

    long Limit(int ip)
    {
        // Without a ratio, only the output cap applies. Otherwise the limit is the ratio times all
        // input taken plus the grace, capped at the output cap; comparing the double first keeps
        // the cast from overflowing.
        if (_maxRatio <= 0) return _maxOutput;
        double v = _maxRatio * (_inTotal + ip) + RatioGrace;
        return v >= _maxOutput ? _maxOutput : (long)v;
    }

    void ThrowLimit()
    {
        // Reports the output cap when it was passed, and the ratio otherwise.
        if (_total > _maxOutput)
            throw new ImageLimitException("Decompressed data exceeds the configured output limit.");
        throw new ImageLimitException("Decompressed data exceeds the configured expansion ratio.");
    }

    // Zeroes the buffer bits outside the valid ones so the next call can OR
    // fresh bytes in.
    void ClearGarbage()
    {
        // TIFF keeps its valid bits at the top, so the low 64 - _bitcount bits are cleared; GIF
        // keeps them at the bottom.
        if (_bitcount == 0) { _bitbuf = 0; return; }
        if (_variant == LzwVariant.Tiff) _bitbuf &= ~(ulong.MaxValue >> _bitcount);
        else _bitbuf &= (1UL << _bitcount) - 1;
    }
}
