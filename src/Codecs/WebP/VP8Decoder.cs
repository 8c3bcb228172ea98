/*
 * Decodes one lossy VP8 key frame into rows for an IRowSink. Decode creates a decoder, which first
 * parses the frame tag and then the segment, filter, partition, quantizer and probability headers
 * from the first partition. It then rents Y, U and V planes holding two macroblock rows each and,
 * if the sink wants alpha, decodes the alpha plane. DecodeFrame handles one macroblock row at a
 * time: ParseRow reads the row's modes and coefficients into a RowData, and ConsumeRow
 * reconstructs them through _work, saves the row's bottom pixels, runs the loop filter and
 * advances the upsampler. On the two-thread path ParseRow runs on its own task, and RowData
 * buffers and the per-frame filter arrays carry data from the parsing thread to the consuming
 * thread.
 */
#nullable enable

using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable IDE0059
namespace OneImage.Codecs.WebP;

/// <summary>
/// VP8 key frame decoder (RFC 6386). Each macroblock row is parsed,
/// reconstructed, loop filtered and handed to the upsampler; large frames
/// parse rows on a separate task, up to three rows ahead of the consumer.
/// </summary>
internal sealed class VP8Decoder
{
    /// <summary>
    /// Layout of _work: rows are Bps bytes wide, and the Y block starts at row 1, column 8 (offset
    /// 40). This leaves row 0 for the pixels above and columns 0 to 7 for the left border. U starts
    /// at row 18, column 8 (584) and V at row 18, column 24 (600), all within 27 rows.
    /// </summary>
    internal const int Bps = 32;
    internal const int YOff = 40;
    internal const int UOff = YOff + Bps * 17;
    internal const int VOff = UOff + 16;

    /// <summary>
    /// Sub-block prediction modes 0 to 9, as stored in RowData.BModes and in the _intraTop and
    /// _intraLeft contexts.
    /// </summary>
    internal const int BDc = 0;
    internal const int BTm = 1;
    internal const int BVe = 2;
    internal const int BHe = 3;
    internal const int BLd = 6;
    internal const int BRd = 4;
    internal const int BVr = 5;
    internal const int BVl = 7;
    internal const int BHd = 8;
    internal const int BHu = 9;

    /// <summary>
    /// A positive entry k sends the next bit, read with probability index k, to entry 2k or 2k+1. A
    /// zero or negative entry ends the walk, and its negation is the mode. For example, bits 1 then
    /// 0 read entry 1 (value 1), then entry 2 (value -1), giving BTm.
    /// </summary>
    private static readonly sbyte[] BModeTree =
    [
        0, 1, -1, 2, -2, 3, 4, 6, -3, 5, -4, -5, -6, 7, -7, 8, -8, -9
    ];

    /// <summary>
    /// Maps scan position to raster position in a 4x4 block, so scan position 2 lands at index 4,
    /// row 1 column 0.
    /// </summary>
    private static readonly byte[] Zigzag =
        [0, 1, 4, 8, 5, 2, 3, 6, 9, 12, 13, 10, 7, 11, 14, 15];

    /// <summary>
    /// Probability band for each scan position; the seventeenth entry is read when GetCoeffs looks
    /// one position past the last coefficient.
    /// </summary>
    private static readonly byte[] Bands =
        [0, 1, 2, 3, 6, 4, 5, 6, 6, 6, 6, 6, 6, 6, 6, 7, 0];
    internal static readonly sbyte[] BModeTreeShared = BModeTree;
    /// <summary>
    /// Extra-bit probabilities for the four large value categories, read most significant bit first
    /// in GetLargeValue; each table's length is its bit count.
    /// </summary>
    private static readonly byte[] Cat3 = [173, 148, 140];
    private static readonly byte[] Cat4 = [176, 155, 140, 135];
    private static readonly byte[] Cat5 = [180, 157, 141, 134, 130];
    private static readonly byte[] Cat6 = [254, 254, 243, 230, 196, 177, 153, 140, 133, 130, 129];

    /// <summary>
    /// Whole-block prediction modes for 16x16 luma and 8x8 chroma, stored in YModes and UvModes and
    /// passed to Predict.Block.
    /// </summary>
    internal const int DcPred = 0;
    internal const int TmPred = 1;
    internal const int VPred = 2;
    internal const int HPred = 3;

    /// <summary>
    /// Frames of at least this many pixels, for example 512 by 256, may take the two-thread path in
    /// DecodeFrame.
    /// </summary>
    private const int PipelineMinPixels = 131072;

    private readonly byte[] _data;
    private readonly int _dataLen;
    private readonly ImageLimits _limits;
    private readonly CancellationToken _token;

    private int _width, _height, _mbw, _mbh;

    // segment header
    private bool _useSegment, _updateMap, _absoluteDelta = true;
    /// <summary>
    /// Per-segment quantizer values, used as absolute indices or as deltas to the base index
    /// depending on _absoluteDelta; they stay 0 when the header sends no segment data.
    /// </summary>
    private readonly int[] _segQuant = new int[4];
    private readonly int[] _segFilter = new int[4];
    /// <summary>
    /// Probabilities of the segment id tree; any entry the header does not send is 255.
    /// </summary>
    private readonly byte[] _segProba = [255, 255, 255];

    // filter header
    private bool _simpleFilter, _useLfDelta;
    /// <summary>
    /// _filterType is 0 for no filtering, 1 for the simple filter and 2 for the normal one.
    /// </summary>
    private int _filterLevel, _sharpness, _filterType;
    private readonly int[] _refLfDelta = new int[4];
    private readonly int[] _modeLfDelta = new int[4];

    // quantizer
    private struct Quant
    {
        /// <summary>
        /// Dequantization factors for one segment: GetCoeffs multiplies the coefficient at scan
        /// position 0 by the DC factor and all others by the AC factor.
        /// </summary>
        public int Y1Dc, Y1Ac, Y2Dc, Y2Ac, UvDc, UvAc;
    }
    /// <summary>
    /// Indexed by the macroblock's segment id, 0 to 3.
    /// </summary>
    private readonly Quant[] _quant = new Quant[4];

