/*
 * Inflates a PNG frame's compressed data across consecutive IDAT chunks, or fdAT chunks, as one
 * continuous zlib stream. Fill walks the chunk headers, checks each finished chunk's stored CRC
 * and loads the next piece of chunk data into a rented input window. ReadExactly and Complete feed
 * that window to the Inflater. Reading stops at the first chunk of another type. The stream must
 * stay where the reader left it between calls, and Dispose releases the inflater and the window.
 */
using System.Buffers.Binary;
using OneImage.Compression;

namespace OneImage;

/// <summary>
/// Presents the zlib data of a png as if the chunks were one stream: it inflates the bytes of every
/// IDAT chunk in turn, or every fdAT chunk for a frame, verifying each chunk's CRC as it is
/// crossed.
/// </summary>
internal sealed class PngDataReader : IDisposable
{
    private readonly Stream _s;
    private readonly uint _type;        // The data chunk type this reader follows.
    private readonly bool _fdat;        // fdAT frames carry a 4-byte sequence number first.
    /// <summary>
    /// Captured once, so that each chunk length can be checked against the bytes left.
    /// </summary>
    private readonly long _streamLength;

    private Inflater? _inflater;        // Raw inflate over the whole concatenated stream.
    private byte[]? _in;                // A window of compressed bytes fed to the inflater.
    private int _inPos, _inLen;
    private long _remaining;            // Bytes left in the current chunk's data.
    private uint _crc;                  // Running CRC of the current chunk (with its type).
    private bool _chunkOpen;
    private bool _ended;
    /// <summary>
    /// Set when Fill finds no more data; from then on the inflater is given empty input.
    /// </summary>
    private bool _inputDone;
    public PngDataReader(Stream s, long dataOffset, bool fdat, long maxOutput, double maxRatio)
    {
        _s = s;
        _fdat = fdat;
        _type = fdat ? PngChunk.fdAT : PngChunk.IDAT;
        _streamLength = s.Length;
        // dataOffset must point at the length field of the first data chunk, because Fill starts
        // by reading an 8-byte length and type.
        s.Position = dataOffset;
        _in = Pools<byte>.Pool.Rent(32 * 1024);
        _inflater = new Compression.Inflater(zlib: true, maxOutputBytes: maxOutput, maxExpansionRatio: maxRatio);
    }

    /// <summary>Inflates exactly dst.Length bytes of filtered image data.</summary>
    public void ReadExactly(Span<byte> dst)
    {
        Inflater inf = _inflater ?? throw new ObjectDisposedException(nameof(PngDataReader));
        byte[] input = _in!;
        int done = 0;
        while (done < dst.Length)
        {
            // Refills only when the window is used up; once Fill fails, the window is emptied so
            // Inflate sees no input.
            if (_inPos == _inLen && !_inputDone && !Fill())
            {
                _inputDone = true;

                _inPos = _inLen = 0;
            }

            InflateStatus st = inf.Inflate(input.AsSpan(_inPos, _inLen - _inPos), dst.Slice(done),
                out int consumed, out int produced);
            _inPos += consumed;
            done += produced;
            if (done == dst.Length)
            {
                break;
            }

            // Running out before dst is full, through a finished stream or through starved input,
            // means the data is truncated.
            if (st == InflateStatus.Done || (st == InflateStatus.NeedInput && _inputDone))
            {

                throw new ImageFormatException("The image data ends before the last row.");
            }
        }
    }

