/*
 * Decompresses a raw DEFLATE or zlib stream in steps, resuming on each Inflate call from the point
 * where the last one stopped. Run drives a state machine through the zlib header, block headers,
 * stored data and dynamic code tables, and hands Huffman blocks to DecodeBlock, which writes into
 * a rented window. Inflate copies window bytes to the caller, feeds them to Adler-32 for zlib, and
 * slides the last 32 KiB to the front when the window nears full. It checks the output and ratio
 * limits after each Run. Bit buffer, window positions and state live in fields between calls, so a
 * NeedInput or NeedOutput result is answered by calling again with more input or output space.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;

namespace OneImage.Compression;

/// <summary>
/// Table-driven inflater with a sliding window rather than one large buffer, so memory is
/// bounded by the window no matter how much it has produced. Each fast-loop iteration reads
/// eight fresh bytes, tops the bit buffer up to at least fifty-six bits, and decodes up to three
/// symbols with no intermediate refill while at least 48 bits remain — enough for a length code,
/// its extra bits, a distance code and its extra bits.
///
/// A match at distance at least 16 moves one register's worth of bytes per iteration. A
/// distance of one is a run fill, and any other shorter distance is first replicated to at
/// least 16 bytes by a scalar prefix, so each later vector step's source precedes its
/// destination by a whole register.
/// </summary>
internal sealed class Inflater : IDisposable
{
    /// <summary>
    /// History bytes kept behind the write position cover the largest distance, 32768. SoftLimit
    /// leaves room for one full 258-byte match before BufferSize.
    /// </summary>
    private const int History = 32 * 1024;
    private const int BufferSize = 96 * 1024;
    private const int SoftLimit = BufferSize - 258;

    /// <summary>Output allowed beyond the expansion ratio before the ratio is enforced.</summary>
    private const long RatioGrace = 64 * 1024;

    /// <summary>
    /// Progress inside a state (_idx, _storedRemaining) is kept in fields, so a state can return
    /// NeedInput partway and resume.
    /// </summary>
    private enum State
    {
        ZlibHeader,
        BlockHeader,
        StoredHeader,
        Stored,
        DynHeader,
        DynClen,
        DynLens,
        Huffman,
        BlockEnd,
        ZlibTrailer,
        Done,
        Failed
    }

    /// <summary>
    /// Continue asks Inflate to flush or slide the window and call Run again; NeedInput means the
    /// current state has used up the input span.
    /// </summary>
    private enum Step
    {
        Continue,
        NeedInput
    }

    private byte[] _win;
    private bool _zlib;
    private long _maxOutput;
    private double _maxRatio;

    private State _state;
    private bool _final;

    /// <summary>
    /// Holds _bitcount unread bits from bit 0 up; bits above _bitcount are kept zero, because
    /// Refill ORs bytes in at _bitcount and table lookups may peek past the valid count.
    /// </summary>
    private ulong _bitbuf;
    private int _bitcount;

    /// <summary>
    /// _wpos is the next window write and _flushed the amount of the window already copied out.
    /// _outBase is the output offset of window index zero, which grows on each slide.
    /// </summary>
    private int _wpos;
    private int _flushed;
    private long _outBase;
    /// <summary>
    /// Input bytes consumed across calls; this total feeds the expansion-ratio check.
    /// </summary>
    private long _inTotal;
    private int _storedRemaining;

    /// <summary>
    /// Dynamic-header counts kept across calls; _idx is the position inside the length list being
    /// read.
    /// </summary>
    private int _hlit, _hdist, _hclen;
    private int _idx;

    private readonly uint[] _dynLit = new uint[HuffmanTable.LitTableSize];
    private readonly uint[] _dynDist = new uint[HuffmanTable.DistTableSize];
    private readonly uint[] _clenTable = new uint[HuffmanTable.ClenTableSize];
    /// <summary>
    /// Literal/length and distance lengths sit back to back (at most 286 + 30), because a repeat
    /// code may run across the boundary between the two lists.
    /// </summary>
    private readonly byte[] _lens = new byte[320];
    private readonly byte[] _clens = new byte[19];

    /// <summary>
    /// Fixed tables until a dynamic block points these at the per-instance tables, which each
    /// dynamic block rebuilds.
    /// </summary>
    private uint[] _lit = HuffmanTable.FixedLit;
    private uint[] _dist = HuffmanTable.FixedDist;
    private uint _adler = 1;

    public Inflater(bool zlib, long maxOutputBytes = long.MaxValue, double maxExpansionRatio = 0)
    {
        // The slack past BufferSize covers the fast decoder overshooting SoftLimit by two literals
        // plus a 258-byte match, and vector copies writing up to 15 bytes past a match's end.
        _win = Pools<byte>.Pool.Rent(BufferSize + 272);
        Reset(zlib, maxOutputBytes, maxExpansionRatio);
    }

    /// <summary>Total bytes inflated since the last reset.</summary>
    public long TotalOut => _outBase + _wpos;

    public void Reset(bool zlib, long maxOutputBytes = long.MaxValue, double maxExpansionRatio = 0)
    {
        ObjectDisposedException.ThrowIf(_win is null, this);
        ArgumentOutOfRangeException.ThrowIfNegative(maxOutputBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(maxExpansionRatio);

        _zlib = zlib;
        _maxOutput = maxOutputBytes;
        // An infinite or NaN ratio is stored as 0, which CheckLimits treats as no ratio limit.
        _maxRatio = double.IsFinite(maxExpansionRatio) ? maxExpansionRatio : 0;
        // A zlib stream opens with its two-byte header; a raw stream starts at a block header.
        _state = zlib ? State.ZlibHeader : State.BlockHeader;
        _final = false;
        _bitbuf = 0;
        _bitcount = 0;
        _wpos = 0;
        _flushed = 0;
        _outBase = 0;
        _inTotal = 0;
        _adler = 1;
        _lit = HuffmanTable.FixedLit;
        _dist = HuffmanTable.FixedDist;
    }

    public void Dispose()
    {
        var win = _win;
        // Clearing _win before returning the buffer makes a second Dispose do nothing and makes
        // later calls throw ObjectDisposedException.
        _win = null!;
        if (win is not null)
        {
            Pools<byte>.Pool.Return(win);
        }
    }

    /// <summary>
    /// Decodes up to <paramref name="output"/>.Length bytes. On <see cref="InflateStatus.Done"/>
    /// <paramref name="consumed"/> is exact; any buffered input beyond the end is pushed back, so
    /// callers can chain another stream immediately.
    /// </summary>
    public InflateStatus Inflate(ReadOnlySpan<byte> input, Span<byte> output,
        out int consumed, out int written)
    {
        var win = _win ?? throw new ObjectDisposedException(nameof(Inflater));
        if (_state == State.Failed)
        {
            throw new ImageFormatException("The stream already failed.");
        }

        var ip = 0;
        var op = 0;
        consumed = 0;
        written = 0;

        try
        {
            var starved = false;

            while (true)
            {
                // Window bytes go out before any further decoding or sliding, so the slide below
                // never drops bytes the caller has not received.
                var pending = _wpos - _flushed;
                if (pending > 0)
                {
                    var chunk = Math.Min(pending, output.Length - op);
                    if (chunk > 0)
                    {
                        var source = win.AsSpan(_flushed, chunk);
                        source.CopyTo(output.Slice(op));
                        // Updating the checksum as bytes leave the window keeps it in output
                        // order, matching what the trailer covers.
                        if (_zlib)
                        {
                            _adler = Adler32.Update(_adler, source);
                        }
                        _flushed += chunk;
                        op += chunk;
                    }

                    // Output space ran out with bytes pending; nothing else has moved, so the next
                    // call resumes by flushing the rest.
                    if (_flushed < _wpos)
                    {
                        consumed = ip;
                        written = op;
                        return InflateStatus.NeedOutput;
                    }
                }

                if (_state == State.Done)
                {
                    consumed = ip;
                    written = op;
                    return InflateStatus.Done;
                }

                if (starved)
                {
                    // Input ran out on the previous pass and all buffered output has now been
                    // drained, so report that more input is needed.
                    consumed = ip;
                    written = op;
                    return InflateStatus.NeedInput;
                }

                // Keeps the last History bytes for back-references and moves them to the front;
                // _outBase grows by what was dropped, so TotalOut is unchanged. Example: _wpos
                // 98100 copies 65332 to 98099 down to 0, adds 65332 to _outBase and leaves _wpos
                // at 32768.
                if (_wpos > SoftLimit)
                {
                    _outBase += _wpos - History;
                    win.AsSpan(_wpos - History, History).CopyTo(win);
                    _wpos = History;
                    _flushed = History;
                }

                var before = ip;
                var step = Run(input, ref ip, win);
                // Counts only input that Run moved past; PushBack subtracts bytes it hands back.
                _inTotal += ip - before;
                // The check runs before the next flush and counts bytes still in the window, so
                // output past a limit throws before it reaches the caller.
                CheckLimits();

                starved = step == Step.NeedInput;
                if (_state == State.Done)
                {
                    // Anything already pulled into the bit buffer is a byte the caller may reuse.
                    PushBack(ref ip);
                }
            }
        }
        catch (ImageException)
        {
            // Any ImageException leaves the stream failed, so later calls throw instead of
            // resuming from the point of the error.
            _state = State.Failed;
            throw;
        }
    }

    /// <summary>
    /// Whether the current deflate stream has reached its end-of-block. For a zlib-wrapped
    /// stream the Adler-32 trailer still has to be consumed; for raw formats that follow
    /// (a zip entry's end signature, say) continue from the consumed count instead.
    /// </summary>
    public bool IsDone => _state == State.Done;

    /// <summary>
    /// Advances an input that is already fully available, discarding the produced output —
    /// only the unconsumed remainder matters.
    /// </summary>
    public InflateStatus Drain(ReadOnlySpan<byte> input, out int consumed)
    {
        // Scratch is overwritten on every pass; the loop ends on Done or NeedInput, and consumed
        // adds up every pass's input.
        Span<byte> scratch = stackalloc byte[512];
        var total = 0;
        InflateStatus status;
        do
        {
            status = Inflate(input[total..], scratch, out var c, out _);
            total += c;
        } while (status == InflateStatus.NeedOutput);

        consumed = total;
        return status;
    }

    /// <summary>
    /// Returns whole bytes still sitting in the bit buffer to the caller, keeping only a
    /// sub-byte remainder.
    /// </summary>
    private void PushBack(ref int ip)
    {
        // BlockEnd has already dropped the partial byte, so _bitcount is a multiple of eight here
        // and _bitcount >> 3 counts whole unread bytes. Capping by ip keeps this call's consumed
        // count from going below zero. Example: 24 buffered bits after reading 10 bytes leave
        // consumed at 7.
        var unread = Math.Min(_bitcount >> 3, ip);
        ip -= unread;
        _inTotal -= unread;
        _bitbuf = 0;
        _bitcount = 0;
    }

    private void CheckLimits()
    {
        var total = _outBase + _wpos;
        // Includes bytes decoded into the window but not yet flushed.
        if (total > _maxOutput)
        {
            throw new ImageLimitException("Decompressed data exceeds the configured output limit.");
        }
        // Example: maxRatio 100 after 1000 input bytes allows 100000 + 65536 = 165536 output
        // bytes; a ratio of 0 skips this test.
        if (_maxRatio > 0 && total > (long)(_maxRatio * _inTotal) + RatioGrace)
        {
            throw new ImageLimitException("Decompressed data exceeds the configured expansion ratio.");
        }
    }

    /// <summary>Advances the state machine until output is buffered or input runs out.</summary>
    private Step Run(ReadOnlySpan<byte> input, ref int ip, byte[] win)
    {
        while (true)
        {
            switch (_state)
            {
                case State.ZlibHeader:
                    Refill(input, ref ip);
                    // Both header bytes must be buffered before either is checked.
                    if (_bitcount < 16)
                    {
                        return Step.NeedInput;
                    }
                    var cmf = (int)(_bitbuf & 0xFF);
                    var flg = (int)((_bitbuf >> 8) & 0xFF);
                    Consume(16);
                    if ((cmf & 0x0F) != 8)
                    {
                        throw new ImageFormatException("Unsupported zlib compression method.");
                    }
                    if ((cmf >> 4) > 7)
                    {
                        throw new ImageFormatException("Invalid zlib window size.");
                    }
                    // CMF * 256 + FLG must divide by 31: 0x78 0x9C gives 30876 = 31 * 996.
                    if ((((cmf << 8) | flg) % 31) != 0)
                    {
                        throw new ImageFormatException("Bad zlib header check.");
                    }
                    // FLG bit 5 announces a preset dictionary.
                    if ((flg & 0x20) != 0)
                    {
                        throw new ImageFormatException("zlib preset dictionaries are not supported.");
                    }
                    _state = State.BlockHeader;
                    continue;

                case State.BlockHeader:
                    Refill(input, ref ip);
                    if (_bitcount < 3)
                    {
                        return Step.NeedInput;
                    }
                    // Bit 0 marks the final block and bits 1 and 2 give the type: 0 stored, 1
                    // fixed Huffman, 2 dynamic, 3 invalid.
                    _final = (_bitbuf & 1) != 0;
                    var type = (int)((_bitbuf >> 1) & 3);
                    Consume(3);
                    switch (type)
                    {
                        case 0:
                            // Stored data starts on a byte boundary; refills add whole bytes, so
                            // _bitcount & 7 is exactly the leftover partial byte.
                            Consume(_bitcount & 7);
                            _state = State.StoredHeader;
                            continue;
                        case 1:
                            _lit = HuffmanTable.FixedLit;
                            _dist = HuffmanTable.FixedDist;
                            _state = State.Huffman;
                            continue;
                        case 2:
                            _state = State.DynHeader;
                            continue;
                        default:
                            throw new ImageFormatException("Invalid DEFLATE block type.");
                    }

                case State.StoredHeader:
                    Refill(input, ref ip);
                    if (_bitcount < 32)
                    {
                        return Step.NeedInput;
                    }
                    // LEN then its one's complement NLEN, both little-endian: LEN 5 must come with
                    // NLEN 0xFFFA.
                    var length = (int)(_bitbuf & 0xFFFF);
                    var nlen = (int)((_bitbuf >> 16) & 0xFFFF);
                    Consume(32);
                    if ((length ^ 0xFFFF) != nlen)
                    {
                        throw new ImageFormatException("Stored block length check failed.");
                    }
                    _storedRemaining = length;
                    _state = State.Stored;
                    continue;

                case State.Stored:
                    var room = BufferSize - _wpos;
                    // Whole bytes already pulled into the bit buffer come first, so stored bytes
                    // keep input order before the span is read directly.
                    while (_storedRemaining > 0 && room > 0 && _bitcount >= 8)
                    {
                        win[_wpos++] = (byte)_bitbuf;
                        Consume(8);
                        _storedRemaining--;
                        room--;
                    }
                    if (_storedRemaining > 0 && room > 0)
                    {
                        // The rest comes straight from the input, bounded by what is left of the
                        // block, the window and the input.
                        var chunk = Math.Min(Math.Min(_storedRemaining, room), input.Length - ip);
                        var source = input.Slice(ip, chunk);
                        source.CopyTo(win.AsSpan(_wpos));
                        ip += chunk;
                        _wpos += chunk;
                        _storedRemaining -= chunk;
                        if (_storedRemaining > 0 && ip >= input.Length)
                        {
                            return Step.NeedInput;
                        }
                    }
                    if (_storedRemaining == 0)
                    {
                        _state = State.BlockEnd;
                        continue;
                    }
                    // The window is full; Inflate flushes and slides, then Run re-enters this
                    // state.
                    return Step.Continue;

                case State.DynHeader:
                    Refill(input, ref ip);
                    if (_bitcount < 14)
                    {
                        return Step.NeedInput;
                    }
                    // HLIT, HDIST and HCLEN are 5, 5 and 4 bits with offsets 257, 1 and 4; HLIT
                    // above 286 or HDIST above 30 is rejected.
                    _hlit = (int)(_bitbuf & 31) + 257;
                    _hdist = (int)((_bitbuf >> 5) & 31) + 1;
                    _hclen = (int)((_bitbuf >> 10) & 15) + 4;
                    Consume(14);
                    if (_hlit > 286 || _hdist > 30)
                    {
                        throw new ImageFormatException("Too many length or distance codes.");
                    }
                    // Only HCLEN of the 19 lengths are sent and the rest must read as zero, so the
                    // array is cleared first.
                    Array.Clear(_clens);
                    _idx = 0;
                    _state = State.DynClen;
                    continue;

                case State.DynClen:
                    while (_idx < _hclen)
                    {
                        Refill(input, ref ip);
                        if (_bitcount < 3)
                        {
                            return Step.NeedInput;
                        }
                        // Each 3-bit value goes to the symbol ClenOrder gives for this position;
                        // _idx survives a NeedInput return.
                        _clens[DeflateTables.ClenOrder[_idx++]] = (byte)(_bitbuf & 7);
                        Consume(3);
                    }
                    var clenError = HuffmanTable.Build(_clens, HuffmanTable.ClenSymbols, HuffmanTable.ClenRootBits,
                        _clenTable, allowIncomplete: false);
                    if (clenError is not null)
                    {
                        throw new ImageFormatException($"Invalid code length code: {clenError}.");
                    }
                    _idx = 0;
                    _state = State.DynLens;
                    continue;

                case State.DynLens:
                    var total = _hlit + _hdist;
                    while (_idx < total)
                    {
                        Refill(input, ref ip);
                        // Peeks seven bits, the longest code-length code. If the entry's length
                        // exceeds the bits present, nothing is consumed and this state resumes
                        // here.
                        var entry = _clenTable[(int)(_bitbuf & 127)];
                        var len = (int)entry & 255;
                        if (len > _bitcount)
                        {
                            return Step.NeedInput;
                        }
                        var symbol = (int)(entry >>> 16);
                        if (symbol < 16)
                        {
                            _lens[_idx++] = (byte)symbol;
                            Consume(len);
                        }
                        else
                        {
                            // repeat is the extra-bit count. Symbol 16 repeats the previous length
                            // 3 to 6 times (2 bits), 17 writes 3 to 10 zeros (3 bits) and 18
                            // writes 11 to 138 zeros (7 bits). Example: 18 with extra 127 gives
                            // 138 zeros.
                            var repeat = symbol == 16 ? 2 : symbol == 17 ? 3 : 7;
                            // Code and extra bits must both be present before either is consumed,
                            // so the step can restart cleanly.
                            if (len + repeat > _bitcount)
                            {
                                return Step.NeedInput;
                            }
                            var extra = (int)((_bitbuf >> len) & ((1u << repeat) - 1));
                            int count;
                            byte value;
                            if (symbol == 16)
                            {
                                if (_idx == 0)
                                {
                                    throw new ImageFormatException("Repeat code with no previous length.");
                                }
                                value = _lens[_idx - 1];
                                count = 3 + extra;
                            }
                            else
                            {
                                value = 0;
                                count = (symbol == 17 ? 3 : 11) + extra;
                            }
                            // A run may cross from the literal lengths into the distance lengths
                            // but not past their combined count.
                            if (_idx + count > total)
                            {
                                throw new ImageFormatException("Code length repeat overflows the table.");
                            }
                            Consume(len + repeat);
                            Array.Fill(_lens, value, _idx, count);
                            _idx += count;
                        }
                    }
                    // Without a code for symbol 256 the block could never end.
                    if (_lens[256] == 0)
                    {
                        throw new ImageFormatException("Missing end-of-block code.");
                    }
                    // allowIncomplete lets through a lone one-bit code, and for distances also a
                    // code with no lengths at all; the unused slots decode as errors.
                    var litError = HuffmanTable.Build(_lens.AsSpan(0, _hlit), HuffmanTable.LitSymbols,
                        HuffmanTable.LitRootBits, _dynLit, allowIncomplete: true);
                    if (litError is not null)
                    {
                        throw new ImageFormatException($"Invalid literal/length code: {litError}.");
                    }
                    var distError = HuffmanTable.Build(_lens.AsSpan(_hlit, _hdist), HuffmanTable.DistSymbols,
                        HuffmanTable.DistRootBits, _dynDist, allowIncomplete: true);
                    if (distError is not null)
                    {
                        throw new ImageFormatException($"Invalid distance code: {distError}.");
                    }
                    _lit = _dynLit;
                    _dist = _dynDist;
                    _state = State.Huffman;
                    continue;

                case State.Huffman:
                {
                    var status = DecodeBlock(input, ref ip, win);
                    if (status == 0)
                    {
                        _state = State.BlockEnd;
                        continue;
                    }
                    // Status 1 becomes NeedInput; status 2, a full window, becomes Continue so
                    // Inflate can flush and slide before this state is re-entered.
                    return status == 1 ? Step.NeedInput : Step.Continue;
                }

                case State.BlockEnd:
                    // A non-final block is followed at once by another header, with no byte
                    // alignment.
                    if (!_final)
                    {
                        _state = State.BlockHeader;
                        continue;
                    }
                    // After the final block the position moves to a byte boundary, where the zlib
                    // trailer or the caller's next data starts.
                    Consume(_bitcount & 7);
                    _state = _zlib ? State.ZlibTrailer : State.Done;
                    continue;

                case State.ZlibTrailer:
                    if (_flushed < _wpos)
                    {
                        // The checksum only covers output once it is flushed, so everything
                        // decoded must reach the caller before the trailer is compared.
                        return Step.Continue;
                    }
                    Refill(input, ref ip);
                    if (_bitcount < 32)
                    {
                        return Step.NeedInput;
                    }
                    // The trailer is big-endian while the buffer's low 32 bits hold the bytes
                    // little-endian, so they are swapped before comparing.
                    var expected = BinaryPrimitives.ReverseEndianness((uint)_bitbuf);
                    Consume(32);
                    if (expected != _adler)
                    {
                        throw new ImageFormatException("zlib Adler-32 checksum mismatch.");
                    }
                    _state = State.Done;
                    continue;

                case State.Done:
                    // Inflate reports Done after its flush; Run just yields.
                    return Step.Continue;

                default:
                    return Step.Continue;
            }
        }
    }

    /// <summary>
    /// Callers check _bitcount first; shifting out n bits keeps the buffer zero above the count.
    /// </summary>
    private void Consume(int n)
    {
        _bitbuf >>= n;
        _bitcount -= n;
    }

    private void Refill(ReadOnlySpan<byte> input, ref int ip)
    {
        // Below 56 bits a byte shifted in at _bitcount ends by bit 63, so nothing is lost; each
        // byte goes above the existing bits, matching DEFLATE's least-significant-bit-first
        // packing.
        while (_bitcount < 56 && ip < input.Length)
        {
            _bitbuf |= (ulong)input[ip++] << _bitcount;
            _bitcount += 8;
        }
    }

    /// <summary>
    /// Copies <paramref name="length"/> bytes from <paramref name="dist"/> behind the write
    /// position. Overlapping copies are honored: a distance of one is a run, and a shorter
    /// distance reads bytes written earlier in the same match.
    /// </summary>
    private static void CopyMatch(byte[] win, int wp, int dist, int length)
    {
        var src = wp - dist;
        if (dist >= 16)
        {
            // Any two bytes at least 16 apart cannot be written before they are read, so the
            // copy moves a whole vector per iteration.
            var remaining = length;
            var s = src;
            var d = wp;
            // A do-while, so even a 3-byte match moves a whole vector; up to 15 bytes past the
            // match end are written into window slack, and later output overwrites them.
            do
            {
                Vector128.Create<byte>(win.AsSpan(s, Vector128<byte>.Count))
                    .CopyTo(win.AsSpan(d, Vector128<byte>.Count));
                s += Vector128<byte>.Count;
                d += Vector128<byte>.Count;
                remaining -= Vector128<byte>.Count;
            } while (remaining > 0);
            return;
        }

        // A distance of one repeats a single byte.
        if (dist == 1)
        {
            win.AsSpan(wp, length).Fill(win[src]);
            return;
        }

        // A forward byte copy reproduces the repeating pattern of a short overlapping match.
        if (length <= 16)
        {
            for (var i = 0; i < length; i++)
            {
                win[wp + i] = win[src + i];
            }
            return;
        }

        // The overlap cycle is shorter than a vector. Replicating dist up to at least sixteen
        // bytes by hand makes every later step's source precede its destination by a full
        // register, where a direct vector update is exact.
        for (var i = 0; i < 16; i++)
        {
            win[wp + i] = win[src + i];
        }

        // overlap is the smallest multiple of dist that is at least 16; bytes repeat every dist,
        // so each byte equals the one overlap bytes earlier. Example: dist 3 gives overlap 18;
        // after the 16-byte prefix, dest is wp + 16 and from is wp - 2, both inside already
        // written bytes.
        var overlap = dist;
        while (overlap < 16)
        {
            overlap += dist;
        }

        var dest = wp + Vector128<byte>.Count;
        var from = dest - overlap;
        for (var remaining = length - Vector128<byte>.Count; remaining > 0; remaining -= Vector128<byte>.Count)
        {
            Vector128.Create<byte>(win.AsSpan(from, Vector128<byte>.Count))
                .CopyTo(win.AsSpan(dest, Vector128<byte>.Count));
            from += Vector128<byte>.Count;
            dest += Vector128<byte>.Count;
        }
    }

    /// <summary>
    /// Decodes symbols straight into the window while both the input and window have room for
    /// the fastest paths: 56 bits per refill keeps up to three consecutive symbols decodable
    /// from one refill. Returns <c>0</c> at end of block, <c>1</c> when input runs short, and
    /// <c>2</c> when the window needs draining.
    /// </summary>
    private int DecodeBlock(ReadOnlySpan<byte> input, ref int inPos, byte[] win)
    {
        // Works on local copies of the bit buffer and positions and writes them back on every
        // return; after an exception Inflate marks the stream failed.
        ulong buf = _bitbuf;
        var bits = _bitcount;
        var ip = inPos;
        var wp = _wpos;
        var lit = _lit;
        var dist = _dist;

        // Output may overshoot SoftLimit by up to three symbols; the rented buffer's slack
        // covers it.
        while (ip <= input.Length - 8 && wp <= SoftLimit)
        {
            // Loads eight bytes above the valid bits but counts only whole bytes that fit below
            // bit 64; the extra bits are the same input the next load ORs in again. Example: at 10
            // bits, 6 bytes are counted and bits becomes 10 | 56 = 58.
            buf |= BinaryPrimitives.ReadUInt64LittleEndian(input.Slice(ip)) << bits;
            ip += (63 - bits) >> 3;
            bits |= 56;

            // A match needs at most 15 + 5 + 15 + 13 = 48 bits, so while 48 remain no symbol can
            // run short, and individual lengths are not checked here.
            for (var i = 0; i < 3 && bits >= 48; i++)
            {
                // The low 10 bits index the root; a TypeSub entry sends as many following bits as
                // its width field gives into the subtable.
                uint entry = lit[(int)(buf & ((1UL << HuffmanTable.LitRootBits) - 1))];
                if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeSub)
                {
                    entry = lit[(int)(entry >>> 16) +
                                (int)((buf >> HuffmanTable.LitRootBits) &
                                      ((1u << (int)((entry >> 12) & 15)) - 1))];
                }
                var bitsUsed = (int)(entry & 0xFF);

                if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeLiteral)
                {
                    buf >>= bitsUsed;
                    bits -= bitsUsed;
                    win[wp++] = (byte)(entry >> 16);
                    continue;
                }

                if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeBase)
                {
                    var lengthExtra = (int)(entry >> 12) & 15;
                    var length = (int)(entry >> 16) + (int)((long)(buf >> bitsUsed) & ((1L << lengthExtra) - 1));

                    var afterLength = buf >> (bitsUsed + lengthExtra);
                    var bitsLeft = bits - bitsUsed - lengthExtra;
                    uint dentry = dist[(int)(afterLength & ((1UL << HuffmanTable.DistRootBits) - 1))];
                    if ((dentry & HuffmanTable.TypeMask) == HuffmanTable.TypeSub)
                    {
                        dentry = dist[(int)(dentry >>> 16) +
                                      (int)((afterLength >> HuffmanTable.DistRootBits) &
                                            ((1u << (int)((dentry >> 12) & 15)) - 1))];
                    }
                    if ((dentry & HuffmanTable.TypeMask) != HuffmanTable.TypeBase)
                    {
                        throw new ImageFormatException("Invalid distance code.");
                    }
                    var bitsDist = (int)(dentry & 0xFF);
                    var distExtra = (int)(dentry >> 12) & 15;
                    int distance = (int)(dentry >> 16) +
                                   (int)((long)(afterLength >> bitsDist) & ((1L << distExtra) - 1));
                    // After the first slide at least History bytes precede wp, so this rejects
                    // only references before the start of the output.
                    if (distance > wp)
                    {
                        throw new ImageFormatException("Distance reaches before the start of the data.");
                    }

                    buf = afterLength >> (bitsDist + distExtra);
                    bits = bitsLeft - bitsDist - distExtra;

                    CopyMatch(win, wp, distance, length);
                    wp += length;
                    // A match may have used up to 48 bits, so decoding returns to the refill.
                    break;
                }

                if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeEndOfBlock)
                {
                    buf >>= bitsUsed;
                    bits -= bitsUsed;

                    // Clears the loaded bits above bits so _bitbuf is again zero above _bitcount;
                    // a shift by 64 wraps in C#, hence the separate case.
                    _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                    _bitcount = bits;
                    inPos = ip;
                    _wpos = wp;
                    return 0;
                }

                // Invalid entries end here, including unreached slots of an incomplete code and
                // fixed symbols 286 and 287.
                throw new ImageFormatException("Invalid literal/length code.");
            }
        }

        // Near the end of the input or the window, each symbol checks that its code and extra bits
        // are all present. On a shortfall it stores the state without consuming anything and
        // returns 1, so the symbol restarts from the same bits.
        while (true)
        {
            // Checked before each symbol, so a match starts at or below SoftLimit and its 258
            // bytes end within BufferSize.
            if (wp > SoftLimit)
            {
                _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                _bitcount = bits;
                inPos = ip;
                _wpos = wp;
                return 2;
            }

            if (ip <= input.Length - 8)
            {
                buf |= BinaryPrimitives.ReadUInt64LittleEndian(input.Slice(ip)) << bits;
                ip += (63 - bits) >> 3;
                bits |= 56;
            }
            else
            {
                // Fewer than eight bytes left, so they are taken one at a time, as in Refill.
                while (bits < 56 && ip < input.Length)
                {
                    buf |= (ulong)input[ip++] << bits;
                    bits += 8;
                }
            }

            uint entry = lit[(int)(buf & ((1UL << HuffmanTable.LitRootBits) - 1))];
            if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeSub)
            {
                entry = lit[(int)(entry >>> 16) +
                            (int)((buf >> HuffmanTable.LitRootBits) &
                                  ((1u << (int)((entry >> 12) & 15)) - 1))];
            }
            var bitsUsed = (int)(entry & 0xFF);
            // The lookup may have peeked past the valid bits; the entry is used only once its full
            // length is present.
            if (bitsUsed > bits)
            {
                _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                _bitcount = bits;
                inPos = ip;
                _wpos = wp;
                return 1;
            }

            if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeLiteral)
            {
                buf >>= bitsUsed;
                bits -= bitsUsed;
                win[wp++] = (byte)(entry >> 16);
                continue;
            }

            if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeBase)
            {
                var lengthExtra = (int)(entry >> 12) & 15;
                if (bitsUsed + lengthExtra > bits)
                {
                    _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                    _bitcount = bits;
                    inPos = ip;
                    _wpos = wp;
                    return 1;
                }
                var length = (int)(entry >> 16) + (int)((long)(buf >> bitsUsed) & ((1L << lengthExtra) - 1));

                var afterLength = buf >> (bitsUsed + lengthExtra);
                var bitsLeft = bits - bitsUsed - lengthExtra;
                uint dentry = dist[(int)(afterLength & ((1UL << HuffmanTable.DistRootBits) - 1))];
                if ((dentry & HuffmanTable.TypeMask) == HuffmanTable.TypeSub)
                {
                    dentry = dist[(int)(dentry >>> 16) +
                                  (int)((afterLength >> HuffmanTable.DistRootBits) &
                                        ((1u << (int)((dentry >> 12) & 15)) - 1))];
                }
                var bitsDist = (int)(dentry & 0xFF);
                // Checked before the type test, so a short buffer asks for more input before a
                // distance entry is judged.
                if (bitsDist > bitsLeft)
                {
                    _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                    _bitcount = bits;
                    inPos = ip;
                    _wpos = wp;
                    return 1;
                }
                if ((dentry & HuffmanTable.TypeMask) != HuffmanTable.TypeBase)
                {
                    throw new ImageFormatException("Invalid distance code.");
                }
                var distExtra = (int)(dentry >> 12) & 15;
                if (bitsDist + distExtra > bitsLeft)
                {
                    _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                    _bitcount = bits;
                    inPos = ip;
                    _wpos = wp;
                    return 1;
                }
                int distance = (int)(dentry >> 16) +
                               (int)((long)(afterLength >> bitsDist) & ((1L << distExtra) - 1));
                if (distance > wp)
                {
                    throw new ImageFormatException("Distance reaches before the start of the data.");
                }

                buf = afterLength >> (bitsDist + distExtra);
                bits = bitsLeft - bitsDist - distExtra;

                CopyMatch(win, wp, distance, length);
                wp += length;
                continue;
            }

            if ((entry & HuffmanTable.TypeMask) == HuffmanTable.TypeEndOfBlock)
            {
                buf >>= bitsUsed;
                bits -= bitsUsed;

                _bitbuf = bits == 64 ? buf : buf & ((1UL << bits) - 1);
                _bitcount = bits;
                inPos = ip;
                _wpos = wp;
                return 0;
            }

            throw new ImageFormatException("Invalid literal/length code.");
        }
    }

}