    // partitions
    private int _numParts;
    /// <summary>
    /// Token partition readers; only the first _numParts (1, 2, 4 or 8) are initialized.
    /// </summary>
    private readonly VP8BoolReader[] _parts = new VP8BoolReader[8];

    // probabilities
    private readonly byte[] _coeffProbs = new byte[1056];
    private bool _useSkipProba;
    private int _skipProba;
    /// <summary>
    /// Reads the first partition: all headers, then each row's segment, skip and mode data.
    /// </summary>
    private VP8BoolReader _br;

    // pixel buffers
    private byte[] _y = [], _u = [], _v = [];
    /// <summary>
    /// The planes hold two macroblock rows. The previous row is in the upper half and the row being
    /// reconstructed is in the lower half, except row 0, which uses the upper half.
    /// </summary>
    private int _yStride, _uvStride;

    // macroblock planes
    private byte[] _segments = [], _skips = [];
    /// <summary>
    /// Per-frame arrays indexed by mby * _mbw + mbx. The parser writes them and the loop filter
    /// reads them, so parsing later rows never overwrites entries of a row not yet filtered.
    /// </summary>
    private byte[] _fInner = [], _fSegment = [], _fI4 = [];

    // intra prediction context
    private byte[] _intraTop = [];
    /// <summary>
    /// Modes of the right column of sub-blocks of the macroblock to the left, one per sub-block
    /// row; _intraTop keeps four modes per macroblock column for the bottom sub-block row above.
    /// </summary>
    private readonly byte[] _intraLeft = new byte[4];

    // residual context
    private byte[] _nzTop = [];
    /// <summary>
    /// Nonzero flags along the left edge: 0 to 3 for the Y sub-block rows, 4 and 5 for U, 6 and 7
    /// for V. _nzTop keeps the same eight slots per macroblock column.
    /// </summary>
    private readonly byte[] _nzLeft = new byte[8];
    private byte[] _nzDcTop = [];
    private int _nzDcLeft;

    /// <summary>
    /// Bottom pixel row of the previous macroblock row, copied in ConsumeRow before that row's
    /// FilterRow call and used by VP8Borders.
    /// </summary>
    private byte[] _topY = [], _topU = [], _topV = [];
    /// <summary>
    /// Scratch for one macroblock and its borders, laid out as YOff, UOff and VOff describe.
    /// </summary>
    private readonly byte[] _work = new byte[Bps * 27];
    private Upsampler? _upsampler;
    private byte[]? _alphaPlane;
    private VP8Decoder(byte[] data, int len, ImageLimits limits, CancellationToken token)
    {
        _data = data; _dataLen = len; _limits = limits; _token = token;
    }

    /// <summary>Decodes the frame into the sink.</summary>
    public static void Decode(byte[] data, int length,
        byte[]? alpha, int alphaLength, IRowSink sink, ImageLimits limits, CancellationToken token)
    {
        var dec = new VP8Decoder(data, length, limits, token);
        dec.Run(alpha, alphaLength, sink);
    }

    /// <summary>
    /// Clip keeps quantizer indices inside 0..max before the table lookups; Clip255 clamps pixel
    /// sums to a byte.
    /// </summary>
    private static int Clip(int v, int max) => v < 0 ? 0 : v > max ? max : v;
    private static byte Clip255(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);

    private void Run(byte[]? alpha, int alphaLength, IRowSink sink)
    {
        // The headers come first because the sink check and every buffer size depend on the parsed
        // frame size.
        ParseHeaders();
        if (sink.Width != _width || sink.Height != _height)
        {
            throw new ImageOperationException("The sink size does not match the frame.");
        }

        _limits.CheckFrame(_width, _height);
        bool wantAlpha = sink.Format.HasAlpha;
        byte[]? alphaPlane = null;

        // Strides are padded to whole macroblocks. With width 100, _mbw is 7 and the Y stride is
        // 112, so Y takes 32 rows of 112 bytes and each chroma plane 16 rows of 56.
        _yStride = _mbw * 16;
        _uvStride = _mbw * 8;
        byte[] y = Pools<byte>.Pool.Rent(Bps * _yStride);
        byte[] u = Pools<byte>.Pool.Rent(16 * _uvStride);
        byte[] v = Pools<byte>.Pool.Rent(16 * _uvStride);
        try
        {
            _y = y; _u = u; _v = v;
            // Alpha is decoded only when the sink format has an alpha channel and alpha bytes are
            // present; otherwise _alphaPlane stays null.
            if (wantAlpha && alpha != null && alphaLength > 0)
            {
                alphaPlane = AlphaDecoder.Decode(alpha, alphaLength, _width, _height, _limits, _token);
            }

            // The using declaration disposes the upsampler at the end of the try block, before the
            // finally returns the planes to the pool.
            using var upsampler = new Upsampler(sink, _width, _height, _token);
            _upsampler = upsampler;
            _alphaPlane = alphaPlane;
            DecodeFrame();
        }
        finally
        {
            Pools<byte>.Pool.Return(y, false);
            Pools<byte>.Pool.Return(u, false);
            Pools<byte>.Pool.Return(v, false);
            if (alphaPlane != null)
            {
                Pools<byte>.Pool.Return(alphaPlane, false);
            }
        }
    }

    // Frame and segment headers.