    /// <summary>
    /// Finishes the deflate stream and reads the rest of the data, verifying every remaining CRC.
    /// A limit trip stops the drain but the CRCs are still walked to the end.
    /// </summary>
    public void Complete()
    {
        Inflater inf = _inflater ?? throw new ObjectDisposedException(nameof(PngDataReader));
        byte[] input = _in!;
        try
        {
            while (!inf.IsDone)
            {
                if (_inPos == _inLen && !_inputDone && !Fill())
                {
                    _inputDone = true;
                    _inPos = _inLen = 0;
                }

                // Drain is fed the same window as Inflate; the loop ends when the inflater is done
                // or asks for input that no longer exists.
                InflateStatus st = inf.Drain(input.AsSpan(_inPos, _inLen - _inPos), out int consumed);
                _inPos += consumed;
                if (st == InflateStatus.NeedInput && _inputDone)
                {
                    break;
                }
            }
        }
        catch (ImageLimitException)
        {

            // The caller asked for the file to be abandoned; still walk the stream so every
            // chunk CRC that does exist is checked.
        }

        // Reads to the end of whichever chunk is still open and checks its CRC, including after a
        // limit trip.
        VerifyCurrentChunk();
    }

    /// <summary>Streams the rest of the current chunk checking its CRC.</summary>
    public void VerifyCurrentChunk()
    {
        byte[]? scratch = _in;
        if (scratch == null)
        {
            return;
        }

        while (_chunkOpen && _remaining > 0)
        {
            int n = (int)Math.Min(_remaining, scratch.Length);
            ContainerIo.ReadFully(_s, scratch.AsSpan(0, n));
            _crc = Crc32.Update(_crc, scratch.AsSpan(0, n));
            _remaining -= n;
        }

        if (_chunkOpen)
        {

            // One array rent per reader, so the 4-byte CRC goes on the stack.
            Span<byte> c = stackalloc byte[4];
            ContainerIo.ReadFully(_s, c);
            if (ContainerIo.U32Be(c) != _crc)
            {

                throw new ImageFormatException("CRC mismatch in image data.");
            }

            _chunkOpen = false;
        }
    }

    public void Dispose()
    {
        _inflater?.Dispose();
        _inflater = null;
        ContainerIo.Return(ref _in);
    }

    /// <summary>Moves to the next data chunk and points the input window at its data.</summary>
    private bool Fill()
    {
        // One array rent per reader, so the stack buffer holds both the chunk header and the fdAT
        // sequence number.
        Span<byte> hdr = stackalloc byte[8];
        // Loops so that zero-length chunks are passed over: each one only has its CRC checked
        // before the next header is read.
        while (_remaining == 0)
        {
            if (_chunkOpen)
            {
                ContainerIo.ReadFully(_s, hdr[..4]);
                // The CRC covers the chunk type and data but not the length field, which is why
                // _crc is seeded from hdr[4..8] below.
                if (ContainerIo.U32Be(hdr) != _crc)
                {

                    throw new ImageFormatException("CRC mismatch in image data.");
                }

                _chunkOpen = false;
            }

            if (_ended)
            {
                return false;
            }

            // A short read or a different chunk type marks the data as ended.
            if (ContainerIo.ReadUpTo(_s, hdr) < 8 || ContainerIo.U32Be(hdr[4..]) != _type)
            {
                _ended = true;
                return false;
            }

            uint len = ContainerIo.U32Be(hdr);
            // Rejects a length larger than the bytes left in the stream before any of it is read.
            if (len > _streamLength - _s.Position)
            {

                throw new ImageFormatException("A chunk runs past the end of the file.");
            }

            _crc = Crc32.Compute(hdr[4..8]);
            _remaining = len;
            _chunkOpen = true;
            if (_fdat)
            {
                if (len < 4)
                {

                    throw new ImageFormatException("fdAT chunk is too short.");
                }

                // The fdAT sequence number goes into the CRC but is not passed to the inflater.
                ContainerIo.ReadFully(_s, hdr[..4]);
                _crc = Crc32.Update(_crc, hdr[..4]);
                _remaining -= 4;
            }
        }

        // Example: a 40000-byte chunk with a 32768-byte window loads 32768 bytes, then 7232, and
        // the next call checks the CRC and opens the next chunk.
        int n = (int)Math.Min(_remaining, _in!.Length);
        ContainerIo.ReadFully(_s, _in.AsSpan(0, n));
        _crc = Crc32.Update(_crc, _in.AsSpan(0, n));
        _remaining -= n;
        _inPos = 0;
        _inLen = n;
        return true;
    }
}
