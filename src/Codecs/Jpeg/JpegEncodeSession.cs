/*
 * Writes one JPEG stream from an 8-bit grayscale, RGB or CMYK frame: markers and metadata first,
 * then baseline or progressive scans whose Huffman tables are either the standard ones or built
 * from counted symbol frequencies. Pixels flow from bounded region reads of the frame through
 * colour conversion, edge replication, box downsampling and forward DCT with quantization into
 * 64-coefficient blocks. Those blocks are held either for the whole frame or for one batch or row
 * at a time. Run, called after construction, drives the order: headers, then for optimized tables
 * a counting pass before each coding pass, then EOI. Per-MCU-row work is spread over up to the
 * given degree of workers, and rows coded into separate writers are appended in row order with DC
 * predictors carried from each previous row's last block. Dispose hands rented tables, coefficient
 * buffers and row writers back to their pools.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Numerics;
using OneImage.Kernels;

namespace OneImage.Codecs.Jpeg;

/// <summary>
/// One JPEG encode: quant tables, headers and the entropy-coded scans, baseline
/// sequential or coefficient-complete progressive (spec Annex G) with optional
/// optimized Huffman tables and restart markers.
/// </summary>
/// <remarks>
/// <para>
/// The frame is padded to whole MCUs by replication. When Huffman table
/// optimization or progressive output is requested, the transform stage keeps
/// quantized coefficients for the whole frame, except for large sequential
/// frames, whose symbol frequencies are counted from a pass over the rows.
/// MCU rows are transformed, quantized and counted in parallel.
/// </para>
/// </remarks>
internal sealed class JpegEncodeSession : IDisposable
{
    /// <summary>
    /// Source of pixels; only its Format, dimensions and region reads are used, one chunk of MCU
    /// rows at a time.
    /// </summary>
    private readonly ImageFrameReader _frame;
    private readonly ImageMetadata _meta;
    private readonly JpegEncoderOptions _o;
    private readonly Stream _dest;
    /// <summary>
    /// Quantizer steps for slot 0 (component 0) and slot 1 (the other RGB components); DQT writes
    /// them reordered through the Zigzag table.
    /// </summary>
    private readonly int[][] _quant = new int[2][]; // by quant slot
    /// <summary>
    /// Per-step values from JpegFdct.Reciprocal, matching _quant entry for entry and passed
    /// alongside it to ForwardQuantize.
    /// </summary>
    private readonly uint[][] _recip = new uint[2][];
    /// <summary>
    /// Rented Huffman encode tables and frequency arrays; Dispose hands them back, so _dc, _ac and
    /// _acFreq must not be used after that.
    /// </summary>
    private readonly JpegTableSet _tables = JpegTableSet.Rent();
    /// <summary>
    /// Writer on the destination stream; while its Counting flag is set a scan only tallies
    /// symbols, and RestartIfDue writes no markers.
    /// </summary>
    private readonly JpegBitWriter _w;
    private readonly JpegEntropyEncoder _enc;
    private readonly CancellationToken _ct;
    private readonly int _width;
    private readonly int _height;
    private readonly Comp[] _comps;
    /// <summary>
    /// Largest sampling factors, taken from component 0, since only the luma component of a colour
    /// frame gets factors above 1.
    /// </summary>
    private readonly int _hmax;
    private readonly int _vmax;
    /// <summary>
    /// MCU grid, each MCU covering 8*_hmax by 8*_vmax pixels, rounded up so partial MCUs at the
    /// right and bottom edges count.
    /// </summary>
    private readonly int _mcusX;
    private readonly int _mcusY;
    /// <summary>
    /// Two DC and two AC encode tables, indexed by table slot, which RunOptimizedScan sets equal to
    /// the component's Tq.
    /// </summary>
    private readonly JpegHuffmanEncodeTable[] _dc;
    private readonly JpegHuffmanEncodeTable[] _ac;
    /// <summary>
    /// Which table slots already have a DHT in the stream; cleared before each optimized scan
    /// because its tables are rebuilt.
    /// </summary>
    private readonly bool[] _sentDc = new bool[2];
    private readonly bool[] _sentAc = new bool[2];
    private readonly bool _color;
    private readonly bool _cmyk;
    private readonly int _degree;
    /// <summary>
    /// When set, each component's Blocks spans all BlockRows and block rows are addressed
    /// absolutely; otherwise Blocks holds a batch or a single row and rows are addressed relative
    /// to a slot.
    /// </summary>
    private bool _storesAll; // coefficients retained for the whole frame
    // Coefficient storage is bounded (~384 bytes per 8 pixels). Past this point a
    // sequential image is encoded from rows again instead of being materialized whole.
    internal const long MaxStoredPixels = 1L << 22;
    // Debug hook: lowers the stored-pixel limit so the large-image path can be
    // exercised on small test images. 0 means MaxStoredPixels.
    [ThreadStatic] internal static long StoredPixelLimitForTests;
    // Set when sequential AC frequencies are tallied while blocks are produced.
    private bool _countAc;
    /// <summary>
    /// AC symbol tallies by table slot, 257 entries each, merged from the workers in ProduceBlocks
    /// when _countAc is set; RunOptimizedScan adds them to the AC tables after a DC-only counting
    /// pass.
    /// </summary>
    private readonly long[][] _acFreq;
    /// <summary>
    /// Batch slot of the row EncodeMcuRowSequential codes; ProduceBlocks sets it just before each
    /// per-row callback.
    /// </summary>
    private int _slot = 0;

    /// <summary>
    /// Validates the frame's format, lays out the components and their block grids, and builds the
    /// quantization tables; nothing is written to the stream until Run.
    /// </summary>
    public JpegEncodeSession(ImageFrameReader frame, ImageMetadata meta, JpegEncoderOptions options,
        Stream dest, int degree, CancellationToken ct)
    {
        _dc = _tables.Dc;
        _ac = _tables.Ac;
        _acFreq = _tables.AcFreq;
        _frame = frame; _meta = meta; _degree = degree; _o = options; _dest = dest; _ct = ct;
        _w = new JpegBitWriter(dest);
        _enc = new JpegEntropyEncoder(_w);
        _width = frame.Width; _height = frame.Height;
        var fmt = frame.Format;
        _cmyk = fmt.Model == ColorModel.Cmyk;
        _color = fmt.Model == ColorModel.Rgb;
        // Only 8-bit samples without alpha in gray, RGB or CMYK are accepted; anything else throws
        // before any output.
        if (fmt.Sample != SampleType.U8 || fmt.HasAlpha || (!_cmyk && !_color && fmt.Model != ColorModel.Gray))
        {
            throw new ImageOperationException($"The JPEG encoder cannot write {fmt} directly.");
        }
        // Four components for CMYK, three for RGB, one for gray.
        int n = _cmyk ? 4 : (_color ? 3 : 1);
        _comps = new Comp[n];
        // Component 0 uses quant slot 0; the other RGB components use slot 1, while every CMYK
        // channel shares slot 0.
        for (int i = 0; i < n; i++) _comps[i] = new Comp { H = 1, V = 1, Tq = (i == 0 || _cmyk) ? 0 : 1 };
        // Only a colour frame subsamples, by raising the luma factors and leaving both chroma
        // components at 1x1; gray and CMYK stay 1x1 everywhere.
        if (_color)
        {
            (_comps[0].H, _comps[0].V) = Sub(options.Subsampling);
        }
        _hmax = _comps[0].H; _vmax = _comps[0].V;
        // Example: width 100 at 4:2:0 gives 16-pixel-wide MCUs, so _mcusX = (100 + 15) / 16 = 7.
        _mcusX = (_width + 8 * _hmax - 1) / (8 * _hmax);
        _mcusY = (_height + 8 * _vmax - 1) / (8 * _vmax);
        foreach (var c in _comps)
        {
            // Padded extent in whole MCUs: in that example luma gets 14 blocks per line and chroma
            // 7.
            c.BlocksPerLine = _mcusX * c.H;
            c.BlockRows = _mcusY * c.V;
            // Visible block extent (ceil of the scaled image dimension), not MCU-padded.
            long cw = ((long)_width * c.H + _hmax - 1) / _hmax;
            long ch = ((long)_height * c.V + _vmax - 1) / _vmax;
            // For width 100 at 4:2:0, luma cw is 100 and WidthInBlocks 13, one column short of its
            // padded 14; chroma cw is 50 and WidthInBlocks 7.
            c.WidthInBlocks = (int)((cw + 7) / 8);
            c.HeightInBlocks = (int)((ch + 7) / 8);
            // Huffman table slots start equal to the quant slot; RunOptimizedScan assigns the same
            // again before each optimized scan.
            c.DcTable = c.AcTable = c.Tq;
        }
        BuildQuantTables(options.Quality);
    }

    /// <summary>
    /// Per-component geometry, table choice, running DC predictor and coefficient storage.
    /// </summary>
    private sealed class Comp
    {
        /// <summary>
        /// H and V are sampling factors; Tq is the quant slot, also used as the Huffman table slot.
        /// </summary>
        public int H, V, Tq;
        /// <summary>
        /// BlocksPerLine and BlockRows cover the MCU-padded grid; WidthInBlocks and HeightInBlocks
        /// only the blocks the scaled image reaches.
        /// </summary>
        public int BlocksPerLine, BlockRows, WidthInBlocks, HeightInBlocks;
        public int DcTable, AcTable;
        /// <summary>
        /// DC predictor for the frame-level encoder, zeroed by BeginScan and at each restart
        /// marker.
        /// </summary>
        public int Pred;
        /// <summary>
        /// Quantized coefficients, 64 per block, block rows stored one after another; rented for
        /// the whole frame by Run or pointed at a batch buffer while ProduceBlocks runs.
        /// </summary>
        public short[] Blocks = Array.Empty<short>();
    }

    /// <summary>
    /// Returns rented resources; full-frame coefficient arrays go back only when non-empty and are
    /// replaced by empty arrays.
    /// </summary>
    public void Dispose()
    {
        _w.Dispose();
        if (_rowWriters != null) foreach (var wr in _rowWriters) wr.Dispose();
        _tables.Return();
        foreach (var c in _comps)
        {
            if (c.Blocks.Length != 0) { Pools<short>.Pool.Return(c.Blocks); c.Blocks = Array.Empty<short>(); }
        }
    }

    /// <summary>
    /// Scales both standard tables by quality: below 50 the factor is 5000/quality percent,
    /// otherwise 200 - 2*quality. At quality 75 the scale is 50, so a standard step of 16 becomes
    /// (16*50 + 50) / 100 = 8; at quality 100 the scale is 0 and every step clamps up to 1.
    /// </summary>
    private void BuildQuantTables(int quality)
    {
        int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
        for (int tbl = 0; tbl < 2; tbl++)
        {
            ReadOnlySpan<byte> std = tbl == 0 ? JpegConstants.StdLuminanceQuant : JpegConstants.StdChrominanceQuant;
            var q = new int[64];
            var r = new uint[64];
            for (int i = 0; i < 64; i++)
            {
                // Rounded percentage of the standard step, clamped to 1..255 so each step is
                // non-zero and fits one byte of the 8-bit DQT.
                q[i] = Math.Clamp((std[i] * scale + 50) / 100, 1, 255);
                r[i] = JpegFdct.Reciprocal(q[i]);
            }
            _quant[tbl] = q; _recip[tbl] = r;
        }
    }

    /// <summary>
    /// Writes the whole stream. Without optimization the standard tables are built and one scan is
    /// coded; otherwise coefficients or frequencies are gathered first, then each scan gets optimal
    /// tables and is coded; EOI closes the stream.
    /// </summary>
    public void Run()
    {
        bool progressive = _o.Progressive;
        bool optimize = progressive || _o.OptimizeHuffman;
        // Coefficients are kept across the frame so tables can be optimized; past
        // MaxStoredPixels that buffer would dominate memory, so such sequential frames
        // are encoded from rows instead. Progressive scans always need them.
        bool keepCoefficients = progressive || (long)_width * _height <= (StoredPixelLimitForTests > 0 ? StoredPixelLimitForTests : MaxStoredPixels);
        // Large sequential optimized frames leave this false, so their coefficients are produced
        // twice, once to count symbols and once to code.
        _storesAll = optimize && keepCoefficients;
        WriteHeaders(progressive);
        // Only a sequential scan without restart markers may code MCU rows out of order and append
        // them; restart markers need strict MCU order.
        bool directRows = !progressive && _o.RestartInterval == 0;
        if (!optimize)
        {
            // Standard tables for both slots are built even for gray or CMYK, where only slot 0 is
            // used.
            _dc[0].Build(JpegConstants.DcLumaBits, JpegConstants.DcLumaVals);
            _dc[1].Build(JpegConstants.DcChromaBits, JpegConstants.DcChromaVals);
            _ac[0].Build(JpegConstants.AcLumaBits, JpegConstants.AcLumaVals);
            _ac[1].Build(JpegConstants.AcChromaBits, JpegConstants.AcChromaVals);
            // One interleaved scan of every component over the full spectrum.
            var scan = new ScanSpec { Comps = Enumerable.Range(0, _comps.Length).ToArray(), Se = 63 };
            EmitScanTables(scan, progressive: false);
            WriteScanHeader(scan, progressive: false);
            BeginScan();
            // Restart markers are emitted between MCUs in order, so they cannot come
            // from rows that complete out of order. Without them (the common case) the
            // entropy coding follows the transform with one small buffer instead of
            // keeping the frame's quantized coefficients.
            if (directRows && _degree >= 2)
            {
                RunRows(code: true);
            }
            else if (_o.RestartInterval != 0 || _degree < 2)
            {
                // Serial per-row callbacks keep MCU order, which RestartIfDue relies on.
                ProduceBlocks(r => EncodeMcuRowSequential(r), batchDone: null);
            }
            else
            {
                ProduceBlocks(null, EncodeBatchParallel);
            }
            // A baseline scan has no EOB run to flush, so only byte padding is needed.
            EndScan(null);
        }
        else
        {
            if (_storesAll)
            {
                // Whole-frame buffers of BlocksPerLine*BlockRows blocks of 64 shorts per
                // component; checked makes an overflowing size throw instead of wrapping.
                foreach (var c in _comps)
                    c.Blocks = Pools<short>.Pool.Rent(checked(c.BlocksPerLine * c.BlockRows * 64));
                // Restart markers are emitted in pixel order between MCUs, so they
                // cannot come from rows that complete out of order. Without them the
                // row pass below fills the stored coefficients while counting.
                if (!directRows)
                    ProduceBlocks(null, null);
            }
            // With directRows, RunRows fills the stored coefficients when _storesAll is set and
            // tallies DC and AC frequencies, so the sequential scan below starts with its counts
            // done; otherwise RunOptimizedScan counts per scan.
            if (directRows)
            {
                // Cleared here because RunRows adds into Freq instead of resetting it.
                foreach (var t in _dc) Array.Clear(t.Freq);
                foreach (var t in _ac) Array.Clear(t.Freq);
                RunRows(code: false);
            }

            if (progressive)
            {
                // Each progressive scan counts its own symbols over the stored coefficients,
                // builds its tables and is coded in turn.
                foreach (var scan in ProgressiveScript()) RunOptimizedScan(scan, progressive: true, countsDone: false);
            }
            else
            {
                RunOptimizedScan(new ScanSpec { Comps = Enumerable.Range(0, _comps.Length).ToArray(), Se = 63 }, progressive: false, countsDone: directRows);
            }
        }
        // EOI, then the writer's buffered bytes are flushed to the stream.
        _w.WriteMarker(0xD9); // EOI
        _w.Flush();
    }

    // --- Frame headers -----------------------------------------------------

    private void WriteHeaders(bool progressive)
    {
        _w.WriteMarker(0xD8); // SOI
        // CMYK carries an Adobe APP14 segment instead of JFIF; its final byte, transform 0, marks
        // the four channels as stored without a colour transform.
        if (_cmyk)
        {
            _w.WriteMarker(0xEE); // APP14 Adobe, transform 0
            // Length 14 counts the field itself, the 5-byte tag, version 100, two zero flag words
            // and the transform byte.
            _w.WriteUInt16(14);
            _w.WriteBytes("Adobe"u8);
            _w.WriteUInt16(100);
            _w.WriteUInt16(0);
            _w.WriteUInt16(0);
            _w.WriteByte(0);
        }
        else
        {
            // JFIF APP0, length 16: the tag with its terminating zero, version 1.1, units 0 with a
            // 1:1 pixel aspect, and a 0x0 thumbnail.
            _w.WriteMarker(0xE0);
            _w.WriteUInt16(16);
            _w.WriteBytes("JFIF\0"u8);
            _w.WriteUInt16(0x0101);
            _w.WriteByte(0);
            _w.WriteUInt16(1);
            _w.WriteUInt16(1);
            _w.WriteByte(0);
            _w.WriteByte(0);
        }
        WriteMetadata();
        // Colour frames use both quant slots; gray and CMYK use only slot 0.
        int nq = _comps.Length == 3 ? 2 : 1;
        for (int t = 0; t < nq; t++)
        {
            _w.WriteMarker(0xDB); // DQT
            // 67 = the length field, the precision/slot byte and 64 one-byte steps.
            _w.WriteUInt16(2 + 65);
            _w.WriteByte(t);
            // Steps go out in the order the Zigzag table gives; each is at most 255, so one byte
            // holds it.
            for (int i = 0; i < 64; i++) _w.WriteByte(_quant[t][JpegConstants.Zigzag[i]]);
        }
        // SOF: sample precision 8, height, width, then per component its 1-based id, packed H/V
        // factors and quant slot; height and width are narrowed to 16 bits.
        _w.WriteMarker(progressive ? 0xC2 : 0xC0); // SOF2 / SOF0
        _w.WriteUInt16((ushort)(8 + 3 * _comps.Length));
        _w.WriteByte(8);
        _w.WriteUInt16((ushort)_height);
        _w.WriteUInt16((ushort)_width);
        _w.WriteByte(_comps.Length);
        for (int c = 0; c < _comps.Length; c++)
        {
            _w.WriteByte(c + 1);
            _w.WriteByte((_comps[c].H << 4) | _comps[c].V);
            _w.WriteByte(_comps[c].Tq);
        }
    }

    /// <summary>
    /// Writes Exif and XMP as APP1, the ICC profile as one or more APP2 chunks and IPTC as an APP13
    /// Photoshop resource; each is left out when empty.
    /// </summary>
    private void WriteMetadata()
    {
        // Payloads that do not fit in one marker are skipped rather than truncated:
        // clipping them would hand a decoder structurally invalid metadata.
        var exif = _meta.Exif;
        // An Exif payload of 65527 bytes makes the length field exactly 65535, the most one
        // segment allows.
        if (exif.Length > 0 && exif.Length <= 0xFFFF - 8) // 65535 minus the length field and the "Exif\0\0" header
        {
            _w.WriteMarker(0xE1);
            _w.WriteUInt16((ushort)(8 + exif.Length));
            _w.WriteBytes("Exif\0\0"u8);
            _w.WriteBytes(exif.Span);
        }
        // XMP namespace header, 29 bytes including its terminating zero, written before the
        // packet.
        ReadOnlySpan<byte> ns = "http://ns.adobe.com/xap/1.0/\0"u8;
        // 65533 is the segment's 65535 minus the length field, so an XMP packet of at most 65504
        // bytes fits after the header.
        if (_meta.Xmp.Length > 0 && _meta.Xmp.Length <= 65533 - ns.Length)
        {
            _w.WriteMarker(0xE1);
            _w.WriteUInt16((ushort)(2 + ns.Length + _meta.Xmp.Length));
            _w.WriteBytes(ns);
            _w.WriteBytes(_meta.Xmp.Span);
        }
        if (_meta.IccProfile.Length > 0)
        {
            const int max = 65519; // 65533 bytes of segment data, minus the "ICC_PROFILE\0" and the two sequence bytes
            // Example: a 140000-byte profile needs (140000 + 65518) / 65519 = 3 chunks of 65519,
            // 65519 and 8962 bytes.
            int chunks = (_meta.IccProfile.Length + max - 1) / max;
            // The chunk count and index are single bytes, so a profile needing more than 255
            // chunks is skipped whole.
            if (chunks <= 255)
            {
                for (int i = 0; i < chunks; i++)
                {
                    var part = _meta.IccProfile.Span.Slice(i * max, Math.Min(max, _meta.IccProfile.Length - i * max));
                    _w.WriteMarker(0xE2);
                    // 16 = the length field, the 12-byte tag and the two sequence bytes; chunk
                    // numbers run from 1.
                    _w.WriteUInt16((ushort)(16 + part.Length));
                    _w.WriteBytes("ICC_PROFILE\0"u8);
                    _w.WriteByte(i + 1);
                    _w.WriteByte(chunks);
                    _w.WriteBytes(part);
                }
            }
        }
        // The limit keeps 2 + 14 + 12 + padded within 65535: an even 65506 bytes gives 65534.
        if (_meta.Iptc.Length > 0 && _meta.Iptc.Length <= 65506)
        {
            int len = _meta.Iptc.Length;
            // Example: 7 bytes of IPTC pad to 8 and get one zero byte after the data.
            int padded = (len + 1) & ~1; // image resource data is padded to even length
            _w.WriteMarker(0xED);
            // The 14-byte signature is followed by a 12-byte resource header: type tag, id 0x0404,
            // an empty two-byte name and a big-endian 32-bit size.
            _w.WriteUInt16((ushort)(2 + 14 + 12 + padded));
            _w.WriteBytes("Photoshop 3.0\0"u8);
            _w.WriteBytes("8BIM"u8);
            _w.WriteUInt16(0x0404);
            _w.WriteUInt16(0);
            // The size field holds the unpadded length; the pad byte is outside it.
            _w.WriteByte((byte)(len >> 24));
            _w.WriteByte((byte)(len >> 16));
            _w.WriteByte((byte)(len >> 8));
            _w.WriteByte((byte)len);
            _w.WriteBytes(_meta.Iptc.Span);
            if (padded != len) _w.WriteByte(0);
        }
    }

    /// <summary>
    /// Writes a DHT for each table slot the scan's components draw on, once per slot until the
    /// flags are cleared. A DC-first progressive scan needs DC tables, an AC scan AC tables, and a
    /// DC refinement scan neither.
    /// </summary>
    private void EmitScanTables(ScanSpec s, bool progressive)
    {
        bool wantDc = !progressive || (s.Ss == 0 && s.Ah == 0);
        bool wantAc = !progressive || s.Ss > 0;
        foreach (int ci in s.Comps)
        {
            var c = _comps[ci];
            if (wantDc && !_sentDc[c.DcTable]) { WriteDht(c.DcTable, _dc[c.DcTable]); _sentDc[c.DcTable] = true; }
            // AC tables are class 1, so the class/slot byte is 0x10 plus the slot.
            if (wantAc && !_sentAc[c.AcTable]) { WriteDht(0x10 | c.AcTable, _ac[c.AcTable]); _sentAc[c.AcTable] = true; }
        }
    }

    private void WriteDht(int tcth, JpegHuffmanEncodeTable t)
    {
        _w.WriteMarker(0xC4); // DHT
        // Length counts the field itself, the class/slot byte, the 16 code-length counts and the
        // symbol values.
        _w.WriteUInt16((ushort)(2 + 1 + 16 + t.Count));
        _w.WriteByte(tcth);
        // Bits is indexed from 1, one count for each code length 1 through 16.
        for (int i = 1; i <= 16; i++) _w.WriteByte(t.Bits[i]);
        _w.WriteBytes(t.Values.AsSpan(0, t.Count));
    }

    private bool _sentRestartInterval;

    /// <summary>
    /// Progressive headers zero the selectors a scan does not use: DC scans name no AC table, DC
    /// refinement needs no DC table either, and AC scans name no DC table.
    /// </summary>
    private void WriteScanHeader(ScanSpec s, bool progressive)
    {
        // The restart interval is declared once, ahead of the first scan header.
        if (_o.RestartInterval > 0 && !_sentRestartInterval)
        {
            _w.WriteMarker(0xDD); // DRI
            _w.WriteUInt16(4);
            _w.WriteUInt16((ushort)_o.RestartInterval);
            _sentRestartInterval = true;
        }
        _w.WriteMarker(0xDA); // SOS
        // 6 + 2n covers the length field, component count, two bytes per component and the Ss, Se
        // and Ah/Al bytes.
        _w.WriteUInt16((ushort)(6 + 2 * s.Comps.Length));
        _w.WriteByte(s.Comps.Length);
        foreach (int ci in s.Comps)
        {
            _w.WriteByte(ci + 1);
            int td = _comps[ci].DcTable, ta = _comps[ci].AcTable;
            if (progressive)
            {
                if (s.Ss == 0) { td = s.Ah == 0 ? td : 0; ta = 0; }
                else td = 0;
            }
            _w.WriteByte((td << 4) | ta);
        }
        _w.WriteByte(s.Ss);
        // Sequential scans always declare Se 63, whatever the ScanSpec holds.
        _w.WriteByte(progressive ? s.Se : 63);
        _w.WriteByte((s.Ah << 4) | s.Al);
    }

    // --- Transform / quantize ------------------------------------------------

    // Per-worker row state, pooled rather than allocated per row.
    private sealed class RowScratch
    {
        /// <summary>
        /// Converted full-resolution rows of one MCU row, one buffer per component, each fw wide.
        /// </summary>
        public byte[][] Full = Array.Empty<byte[]>();
        /// <summary>
        /// Downsampled plane per component, BlocksPerLine*8 wide and 8*V rows tall, which
        /// QuantizeRow reads.
        /// </summary>
        public byte[][] Planes = Array.Empty<byte[]>();
        public int[] Coef = new int[64];
        /// <summary>
        /// AC tallies by table slot, 257 entries each; DcFreq holds DC difference categories by
        /// slot.
        /// </summary>
        public long[][] AcFreq = new[] { new long[257], new long[257] };
        public long[][] DcFreq = new[] { new long[32], new long[32] };
        /// <summary>
        /// One MCU row of coefficient blocks per component, used by RunRows when the frame is not
        /// stored whole.
        /// </summary>
        public short[][] Blocks = Array.Empty<short[]>();

        /// <summary>
        /// Static, so shared by every session and thread; a rented instance belongs to one worker
        /// until Return.
        /// </summary>
        private static readonly ConcurrentBag<RowScratch> s_pool = new();

        /// <summary>
        /// Takes a pooled instance or makes one; Full and Planes are resized only when the
        /// component count changes, and their elements stay null after Return, so the caller rents
        /// buffers into them.
        /// </summary>
        public static RowScratch Rent(int components)
        {
            if (!s_pool.TryTake(out var scratch)) scratch = new RowScratch();
            if (scratch.Full.Length != components)
            {
                scratch.Full = new byte[components][];
                scratch.Planes = new byte[components][];
            }
            // Anything uninitialized would silently corrupt the output; clear the
            // small per-worker tables rather than rely on every fill being complete.
            Array.Clear(scratch.AcFreq[0]);
            Array.Clear(scratch.AcFreq[1]);
            Array.Clear(scratch.DcFreq[0]);
            Array.Clear(scratch.DcFreq[1]);
            return scratch;
        }

        /// <summary>
        /// Drops references to buffers the caller has already given back to their pools, then
        /// re-pools the instance.
        /// </summary>
        public void Return()
        {
            Array.Clear(Full);
            Array.Clear(Planes);
            Blocks = Array.Empty<short[]>();
            s_pool.Add(this);
        }
    }

    /// <summary>
    /// Transforms the frame MCU row by MCU row into Comp.Blocks, batch by batch. After each batch,
    /// batchDone gets its first row and row count, or mcuRowDone is called once per row in order
    /// with _slot set; with both null it only fills blocks and counts.
    /// </summary>
    private void ProduceBlocks(Action<int>? mcuRowDone, Action<int, int>? batchDone = null)
    {
        // A few fixed buffers per worker are all the transform stage holds, so a
        // large frame does not cost frame-sized intermediate memory. The worker
        // pool is sized by _degree.
        _countAc = !_o.Progressive && (_storesAll || _w.Counting);
        var format = _frame.Format;
        int channelCount = format.ChannelCount;
        int rowsPerMcu = 8 * _vmax;
        int fw = _mcusX * 8 * _hmax;
        byte[]? input = null;
        RowScratch[] scratch = Array.Empty<RowScratch>();
        int chunkStart = 0;
        // One MCU row of source pixels; chunkRows of them make up the input buffer.
        int inputBytes = Math.Max(1, _width * channelCount * rowsPerMcu);
        short[][]? ownedBlocks = null;
        try
        {
            int workers = Math.Max(1, Math.Min(_degree, _mcusY));
            // Rounds down to a power of two, e.g. degree 6 gives 4. 128/rowsPerMcu is 16 or 8,
            // also a power of two, so chunkRows is a multiple of batch and no batch crosses a
            // chunk boundary, where the next read happens.
            workers = 1 << (31 - BitOperations.LeadingZeroCount((uint)workers)); // chunks must be whole batches
            int batch = workers;
            // With 16-pixel MCU rows and 4 workers, chunkRows = max(8, 4) = 8, a 128-pixel-high
            // read.
            int chunkRows = Math.Max(128 / rowsPerMcu, batch);
            input = PooledTileStore.Instance.Rent(checked(inputBytes * chunkRows));
            scratch = new RowScratch[workers];
            for (int k = 0; k < workers; k++)
            {
                var s = RowScratch.Rent(_comps.Length);
                scratch[k] = s;
                for (int c = 0; c < _comps.Length; c++)
                {
                    s.Full[c] = Pools<byte>.Pool.Rent(fw * rowsPerMcu);
                    s.Planes[c] = Pools<byte>.Pool.Rent(_comps[c].BlocksPerLine * 8 * 8 * _comps[c].V);
                }
            }
            if (!_storesAll)
            {
                // One batch of coefficients at a time, each row in its slot, so
                // entropy coding can run over a batch before the next is transformed.
                ownedBlocks = new short[_comps.Length][];
                for (int c = 0; c < _comps.Length; c++)
                    _comps[c].Blocks = ownedBlocks[c] = Pools<short>.Pool.Rent(checked(_comps[c].BlocksPerLine * _comps[c].V * 64 * batch));
            }
            // Rows are read one chunk at a time, so only bounded region reads are made.
            int chunkLimit = 0;
            // first advances by whole batches; batchRows is smaller only for the final batch.
            for (int first = 0; first < _mcusY;)
            {
                _ct.ThrowIfCancellationRequested();
                int batchRows = Math.Min(batch, _mcusY - first);
                // A new read starts when the batch begins at or past the loaded chunk; the last
                // chunk stops at _mcusY and its pixel height at the image bottom.
                if (first >= chunkLimit)
                {
                    chunkStart = first;
                    chunkLimit = Math.Min(first + chunkRows, _mcusY);
                    int srcY0 = chunkStart * rowsPerMcu;
                    int srcH = Math.Min(chunkLimit * rowsPerMcu, _height) - srcY0;
                    _frame.ReadRegion(new ImageRect(0, srcY0, _width, srcH), input!, 0);
                }
                // Converts, downsamples and quantizes MCU row first + k into batch slot k with one
                // worker's scratch, so workers share only distinct slots of Blocks.
                void Process(int k, RowScratch sc)
                {
                    int my = first + k;
                    int srcOff = (first - chunkStart + k) * inputBytes;
                    // Example: height 101 with 16-row MCUs gives, for the last row 6, usable 5,
                    // vRows 3 and padRows 6; ConvertRows repeats source row 4 once and Downsample
                    // fills the remaining rows.
                    int usable = Math.Min(rowsPerMcu, _height - my * rowsPerMcu);
                    int vRows = (usable + _vmax - 1) / _vmax;
                    int padRows = vRows * _vmax;
                    ConvertRows(input.AsSpan(srcOff, inputBytes), usable, padRows, sc.Full, fw);
                    for (int c = 0; c < _comps.Length; c++)
                    {
                        Downsample(sc.Full[c], fw, padRows, _comps[c], sc.Planes[c], vRows);
                        QuantizeRow(_comps[c], _comps[c].Blocks, my, k, sc.Planes[c], sc.Coef);
                        if (_countAc)
                            CountRowAc(_comps[c], _comps[c].Blocks, my, k, sc.AcFreq[_comps[c].Tq]);
                    }
                }
                if (workers == 1 || batchRows == 1)
                {
                    for (int k = 0; k < batchRows; k++) Process(k, scratch[0]);
                }
                else
                {
                    // Rows of the batch are strided across the workers.
                    int used = Math.Min(workers, batchRows);
                    // Worker w takes rows w, w + used and so on; e.g. 4 workers over a final batch
                    // of 3 rows run only 3.
                    var po = new ParallelOptions { MaxDegreeOfParallelism = used, CancellationToken = _ct };
                    Parallel.For(0, used, po, w =>
                    {
                        var s = scratch[w];
                        for (int k = w; k < batchRows; k += used) Process(k, s);
                    });
                }
                // Callbacks run on the calling thread after the whole batch is quantized.
                if (batchDone is not null) batchDone(first, batchRows);
                else if (mcuRowDone is not null)
                    for (int i = 0; i < batchRows; i++) { _slot = i; mcuRowDone(first + i); }
                first += batch;
            }
            // Per-worker AC tallies reach _acFreq only once the last batch is done.
            if (_countAc)
                foreach (var s in scratch)
                    for (int t = 0; t < 2; t++)
                        for (int v = 0; v < 257; v++) _acFreq[t][v] += s.AcFreq[t][v];
        }
        finally
        {
            // Buffers are handed back even when a read, transform or callback throws.
            if (input is not null) PooledTileStore.Instance.Return(input);
            foreach (var s in scratch)
            {
                if (s is null) continue;
                foreach (var b in s.Full) if (b is not null) Pools<byte>.Pool.Return(b);
                foreach (var b in s.Planes) if (b is not null) Pools<byte>.Pool.Return(b);
                s.Return();
            }
            // Batch buffers go back to the pool at once.
            if (ownedBlocks is not null)
                for (int c = 0; c < _comps.Length; c++)
                {
                    if (ownedBlocks[c] is not null) Pools<short>.Pool.Return(ownedBlocks[c]);
                    // Emptied so no later code reads a batch buffer already back in the pool.
                    _comps[c].Blocks = Array.Empty<short>();
                }
        }
    }

    // Pixels to full-range YCbCr, replicated at the right edge into the padded
    // row. CMYK is stored inverted, as the Adobe APP14 convention expects.
    private void ConvertRows(ReadOnlySpan<byte> input, int avail, int usable, byte[][] full, int fw)
    {
        int channelCount = _frame.Format.ChannelCount;
        for (int row = 0; row < usable; row++)
        {
            // Rows at and past avail repeat the last real row, padding the bottom of the final MCU
            // row.
            var srcRow = input.Slice(Math.Min(row, avail - 1) * _width * channelCount, _width * channelCount);
            if (_color)
            {
                var r = full[0].AsSpan(row * fw, fw);
                var g = full[1].AsSpan(row * fw, fw);
                var b = full[2].AsSpan(row * fw, fw);
                JpegEncodeKernels.RgbToYCbCr(srcRow, r, g, b, _width);
                // Each of the three component rows is padded to fw with its last visible value.
                r.Slice(_width).Fill(r[_width - 1]);
                g.Slice(_width).Fill(g[_width - 1]);
                b.Slice(_width).Fill(b[_width - 1]);
            }
            else if (_cmyk)
            {
                for (int ch = 0; ch < 4; ch++)
                {
                    var dst = full[ch].AsSpan(row * fw, fw);
                    for (int x = 0; x < _width; x++) dst[x] = (byte)(255 - srcRow[4 * x + ch]);
                    dst.Slice(_width).Fill(dst[_width - 1]);
                }
            }
            else
            {
                var dst = full[0].AsSpan(row * fw, fw);
                srcRow.CopyTo(dst);
                dst.Slice(_width).Fill(dst[_width - 1]);
            }
        }
    }

    // Box-filter downsample of a component into its plane and replicate the
    // bottom group to fill block rows beyond groups*V.
    private void Downsample(byte[] src, int fw, int usableRows, Comp c, byte[] plane, int groups)
    {
        // Reduction factors, each 1 or 2 for the sampling factors Sub produces; the branches below
        // pick copy or 2x2, 2x1 or 1x2 averaging.
        int x = _hmax / c.H, y = _vmax / c.V;
        // Plane width is the component's padded width: at width 100 and 4:2:0, fw is 112, luma
        // copies all 112 columns and chroma averages them down to 56.
        int outStride = c.BlocksPerLine * 8;
        // Only the rows that real pixels produce are filtered; groups counts the _vmax-row groups
        // present in this MCU row.
        int process = groups * c.V;
        for (int i = 0; i < process; i++)
        {
            var dst = plane.AsSpan(i * outStride, outStride);
            if (x == 1 && y == 1)
            {
                src.AsSpan(i * fw, outStride).CopyTo(dst);
            }
            else if (x == 2 && y == 2)
            {
                JpegEncodeKernels.Average2x2(src.AsSpan((2 * i) * fw, fw), src.AsSpan((2 * i + 1) * fw, fw), dst, outStride);
            }
            else if (x == 2)
            {
                JpegEncodeKernels.Average2x1(src.AsSpan(i * fw, fw), dst, outStride);
            }
            else
            {
                JpegEncodeKernels.Average1x2(src.AsSpan((2 * i) * fw, fw), src.AsSpan((2 * i + 1) * fw, fw), dst, outStride);
            }
        }
        // Remaining rows up to 8*V repeat the last filtered row, so a partial MCU row still yields
        // whole blocks.
        for (int i = process; i < c.V * 8; i++)
            plane.AsSpan((process - 1) * outStride, outStride).CopyTo(plane.AsSpan(i * outStride, outStride));
    }

    // slot indexes the blocks buffer, which holds a batch of rows when the
    // coefficients are not all stored; each row lands in its slot.
    private void QuantizeRow(Comp c, short[] blocks, int my, int slot, byte[] plane, int[] coef)
    {
        // Fills the component's V block rows for MCU row my, left to right; blocks outside the
        // visible extent get all-zero AC and a copied DC so their coded DC difference is zero.
        int tq = c.Tq, pbw = c.BlocksPerLine * 8;
        for (int vOff = 0; vOff < c.V; vOff++)
        {
            int by = my * c.V + vOff;
            // Storage row: absolute when the frame is stored whole, else relative to the slot.
            int sy = _storesAll ? by : slot * c.V + vOff;
            var nz = blocks.AsSpan(sy * c.BlocksPerLine * 64, c.BlocksPerLine * 64);
            // Only block rows below the scaled image height are not real.
            bool real = by < c.HeightInBlocks;
            for (int bx = 0; bx < c.BlocksPerLine; bx++)
            {
                var out64 = nz.Slice(bx * 64, 64);
                if (real && bx < c.WidthInBlocks)
                {
                    JpegFdct.ForwardQuantize(
                        plane.AsSpan(vOff * 8 * pbw + bx * 8), pbw,
                        _quant[tq], _recip[tq], JpegConstants.Zigzag, out64);
                }
                else if (real)
                {
                    // Right of the visible block: copy its left neighbour's DC.
                    out64.Clear();
                    // bx - 1 has just been written, since columns are filled left to right.
                    out64[0] = nz[(bx - 1) * 64];
                }
                else if (vOff > 0)
                {
                    // Below the visible block: copy the DC from the row above.
                    out64.Clear();
                    // Last column of this MCU's H group: with H = 2, bx 4 and 5 both take column
                    // 5. That block one row up is coded just before this one in interleaved order,
                    // and the next block copies the same value, so each padding DC difference is
                    // zero.
                    int srcLeft = ((bx / c.H) * c.H) + c.H - 1;
                    out64[0] = blocks[((sy - 1) * c.BlocksPerLine + srcLeft) * 64];
                }
                else
                {
                    // Any other padding block is left all zero.
                    out64.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Adds AC symbol counts for the component's V block rows in MCU row my. A single-component
    /// frame counts only visible blocks, matching its non-interleaved scan; otherwise every padded
    /// block is counted, as the interleaved scan codes them all.
    /// </summary>
    private void CountRowAc(Comp c, short[] blocks, int my, int slot, long[] freq)
    {
        for (int v = 0; v < c.V; v++)
        {
            int by = my * c.V + v;
            bool real = _comps.Length != 1 || by < c.HeightInBlocks;
            // Rows past a single component's visible extent are not coded.
            if (!real) continue;
            int cols = _comps.Length == 1 ? c.WidthInBlocks : c.BlocksPerLine;
            int sy = _storesAll ? by : slot * c.V + v;
            var nz = blocks.AsSpan(sy * c.BlocksPerLine * 64, c.BlocksPerLine * 64);
            for (int b = 0; b < cols; b++) JpegEntropyEncoder.CountAc(nz.Slice(b * 64, 64), freq);
        }
    }

    // Transform, quantize and code in one pass.  Rows are read one chunk at a
    // time and each row is appended in order as soon as it and all earlier
    // rows are done.  When nothing is coded (optimizing frame, no restart
    // markers) the pass counts Huffman frequencies instead and collects the DC
    // predictor state the scans start from.
    private void RunRows(bool code)
    {
        RowScratch[] scratch = Array.Empty<RowScratch>();
        int failed = 0;
        int rowsPerMcu = 8 * _vmax, fw = _mcusX * 8 * _hmax;
        int channelCount = _frame.Format.ChannelCount;
        int workers = Math.Max(1, Math.Min(_degree, _mcusY));
        workers = 1 << (31 - BitOperations.LeadingZeroCount((uint)workers)); // chunks must be whole batches
        int batch = workers;
        int chunkRows = Math.Max(128 / rowsPerMcu, batch);
        int inputBytes = Math.Max(1, _width * channelCount * rowsPerMcu);
        int n = _comps.Length;
        // DC of the first and last coded block of each MCU row per component, indexed my * n + c;
        // they yield DC differences across row boundaries.
        var firstDc = new int[_mcusY * n];
        var lastDc = new int[_mcusY * n];
        // published[my] is set once row my's lastDc entries are stored; row my + 1 waits on it
        // before coding.
        var published = new int[_mcusY];
        // rowDone and the row writers are indexed by position in the current chunk and reused for
        // each chunk.
        var rowDone = new int[code ? chunkRows : 0];
        var appendLock = new object();
        byte[]? input = null;
        JpegBitWriter[]? rowWriters = null;
        JpegEntropyEncoder[]? rowEncoders = null;
        try
        {
            input = PooledTileStore.Instance.Rent(checked(inputBytes * chunkRows));
            // All scratch is created up front, before any row is transformed.
            scratch = new RowScratch[workers];
            for (int k = 0; k < workers; k++)
            {
                var s = RowScratch.Rent(n);
                scratch[k] = s;
                for (int c = 0; c < n; c++)
                {
                    s.Full[c] = Pools<byte>.Pool.Rent(fw * rowsPerMcu);
                    s.Planes[c] = Pools<byte>.Pool.Rent(_comps[c].BlocksPerLine * 8 * 8 * _comps[c].V);
                }
                if (!_storesAll)
                {
                    s.Blocks = new short[n][];
                    for (int c = 0; c < n; c++)
                        s.Blocks[c] = Pools<short>.Pool.Rent(checked(_comps[c].BlocksPerLine * _comps[c].V * 64));
                }
            }
            if (code)
            {
                // Each row codes into its own memory-backed writer, and finished
                // rows are appended in order as soon as they and all earlier rows
                // are complete.
                rowWriters = new JpegBitWriter[chunkRows];
                rowEncoders = new JpegEntropyEncoder[chunkRows];
                for (int k = 0; k < rowWriters.Length; k++)
                {
                    rowWriters[k] = new JpegBitWriter();
                    rowEncoders[k] = new JpegEntropyEncoder(rowWriters[k]);
                }
            }
            // next hands out rows to workers; nextAppend is the next row whose bytes go to the
            // output.
            int chunkLimit = 0, chunkFirst = 0, next = 0, nextAppend = 0;
            // Each worker drains rows until the chunk is gone and codes those of
            // its rows that complete, in order.
            void Work(int w)
            {
                var sc = scratch[w];
                try
                {
                    // Rows are claimed in increasing order through the atomic counter, so row my -
                    // 1 is always claimed before row my, which the predictor wait below depends
                    // on.
                    int my;
                    while ((my = Interlocked.Increment(ref next) - 1) < chunkLimit) Row(my, sc);
                }
                catch
                {
                    // Raised before rethrowing so rows spinning on a predecessor that will never
                    // publish give up.
                    Volatile.Write(ref failed, 1);
                    throw;
                }
            }
            void Row(int my, RowScratch sc)
            {
                // Transforms row my into the stored frame or the worker's own one-row buffer (slot
                // 0), then either counts it or codes it into its chunk slot's writer.
                int usable = Math.Min(rowsPerMcu, _height - my * rowsPerMcu);
                int vRows = (usable + _vmax - 1) / _vmax, padRows = vRows * _vmax;
                ConvertRows(input!.AsSpan((my - chunkFirst) * inputBytes, inputBytes), usable, padRows, sc.Full, fw);
                for (int c = 0; c < n; c++)
                {
                    var comp = _comps[c];
                    short[] blocks = _storesAll ? comp.Blocks : sc.Blocks![c];
                    short[] coded = blocks;
                    int slot = 0;
                    Downsample(sc.Full[c], fw, padRows, comp, sc.Planes[c], vRows);
                    QuantizeRow(comp, blocks, my, slot, sc.Planes[c], sc.Coef);
                    if (!code) CountRowAc(comp, blocks, my, slot, sc.AcFreq[comp.Tq]);
                    // Last block row of this MCU row in storage; with column BlocksPerLine - 1 it
                    // locates the last block coded for the component in the row under interleaved
                    // order.
                    int ly = _storesAll ? my * comp.V + comp.V - 1 : comp.V - 1;
                    lastDc[my * n + c] = coded[(ly * comp.BlocksPerLine + comp.BlocksPerLine - 1) * 64];
                }
                if (!code)
                {
                    // Counting pass: intra-row DC categories go to the worker's tally and the
                    // row's first DC to firstDc; nothing is coded.
                    CountRowDc(my, sc, firstDc);
                    return;
                }
                // Row output: the row's own writer, with the DC predictors carried
                // from the previous row's last blocks.
                Volatile.Write(ref published[my], 1);
                var rw = rowWriters![my - chunkFirst];
                var re = rowEncoders![my - chunkFirst];
                rw.Reset();
                re.Reset();
                Span<int> pred = stackalloc int[n];
                // Row 0 starts from zero predictors, as at the start of a scan.
                if (my > 0)
                {
                    var spin = new SpinWait();
                    while (Volatile.Read(ref published[my - 1]) == 0)
                    {
                        // A failed worker may never publish; this row returns undone while the
                        // exception ends the encode.
                        if (Volatile.Read(ref failed) != 0) return;
                        spin.SpinOnce();
                    }
                    for (int c = 0; c < n; c++) pred[c] = lastDc[(my - 1) * n + c];
                }
                // Interleaved MCU order: for each MCU, each component's V by H blocks.
                for (int bx = 0; bx < _mcusX; bx++)
                    for (int c = 0; c < n; c++)
                    {
                        var comp = _comps[c];
                        short[] blocks = _storesAll ? comp.Blocks : sc.Blocks![c];
                        short[] coded = blocks;
                        for (int vOff = 0; vOff < comp.V; vOff++)
                        {
                            // Absolute block row in the whole-frame array, or the block row inside
                            // the worker's buffer.
                            int sy = _storesAll ? my * comp.V + vOff : vOff;
                            for (int hOff = 0; hOff < comp.H; hOff++)
                            {
                                int blockIdx = (sy * comp.BlocksPerLine + bx * comp.H + hOff) * 64;
                                re.EncodeBaseline(coded.AsSpan(blockIdx, 64), ref pred[c], _dc[comp.DcTable], _ac[comp.AcTable]);
                            }
                        }
                    }
                // Marks the row's writer complete; Append then copies every consecutive finished
                // row.
                Volatile.Write(ref rowDone[my - chunkFirst], 1);
                Append();
            }
            for (int first = 0; first < _mcusY;)
            {
                _ct.ThrowIfCancellationRequested();
                // Each chunk is read once, then chunkFirst, next and nextAppend restart at its
                // first row and its rows go to up to workers threads.
                chunkLimit = Math.Min(first + chunkRows, _mcusY);
                int srcY0 = first * rowsPerMcu;
                int srcH = Math.Min(chunkLimit * rowsPerMcu, _height) - srcY0;
                _frame.ReadRegion(new ImageRect(0, srcY0, _width, srcH), input!, 0);
                chunkFirst = first;
                next = first;
                nextAppend = first;
                Array.Clear(rowDone);
                int used = Math.Min(workers, chunkLimit - first);
                if (used == 1) Work(0);
                else Parallel.For(0, used, new ParallelOptions { MaxDegreeOfParallelism = used, CancellationToken = _ct }, Work);
                if (code)
                {
                    // Final sweep after all workers have joined, so any finished rows left pending
                    // reach the output before the next chunk reuses the writers.
                    Append();
                }
                first += chunkRows;
            }
            if (!code)
            {
                for (int my = 0; my < _mcusY; my++)
                    for (int c = 0; c < n; c++)
                    {
                        // Cross-row DC difference: this row's first DC minus the previous row's
                        // last DC, or minus 0 for row 0.
                        int delta = firstDc[my * n + c] - (my == 0 ? 0 : lastDc[(my - 1) * n + c]);
                        // Category is the bit length of the absolute difference: -5 gives 101b,
                        // category 3; 0 gives category 0.
                        _dc[_comps[c].DcTable].Freq[32 - BitOperations.LeadingZeroCount((uint)Math.Abs(delta))]++;
                    }
                // Per-worker tallies are summed into the tables.
                foreach (var s in scratch)
                    for (int t = 0; t < 2; t++)
                    {
                        // Worker tallies go straight into the tables here, which is why
                        // RunOptimizedScan skips _acFreq when counts are done.
                        for (int v = 0; v < 257; v++) _ac[t].Freq[v] += s.AcFreq[t][v];
                        for (int v = 0; v < s.DcFreq[t].Length; v++) _dc[t].Freq[v] += s.DcFreq[t][v];
                    }
            }
            // Failure funnels through one flag: spinning waiters notice it and
            // stop instead of waiting for a row that will never be published.
            void Append()
            {
                do
                {
                    // Only one thread appends at a time; a thread that misses the lock leaves its
                    // row to the holder.
                    if (!Monitor.TryEnter(appendLock)) return;
                    try
                    {
                        // Appending stops at the first unfinished row, so bytes reach the output
                        // in row order.
                        while (nextAppend < chunkLimit && Volatile.Read(ref rowDone[nextAppend - chunkFirst]) != 0)
                        {
                            _w.AppendRaw(rowWriters![nextAppend - chunkFirst]);
                            nextAppend++;
                        }
                    }
                    finally { Monitor.Exit(appendLock); }
                    // A row finished between the last check and the unlock would
                    // strand here until some later row completes: re-check, and go
                    // around again if we left work behind.
                }
                while (Volatile.Read(ref nextAppend) is var pending && pending < chunkLimit && Volatile.Read(ref rowDone[pending - chunkFirst]) != 0);
            }
        }
        finally
        {
            // Pools get back the input, per-worker buffers and row writers even when a worker
            // threw.
            if (input is not null) PooledTileStore.Instance.Return(input);
            foreach (var w in rowWriters ?? Array.Empty<JpegBitWriter>()) w?.Dispose();
            if (scratch is not null)
                foreach (var s in scratch)
                {
                    if (s is null) continue;
                    foreach (var b in s.Full) if (b is not null) Pools<byte>.Pool.Return(b);
                    foreach (var b in s.Planes) if (b is not null) Pools<byte>.Pool.Return(b);
                    if (s.Blocks is not null)
                        foreach (var b in s.Blocks) if (b is not null) Pools<short>.Pool.Return(b);
                    s.Return();
                }
        }
    }

    private void CountRowDc(int my, RowScratch sc, int[] firstDc)
    {
        // Counts DC difference categories inside MCU row my in interleaved order and records the
        // row's first DC in firstDc; e.g. DCs 10, 12, 7 add categories 2 and 3.
        for (int c = 0, n = _comps.Length; c < n; c++)
        {
            var comp = _comps[c];
            var blocks = _storesAll ? comp.Blocks : sc.Blocks![c];
            var freq = sc.DcFreq[comp.DcTable];
            // Storage block row where this MCU row begins: absolute in the stored frame, 0 in the
            // worker's buffer.
            int row0 = _storesAll ? my * comp.V * comp.BlocksPerLine : 0;
            int prev = blocks[row0 * 64];
            firstDc[my * n + c] = prev;
            for (int x = 0; x < _mcusX; x++)
                for (int v = 0; v < comp.V; v++)
                    for (int h = 0; h < comp.H; h++)
                        if (x != 0 || v != 0 || h != 0)
                        {
                            int bi = ((_storesAll ? my * comp.V + v : v) * comp.BlocksPerLine + x * comp.H + h) * 64;
                            int val = blocks[bi], delta = val - prev; prev = val;
                            freq[32 - BitOperations.LeadingZeroCount((uint)Math.Abs(delta))]++;
                        }
        }
    }

    // --- Scans -----------------------------------------------------------

    private void BeginScan()
    {
        // Every scan starts with zero DC predictors, a reset entropy coder and a fresh restart
        // count.
        foreach (var c in _comps) c.Pred = 0;
        _enc.Reset();
        _restartCounter = 0;
        _restartIndex = 0;
    }

    private void EndScan(JpegHuffmanEncodeTable? ac)
    {
        // A progressive AC scan may end with a pending end-of-band run, emitted before the
        // padding.
        if (ac is not null) _enc.EmitEobRun(ac);
        // Pads the last byte with 1-bits.
        _w.AlignWithOnes();
    }

    // Restart interval counting is by MCU.  restartCounter counts MCUs since the
    // last marker; restartIndex is the modulo-8 RSTn number.
    private int _restartCounter, _restartIndex;

    /// <summary>
    /// Called before each MCU. With interval 2, MCUs 0 and 1 only count up, MCU 2 finds the counter
    /// at 2 and is preceded by RST0, MCU 4 by RST1; no marker comes before the first MCU or after
    /// the last.
    /// </summary>
    private void RestartIfDue(JpegHuffmanEncodeTable? acForEob)
    {
        int interval = _o.RestartInterval;
        if (interval == 0) return;
        if (_restartCounter == interval)
        {
            // Each restart interval ends the way a scan does: EOB run flushed, then byte
            // alignment.
            if (acForEob is not null) _enc.EmitEobRun(acForEob);
            _w.AlignWithOnes();
            // Counting passes still align and reset predictors, so the DC differences they tally
            // match the coded ones, but write no marker.
            if (!_w.Counting) _w.WriteMarker(0xD0 + (_restartIndex & 7)); // RSTn
            _restartIndex++;
            _restartCounter = 0;
            foreach (var c in _comps) c.Pred = 0;
        }
        // The counter includes the MCU about to be coded.
        _restartCounter++;
    }

    // Codes one MCU row of the current batch in order, emitting restart markers
    // as they fall due.
    private void EncodeMcuRowSequential(int my)
    {
        // Codes one MCU row from the batch buffer at _slot; predictors carry in Comp.Pred across
        // rows and batches.
        for (int bx = 0; bx < _mcusX; bx++)
        {
            RestartIfDue(acForEob: null);
            for (int c = 0; c < _comps.Length; c++)
            {
                var comp = _comps[c];
                for (int v = 0; v < comp.V; v++)
                    for (int h = 0; h < comp.H; h++)
                    {
                        int blockIdx = ((_slot * comp.V + v) * comp.BlocksPerLine + bx * comp.H + h) * 64;
                        _enc.EncodeBaseline(comp.Blocks.AsSpan(blockIdx, 64), ref comp.Pred, _dc[comp.DcTable], _ac[comp.AcTable]);
                    }
            }
        }
    }

    // Each MCU row is coded independently (its own writer and entropy coder) while
    // the predictors chain through the coefficients computed by ProduceBlocks; the
    // raw rows are then appended in order.  Bit-identical to the serial path by
    // construction.  ProduceBlocks keeps one batch of rows live at a time (per-row
    // slots), so the encode fuses with the transform.
    private JpegBitWriter[]? _rowWriters;
    private JpegEntropyEncoder[]? _rowEncoders;

    private void EncodeBatchParallel(int first, int count)
    {
        // Writers are reallocated only for a larger batch, the old ones disposed first; Dispose
        // releases the last set.
        if (_rowWriters is null || _rowWriters.Length < count)
        {
            if (_rowWriters is not null) foreach (var wr in _rowWriters) wr.Dispose();
            _rowWriters = new JpegBitWriter[count];
            _rowEncoders = new JpegEntropyEncoder[count];
            for (int i = 0; i < count; i++)
            {
                _rowWriters[i] = new JpegBitWriter();
                _rowEncoders[i] = new JpegEntropyEncoder(_rowWriters[i]);
            }
        }
        var writers = _rowWriters;
        var encoders = _rowEncoders!;
        int comps = _comps.Length;
        var startPred = new int[comps];
        // Predictors left by the previous batch seed the batch's first row.
        for (int c = 0; c < comps; c++) startPred[c] = _comps[c].Pred;
        Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = count, CancellationToken = _ct }, k =>
        {
            writers[k].Reset();
            var encoder = encoders[k];
            encoder.Reset();
            var pred = new int[comps];
            for (int c = 0; c < comps; c++)
            {
                var comp = _comps[c];
                // Later rows start from the last block of the row above in the batch buffer (slot
                // k - 1, block row V - 1, last column), the block coded just before them serially.
                pred[c] = k == 0 ? startPred[c]
                    : comp.Blocks[((k - 1) * comp.V + comp.V - 1) * comp.BlocksPerLine * 64 + (comp.BlocksPerLine - 1) * 64];
            }
            for (int bx = 0; bx < _mcusX; bx++)
                for (int c = 0; c < comps; c++)
                {
                    var comp = _comps[c];
                    for (int v = 0; v < comp.V; v++)
                        for (int h = 0; h < comp.H; h++)
                        {
                            int blockIdx = ((k * comp.V + v) * comp.BlocksPerLine + bx * comp.H + h) * 64;
                            encoder.EncodeBaseline(comp.Blocks.AsSpan(blockIdx, 64), ref pred[c], _dc[comp.DcTable], _ac[comp.AcTable]);
                        }
                }
        });
        // Appended in slot order, which is row order.
        for (int k = 0; k < count; k++) _w.AppendRaw(writers[k]);
        for (int c = 0; c < comps; c++)
        {
            var comp = _comps[c];
            // The batch's final DC becomes the predictor for the next batch.
            comp.Pred = comp.Blocks[((count - 1) * comp.V + comp.V - 1) * comp.BlocksPerLine * 64 + (comp.BlocksPerLine - 1) * 64];
        }
    }

    /// <summary>
    /// Counts symbols for the scan unless counts are done, builds optimal tables for the slots the
    /// scan uses, resends their DHTs, writes the SOS and codes the scan.
    /// </summary>
    private void RunOptimizedScan(ScanSpec s, bool progressive, bool countsDone)
    {
        bool wantDc = !progressive || (s.Ss == 0 && s.Ah == 0);
        bool wantAc = !progressive || s.Ss > 0;
        foreach (int ci in s.Comps) { _comps[ci].DcTable = _comps[ci].Tq; _comps[ci].AcTable = _comps[ci].Tq; }

        if (!countsDone)
        {
            foreach (var t in _dc) Array.Clear(t.Freq);
            foreach (var t in _ac) Array.Clear(t.Freq);
            // Counting mode: the scan runs over the same coefficients with the same restart
            // handling but only tallies.
            _w.Counting = true;
            // Sequential AC frequencies are tallied as blocks are produced; the
            // counting pass only adds DC.
            _enc.DcOnly = !_o.Progressive;
            EncodeStoredScan(s, progressive);
            _enc.DcOnly = false;
            _w.Counting = false;
        }
        // Adds AC tallies gathered during ProduceBlocks; skipped when RunRows has already summed
        // counts into the tables.
        if (_countAc && !countsDone)
            for (int t = 0; t < 2; t++)
                for (int v = 0; v < 257; v++) _ac[t].Freq[v] += _acFreq[t][v];
        bool needDcY = false, needDcC = false, needAcY = false, needAcC = false;
        foreach (int ci in s.Comps)
        {
            // Slot 0 serves component 0 and every CMYK channel, slot 1 the RGB chroma components.
            if (wantDc) { if (_comps[ci].DcTable == 0) needDcY = true; else needDcC = true; }
            if (wantAc) { if (_comps[ci].AcTable == 0) needAcY = true; else needAcC = true; }
        }
        // Only the tables this scan's codes come from are rebuilt.
        if (needDcY) _dc[0].BuildOptimal();
        if (needDcC) _dc[1].BuildOptimal();
        if (needAcY) _ac[0].BuildOptimal();
        if (needAcC) _ac[1].BuildOptimal();
        // Cleared so the rebuilt tables are sent even when an earlier scan already sent that slot.
        Array.Clear(_sentDc); Array.Clear(_sentAc);
        EmitScanTables(s, progressive);
        WriteScanHeader(s, progressive);
        // With coefficients stored for the whole frame and no restart markers, the
        // interleaved baseline scan is coded in parallel across MCU rows; predictors
        // chain through the stored quantized coefficients.
        if (!progressive && _storesAll && _comps.Length > 1 && _o.RestartInterval == 0 && _degree > 1 && _mcusY >= 8)
        {
            EncodeStoredScanParallel();
            return;
        }
        EncodeStoredScan(s, progressive);
    }

    // Interleaved baseline scan over stored coefficients, MCU rows spread across
    // _degree workers (see RunOptimizedScan). Every band is coded into its own
    // writer from the predictors the previous band's last row carries forward, and
    // the writers are appended in order - so the output is bit-identical to the
    // serial row-by-row coding.
    private void EncodeStoredScanParallel()
    {
        // Resets predictors and restart state before the final EndScan; the bands themselves use
        // their own encoders and predictors.
        BeginScan();
        // Bands, not rows: each worker codes a contiguous run of rows, bounded by
        // the frame's row count.
        int bands = Math.Min(_mcusY, _degree * 4);
        var raw = new JpegBitWriter[bands];
        try
        {
            Parallel.For(0, bands, new ParallelOptions { MaxDegreeOfParallelism = _degree, CancellationToken = _ct }, b =>
            {
                // Row ranges by integer division: 50 rows in 16 bands give band 0 rows 0-2, band 1
                // rows 3-5 and band 15 rows 46-49.
                int r0 = (int)((long)_mcusY * b / bands), r1 = (int)((long)_mcusY * (b + 1) / bands);
                var writer = new JpegBitWriter();
                raw[b] = writer;
                var encoder = new JpegEntropyEncoder(writer);
                var pred = new int[_comps.Length];
                if (r0 > 0)
                    for (int c = 0; c < _comps.Length; c++)
                    {
                        var comp = _comps[c];
                        // Last block of row r0 - 1 (block row r0*V - 1, last column), the block
                        // coded just before the band serially.
                        pred[c] = comp.Blocks[((r0 * comp.V - 1) * comp.BlocksPerLine + comp.BlocksPerLine - 1) * 64];
                    }
                for (int my = r0; my < r1; my++)
                    for (int bx = 0; bx < _mcusX; bx++)
                        for (int c = 0; c < _comps.Length; c++)
                        {
                            var comp = _comps[c];
                            for (int v = 0; v < comp.V; v++)
                                for (int h = 0; h < comp.H; h++)
                                {
                                    int blockIdx = ((my * comp.V + v) * comp.BlocksPerLine + bx * comp.H + h) * 64;
                                    encoder.EncodeBaseline(comp.Blocks.AsSpan(blockIdx, 64), ref pred[c], _dc[comp.DcTable], _ac[comp.AcTable]);
                                }
                        }
            });
            for (int k = 0; k < bands; k++)
            {
                // Each band is appended in order then disposed; the null lets the finally skip it.
                _w.AppendRaw(raw[k]);
                raw[k].Dispose();
                raw[k] = null!;
            }
        }
        finally { foreach (var wr in raw) wr?.Dispose(); }
        EndScan(null);
    }

    /// <summary>
    /// Codes, or in counting mode tallies, one scan. Without whole-frame coefficients it repeats
    /// the transform from pixels; otherwise it walks the stored blocks.
    /// </summary>
    private void EncodeStoredScan(ScanSpec s, bool progressive)
    {
        BeginScan();
        if (!_storesAll)
        {
            // Tables are final, so rows are coded straight from the transform, in parallel.
            if (!_w.Counting && !progressive && _o.RestartInterval == 0 && _degree >= 2)
            {
                // Frequencies are known: code the rows directly, fused with the transform.
                RunRows(code: true);
            }
            else if (_w.Counting || _o.RestartInterval != 0 || _degree < 2)
            {
                // Counting or restart markers need the MCU order that serial per-row coding gives.
                ProduceBlocks(EncodeMcuRowSequential, batchDone: null);
            }
            else
            {
                ProduceBlocks(null, EncodeBatchParallel);
            }
            EndScan(null);
            return;
        }
        bool interleaved = s.Comps.Length > 1;
        JpegHuffmanEncodeTable? lastAc = null;
        // A non-interleaved scan treats each block as an MCU and covers only the visible blocks,
        // e.g. 13 luma columns at width 100 rather than the padded 14.
        int nMcus = interleaved ? _mcusY : _comps[s.Comps[0]].HeightInBlocks;
        int nCols = interleaved ? _mcusX : _comps[s.Comps[0]].WidthInBlocks;
        for (int my = 0; my < nMcus; my++)
        {
            _ct.ThrowIfCancellationRequested();
            for (int bx = 0; bx < nCols; bx++)
            {
                // In an AC scan the pending EOB run is flushed with the scan's AC table before
                // each restart marker.
                RestartIfDue(progressive && s.Ss > 0 ? _ac[_comps[s.Comps[0]].AcTable] : null);
                if (interleaved)
                {
                    foreach (int ci in s.Comps)
                    {
                        var comp = _comps[ci];
                        for (int v = 0; v < comp.V; v++)
                            for (int h = 0; h < comp.H; h++)
                            {
                                int bi = ((my * comp.V + v) * comp.BlocksPerLine + bx * comp.H + h) * 64;
                                EncodeBlock(s, progressive, comp, bi, ref lastAc);
                            }
                    }
                }
                else
                {
                    var comp = _comps[s.Comps[0]];
                    // Non-interleaved: my is the block row and bx the block column.
                    int bi = (my * comp.BlocksPerLine + bx) * 64;
                    EncodeBlock(s, progressive, comp, bi, ref lastAc);
                }
            }
        }
        EndScan(progressive && s.Ss > 0 ? _ac[_comps[s.Comps[0]].AcTable] : null);
    }

    /// <summary>
    /// Dispatches one block to the coding step the scan needs: baseline, first DC pass with point
    /// transform Al, DC refinement bit, or a first or refining AC pass over Ss..Se.
    /// </summary>
    private void EncodeBlock(ScanSpec s, bool progressive, Comp c, int idx, ref JpegHuffmanEncodeTable? lastAc)
    {
        ReadOnlySpan<short> nz = c.Blocks.AsSpan(idx, 64);
        if (!progressive)
        {
            _enc.EncodeBaseline(nz, ref c.Pred, _dc[c.DcTable], _ac[c.AcTable]);
            return;
        }
        if (s.Ss == 0)
        {
            if (s.Ah == 0) _enc.EncodeDcFirst(nz, ref c.Pred, _dc[c.DcTable], s.Al);
            else _enc.EncodeDcRefine(nz, s.Al);
            return;
        }
        lastAc = _ac[c.AcTable];
        if (s.Ah == 0) _enc.EncodeAcFirst(nz, lastAc, s.Ss, s.Se, s.Al);
        else _enc.EncodeAcRefine(nz, lastAc, s.Ss, s.Se, s.Al);
    }

    /// <summary>
    /// Components of a scan, its spectral band Ss..Se, and successive-approximation bit positions
    /// Ah (previous pass) and Al (this pass).
    /// </summary>
    private sealed class ScanSpec
    {
        public int[] Comps = Array.Empty<int>();
        public int Ss, Se, Ah, Al;
    }

    // Selects the spectral-selection-only progressive script; off by default.
    internal static bool SpectralOnlyScript;

    /// <summary>
    /// Default script: DC at half precision, component 0's AC 1-5, each other component's full AC
    /// at Al 1, component 0's AC 6-63, then refinements of component 0's AC, DC, the other
    /// components' AC and component 0's AC; ten scans for three components, six for gray.
    /// </summary>
    private List<ScanSpec> ProgressiveScript()
    {
        int n = _comps.Length;
        var all = Enumerable.Range(0, n).ToArray();
        if (SpectralOnlyScript)
        {
            // Spectral-selection only: one interleaved DC scan then, per component,
            // one non-interleaved AC scan - everything at full precision.
            // Successive approximation stays the default.
            var spectral = new List<ScanSpec> { new() { Comps = all, Ss = 0, Se = 0, Ah = 0, Al = 0 } };
            for (int c = 0; c < n; c++)
                spectral.Add(new() { Comps = new[] { c }, Ss = 1, Se = 63, Ah = 0, Al = 0 });
            return spectral;
        }
        var scans = new List<ScanSpec>
        {
            new() { Comps = all, Ss = 0, Se = 0, Ah = 0, Al = 1 },
            new() { Comps = new[] { 0 }, Ss = 1, Se = 5, Ah = 0, Al = 2 },
        };
        // Other components go in descending index order, e.g. 2 then 1.
        for (int c = n - 1; c >= 1; c--) scans.Add(new() { Comps = new[] { c }, Ss = 1, Se = 63, Ah = 0, Al = 1 });
        scans.Add(new() { Comps = new[] { 0 }, Ss = 6, Se = 63, Ah = 0, Al = 2 });
        // Refines component 0's AC from two dropped bits to one; its last scan brings it to full
        // precision.
        scans.Add(new() { Comps = new[] { 0 }, Ss = 1, Se = 63, Ah = 2, Al = 1 });
        scans.Add(new() { Comps = all, Ss = 0, Se = 0, Ah = 1, Al = 0 });
        for (int c = n - 1; c >= 1; c--) scans.Add(new() { Comps = new[] { c }, Ss = 1, Se = 63, Ah = 1, Al = 0 });
        scans.Add(new() { Comps = new[] { 0 }, Ss = 1, Se = 63, Ah = 1, Al = 0 });
        return scans;
    }

    /// <summary>
    /// Anything other than 4:4:4, 4:2:2 or 4:4:0 falls back to 2x2 luma factors.
    /// </summary>
    internal static (int h, int v) Sub(JpegSubsampling s) => s switch
    {
        JpegSubsampling.Yuv444 => (1, 1),
        JpegSubsampling.Yuv422 => (2, 1),
        JpegSubsampling.Yuv440 => (1, 2),
        _ => (2, 2),
    };
}