    private void ParseHeaders()
    {
        if (_dataLen < 10)
        {
            throw new ImageFormatException("The VP8 chunk is too short.");
        }

        // The 3-byte little-endian tag holds, from bit 0 up: a key frame flag that is 0 on key
        // frames, a 3-bit version, a show flag and a 19-bit first partition size. For example,
        // bytes 0x90 0x0C 0x00 give a shown key frame, version 0, size 100.
        int bits = _data[0] | (_data[1] << 8) | (_data[2] << 16);
        bool keyFrame = (bits & 1) == 0;
        int version = (bits >> 1) & 0x7;
        bool showFrame = ((bits >> 4) & 1) != 0;
        int firstPartitionSize = bits >> 5;
        if (version > 3)
        {
            throw new ImageFormatException("Unknown VP8 profile.");
        }

        if (!showFrame)
        {
            throw new ImageFormatException("The VP8 frame is not displayable.");
        }

        if (!keyFrame)
        {
            throw new ImageFormatException("A VP8 key frame is required.");
        }

        if (_data[3] != 0x9D || _data[4] != 0x01 || _data[5] != 0x2A)
        {
            throw new ImageFormatException("Invalid VP8 start code.");
        }

        // Only the low 14 bits hold the dimension; the top two bits of each field are masked off
        // and ignored.
        _width = (_data[6] | (_data[7] << 8)) & 0x3FFF;
        _height = (_data[8] | (_data[9] << 8)) & 0x3FFF;
        if (_width == 0 || _height == 0)
        {
            throw new ImageFormatException("Invalid VP8 frame size.");
        }

        _limits.CheckFrame(_width, _height);
        // Rounded up to whole 16x16 macroblocks: width 100 gives 7 columns.
        _mbw = (_width + 15) >> 4;
        _mbh = (_height + 15) >> 4;

        int firstPartStart = 10;
        // The first partition follows the 10-byte header and must fit within the data.
        if (firstPartitionSize > _dataLen - firstPartStart)
        {
            throw new ImageFormatException("Invalid VP8 partition length.");
        }

        // _br covers exactly the first partition.
        _br.Init(_data, firstPartStart, firstPartStart + firstPartitionSize);
        _br.GetBit(128); // color space
        _br.GetBit(128); // clamping type

        // These calls must stay in this order, because each reads the next fields from the same
        // bit reader.
        ParseSegmentHeader();
        ParseFilterHeader();
        ParsePartitions(firstPartStart + firstPartitionSize);
        ParseQuant();
        _br.GetBit(128); // refresh entropy probabilities flag
        ParseProba();
        if (_br.Eof)
        {
            throw new ImageFormatException("The VP8 frame header is truncated.");
        }
    }

    /// <summary>
    /// Reads the segment enable flag, the map update flag, optional per-segment quantizer and
    /// filter values, and the tree probabilities.
    /// </summary>
    private void ParseSegmentHeader()
    {
        _useSegment = _br.GetBit(128) != 0;
        if (!_useSegment)
        {
            _updateMap = false;
            return;
        }

        // Without a map update, ParseIntraModeRow gives every macroblock segment 0, even when
        // segments are enabled.
        _updateMap = _br.GetBit(128) != 0;
        if (_br.GetBit(128) != 0)
        {
            _absoluteDelta = _br.GetBit(128) != 0;
            for (int i = 0; i < 4; i++)
            {
                // Each segment gets a 7-bit signed quantizer value here and a 6-bit signed filter
                // value below; a cleared flag stores 0.
                _segQuant[i] = _br.GetBit(128) != 0 ? _br.GetSignedValue(7) : 0;
            }

            for (int i = 0; i < 4; i++)
            {
                _segFilter[i] = _br.GetBit(128) != 0 ? _br.GetSignedValue(6) : 0;
            }
        }

        if (_updateMap)
        {
            for (int i = 0; i < 3; i++)
            {
                _segProba[i] = _br.GetBit(128) != 0 ? (byte)_br.GetValue(8) : (byte)255;
            }
        }
    }

    /// <summary>
    /// Reads the filter kind, the level (0 to 63), the sharpness (0 to 7) and optional
    /// per-reference and per-mode level deltas.
    /// </summary>
    private void ParseFilterHeader()
    {
        _simpleFilter = _br.GetBit(128) != 0;
        _filterLevel = _br.GetValue(6);
        _sharpness = _br.GetValue(3);
        _useLfDelta = _br.GetBit(128) != 0;
        // A delta is replaced only when its own update bit is set; otherwise it keeps its earlier
        // value, zero at the start.
        if (_useLfDelta && _br.GetBit(128) != 0)
        {
            for (int i = 0; i < 4; i++)
            {
                if (_br.GetBit(128) != 0)
                {
                    _refLfDelta[i] = _br.GetSignedValue(6);
                }
            }

            for (int i = 0; i < 4; i++)
            {
                if (_br.GetBit(128) != 0)
                {
                    _modeLfDelta[i] = _br.GetSignedValue(6);
                }
            }
        }

        _filterType = _filterLevel == 0 ? 0 : (_simpleFilter ? 1 : 2);
    }

    /// <summary>
    /// Splits the bytes after the first partition into 1, 2, 4 or 8 token partitions. A table of
    /// 3-byte sizes covers all but the last.
    /// </summary>
    private void ParsePartitions(int start)
    {
        _numParts = 1 << _br.GetValue(2);
        int lastPart = _numParts - 1;
        int remaining = _dataLen - start;
        if (remaining < 3 * lastPart)
        {
            throw new ImageFormatException("Truncated VP8 partition table.");
        }

        int partStart = start + lastPart * 3;
        remaining -= lastPart * 3;
        for (int i = 0; i < lastPart; i++)
        {
            // Sizes are 3 bytes little endian. A size larger than what is left is cut to fit, so
            // no reader ends past _dataLen.
            int size = _data[start + i * 3] | (_data[start + i * 3 + 1] << 8) | (_data[start + i * 3 + 2] << 16);
            if (size > remaining)
            {
                size = remaining;
            }

            _parts[i].Init(_data, partStart, partStart + size);
            partStart += size;
            remaining -= size;
        }

        // The last partition has no size entry and takes the rest. For example, with 4 partitions,
        // 1000 bytes after the first partition and sizes 100, 200 and 300, it gets 1000 - 9 - 600
        // = 391 bytes.
        _parts[lastPart].Init(_data, partStart, partStart + remaining);
        if (partStart >= _dataLen)
        {
            throw new ImageFormatException("The VP8 token partitions are missing.");
        }
    }

    /// <summary>
    /// Builds four sets of dequantization factors from a 7-bit base index and five optional 4-bit
    /// signed deltas.
    /// </summary>
    private void ParseQuant()
    {
        int baseQ = _br.GetValue(7);
        int dqY1Dc = _br.GetBit(128) != 0 ? _br.GetSignedValue(4) : 0;
        int dqY2Dc = _br.GetBit(128) != 0 ? _br.GetSignedValue(4) : 0;
        int dqY2Ac = _br.GetBit(128) != 0 ? _br.GetSignedValue(4) : 0;
        int dqUvDc = _br.GetBit(128) != 0 ? _br.GetSignedValue(4) : 0;
        int dqUvAc = _br.GetBit(128) != 0 ? _br.GetSignedValue(4) : 0;
        for (int i = 0; i < 4; i++)
        {
            int q;
            // With segments, q is either the segment's value itself or that value added to the
            // base index.
            if (_useSegment)
            {
                q = _segQuant[i];
                if (!_absoluteDelta)
                {
                    q += baseQ;
                }
            }
            else if (i > 0)
            {
                // Without segments, slots 1 to 3 copy slot 0, which the first pass has already
                // filled.
                _quant[i] = _quant[0];
                continue;
            }
            else
            {
                q = baseQ;
            }

            ref Quant m = ref _quant[i];
            m.Y1Dc = VP8Tables.DcQLookup[Clip(q + dqY1Dc, 127)];
            m.Y1Ac = VP8Tables.AcQLookup[Clip(q, 127)];
            m.Y2Dc = VP8Tables.DcQLookup[Clip(q + dqY2Dc, 127)] * 2;
            // The Y2 AC factor is scaled by 101581/65536, about 1.55, with a floor of 8. A table
            // value of 4 gives 406324 >> 16 = 6, which is raised to 8.
            m.Y2Ac = (VP8Tables.AcQLookup[Clip(q + dqY2Ac, 127)] * 101581) >> 16;
            if (m.Y2Ac < 8)
            {
                m.Y2Ac = 8;
            }

            // The UV DC index is clamped at 117, not 127.
            m.UvDc = VP8Tables.DcQLookup[Clip(q + dqUvDc, 117)];
            m.UvAc = VP8Tables.AcQLookup[Clip(q + dqUvAc, 127)];
        }
    }

    /// <summary>
    /// Each of the 1056 coefficient probabilities is either read as 8 bits, when its own update bit
    /// is set, or taken from the default table. The skip probability then follows.
    /// </summary>
    private void ParseProba()
    {
        ReadOnlySpan<byte> updateProbs = VP8Tables.CoeffUpdateProbs;
        ReadOnlySpan<byte> defaultProbs = VP8Tables.DefaultCoeffProbs;
        for (int i = 0; i < _coeffProbs.Length; i++)
        {
            _coeffProbs[i] = _br.GetBit(updateProbs[i]) != 0 ? (byte)_br.GetValue(8) : defaultProbs[i];
        }

        _useSkipProba = _br.GetBit(128) != 0;
        if (_useSkipProba)
        {
            _skipProba = _br.GetValue(8);
        }
    }

    // Frame reconstruction, row pipelined behind the upsampler.

    private void DecodeFrame()
    {
        // Contexts and saved top rows are sized per macroblock column and last for the whole
        // frame.
        int mbw = _mbw;
        _intraTop = new byte[mbw * 4];
        _nzTop = new byte[mbw * 8];
        _nzDcTop = new byte[mbw];
        _segments = new byte[mbw];
        _skips = new byte[mbw];
        _fInner = new byte[mbw * _mbh];
        _fSegment = new byte[mbw * _mbh];
        _fI4 = new byte[mbw * _mbh];
        _topY = new byte[mbw * 16];
        _topU = new byte[mbw * 8];
        _topV = new byte[mbw * 8];

        // No LoopFilter is built when the filter level is 0.
        var filter = _filterType > 0 ? new LoopFilter(this) : null;
        // Two threads are used only for frames of at least PipelineMinPixels, with at least four
        // macroblock rows, on a machine with more than one processor. Otherwise rows are parsed
        // and consumed in turn with a single buffer.
        bool pipeline = (long)_width * _height >= PipelineMinPixels && _mbh >= 4
            && Environment.ProcessorCount > 1;
        int bufCount = pipeline ? 3 : 1;
        var rows = new RowData[bufCount];
        for (int i = 0; i < bufCount; i++)
        {
            rows[i] = new RowData(mbw);
        }

        if (!pipeline)
        {
            for (int mby = 0; mby < _mbh; mby++)
            {
                ParseRow(mby, rows[0]);
                ConsumeRow(mby, rows[0], filter);
            }

            return;
        }

        // At most bufCount rows are parsed ahead of the consumer.
        using var free = new SemaphoreSlim(bufCount, bufCount);
        // Released once per parsed row, and once more when parsing fails.
        using var filled = new SemaphoreSlim(0);
        // Linked to the caller's token, so either that token or the consumer's finally can stop
        // the parser.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_token);
        Exception? parseError = null;
        var parse = Task.Factory.StartNew(() =>
        {
            try
            {
                for (int mby = 0; mby < _mbh; mby++)
                {
                    // The parser waits for a free buffer before writing rows[mby % 3]. So row 3
                    // reuses buffer 0 only after the consumer has released row 0.
                    free.Wait(stop.Token);
                    ParseRow(mby, rows[mby % bufCount]);
                    filled.Release();
                }
            }
            catch (Exception ex)
            {
                // Every exception, cancellation included, is caught here, so parse.Wait in the
                // finally does not throw from it. The extra release wakes a consumer blocked on
                // filled.
                parseError = ex;
                filled.Release();
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning,
        TaskScheduler.Default);

        try
        {
            for (int mby = 0; mby < _mbh; mby++)
            {
                filled.Wait(_token);
                // The error is checked after every wait, so the consumer can throw before
                // consuming rows that were parsed before the failure.
                Exception? error = Volatile.Read(ref parseError);
                if (error != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                }

                ConsumeRow(mby, rows[mby % bufCount], filter);
                free.Release();
            }
        }
        finally
        {
            // Cancelling stop frees a parser blocked in free.Wait when the consumer fails or is
            // cancelled. Waiting for the task keeps it from running after DecodeFrame returns and
            // Run returns the pooled buffers.
            stop.Cancel();
            parse.Wait();
        }
    }

    /// <summary>
    /// Fills one RowData: modes for every macroblock come from _br, then coefficients from one
    /// token partition. Either stream running out throws.
    /// </summary>
    private void ParseRow(int mby, RowData rd)
    {
        _token.ThrowIfCancellationRequested();
        // Modes and tokens are separate streams, so reading the whole row's modes first keeps each
        // stream in order.
        ParseIntraModeRow(rd);
        if (_br.Eof)
        {
            throw new ImageFormatException("The VP8 frame is truncated.");
        }

        // Subtraction binds tighter than &, so rows cycle through the partitions: with 4
        // partitions, row 6 reads partition 6 & 3 = 2.
        ref VP8BoolReader tokens = ref _parts[mby & _numParts - 1];
        Array.Clear(_nzLeft); // nonzero context is reset every row
        _nzDcLeft = 0;
        for (int mbx = 0; mbx < _mbw; mbx++)
        {
            DecodeMacroblock(ref tokens, mbx, mby, rd);
            if (tokens.Eof)
            {
                throw new ImageFormatException("The VP8 frame is truncated.");
            }
        }
    }

    /// <summary>
    /// Reconstructs every macroblock of the row into the planes, then filters and hands rows to the
    /// upsampler. The order matters, because the saved top rows must be copied before filtering
    /// changes them.
    /// </summary>
    private void ConsumeRow(int mby, RowData rd, LoopFilter? filter)
    {
        int mbw = _mbw;
        for (int mbx = 0; mbx < mbw; mbx++)
        {
            Reconstruct(mbx, mby, rd);
        }

        // topRow selects the plane half written by Reconstruct: the upper one for row 0, the lower
        // one afterwards.
        int topRow = mby == 0 ? 0 : 1;
        _y.AsSpan((topRow * 16 + 15) * _yStride, mbw * 16).CopyTo(_topY);
        _u.AsSpan((topRow * 8 + 7) * _uvStride, mbw * 8).CopyTo(_topU);
        _v.AsSpan((topRow * 8 + 7) * _uvStride, mbw * 8).CopyTo(_topV);

        filter?.FilterRow(mby, topRow);

        bool lastRow = mby == _mbh - 1;
        // For row 0 both start values are 0. Later rows pass 16*(mby-1) and 8*(mby-1), the first
        // image rows of the macroblock row in the upper half.
        _upsampler!.Advance(_y, _u, _v, _yStride, _uvStride,
            16 * (mby - topRow), 8 * (mby - topRow), 8 * mby + 5, _alphaPlane, lastRow);

        // this row's bottom edge filters the next row's pixels
        if (mby > 0 && !lastRow)
        {
            // Moving the lower half up makes it the previous row for the next call. Row 0 needs no
            // move, because it was written in the upper half.
            Buffer.BlockCopy(_y, 16 * _yStride, _y, 0, 16 * _yStride);
            Buffer.BlockCopy(_u, 8 * _uvStride, _u, 0, 8 * _uvStride);
            Buffer.BlockCopy(_v, 8 * _uvStride, _v, 0, 8 * _uvStride);
        }
    }

    /// <summary>
    /// Reads segment id, skip flag, luma mode (a 16x16 mode or sixteen sub-block modes) and chroma
    /// mode for each macroblock in the row, with fixed tree probabilities.
    /// </summary>
    private void ParseIntraModeRow(RowData rd)
    {
        Array.Clear(_intraLeft);
        for (int mbx = 0; mbx < _mbw; mbx++)
        {
            int segment = 0;
            if (_updateMap)
            {
                // Segment tree: a first bit of 0 picks 0 or 1 from the second bit, and a 1 picks 2
                // or 3 from the third.
                segment = _br.GetBit(_segProba[0]) == 0
                    ? _br.GetBit(_segProba[1])
                    : _br.GetBit(_segProba[2]) + 2;
            }

            _segments[mbx] = (byte)segment;
            // Without a skip probability no macroblock is marked as skipped.
            _skips[mbx] = (byte)(_useSkipProba ? _br.GetBit(_skipProba) : 0);
            // A 0 bit with probability 145 selects sub-block prediction.
            bool i4 = _br.GetBit(145) == 0;
            rd.IsI4[mbx] = (byte)(i4 ? 1 : 0);
            if (!i4)
            {
                // Bits: 0 then 0 gives DC, 0 then 1 gives V, 1 then 0 gives H, and 1 then 1 gives
                // TM.
                int m = _br.GetBit(156) != 0
                    ? (_br.GetBit(128) != 0 ? TmPred : HPred)
                    : (_br.GetBit(163) != 0 ? VPred : DcPred);
                rd.YModes[mbx] = (byte)m;
                byte bm = (byte)(m switch
                {
                    DcPred => BDc,
                    TmPred => BTm,
                    VPred => BVe,
                    _ => BHe,
                });

                // Whole-MB i16 prediction serves as the b_modes the neighbours read.
                _intraTop.AsSpan(mbx * 4, 4).Fill(bm);
                _intraLeft.AsSpan().Fill(bm);
            }
            else
            {
                ReadOnlySpan<byte> bProbs = VP8Tables.KeyFrameBModeProbs;
                Span<byte> bmb = rd.BModes.AsSpan(mbx * 16, 16);
                for (int y = 0; y < 4; y++)
                {
                    int left = _intraLeft[y];
                    for (int x = 0; x < 4; x++)
                    {
                        // Probabilities form a 10x10 grid of nine-entry sets indexed by the modes
                        // above and to the left. Above BVe (2) and left BDc (0) give (20 + 0) * 9
                        // = 180.
                        int prob = (_intraTop[mbx * 4 + x] * 10 + left) * 9;
                        int mode = BModeTree[_br.GetBit(bProbs[prob])];
                        while (mode > 0)
                        {
                            mode = BModeTree[2 * mode + _br.GetBit(bProbs[prob + mode])];
                        }

                        // The leaf is the negated mode; it becomes the left context for the next
                        // sub-block and the top context for the row below.
                        left = -mode;
                        _intraTop[mbx * 4 + x] = (byte)left;
                        bmb[y * 4 + x] = (byte)left;
                    }

                    _intraLeft[y] = (byte)left;
                }
            }

            // Bits: 0 gives DC; 1 then 0 gives V; 1, 1, 1 gives TM; 1, 1, 0 gives H.
            rd.UvModes[mbx] = (byte)(_br.GetBit(142) == 0 ? DcPred
                : _br.GetBit(114) == 0 ? VPred
                : _br.GetBit(183) != 0 ? TmPred : HPred);
        }
    }

    // Token partition parsing. Token probabilities per block type:
    // 0 = i16 AC, 1 = i16 DC (Y2), 2 = chroma, 3 = i4.
    private void DecodeMacroblock(ref VP8BoolReader tokens, int mbx, int mby, RowData rd)
    {
        // Reads up to 25 blocks for a macroblock: the Y2 block for 16x16 modes, sixteen Y, four U
        // and four V. Each block's coefficients are dequantized into RowData and its code is
        // recorded.
        int seg = _segments[mbx];
        bool isI4 = rd.IsI4[mbx] != 0;
        int fi = mby * _mbw + mbx;
        Span<short> coeffs = rd.Coeffs.AsSpan(mbx * 384, 384);
        coeffs.Clear();
        uint nonZeroY = 0;
        uint nonZeroUv = 0;

        // Per block code: 0 = empty, 1 = DC only, 2 or 3 = full inverse transform.
        bool noResidual = _skips[mbx] != 0;
        // Storing block codes in RowData lets Reconstruct choose AddBlock's path without
        // rescanning the coefficients.
        Span<uint> mbBits = rd.Bits.AsSpan(mbx * 24, 24);
        mbBits.Clear();

        Span<byte> nzT = _nzTop.AsSpan(mbx * 8, 8);
        if (!noResidual)
        {
            ref Quant q = ref _quant[seg];
            int first;
            int n1;
            if (!isI4)
            {
                Span<short> dc = stackalloc short[16];
                dc.Clear();
                // The Y2 context is the sum of the flags above and to the left, 0 to 2, with its
                // own top and left slots separate from the Y ones.
                int ctx = _nzDcTop[mbx] + _nzDcLeft;
                int nz = GetCoeffs(ref tokens, 1, ctx, q.Y2Dc, q.Y2Ac, 0, dc);
                _nzDcLeft = nz > 0 ? 1 : 0;
                _nzDcTop[mbx] = (byte)_nzDcLeft;
                // With one DC value only, the transform gives the same output everywhere as the
                // shortcut below. For dc[0] = 80, every sub-block gets (80 + 3) >> 3 = 10.
                if (nz > 1)
                {
                    TransformWht(dc, coeffs);
                }
                else
                {
                    int dcVal = (dc[0] + 3) >> 3;
                    for (int n = 0; n < 256; n += 16)
                    {
                        coeffs[n] = (short)dcVal;
                    }
                }

                // Y blocks of a 16x16 macroblock start at scan position 1 with type 0, because
                // their DC comes from Y2; sub-block macroblocks start at 0 with type 3.
                first = 1;
                n1 = 0;
            }
            else
            {
                first = 0;
                n1 = 3;
            }

            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    int n = y * 4 + x;
                    int ctx = _nzLeft[y] + nzT[x];
                    int nz = GetCoeffs(ref tokens, n1, ctx, q.Y1Dc, q.Y1Ac, first, coeffs.Slice(n * 16, 16));
                    // A block counts as nonzero for the context only when a token was read past
                    // its start position.
                    byte nab = (byte)(nz > first ? 1 : 0);
                    _nzLeft[y] = nab;
                    nzT[x] = nab;
                    // A 16x16 block whose only value is the DC from Y2 returns 1 with coeffs[0]
                    // set, so it gets code 1. Five or more positions give code 3.
                    uint code = nz > 3 ? 3u : nz > 1 ? 2u : coeffs[n * 16] != 0 ? 1u : 0u;
                    mbBits[n] = code;
                    nonZeroY |= code;
                }
            }

            for (int ch = 0; ch < 2; ch++)
            {
                int baseBlk = 4 + ch * 2;
                for (int y = 0; y < 2; y++)
                {
                    for (int x = 0; x < 2; x++)
                    {
                        // Chroma blocks are numbered 16 to 19 for U and 20 to 23 for V, in raster
                        // order within each 2x2 group.
                        int n = 16 + ch * 4 + y * 2 + x;
                        int ctx = _nzLeft[baseBlk + y] + nzT[baseBlk + x];
                        int nz = GetCoeffs(ref tokens, 2, ctx, q.UvDc, q.UvAc, 0, coeffs.Slice(n * 16, 16));
                        byte nab = (byte)(nz > 0 ? 1 : 0);
                        _nzLeft[baseBlk + y] = nab;
                        nzT[baseBlk + x] = nab;
                        uint code = nz > 3 ? 3u : nz > 1 ? 2u : coeffs[n * 16] != 0 ? 1u : 0u;
                        mbBits[n] = code;
                        nonZeroUv |= code;
                    }
                }
            }

            // The flag starts as the skip bit; from here on, true means every block code was 0. In
            // both cases, true means the macroblock has no residual.
            noResidual = (nonZeroY | nonZeroUv) == 0;
        }
        else
        {
            // Skipped block leaves its contexts empty, the Y2 context included.
            nzT.Clear();
            _nzLeft.AsSpan().Clear();
            if (!isI4)
            {
                _nzDcTop[mbx] = 0;
                _nzDcLeft = 0;
            }
        }

        // Loop filter inputs for this macroblock.
        _fSegment[fi] = (byte)seg;
        _fI4[fi] = (byte)(isI4 ? 1 : 0);
        // Inner edges are filtered for every sub-block macroblock and for any macroblock with
        // residual.
        _fInner[fi] = (byte)(isI4 || !noResidual ? 1 : 0);
    }

    /// <summary>
    /// Reads tokens for one block from scan position n and stores dequantized values at their
    /// raster positions. It returns the position of the end-of-block token, or 16 when none is read
    /// before the end.
    /// </summary>
    private int GetCoeffs(ref VP8BoolReader brRef, int type, int ctx, int dcq, int acq, int n, Span<short> output)
    {
        // Local decode state keeps the token loop off the heap field.
        brRef.Export(out byte[] buf, out int pos, out int end, out ulong value, out uint range, out int bits, out bool eof);
        byte[] p = _coeffProbs;
        // _coeffProbs holds 11 probabilities per (type, band, context), with 4 types, 8 bands and
        // 3 contexts. Type 3, band 0, context 2 starts at ((24 + 0) * 3 + 2) * 11 = 814.
        int probs = ((type * 8 + Bands[n]) * 3 + ctx) * 11;
        int first = 16;
        for (; n < 16; n++)
        {
            if (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[probs]) == 0)
            {
                // End of block: the returned count is the position where it was read.
                first = n;
                break;
            }

            // A zero token moves on without an end of block check.
            while (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[probs + 1]) == 0)
            {
                // After a zero token, the next position uses context 0 in its band.
                probs = (type * 8 + Bands[++n]) * 3 * 11;
                if (n == 16)
                {
                    break;
                }
            }

            if (n == 16)
            {
                break;
            }

            // The next position's context is 1 after a value of 1 and 2 after anything larger.
            int band = (type * 8 + Bands[n + 1]) * 3 * 11;
            int v;
            if (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[probs + 2]) == 0)
            {
                v = 1;
                probs = band + 11;
            }
            else
            {
                v = GetLargeValue(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p, probs);
                probs = band + 22;
            }

            int sign = VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, 128);
            // The stored value is the signed magnitude times the DC factor at scan position 0 and
            // the AC factor elsewhere.
            output[Zigzag[n]] = (short)((sign != 0 ? -v : v) * (n > 0 ? acq : dcq));
        }

        // The local reader state must be written back on this single exit; otherwise the partition
        // would rewind.
        brRef.Import(pos, value, range, bits, eof);
        return first;
    }

    /// <summary>
    /// Decodes magnitudes of 2 or more: 2, 3 to 4, 5 to 6 and 7 to 10 directly, then four
    /// categories with 3, 4, 5 or 11 extra bits covering 11 to 18, 19 to 34, 35 to 66 and 67 to
    /// 2114.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetLargeValue(byte[] buf, ref int pos, int end, ref ulong value,
        ref uint range, ref int bits, ref bool eof, byte[] p, int pb)
    {
        int v;
        if (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 3]) == 0)
        {
            v = VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 4]) == 0
                ? 2 : 3 + VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 5]);
        }
        else if (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 6]) == 0)
        {
            if (VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 7]) == 0)
            {
                v = 5 + VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, 159);
            }
            else
            {
                v = 7 + 2 * VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, 165);
                v += VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, 145);
            }
        }
        else
        {
            int bit1 = VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 8]);
            int bit0 = VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, p[pb + 9 + bit1]);
            int cat = 2 * bit1 + bit0;
            byte[] tab = cat switch
            {
                0 => Cat3,
                1 => Cat4,
                2 => Cat5,
                _ => Cat6,
            };

            v = 0;
            foreach (byte prob in tab)
            {
                // v becomes 2v plus the bit, so bits 1, 0, 1, 1 of the 4-bit category give 1, 2,
                // 5, 11.
                v += v + VP8BoolReader.BitLocal(buf, ref pos, end, ref value, ref range, ref bits, ref eof, prob);
            }

            // The category base is 3 + (8 << cat): the 11 from the example above plus 19 gives 30.
            v += 3 + (8 << cat);
        }

        return v;
    }

    /// <summary>
    /// Inverse Walsh-Hadamard transform of the sixteen DC terms, scattered to
    /// the DC of the sixteen 4x4 subblocks of its macroblock.
    /// </summary>
    internal static void TransformWht(ReadOnlySpan<short> input, Span<short> output)
    {
        // A vertical pass over the four columns into tmp, then a horizontal pass per row, with +3
        // and >> 3 rounding.
        Span<int> tmp = stackalloc int[16];

        for (int i = 0; i < 4; i++)
        {
            int a0 = input[i] + input[12 + i];
            int a1 = input[4 + i] + input[8 + i];
            int a2 = input[4 + i] - input[8 + i];
            int a3 = input[i] - input[12 + i];
            tmp[i] = a0 + a1;
            tmp[8 + i] = a0 - a1;
            tmp[4 + i] = a3 + a2;
            tmp[12 + i] = a3 - a2;
        }

        int o = 0;
        for (int row = 0; row < 4; row++)
        {
            int dc = tmp[row * 4] + 3;
            int a0 = dc + tmp[row * 4 + 3];
            int a1 = tmp[row * 4 + 1] + tmp[row * 4 + 2];
            int a2 = tmp[row * 4 + 1] - tmp[row * 4 + 2];
            int a3 = dc - tmp[row * 4 + 3];
            // Row r of the transform feeds sub-blocks 4r to 4r+3. Outputs are 16 shorts apart, so
            // each lands at a sub-block's DC slot.
            output[o] = (short)((a0 + a1) >> 3);
            output[o + 16] = (short)((a3 + a2) >> 3);
            output[o + 32] = (short)((a0 - a1) >> 3);
            output[o + 48] = (short)((a3 - a2) >> 3);
            o += 64;
        }
    }

    // Per block: B prediction for i4x4, i16x16 prediction, add the coefficients.

    private void Reconstruct(int mbx, int mby, RowData rd)
    {
        // Builds one macroblock in _work: borders first, then prediction, with residual added per
        // block. The finished Y, U and V pixels are then copied into the plane half chosen by
        // topRow.
        bool isI4 = rd.IsI4[mbx] != 0;
        Span<short> coeffs = rd.Coeffs.AsSpan(mbx * 384, 384);
        ReadOnlySpan<uint> mbBits = rd.Bits.AsSpan(mbx * 24, 24);
        byte[] plane = _work;
        int topRow = mby == 0 ? 0 : 1;

        // Borders must be in place before any prediction reads the row above or the column to the
        // left.
        PrepareBorders(mbx, mby);

        if (!isI4)
        {
            // The last two arguments tell the predictor whether a left and an upper neighbour
            // exist.
            Predict.Block(plane, YOff, 16, rd.YModes[mbx], mbx > 0, mby > 0);
            for (int n = 0; n < 16; n++)
            {
                AddBlock(plane, YOff + (n >> 2) * 4 * Bps + (n & 3) * 4, coeffs.Slice(n * 16, 16), mbBits[n]);
            }
        }
        else
        {
            // subblock prediction reads the 4 above-right bytes of the row above
            for (int row = 3; row < 16; row += 4)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Copies the above-right bytes from row 0, columns 24 to 27, into column 24 of
                    // rows 3, 7, 11 and 15. Right-column sub-blocks below the first row then find
                    // above-right pixels there.
                    plane[YOff + row * Bps + 16 + c] = plane[24 + c];
                }
            }

            for (int n = 0; n < 16; n++)
            {
                int off = YOff + (n >> 2) * 4 * Bps + (n & 3) * 4;
                // Each sub-block is predicted and gets its residual before the next, so later
                // sub-blocks predict from reconstructed neighbours.
                Predict.SubBlock(plane, off, rd.BModes[mbx * 16 + n]);
                AddBlock(plane, off, coeffs.Slice(n * 16, 16), mbBits[n]);
            }
        }

        Predict.Block(plane, UOff, 8, rd.UvModes[mbx], mbx > 0, mby > 0);
        Predict.Block(plane, VOff, 8, rd.UvModes[mbx], mbx > 0, mby > 0);
        for (int n = 0; n < 4; n++)
        {
            int off = (n >> 1) * 4 * Bps + (n & 1) * 4;
            AddBlock(plane, UOff + off, coeffs.Slice((16 + n) * 16, 16), mbBits[16 + n]);
            AddBlock(plane, VOff + off, coeffs.Slice((20 + n) * 16, 16), mbBits[20 + n]);
        }

        for (int y = 0; y < 16; y++)
        {
            plane.AsSpan(YOff + y * Bps, 16).CopyTo(_y.AsSpan((topRow * 16 + y) * _yStride + mbx * 16, 16));
        }

        for (int y = 0; y < 8; y++)
        {
            int dst = (topRow * 8 + y) * _uvStride + mbx * 8;
            plane.AsSpan(UOff + y * Bps, 8).CopyTo(_u.AsSpan(dst, 8));
            plane.AsSpan(VOff + y * Bps, 8).CopyTo(_v.AsSpan(dst, 8));
        }
    }

    private void PrepareBorders(int mbx, int mby) =>
        VP8Borders.PrepareFiltered(_work, _y, _u, _v, _topY, _topU, _topV,
            _yStride, _uvStride, mbx, mby, mby > 0 ? 1 : 0, _mbw);

    /// <summary>
    /// Code 0 leaves the prediction unchanged, code 1 adds one rounded DC value to all 16 pixels,
    /// and higher codes run the full inverse transform.
    /// </summary>
    private static void AddBlock(byte[] dst, int off, ReadOnlySpan<short> coeffs, uint code)
    {
        if (code == 0)
        {
            return;
        }

        if (code == 1)
        {
            // For coeffs[0] = -20, d is (-16) >> 3 = -2, and each pixel is lowered by 2 and
            // clamped.
            int d = (coeffs[0] + 4) >> 3;
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    dst[off + y * Bps + x] = Clip255(dst[off + y * Bps + x] + d);
                }
            }
        }
        else
        {
            Idct.Add(coeffs, dst, off);
        }
    }

    // State read by the loop filter.

    internal int MbWidth => _mbw;
    /// <summary>
    /// These accessors are read by LoopFilter, which runs on the consuming thread from ConsumeRow.
    /// </summary>
    internal int MbHeight => _mbh;
    internal byte[] PlaneY => _y;
    internal byte[] PlaneU => _u;
    internal byte[] PlaneV => _v;
    internal int YStride => _yStride;
    internal int UvStride => _uvStride;
    internal byte[] FilterInner => _fInner;
    internal byte[] FilterSegment => _fSegment;
    internal byte[] FilterI4 => _fI4;
    internal int FilterType => _filterType;
    internal CancellationToken Token => _token;

    /// <summary>
    /// Computes the filter level for a macroblock from segment and delta values, clamps it to
    /// 0..63, and derives the interior limit, edge limit and high edge variance threshold. A level
    /// of 0 leaves all three at 0.
    /// </summary>
    internal void FilterStrength(int segment, bool i4, out int limit, out int ilevel, out int hevThreshold)
    {
        int level;
        if (_useSegment)
        {
            level = _segFilter[segment];
            if (!_absoluteDelta)
            {
                level += _filterLevel;
            }
        }
        else
        {
            level = _filterLevel;
        }

        // Only reference delta 0 is added, and mode delta 0 only for sub-block macroblocks.
        if (_useLfDelta)
        {
            level += _refLfDelta[0]; // intra
            if (i4)
            {
                level += _modeLfDelta[0];
            }
        }

        level = level < 0 ? 0 : level > 63 ? 63 : level;
        limit = 0;
        ilevel = 0;
        hevThreshold = 0;
        if (level > 0)
        {
            int ilevel2 = level;
            // Sharpness above 4 shifts the interior limit right by 2, otherwise by 1, then caps it
            // at 9 - sharpness. Level 32 with sharpness 3 gives 16, capped to 6.
            if (_sharpness > 0)
            {
                ilevel2 >>= _sharpness > 4 ? 2 : 1;
                if (ilevel2 > 9 - _sharpness)
                {
                    ilevel2 = 9 - _sharpness;
                }
            }

            if (ilevel2 < 1)
            {
                ilevel2 = 1;
            }

            ilevel = ilevel2;
            // Continuing that example, limit is 2 * 32 + 6 = 70 and the threshold is 1.
            limit = 2 * level + ilevel2;
            hevThreshold = level >= 40 ? 2 : level >= 15 ? 1 : 0;
        }
    }

    /// <summary>
    /// Holds one parsed macroblock row. In DecodeFrame the parser writes it and ConsumeRow reads
    /// it, with three instances rotating by mby % 3 on the two-thread path.
    /// </summary>
    private sealed class RowData
    {
        public RowData(int mbw)
        {
            IsI4 = new byte[mbw];
            YModes = new byte[mbw];
            UvModes = new byte[mbw];
            BModes = new byte[mbw * 16];
            // 384 shorts per macroblock: 24 blocks of 16 coefficients, ordered Y 0 to 15, U 16 to
            // 19, V 20 to 23; Bits holds their 24 codes.
            Coeffs = new short[mbw * 384];
            Bits = new uint[mbw * 24];
        }

        public byte[] IsI4 { get; }
        public byte[] YModes { get; }
        public byte[] UvModes { get; }
        public byte[] BModes { get; }
        public short[] Coeffs { get; }
        public uint[] Bits { get; }
    }
}
