/*
 * Turns RGB rows into a lossy VP8 key frame. AddRows converts pixels into padded YUV420 planes.
 * Run then measures each macroblock's activity and clusters it into four segments, each with its
 * own quantizer, lambdas and filter strength. It then codes every macroblock by trying chroma,
 * 16x16 and 4x4 luma predictions and keeping the lowest rate-distortion score. Coding stores each
 * row's quantized levels in a compact byte form and gathers token statistics; WriteStream picks
 * coefficient probabilities, writes header and modes into partition 0 and replays the stored
 * levels into the token partition. Analysis and coding can run on several workers; in coding each
 * row waits on the row above through _rowProgress and shares the frame-wide top borders and
 * contexts.
 */
using System.Buffers.Binary;
using OneImage.Kernels;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace OneImage.Codecs.WebP;

/// <summary>
/// Lossy WebP (VP8) key-frame encoder: activity analysis and segmentation, intra mode decisions by rate-distortion score,
/// quantization and the two-partition bitstream.
/// </summary>
internal sealed class VP8Encoder
{
    /// <summary>
    /// Offsets into the 32-byte-stride work buffers. YOff is row 1 column 8 (40 = 32 + 8), so the
    /// row above and the columns left of the 16x16 luma fit in the same buffer. U starts at row 18
    /// column 8 (584 = 18 * 32 + 8) and V at row 18 column 24, side by side for eight rows.
    /// </summary>
    private const int YOff = 40, UOff = 584, VOff = 600, Bps = 32;
    /// <summary>
    /// Four segments match the two-level segment tree that WriteStream writes with three
    /// probabilities.
    /// </summary>
    private const int NumSegments = 4;

    /// <summary>
    /// _mbw and _mbh round the size up to whole 16x16 macroblocks; _ys and _uvs are the padded luma
    /// and chroma strides. A 100-pixel width gives 7 macroblocks, _ys 112 and _uvs 56.
    /// </summary>
    private readonly int _w, _h, _mbw, _mbh, _ys, _uvs;
    /// <summary>
    /// _effort sets how much of the mode search runs: below 1 there is no 4x4 trial; from 1 to 4
    /// the best 3 sub-block modes are coded, at 5 the best 5, from 6 all 10.
    /// </summary>
    private readonly int _quality, _effort;
    private readonly CancellationToken _token;
    /// <summary>
    /// Caps the worker count of both row passes.
    /// </summary>
    private readonly int _degree;

    /// <summary>YUV420 of the input.</summary>
    private readonly byte[] _srcY, _srcU, _srcV;

    // Bottom reconstructed row of each macroblock row, the top border of the next row.
    private readonly byte[][] _topY, _topU, _topV;
    /// <summary>
    /// Segment index 0..3 of each macroblock in raster order, set by AssignSegments.
    /// </summary>
    private readonly byte[] _mbSegment;
    /// <summary>
    /// Chroma DC and AC offsets added to every segment's quantizer index and written as deltas in
    /// the frame header.
    /// </summary>
    private int _dqUvDc, _dqUvAc;
    /// <summary>
    /// Rounded mean chroma score of all macroblocks; it sets _dqUvAc.
    /// </summary>
    private int _uvAlpha;
    /// <summary>Per-segment quantizers, lambdas and filter strengths.</summary>
    private readonly Segment[] _seg = new Segment[NumSegments];
    /// <summary>Coefficient levels of a macroblock row (VP8 format), spilled until the stream is written.</summary>
    private readonly byte[][] _rowLevels;
    /// <summary>
    /// Per row, the count of macroblocks already coded. The row's worker writes it with
    /// Volatile.Write after storing the reconstruction, and the row below polls it with
    /// Volatile.Read, so the stored pixels are visible once the count is.
    /// </summary>
    private int[] _rowProgress = [];

    /// <summary>
    /// Per-macroblock decisions from the coding pass that WriteStream replays: the 4x4 flag, the
    /// 16x16 and chroma modes, sixteen 4x4 modes and the all-zero skip flag.
    /// </summary>
    private readonly byte[] _isI4, _yMode, _uvMode, _bModes, _skip;
    /// <summary>Intra mode of the 4x4 block above (the frame-wide row), and of the 4x4 blocks left of the current macroblock.</summary>
    private readonly byte[] _intraTop;
    /// <summary>
    /// Used only by the mode partition pass in WriteStream; coding workers keep their left modes in
    /// Scratch.IntraLeft.
    /// </summary>
    private readonly byte[] _intraLeft = new byte[4];

    /// <summary>Nonzero contexts: 4 luma, 2+2 chroma, then Y2. Above per macroblock column, left for the current row.</summary>
    private readonly byte[] _nzTop, _nzLeft = new byte[9];

    /// <summary>
    /// The coding pass's workers, kept so WriteStream can sum their token statistics.
    /// </summary>
    private Scratch[] _scratches = [];

    /// <summary>
    /// Levels per macroblock: 16 for Y2, 16 luma blocks of 16 and 8 chroma blocks of 16, which is
    /// 400.
    /// </summary>
    private const int LevelsPerMb = 16 + 256 + 128;

    /// <summary>
    /// Sizes every plane and per-macroblock array from the padded size. A 100x50 image gives 7x4
    /// macroblocks, a 112-wide luma plane 64 rows high and chroma planes a quarter of that. The
    /// rows of _topY, _topU and _topV are allocated later, by EncodeMacroblocks.
    /// </summary>
    private VP8Encoder(int w, int h, int quality, int effort, int degree, CancellationToken token)
    {
        _degree = degree;
        _w = w;
        _h = h;
        _quality = quality;
        _effort = effort;
        _token = token;
        _mbw = (w + 15) >> 4;
        _mbh = (h + 15) >> 4;
        _ys = _mbw * 16;
        _uvs = _mbw * 8;
        var lumaCount = _ys * _mbh * 16;
        _srcY = new byte[lumaCount];
        _srcU = new byte[lumaCount / 4];
        _srcV = new byte[lumaCount / 4];
        _topY = new byte[_mbh][];
        _topU = new byte[_mbh][];
        _topV = new byte[_mbh][];
        var macroblocks = _mbw * _mbh;
        _mbSegment = new byte[macroblocks];
        _rowLevels = new byte[_mbh][];
        _isI4 = new byte[macroblocks];
        _yMode = new byte[macroblocks];
        _uvMode = new byte[macroblocks];
        _bModes = new byte[macroblocks * 16];
        _skip = new byte[macroblocks];
        _intraTop = new byte[_mbw * 4];
        _nzTop = new byte[_mbw * 9];
    }

    /// <summary>Encodes a whole RGBA frame into a VP8 key frame.</summary>
    public static byte[] Encode(byte[] rgba, int width, int height, int quality, int effort, CancellationToken token, int degree = 1)
    {
        // Stride 4 steps over the fourth byte, since AddRows reads only the first three bytes of
        // each pixel. The single call covers row h, so it also fills the padding rows.
        var encoder = Create(width, height, quality, effort, token, degree);
        encoder.AddRows(rgba, 4, 0, height);
        return encoder.Finish();
    }

    /// <summary>Creates an encoder that takes its rows through <see cref="AddRows"/>.</summary>
    public static VP8Encoder Create(int width, int height, int quality, int effort, CancellationToken token, int degree = 1)
        => new(width, height, quality, effort, degree, token);

    /// <summary>Ends the run. All rows up to the size given at construction need to have been added before this is called.</summary>
    public byte[] Finish() => Run();

    // 16.16 fixed-point BT.601 luma with the 16 offset, rounded.
    private static int RgbToY(int r, int g, int b) => (16839 * r + 33059 * g + 6420 * b + YuvHalf + (16 << YuvFix)) >> YuvFix;
    /// <summary>
    /// YuvHalf rounds, and 16 &lt;&lt; YuvFix adds the luma offset. Black gives 16; white gives
    /// (56318 * 255 + 32768 + 1048576) &gt;&gt; 16 = 235.
    /// </summary>
    private const int YuvFix = 16, YuvHalf = 1 << (YuvFix - 1);

    /// <summary>Adds the rounding and the 128 offset, drops 18 fractional bits and saturates to [0, 255].</summary>
    private static int ClipUv(int uv, int rounding)
    {
        // The shift is 18 bits because the inputs are sums of four pixels, two bits more than
        // YuvFix, and the 128 offset is shifted the same way. Grey with r = g = b = 4 * 128 sums
        // to zero in both chroma formulas and gives 128.
        uv = (uv + rounding + (128 << (YuvFix + 2))) >> (YuvFix + 2);
        // Any bit above the low eight means the value left [0, 255]; its sign then picks 0 or 255.
        return (uv & ~0xFF) == 0 ? uv : (uv < 0 ? 0 : 255);
    }

    /// <summary>BT.601 chroma of a sum of four pixels, hence the two extra fractional bits.</summary>
    private static int RgbToU(int r, int g, int b, int rounding) => ClipUv(-9719 * r - 19081 * g + 28800 * b, rounding);
    private static int RgbToV(int r, int g, int b, int rounding) => ClipUv(28800 * r - 24116 * g - 4684 * b, rounding);

    /// <summary>Converts <paramref name="rows"/> rows starting at <paramref name="firstRow"/>, <paramref name="bpp"/> bytes per pixel in R,G,B order, to YUV420. The padding up to whole macroblocks repeats the nearest source pixel.</summary>
    [System.Runtime.CompilerServices.MethodImpl(AggressiveOptimization)]
    public void AddRows(ReadOnlySpan<byte> pixels, int bpp, int firstRow, int rows)
    {
        var w = _w;
        var h = _h;
        var end = firstRow + rows;
        var end16 = end >= h ? _mbh * 16 : end; // the last call also fills the padding rows

        // Y counts frame rows, while Sy indexes the caller's span, which starts at firstRow. Rows
        // past h repeat row h - 1, and columns past w repeat column w - 1.
        for (var Y = firstRow; Y < end16; Y++)
        {
            var Sy = Math.Min(Y, h - 1) - firstRow;
            var row = Sy * w;
            for (var X = 0; X < _ys; X++)
            {
                var Sx = Math.Min(X, w - 1);
                var o = (row + Sx) * bpp;
                _srcY[Y * _ys + X] = (byte)RgbToY(pixels[o], pixels[o + 1], pixels[o + 2]);
            }
        }

        // Each chroma sample averages a 2x2 pixel block through the four-pixel sum. Both rows of a
        // pair are read from this call's span, so every call but the last needs an even firstRow
        // and an even row count: with an odd firstRow, the first pair starts at firstRow - 1 and
        // Sy0 is -1.
        for (var y = firstRow >> 1; y < end16 >> 1; y++)
        {
            var Sy0 = Math.Min(2 * y, h - 1) - firstRow;
            var Sy1 = Math.Min(2 * y + 1, h - 1) - firstRow;
            var row0 = Sy0 * w;
            var row1 = Sy1 * w;
            for (var x = 0; x < _uvs; x++)
            {
                var Sx0 = Math.Min(2 * x, w - 1);
                var Sx1 = Math.Min(2 * x + 1, w - 1);
                var o00 = (row0 + Sx0) * bpp;
                var o01 = (row0 + Sx1) * bpp;
                var o10 = (row1 + Sx0) * bpp;
                var o11 = (row1 + Sx1) * bpp;
                var r = pixels[o00] + pixels[o01] + pixels[o10] + pixels[o11];
                var g = pixels[o00 + 1] + pixels[o01 + 1] + pixels[o10 + 1] + pixels[o11 + 1];
                var b = pixels[o00 + 2] + pixels[o01 + 2] + pixels[o10 + 2] + pixels[o11 + 2];
                // The rounding 1 << (YuvFix + 1) is half of the 1 << (YuvFix + 2) divisor, so the
                // four-pixel average rounds to nearest.
                _srcU[y * _uvs + x] = (byte)RgbToU(r, g, b, 1 << (YuvFix + 1));
                _srcV[y * _uvs + x] = (byte)RgbToV(r, g, b, 1 << (YuvFix + 1));
            }
        }
    }

    // libwebp's mapping from quality to compression.
    private static double QualityToCompression(double c)
    {
        // A piecewise line whose two pieces meet at 0.5 for c = 0.75, then a cube root. Quality 75
        // gives 0.5 and about 0.794; quality 50 gives 0.333 and about 0.693.
        var c2 = c < 0.75 ? c * (2.0 / 3.0) : 2.0 * c - 1.0;
        return Math.Pow(c2, 1.0 / 3.0);
    }

    private static int Clip(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>The whole encode: analysis and segmentation, quantizer setup, macroblock coding, then the bitstream.</summary>
    private byte[] Run()
    {
        // The order is fixed. SetupSegments needs the segment alphas and _uvAlpha from Analyze,
        // coding needs the quantizers and lambdas, and WriteStream needs the levels, decisions and
        // statistics of the coding pass.
        Analyze();
        SetupSegments();
        EncodeMacroblocks();
        return WriteStream();
    }

    /// <summary>Per-macroblock activity analysis; fills the complexity histogram and the per-macroblock alpha. Rows are independent except for the shared histogram.</summary>
    private void Analyze()
    {
        var mbCount = _mbw * _mbh;

        // Written by macroblock index, so workers write disjoint entries without locking.
        var mbAlpha = new int[mbCount];

        // One Scratch per worker, each with its own histogram and chroma sum, so rows share no
        // counters while the pass runs.
        var scratch = new Scratch[Workers(_mbh)];
        RunRows(scratch, false, (s, mby) => AnalyzeRow(s, mby, mbAlpha));

        var alphaHist = new int[256];
        long uvAlphaSum = 0;
        foreach (var s2 in scratch)
        {
            if (s2 == null) continue;
            for (var i = 0; i < 256; i++) alphaHist[i] += s2.Alphas[i];
            uvAlphaSum += s2.UvAlphaSum;
        }
        // Rounded mean: a sum of 455 over 10 macroblocks gives (455 + 5) / 10 = 46.
        _uvAlpha = (int)((uvAlphaSum + mbCount / 2) / mbCount);

        AssignSegments(alphaHist, mbAlpha);
    }

    /// <summary>Activity of one macroblock row under the first two luma and chroma predictions.</summary>
    private void AnalyzeRow(Scratch s, int mby, int[] mbAlpha)
    {
        Span<short> coef = stackalloc short[16];
        var distribution = s.Distribution;
        var work = s.Work;
        for (var mbx = 0; mbx < _mbw; mbx++)
        {
            // Borders here come from the source planes, not from a reconstruction, so analysis
            // does not depend on coding order and its rows can run in any order.
            VP8Borders.Prepare(work, _srcY, _srcU, _srcV, _ys, _uvs, mbx, mby, _mbw);
            LoadSource(s, mbx, mby);

            // Luma activity under the first two 16x16 predictions.
            var i16Score = -1;
            // Only predictions 0 and 1 are tried, and the larger alpha of the two is kept.
            for (var offIdx = 0; offIdx < 2; offIdx++)
            {
                var off = offIdx == 0 ? 0 : 1;
                Predict.Block(work, YOff, 16, off, mbx > 0, mby > 0);
                // Each prediction gets a fresh histogram of its 16 blocks' coefficients.
                Array.Clear(distribution);
                for (var i = 0; i < 16; i++)
                {
                    // Block i sits at row i >> 2 and column i & 3 of 4x4 blocks. For i = 6 the
                    // source offset is 4 * 16 + 8 = 72 at stride 16, and the work offset is YOff +
                    // 4 * Bps + 8.
                    var srcOff = (i >> 2) * 4 * 16 + (i & 3) * 4;
                    VP8Fwd.Fdct(s.SrcMb, srcOff, 16, work, YOff + (i >> 2) * 4 * Bps + (i & 3) * 4, coef);
                    AddToDistribution(distribution, coef);
                }
                i16Score = Math.Max(i16Score, GetAlpha(distribution));
            }

            // Chroma activity under the first two chroma predictions.
            var uvScore = -1;
            for (var offIdx = 0; offIdx < 2; offIdx++)
            {
                var off = offIdx == 0 ? 0 : 1;
                Predict.Block(work, UOff, 8, off, mbx > 0, mby > 0);
                Predict.Block(work, VOff, 8, off, mbx > 0, mby > 0);
                Array.Clear(distribution);
                for (var i = 0; i < 4; i++)
                {
                    // The four 4x4 blocks of each 8x8 chroma plane: U source at 256, V 64 bytes
                    // later, both at stride 8. U and V coefficients share one histogram.
                    var srcBase = 256 + (i >> 1) * 4 * 8 + (i & 1) * 4;
                    VP8Fwd.Fdct(s.SrcMb, srcBase, 8, work, UOff + (i >> 1) * 4 * Bps + (i & 1) * 4, coef);
                    AddToDistribution(distribution, coef);
                    VP8Fwd.Fdct(s.SrcMb, srcBase + 8 * 8, 8, work, VOff + (i >> 1) * 4 * Bps + (i & 1) * 4, coef);
                    AddToDistribution(distribution, coef);
                }
                uvScore = Math.Max(uvScore, GetAlpha(distribution));
            }

            // Luma and chroma mixed 3:1 into the histogram bucket.
            var activity = Clip((255 - (3 * i16Score + uvScore + 2) / 4), 0, 255);
            s.Alphas[activity]++;
            mbAlpha[mby * _mbw + mbx] = activity;
            // The raw chroma score, not the mixed activity, feeds _uvAlpha.
            s.UvAlphaSum += uvScore;
        }
    }

    /// <summary>Number of row workers: at most <see cref="_degree"/> and the row count, at least one.</summary>
    private int Workers(int rows) => Math.Max(1, Math.Min(_degree, rows));

    /// <summary>Runs <paramref name="fn"/> on every macroblock row on <paramref name="scratch"/>.Length workers; serial at one worker.</summary>
    private void RunRows(Scratch[] scratch, bool coding, Action<Scratch, int> fn)
    {
        var workers = scratch.Length;
        // With one worker, rows run in order on the calling thread, with a cancellation check
        // before each row.
        if (workers == 1)
        {
            var s = scratch[0] = new Scratch(_ys, _uvs, coding);
            for (var mby = 0; mby < _mbh; mby++)
            {
                _token.ThrowIfCancellationRequested();
                fn(s, mby);
            }
            return;
        }

        // Starting at -1 makes the first Interlocked.Increment hand out row 0. Rows are handed out
        // in ascending order, so a row that a coding worker waits on was already claimed by
        // another running worker.
        var next = -1;
        // The token in ParallelOptions cancels the loop, and the in-loop check stops workers
        // between rows.
        Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = _token }, wi =>
        {
            // Rows are taken in order from a shared counter.
            var s = scratch[wi] = new Scratch(_ys, _uvs, coding);
            for (;;)
            {
                _token.ThrowIfCancellationRequested();
                var mby = Interlocked.Increment(ref next);
                if (mby >= _mbh) break;
                fn(s, mby);
            }
        });
    }

    /// <summary>
    /// Waits until the row above has finished macroblock <paramref name="x"/> + 1, or its last macroblock.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(AggressiveOptimization)]
    private void WaitForRowAbove(int y, int x)
    {
        // Row 0 has no row above.
        if (y == 0) return;
        // Waiting for x + 2 keeps the above-right macroblock coded, because its bottom row gives
        // the 4x4 blocks their above-right pixels. For example, x = 3 waits for 5 finished
        // macroblocks; the last column only needs the whole row.
        var needed = Math.Min(x + 2, _mbw);
        // Fast path before setting up a SpinWait.
        if (Volatile.Read(ref _rowProgress[y - 1]) >= needed) return;
        for (var spin = new SpinWait(); Volatile.Read(ref _rowProgress[y - 1]) < needed; )
        {
            _token.ThrowIfCancellationRequested();
            // An argument of -1 turns off SpinWait's Sleep(1) step, so the thread only spins and
            // yields.
            spin.SpinOnce(-1);
        }
    }

    private static void AddToDistribution(int[] distribution, ReadOnlySpan<short> coef)
    {
        for (var n = 0; n < 16; n++)
        {
            var v = Math.Abs(coef[n]) >> 3; // 3-bit shift, clamped to the last bucket
            distribution[v > 31 ? 31 : v]++;
        }
    }

    /// <summary>libwebp's alpha from a coefficient histogram: 510 times the last populated of the 32 buckets over the largest count, 0 when no bucket holds more than one.</summary>
    private static int GetAlpha(int[] distribution)
    {
        var max = 0;
        var last = 1;
        for (var i = 0; i < 32; i++)
        {
            var d = distribution[i];
            if (d > 0)
            {
                if (d > max) max = d;
                last = i;
            }
        }
        // Example: a largest count of 8 with bucket 5 as the last populated gives 510 * 5 / 8 =
        // 318; a histogram whose counts are all 1 or 0 returns 0.
        return max <= 1 ? 0 : 510 * last / max;
    }

    /// <summary>Evenly spaced centers over the used alpha range, then up to 6 weighted k-means iterations; fills _seg and _mbSegment.</summary>
    private void AssignSegments(int[] alphas, int[] mbAlpha)
    {
        var centers = new int[NumSegments];
        // The used range runs from the first to the last nonempty bucket.
        var min = 0;
        while (min <= 255 && alphas[min] == 0) min++;
        var max = 255;
        while (max > min && alphas[max] == 0) max--;
        var range = max - min;
        // The initial centers split the range into eight parts and take the odd ones: min 40 and
        // max 200 give 60, 100, 140 and 180.
        for (var i = 0; i < NumSegments; i++) centers[i] = min + (2 * (i + 1) - 1) * range / (2 * NumSegments);
        var map = new int[256];
        var alpha = 0;

        var sum = new int[NumSegments];
        var weights = new int[NumSegments];
        // At most six assign-and-update rounds of a one-dimensional k-means, weighted by bucket
        // counts.
        for (var i = 0; i < 6; i++)
        {
            Array.Clear(sum);
            Array.Clear(weights);
            // k only moves forward as the buckets ascend. It advances while the next center is
            // strictly closer, so a tie stays with the lower segment.
            var k = 0;
            for (var a = min; a <= max; a++)
            {
                if (alphas[a] == 0) continue;
                while (k + 1 < NumSegments && Math.Abs(a - centers[k + 1]) < Math.Abs(a - centers[k])) k++;
                // map keeps this round's assignment; after the loop it gives each macroblock the
                // segment of its alpha bucket.
                map[a] = k;
                sum[k] += a * alphas[a];
                weights[k] += alphas[a];
            }
            var displacement = 0;
            alpha = 0;
            var totalWeight = 0;
            for (var k2 = 0; k2 < NumSegments; k2++)
            {
                // A segment with no weight keeps its center and adds nothing to the mean.
                if (weights[k2] == 0) continue;
                // Rounded weighted mean of the bucket values assigned to the segment.
                var newCenter = (sum[k2] + weights[k2] / 2) / weights[k2];
                displacement += Math.Abs(centers[k2] - newCenter);
                centers[k2] = newCenter;
                alpha += newCenter * weights[k2];
                totalWeight += weights[k2];
            }
            // alpha becomes the count-weighted mean of the new centers; Math.Max keeps the divisor
            // nonzero.
            alpha = (alpha + totalWeight / 2) / Math.Max(1, totalWeight);
            // Stops once the centers moved less than 5 in total.
            if (displacement < 5) break;
        }
        // Uses the map from the last assignment round, which was made before that round's centers
        // moved.
        for (var i = 0; i < mbAlpha.Length; i++) _mbSegment[i] = (byte)map[mbAlpha[i]];

        // Per-segment alpha relative to the weighted mean and beta relative to the lowest center, both scaled by the center range.
        var min2 = centers[0];
        var max2 = centers[0];
        for (var i = 1; i < NumSegments; i++)
        {
            if (centers[i] < min2) min2 = centers[i];
            if (centers[i] > max2) max2 = centers[i];
        }
        // Keeps the divisor nonzero when every center is the same.
        if (max2 == min2) max2 = min2 + 1;
        for (var i = 0; i < NumSegments; i++)
        {
            // Example: centers 60, 100, 140 and 180 with mean 120 over a range of 120. Segment 0
            // gets Alpha 255 * -60 / 120 = -127 and Beta 0; segment 3 gets Alpha 127 and Beta 255.
            _seg[i] = new Segment
            {
                Alpha = Clip(255 * (centers[i] - alpha) / (max2 - min2), -127, 127),
                Beta = Clip(255 * (centers[i] - min2) / (max2 - min2), 0, 255),
            };
        }
    }

    /// <summary>Builds the per-segment quantizers, lambdas and initial filter strengths (sns strength 50).</summary>
    private void SetupSegments()
    {
        // sns is the strength 50 as a fraction, and dqScale scales Alpha into the exponent.
        const double sns = 50.0 / 100.0, dqScale = 0.9 / 128.0;
        var c = QualityToCompression(_quality / 100.0);
        for (var i = 0; i < NumSegments; i++)
        {
            // A higher Alpha lowers the exponent; since c is below 1, this raises Math.Pow(c,
            // expn) and lowers Quant. At quality 75 (c about 0.794), Alpha 0 gives Quant 26, and
            // Alpha 127 (exponent about 0.554) gives Quant 15.
            var expn = 1.0 - sns * dqScale * _seg[i].Alpha;
            var seg = Math.Pow(c, expn);
            // The quantizer index stays in 0..127, the index range of the DC and AC tables.
            _seg[i].Quant = Clip((int)(127.0 * (1.0 - seg)), 0, 127);
        }

        // Chroma AC offset from the mean chroma activity, halved and clamped to [-4, 6]; chroma DC offset fixed at -2.
        _dqUvAc = (_uvAlpha - 64) * 10 / 255;
        // Example: _uvAlpha 200 gives 136 * 10 / 255 = 5, halved to 2; _uvAlpha 64 gives 0, and
        // the header then carries no chroma AC delta.
        _dqUvAc = Clip(_dqUvAc * 50 / 100, -4, 6);
        _dqUvDc = Clip(-2, -15, 15);

        for (var i = 0; i < NumSegments; i++)
        {
            var seg = _seg[i];
            var q = seg.Quant;
            var yDc = VP8Tables.DcQLookup[Clip(q, 0, 127)];
            var yAc = VP8Tables.AcQLookup[Clip(q, 0, 127)];
            // Y2: twice the DC table entry, and the AC entry scaled by 155/100 with a floor of 8.
            var y2Dc = VP8Tables.DcQLookup[Clip(q, 0, 127)] * 2;
            // 101581 / 65536 is about 1.55, so an AC entry of 40 gives 62.
            var y2Ac = Math.Max(8, (VP8Tables.AcQLookup[Clip(q, 0, 127)] * 101581) >> 16);
            var uvDc = VP8Tables.DcQLookup[Clip(q + _dqUvDc, 0, 117)];
            var uvAc = VP8Tables.AcQLookup[Clip(q + _dqUvAc, 0, 127)];
            seg.Y1 = new VP8QuantMatrix(yDc, yAc, 96, 110, true);
            seg.Y2 = new VP8QuantMatrix(y2Dc, y2Ac, 96, 108, false);
            seg.Uv = new VP8QuantMatrix(uvDc, uvAc, 110, 115, false);
            // Each lambda grows with the square of a step, so coarser segments weigh rate more
            // heavily against distortion in Score. LambdaI16 follows the Y2 AC step, and the
            // others follow the Y1 or chroma AC step.
            seg.LambdaI16 = 3 * y2Ac * y2Ac;
            seg.LambdaI4 = (3 * yAc * yAc) >> 7;
            seg.LambdaUv = (3 * uvAc * uvAc) >> 6;
            seg.LambdaMode = (yAc * yAc) >> 7;

            // Initial filter strength from the segment's AC quantizer and beta.
            var fs = ((VP8Tables.AcQLookup[Clip(q, 0, 127)] >> 2) * 300) / (256 + seg.Beta);
            // Example: an AC entry of 40 gives (10 * 300) / 256 = 11 with Beta 0 and 3000 / 511 =
            // 5 with Beta 255. Results below 2 become 0, and results above 63 become 63.
            seg.FilterStrength = fs < 2 ? 0 : (fs > 63 ? 63 : fs);
        }
    }

    /// <summary>Raises each segment's filter strength to the level its largest recorded edge calls for; clamped to [0, 63], the table's own range.</summary>
    private void AdjustFilterStrength()
    {
        for (var i = 0; i < NumSegments; i++)
        {
            var seg = _seg[i];
            // Example: MaxEdge 4 and a Y2.Q[1] of 40 give 160 >> 3 = 20, so LevelsFromDelta[20] is
            // compared; edges over 63 use the last entry.
            var edge = (seg.MaxEdge * seg.Y2.Q[1]) >> 3;
            var flevel = LevelsFromDelta[Math.Min(edge, 63)];
            // Only raises the strength set by SetupSegments, never lowers it.
            if (flevel > seg.FilterStrength) seg.FilterStrength = flevel;
        }
    }

    /// <summary>
    /// Maps a clipped edge value 0..63 to a filter level; it is read only through Math.Min(edge,
    /// 63).
    /// </summary>
    private static readonly byte[] LevelsFromDelta =
    [
        0, 1, 2, 3, 5, 6, 7, 8, 9, 11, 12, 13, 14, 15, 17, 18,
        20, 21, 23, 24, 26, 27, 29, 30, 32, 33, 35, 36, 38, 39, 41, 42,
        44, 45, 47, 48, 50, 51, 53, 54, 56, 57, 59, 60, 62, 63, 63, 63,
        63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63, 63,
    ];

    /// <summary>
    /// Cost of each 16x16 mode's branch bits, indexed by mode; the bit pairs match the ones
    /// WriteStream writes for modes 0 to 3.
    /// </summary>
    private static readonly int[] I16ModeBits =
    [
        BitsOf(156, 0) + BitsOf(163, 0),
        BitsOf(156, 1) + BitsOf(128, 1),
        BitsOf(156, 0) + BitsOf(163, 1),
        BitsOf(156, 1) + BitsOf(128, 0),
    ];

    /// <summary>
    /// Cost of each 4x4 mode under each of the 100 top/left mode contexts, at index context * 10 +
    /// mode, built once from the key-frame mode probabilities.
    /// </summary>
    private static readonly ushort[] SubModeBits = BuildSubModeBits();

    /// <summary>Copies the macroblock's source luma (16x16) and chroma (two 8x8 blocks) into SrcMb.</summary>
    private void LoadSource(Scratch s, int mbx, int mby)
    {
        // SrcMb layout: 16x16 luma at 0 with stride 16, then 8x8 U at 256 and 8x8 V at 320, both
        // with stride 8.
        for (var i = 0; i < 16; i++)
        {
            Buffer.BlockCopy(_srcY, (mby * 16 + i) * _ys + mbx * 16, s.SrcMb, i * 16, 16);
        }
        for (var i = 0; i < 8; i++)
        {
            var c = (mby * 8 + i) * _uvs + mbx * 8;
            Buffer.BlockCopy(_srcU, c, s.SrcMb, 256 + i * 8, 8);
            Buffer.BlockCopy(_srcV, c, s.SrcMb, 320 + i * 8, 8);
        }
    }

    /// <summary>Cost of coding <paramref name="bit"/> with probability <paramref name="prob"/>.</summary>
    private static int BitsOf(int prob, int bit) => VP8Fwd.BitCost(bit, prob);

    /// <summary>
    /// Fills the work buffer's borders from reconstructed pixels: the left side from the worker's
    /// current row buffers, the top from the row above's saved bottom row. Row 0 passes empty top
    /// rows.
    /// </summary>
    private void PrepareRec(Scratch s, byte[] w, int mbx, int mby)
    {
        if (mby > 0) VP8Borders.PrepareFiltered(w, s.RecY, s.RecU, s.RecV, _topY[mby - 1], _topU[mby - 1], _topV[mby - 1], _ys, _uvs, mbx, mby, 0, _mbw);
        else VP8Borders.PrepareFiltered(w, s.RecY, s.RecU, s.RecV, [], [], [], _ys, _uvs, mbx, mby, 0, _mbw);
    }


    /// <summary>Chooses the modes and codes every macroblock, rows in parallel with each row waiting on the one above; gathers the token statistics and the edge levels.</summary>
    private void EncodeMacroblocks()
    {
        // The shared top contexts start at zero, as for a row with nothing above.
        Array.Clear(_intraTop);
        Array.Clear(_nzTop);
        _rowProgress = new int[_mbh];

        // Bottom-row buffers for every row but the last.
        for (var y = 0; y < _mbh - 1; y++)
        {
            _topY[y] = new byte[_ys];
            _topU[y] = new byte[_uvs];
            _topV[y] = new byte[_uvs];
        }

        var scratch = new Scratch[Workers(_mbh)];
        RunRows(scratch, true, (s, mby) =>
        {
            // Left contexts restart at each row.
            Array.Clear(s.IntraLeft);
            Array.Clear(s.NzLeft);
            // Each row's levels start at the beginning of the worker's buffer.
            s.RowLevelsLength = 0;
            for (var x = 0; x < _mbw; x++)
            {
                // Besides the pixels, the wait ensures that _intraTop and _nzTop for this column
                // already hold the row above's values.
                WaitForRowAbove(mby, x);
                EncodeMacroblock(s, x, mby);
                // Published only after the macroblock's bottom row and contexts are stored.
                Volatile.Write(ref _rowProgress[mby], x + 1);
            }
            // The used part is copied out, because the worker reuses its buffer for its next row.
            _rowLevels[mby] = s.RowLevels.AsSpan(0, s.RowLevelsLength).ToArray();
        });
        _scratches = scratch;
        // The workers' largest edge levels, merged per segment.
        foreach (var s in scratch)
        {
            // Null entries are skipped.
            for (var i = 0; s != null && i < NumSegments; i++)
            {
                _seg[i].MaxEdge = Math.Max(_seg[i].MaxEdge, s.MaxEdge[i]);
            }
        }
    }

    /// <summary>A mutable copy of the default coefficient probabilities.</summary>
    private static byte[] DefaultProbs() => VP8Tables.DefaultCoeffProbs.ToArray();

    /// <summary>Chooses the chroma and luma modes of one macroblock, stores its levels and contexts, and keeps its reconstruction as the border of its neighbours.</summary>
    private void EncodeMacroblock(Scratch s, int mbx, int mby)
    {
        var mb = mby * _mbw + mbx;
        var seg = _seg[_mbSegment[mb]];
        // Borders are rebuilt for each macroblock from reconstructed pixels, unlike the source
        // borders of the analysis pass.
        PrepareRec(s, s.Work, mbx, mby);
        LoadSource(s, mbx, mby);

        // Chroma first, then 16x16 luma, then 4x4 luma against the 16x16 score.
        var uvMode = ChooseUv(s, mbx, mby, seg, s.Uv);
        var bestI16 = ChooseI16(s, mbx, mby, seg, s.I16);
        var isI4 = false;
        // TryI4 gets the 16x16 result scored with LambdaMode, the same lambda it uses for its
        // running total. It rebuilds its borders itself, because the 16x16 trials overwrote the
        // luma area.
        if (_effort >= 1) isI4 = TryI4(s, mbx, mby, seg, s.I4, ModeScore(s.I16.Dist, s.I16.Rate, seg));
        var src = isI4 ? s.I4 : s.I16;

        // A 16x16 trial without luma AC but with a Y2 block and high distortion records its largest low-frequency Y2 level for the filter strength.
        var i16Levels = s.I16.Levels;
        var only1 = true;
        for (var i = 16; i < 272 & only1; i++) only1 = i16Levels[i] == 0 || (i - 16) % 16 == 0;
        var hasAc = false;
        for (var i = 0; i < 16 && !hasAc; i++) hasAc = i16Levels[i] != 0;
        if (only1 && hasAc && s.I16Distortion > 20 * seg.Y1.Q[0])
        {
            // Only Y2 positions 1, 2 and 4 are examined; the largest magnitude is kept per segment
            // in the worker's MaxEdge.
            var maxLevel = Math.Max(Math.Abs(i16Levels[1]), Math.Max(Math.Abs(i16Levels[2]), Math.Abs(i16Levels[4])));
            s.MaxEdge[_mbSegment[mb]] = Math.Max(s.MaxEdge[_mbSegment[mb]], maxLevel);
        }

        _isI4[mb] = (byte)(isI4 ? 1 : 0);
        _yMode[mb] = (byte)bestI16;
        _uvMode[mb] = (byte)uvMode;
        // BModes are stored only for 4x4 macroblocks, and WriteStream reads them only when _isI4
        // is set.
        if (isI4) Array.Copy(src.BModes, 0, _bModes, mb * 16, 16);

        // merged holds the levels to be coded: luma and Y2 from the winning candidate, chroma from
        // ChooseUv.
        var merged = new Span<short>(s.Merged, 0, 272 + 128);
        src.Levels.AsSpan(0, 272).CopyTo(merged);
        s.Uv.Levels.AsSpan(272, 128).CopyTo(merged[272..]);
        if (isI4) merged[..16].Clear(); // no Y2 block in 4x4 mode
        var skip = true;
        foreach (var l in merged)
        {
            if (l != 0)
            {
                skip = false;
                break;
            }
        }
        // A macroblock is skipped when all 400 levels are zero, the 16x16 mode's Y2 block
        // included.
        _skip[mb] = (byte)(skip ? 1 : 0);

        // Skipped macroblocks store nothing, and ScanTokens relies on _skip to know there is no
        // entry to read.
        if (!skip) AppendLevels(s, merged);

        // Advances the shared top contexts and this worker's left contexts and counts token
        // statistics, in the same order that ScanTokens will use.
        UpdateContexts(s, mbx, mb, isI4, merged);

        // The chosen reconstruction is the left border of the next macroblock.
        for (var i = 0; i < 16; i++)
        {
            src.Recon.AsSpan(YOff + i * Bps, 16).CopyTo(s.RecY.AsSpan(i * _ys + mbx * 16));
        }
        for (var i = 0; i < 8; i++)
        {
            var p = i * _uvs + mbx * 8;
            s.Uv.Recon.AsSpan(UOff + i * Bps, 8).CopyTo(s.RecU.AsSpan(p));
            s.Uv.Recon.AsSpan(VOff + i * Bps, 8).CopyTo(s.RecV.AsSpan(p));
        }

        // The bottom row is the top border of the next macroblock row.
        if (mby < _mbh - 1)
        {
            s.RecY.AsSpan(15 * _ys + mbx * 16, 16).CopyTo(_topY[mby].AsSpan(mbx * 16));
            s.RecU.AsSpan(7 * _uvs + mbx * 8, 8).CopyTo(_topU[mby].AsSpan(mbx * 8));
            s.RecV.AsSpan(7 * _uvs + mbx * 8, 8).CopyTo(_topV[mby].AsSpan(mbx * 8));
        }
    }

    /// <summary>Appends one macroblock's levels: for each of the 25 blocks a count up to the last nonzero level, then each level zigzag-coded in one byte, or two above 127.</summary>
    private static void AppendLevels(Scratch s, ReadOnlySpan<short> lv)
    {
        // Worst case: 25 count bytes plus two bytes for each of the 400 levels. When the buffer
        // grows, it at least doubles.
        var needed = s.RowLevelsLength + 25 + LevelsPerMb * 2;
        if (needed > s.RowLevels.Length)
        {
            // Uninitialized memory is enough, because only bytes below RowLevelsLength are ever
            // read.
            var grown = GC.AllocateUninitializedArray<byte>(Math.Max(needed, s.RowLevels.Length * 2));
            s.RowLevels.AsSpan(0, s.RowLevelsLength).CopyTo(grown);
            s.RowLevels = grown;
        }
        var dst = s.RowLevels.AsSpan();
        var pos = s.RowLevelsLength;
        for (var b = 0; b < 25; b++)
        {
            var block = lv.Slice(b * 16, 16);
            var n = 16;
            while (n > 0 && block[n - 1] == 0) n--;
            dst[pos++] = (byte)n;
            for (var i = 0; i < n; i++)
            {
                var v = block[i];
                // Zigzag maps signed to unsigned, 3 to 6 and -3 to 5, so small magnitudes of
                // either sign fit in one byte.
                var s2 = (v << 1) ^ (v >> 31); // zigzag
                if (s2 < 128)
                {
                    dst[pos++] = (byte)s2;
                }
                else
                {
                    // The two-byte form holds the low seven bits with the high bit set, then the
                    // rest: s2 = 300 is stored as 172 and 2.
                    dst[pos++] = (byte)(128 | (s2 & 127));
                    dst[pos++] = (byte)(s2 >> 7);
                }
            }
        }
        s.RowLevelsLength = pos;
    }

    /// <summary>Reads one macroblock's levels back (zeros included) and returns the next position in the buffer.</summary>
    private static int ReadLevels(ReadOnlySpan<byte> buf, int pos, Span<short> lv)
    {
        // Clearing first restores the trailing zeros that AppendLevels trimmed.
        lv.Clear();
        for (var b = 0; b < 25; b++)
        {
            var n = buf[pos++];
            var block = lv.Slice(b * 16, n);
            for (var i = 0; i < n; i++)
            {
                int v = buf[pos++];
                // 172 followed by 2 rebuilds 44 | 256 = 300, which decodes to (300 >> 1) ^ 0 =
                // 150; a stored 5 decodes to 2 ^ -1 = -3.
                if (v >= 128) v = (v & 127) | (buf[pos++] << 7);
                block[i] = (short)((v >> 1) ^ -(v & 1));
            }
        }
        return pos;
    }

    private void UpdateContexts(Scratch s, int mbx, int mb, bool i4, ReadOnlySpan<short> lv)
    {
        // Both count pairs are passed, along with whether this macroblock is coded; WriteStream
        // later picks one pair, depending on whether skip flags are used.
        var statsSink = new DualStatsSink(s.StatsOnes, s.StatsTotal, s.StatsOnesCoded, s.StatsTotalCoded, _skip[mb] == 0);
        // Runs the same scan as the token pass, so _nzTop and the worker's NzLeft advance exactly
        // as they will during writing.
        ScanMacroblock(ref statsSink, lv, i4, _nzTop.AsSpan(mbx * 9, 9), s.NzLeft);

        // Bottom-row modes for the macroblock below, right-column modes for the one to the right.
        for (var j = 0; j < 4; j++)
        {
            // A 16x16 macroblock fills its four edge positions with MapMode of its mode.
            _intraTop[mbx * 4 + j] = i4 ? _bModes[mb * 16 + 3 * 4 + j] : MapMode(_yMode[mb]);
        }
        for (var j = 0; j < 4; j++)
        {
            s.IntraLeft[j] = i4 ? _bModes[mb * 16 + j * 4 + 3] : MapMode(_yMode[mb]);
        }
    }

    // The 4x4 mode context value of a 16x16 luma mode.
    private static byte MapMode(int ymode) => (byte)(ymode switch { 0 => 0, 1 => 1, 2 => 2, _ => 3 });

    /// <summary>Index of the last nonzero coefficient in [first, 16), or -1 if all zero.</summary>
    private static int LastNonZero(ReadOnlySpan<short> levels, int first)
    {
        for (var n = 15; n >= first; n--)
        {
            if (levels[n] != 0) return n;
        }
        return -1;
    }

    /// <summary>Adds a 4x4 block's residual into its predicted block in place, saturating to the pixel range; DC only when there is no AC.</summary>
    private static void AddResidual(byte[] buf, int off, int stride, ReadOnlySpan<short> coeffs, bool anyAc, bool anyCoeff)
    {
        // Nothing is added when every coefficient is zero.
        if (!anyCoeff) return;
        if (!anyAc)
        {
            // pred + (dc + 4) >> 3, clamped on add
            var dc = (coeffs[0] + 4) >> 3;
            // Example: a DC of 20 adds (20 + 4) >> 3 = 3 to all 16 pixels.
            for (var y = 0; y < 4; y++)
            {
                var row = buf.AsSpan(off + y * stride, 4);
                for (var x = 0; x < 4; x++)
                {
                    var v = row[x] + dc;
                    row[x] = (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
                }
            }
            return;
        }
        // Blocks with AC get the full inverse transform.
        WebPIdctKernel.Add(coeffs, buf, off, stride);
    }

    /// <summary>
    /// Uses the lambda shared by the 4x4 running total and the 16x16 result it is compared with.
    /// </summary>
    private static long ModeScore(long distortion, int rate256, Segment sp) => Score(distortion, rate256, sp.LambdaMode);

    /// <summary>
    /// Distortion is weighted by 256 and rate by the lambda, and lower is better: distortion 1000,
    /// rate 500 and lambda 12 score 256000 + 6000 = 262000.
    /// </summary>
    private static long Score(long distortion, int rate256, double lambda) => distortion * 256L + (long)(rate256 * lambda);

    /// <summary>Tries the four 16x16 luma predictions with the Y2 and Y1 quantizers and keeps the best by rate-distortion score in <paramref name="best"/>; returns its mode.</summary>
    private int ChooseI16(Scratch s, int mbx, int mby, Segment sp, Cand best)
    {
        var work = s.Work;
        var bestMode = 0;
        best.Score = long.MaxValue;
        // Fresh arrays per call; for every mode, the Y1 nonzero contexts restart from the shared
        // top values and this row's left values.
        var coef = new Span<short>(new short[16]);
        var dc = new Span<short>(new short[16]);
        var wht = new Span<short>(new short[16]);
        var deq = s.Deq;
        var tmp = new Span<short>(s.Tmp.Levels);
        var nzTop = new Span<byte>(new byte[4]);
        var nzLeft = new Span<byte>(new byte[4]);
        for (var off = 0; off < 4; off++)
        {
            Predict.Block(work, YOff, 16, off, mbx > 0, mby > 0);

            // Forward transform of each 4x4 block; the DCs go to the Y2 block.
            for (var i = 0; i < 16; i++)
            {
                WebPFdctKernel.Forward(s.SrcMb, (i >> 2) * 4 * 16 + (i & 3) * 4, 16, work, YOff + (i >> 2) * 4 * Bps + (i & 3) * 4, Bps, coef);
                // deq keeps every block's coefficients for the AC step below.
                coef.CopyTo(deq.AsSpan(i * 16, 16));
                dc[i] = coef[0];
            }
            // Forward WHT of the DCs, quantized; its inverse gives the blocks their reconstructed DC.
            VP8Fwd.Wht(dc, wht);
            tmp.Clear();
            // The Y2 levels go to tmp[0..16), and the Y1 levels follow from index 16.
            var nzDc = sp.Y2.Quantize(wht, tmp.Slice(0, 16), 0);
            VP8Decoder.TransformWht(wht, deq);
            // Scr starts as the prediction, and the residuals are added into it block by block.
            CopyLuma(work, s.Scr);

            // Y2 rate with the above and left Y2 contexts.
            var rate = VP8Cost.BlockCost(tmp[..16], 1, 0, _nzTop[mbx * 9 + 8] + s.NzLeft[8], nzDc);
            // Local copies, so every mode trial starts from the same contexts.
            _nzTop.AsSpan(mbx * 9, 4).CopyTo(nzTop);
            s.NzLeft.AsSpan(0, 4).CopyTo(nzLeft);

            // AC of each block, quantized without its DC, then reconstructed with it.
            for (var i = 0; i < 16; i++)
            {
                var coef16 = deq.AsSpan(i * 16, 16);
                var savedDc = coef16[0];
                // The DC is taken out so the Y1 quantizer sees only AC (first index 1), and its
                // level slot is zeroed; the saved DC goes back for reconstruction.
                coef16[0] = 0;
                var nzAc = sp.Y1.Quantize(coef16, tmp.Slice(16 + i * 16, 16), 1);
                tmp[16 + i * 16] = 0;
                coef16[0] = savedDc;
                var x = i & 3;
                var y = i >> 2;
                rate += VP8Cost.BlockCost(tmp.Slice(16 + i * 16, 16), 0, 1, nzLeft[y] + nzTop[x], nzAc);
                // A Y1 block counts as nonzero when the returned index is at least 1, matching the
                // firstCoeff test in ScanMacroblock.
                var left = (byte)(nzAc >= 1 ? 1 : 0);
                nzLeft[y] = left;
                nzTop[x] = left;
                var hasAc = nzAc >= 1;
                AddResidual(s.Scr, YOff + y * 4 * Bps + x * 4, Bps, coef16, hasAc, hasAc || coef16[0] != 0);
            }
            // Adds the mode's branch bits and the 16x16 flag bit that WriteStream writes with
            // probability 145.
            rate += I16ModeBits[off] + BitsOf(145, 1);

            // Distortion is the luma SSE over the whole 16x16 block.
            var distortion = WebPSseKernel.Sse(s.SrcMb, 0, 16, s.Scr, YOff, Bps, 16);
            var score = Score(distortion, rate, sp.LambdaI16);
            if (score < best.Score)
            {
                best.Score = score;
                best.Dist = distortion;
                best.Rate = rate;
                bestMode = off;
                // Kept for the edge check in EncodeMacroblock.
                s.I16Distortion = distortion;
                tmp.CopyTo(best.Levels);
                CopyLuma(s.Scr, best.Recon);
            }
        }
        return bestMode;
    }

    /// <summary>
    /// 16 rows at stride Bps: 15 * 32 + 16 = 496 bytes from YOff, ending at the last luma pixel.
    /// </summary>
    private static void CopyLuma(byte[] from, byte[] to) => from.AsSpan(YOff, 16 * Bps - Bps + 16).CopyTo(to.AsSpan(YOff));

    private static ushort[] BuildSubModeBits()
    {
        ReadOnlySpan<byte> p = VP8Tables.KeyFrameBModeProbs;
        var bits = new ushort[100 * 10];
        for (var a = 0; a < 100; a++)
        {
            for (var m = 0; m < 10; m++)
            {
                // Each context has nine tree probabilities, and ModeBits sums the costs along the
                // mode's path.
                bits[a * 10 + m] = (ushort)ModeBits(p.Slice(a * 9, 9), m);
            }
        }
        return bits;
    }

    /// <summary>4x4 intra trial: the 16 blocks in source order with neighbour contexts, and RD against the 16x16 score. True if 4x4 wins; <paramref name="cand"/> then holds the modes, levels and reconstruction.</summary>
    private unsafe bool TryI4(Scratch s, int mbx, int mby, Segment sp, Cand cand, long i16Score)
    {
        var work = s.Work;
        // Restores the borders that the 16x16 trials overwrote in the luma area.
        PrepareRec(s, work, mbx, mby);

        // The pixels above and right of the macroblock also serve the right-column blocks of the lower rows.
        for (var y = 3; y < 16; y += 4)
        {
            for (var x = 0; x < 4; x++)
            {
                // Example: block 7 (row 1, column 3) predicts from row 3 above it, and columns
                // 16..19 of that row now hold the pixels above-right of the macroblock.
                work[YOff + y * Bps + 16 + x] = work[YOff - Bps + 16 + x];
            }
        }

        var bModes = cand.BModes;
        var coef = new Span<short>(new short[16]);
        var coefQuant = new Span<short>(new short[16]);
        var nzTop = new Span<byte>(new byte[4]);
        var nzLeft = new Span<byte>(new byte[4]);
        // Local nonzero contexts follow the blocks as they are chosen, seeded from the shared top
        // values and the worker's left values.
        _nzTop.AsSpan(mbx * 9, 4).CopyTo(nzTop);
        s.NzLeft.AsSpan(0, 4).CopyTo(nzLeft);
        var scores = new int[10];
        var order = new int[10];
        Span<short> bestLevels = stackalloc short[16];
        Span<byte> bestRec = stackalloc byte[16];

        // The Y2 slots stay zero, because a 4x4 macroblock has no Y2 block.
        var levels = new Span<short>(cand.Levels);
        levels.Clear();
        CopyLuma(work, cand.Recon);

        var total = 0L;
        // Starts from the 4x4 flag bit, the 0 branch of probability 145.
        var rate = BitsOf(145, 0);
        // Modes are ranked by prediction error; effort 6 and up codes all ten, effort 5 the best five, lower efforts the best three.
        var keep = _effort >= 6 ? 10 : (_effort >= 5 ? 5 : 3);
        var preds = s.Preds;
        var rec4 = s.Rec4;
        for (var i = 0; i < 16; i++)
        {
            var x = i & 3;
            var y = i >> 2;
            var off = YOff + y * 4 * Bps + x * 4;
            var srcOff = y * 4 * 16 + x * 4;
            // Top-row blocks take the modes stored by the row above, and left-column blocks those
            // of the previous macroblock; inner blocks use this trial's choices.
            var topMode = y != 0 ? bModes[(y - 1) * 4 + x] : _intraTop[mbx * 4 + x];
            var leftMode = x != 0 ? bModes[y * 4 + x - 1] : s.IntraLeft[y];
            // ctx ranges over 0..99 and indexes SubModeBits as ctx * 10 + mode.
            var ctx = topMode * 10 + leftMode;

            // All ten predictions, each as a packed 4x4 block.
            Predict.AllSubBlocks(work, off, preds);
            for (var j = 0; j < 10; j++)
            {
                // The ranking uses only the raw prediction error, before any transform.
                scores[j] = (int)WebPSseKernel.Sse(s.SrcMb, srcOff, 16, preds, j * 16, 4, 4);
                order[j] = j;
            }
            for (var i2 = 1; i2 < 10; i2++) // stable insertion sort by ascending score
            {
                var j = order[i2];
                var k = i2 - 1;
                // The strict > keeps equal scores in index order, so ties favour the lower mode.
                while (k >= 0 && scores[order[k]] > scores[j]) { order[k + 1] = order[k]; k--; }
                order[k + 1] = j;
            }

            var bestMode = 0;
            long bestIScore = long.MaxValue;
            var bestRate = 0;
            var bestD = 0L;
            // Only the kept modes are transformed, quantized and scored with rate.
            for (var k = 0; k < keep; k++)
            {
                var mode = order[k];
                WebPFdctKernel.Forward(s.SrcMb, srcOff, 16, preds, mode * 16, 4, coef);
                var nz = sp.Y1.Quantize(coef, coefQuant, 0);
                // rec4 starts as the mode's prediction, and the residual is added in place.
                preds.AsSpan(mode * 16, 16).CopyTo(rec4);
                AddResidual(rec4, 0, 4, coef, HasAc(coefQuant), nz >= 0);
                var d = WebPSseKernel.Sse(s.SrcMb, srcOff, 16, rec4, 0, 4, 4);

                // Rate is the block's token cost under its nonzero context plus the mode's cost
                // under the top/left mode context.
                var r = VP8Cost.BlockCost(coefQuant, 3, 0, nzLeft[y] + nzTop[x], nz) + SubModeBits[ctx * 10 + mode];
                var score = Score(d, r, sp.LambdaI4);
                if (score < bestIScore)
                {
                    bestIScore = score;
                    bestD = d;
                    bestRate = r;
                    bestMode = mode;
                    coefQuant.CopyTo(bestLevels);
                    rec4.AsSpan(0, 16).CopyTo(bestRec);
                }
            }

            // Running totals over the blocks chosen so far.
            total += bestD;
            rate += bestRate;
            if (ModeScore(total, rate, sp) >= i16Score) return false; // 4x4 can no longer beat 16x16
            bModes[i] = (byte)bestMode;
            for (var yy = 0; yy < 4; yy++)
            {
                // The chosen reconstruction also goes into work, so later blocks predict from it.
                bestRec.Slice(yy * 4, 4).CopyTo(work.AsSpan(off + yy * Bps, 4));
                bestRec.Slice(yy * 4, 4).CopyTo(cand.Recon.AsSpan(off + yy * Bps, 4));
            }
            bestLevels.CopyTo(levels.Slice(16 + i * 16, 16));

            // Nonzero contexts for the blocks to the right and below.
            var any = (byte)(LastNonZero(bestLevels, 0) >= 0 ? 1 : 0);
            nzLeft[y] = any;
            nzTop[x] = any;
        }
        // The full 4x4 score is kept in cand.
        cand.Score = ModeScore(total, rate, sp);
        return cand.Score < i16Score;
    }

    private static bool HasAc(ReadOnlySpan<short> lv)
    {
        for (var n = 1; n < 16; n++) { if (lv[n] != 0) return true; }
        return false;
    }

    private static int ModeBits(ReadOnlySpan<byte> p, int mode) => PathBits(VP8Decoder.BModeTreeShared, p, 0, mode);

    /// <summary>
    /// Depth-first search of the mode tree: t &lt;= 0 is the leaf of mode -t, and a positive t is
    /// the next node. Returns the summed cost from node down to the mode's leaf, or -1 when the
    /// mode is not below node.
    /// </summary>
    private static int PathBits(sbyte[] tree, ReadOnlySpan<byte> p, int node, int mode)
    {
        for (var b = 0; b < 2; b++)
        {
            var t = tree[2 * node + b];
            if (t <= 0)
            {
                if (-t == mode) return BitsOf(p[node], b);
            }
            else
            {
                var rest = PathBits(tree, p, t, mode);
                if (rest >= 0) return BitsOf(p[node], b) + rest;
            }
        }
        return -1;
    }

    /// <summary>Tries the four chroma predictions for U and V together; returns the best mode and fills <paramref name="best"/> with its levels and reconstruction.</summary>
    private int ChooseUv(Scratch s, int mbx, int mby, Segment sp, Cand best)
    {
        var work = s.Work;
        best.Score = long.MaxValue;
        var bestMode = 0;

        var coef = new Span<short>(new short[16]);
        var coefQuant = new Span<short>(new short[16]);
        var nzTop = new Span<byte>(new byte[4]);
        var nzLeft = new Span<byte>(new byte[4]);
        // Chroma levels are built in s.Tmp.Levels and copied to best only when a mode wins.
        var levels = s.Tmp.Levels;
        for (var mode = 0; mode < 4; mode++)
        {
            Predict.Block(work, UOff, 8, mode, mbx > 0, mby > 0);
            Predict.Block(work, VOff, 8, mode, mbx > 0, mby > 0);
            CopyChroma(work, s.Scr);
            var rate = 0;

            // U then V; the chroma level slots are cleared for each mode.
            var levCopy = new Span<short>(levels, 16 + 256, 64 * 2);
            levCopy.Clear();
            var dist = 0L;
            for (var ch = 0; ch < 2; ch++)
            {
                var dstBase = ch == 0 ? UOff : VOff;
                var srcBase = 256 + ch * 64;
                // Chroma context slots: U uses 4 and 5, V uses 6 and 7, one per 4x4 column for top
                // and one per 4x4 row for left.
                var nzTopOff = mbx * 9 + 4 + ch * 2;
                var nzLeftOff = 4 + ch * 2;
                _nzTop.AsSpan(nzTopOff, 2).CopyTo(nzTop);
                s.NzLeft.AsSpan(nzLeftOff, 2).CopyTo(nzLeft);
                for (var i = 0; i < 4; i++)
                {
                    var x = i & 1;
                    var y = i >> 1;
                    var dst = dstBase + y * 4 * Bps + x * 4;
                    // The source is at 256 for U or 320 for V, stride 8; each block starts at x *
                    // 4 and y * 4 rows.
                    WebPFdctKernel.Forward(s.SrcMb, srcBase + y * 4 * 8 + x * 4, 8, work, dst, Bps, coef);
                    var nz = sp.Uv.Quantize(coef, coefQuant, 0);
                    AddResidual(s.Scr, dst, Bps, coef, HasAc(coefQuant), nz >= 0);
                    rate += VP8Cost.BlockCost(coefQuant, 2, 0, nzLeft[y] + nzTop[x], nz);
                    var left = (byte)(nz >= 0 ? 1 : 0);
                    nzLeft[y] = left;
                    nzTop[x] = left;
                    coefQuant.CopyTo(levels.AsSpan(16 + 256 + ch * 64 + i * 16, 16));
                }
                // SSE per 8x8 plane, with U and V added together.
                dist += WebPSseKernel.Sse(s.SrcMb, srcBase, 8, s.Scr, dstBase, Bps, 8);
            }

            // Branch costs of the chroma mode tree, the same bits that WriteStream writes for each
            // mode.
            var modeBits = mode switch { 0 => BitsOf(142, 0), 2 => BitsOf(142, 1) + BitsOf(114, 0), 1 => BitsOf(142, 1) + BitsOf(114, 1) + BitsOf(183, 1), _ => BitsOf(142, 1) + BitsOf(114, 1) + BitsOf(183, 0) };
            rate += modeBits;

            var score = Score(dist, rate, sp.LambdaUv);
            if (score < best.Score)
            {
                best.Score = score;
                bestMode = mode;
                levCopy.CopyTo(best.Levels.AsSpan(16 + 256));
                CopyChroma(s.Scr, best.Recon);
            }
        }

        return bestMode;
    }

    /// <summary>
    /// From U's first row to the end of V's eighth row: 7 * 32 + 16 + 8 = 248 bytes, covering both
    /// planes side by side.
    /// </summary>
    private static void CopyChroma(byte[] from, byte[] to) => from.AsSpan(UOff, 7 * Bps + (VOff - UOff) + 8).CopyTo(to.AsSpan(UOff));

    /// <summary>Writes the VP8 key frame: coefficient probability updates from the gathered statistics, the mode partition and the token partition.</summary>
    [System.Runtime.CompilerServices.MethodImpl(AggressiveOptimization)]
    private byte[] WriteStream()
    {
        var mbw = _mbw;
        var mbh = _mbh;
        var mbCount = mbw * mbh;

        // One counter per coefficient probability: 4 block types, 8 bands, 3 contexts and 11 tree
        // nodes.
        var onesAll = new int[4 * 8 * 3 * 11];
        var totalAll = new int[4 * 8 * 3 * 11];
        var onesCoded = new int[4 * 8 * 3 * 11];
        var totalCoded = new int[4 * 8 * 3 * 11];
        // The coding pass over the rows finished before this point, so their count arrays are read here without waiting on them.
        foreach (var s in _scratches)
        {
            for (var i = 0; s != null && i < 4 * 8 * 3 * 11; i++)
            {
                onesAll[i] += s.StatsOnes[i];
                totalAll[i] += s.StatsTotal[i];
                onesCoded[i] += s.StatsOnesCoded[i];
                totalCoded[i] += s.StatsTotalCoded[i];
            }
        }

        var stats = new StatsSink { Ones = onesAll, Total = totalAll };
        var skip = 0;
        for (var i = 0; i < mbCount; i++) skip += _skip[i];
        // Share of coded macroblocks as a probability: 20 skipped of 100 gives 255 * 80 / 100 =
        // 204.
        var noSkipProb = mbCount > 0 ? Clip(255 * (mbCount - skip) / mbCount, 1, 255) : 255;
        // Skip flags are used only when something is skipped and the probability is under 250; 1
        // skipped of 100 gives 252, so no flags.
        var useSkip = skip > 0 && noSkipProb < 250;
        // With flags on, skipped macroblocks write no tokens, so only the counts from coded
        // macroblocks describe the token partition.
        if (useSkip) stats = new StatsSink { Ones = onesCoded, Total = totalCoded };

        var probs = DefaultProbs();
        var origInit = DefaultProbs();
        var updateProba = new bool[4 * 8 * 3 * 11];
        var updateProbs = VP8Tables.CoeffUpdateProbs;
        for (var i = 0; i < 4 * 8 * 3 * 11; i++)
        {
            var n = stats.Total[i];
            if (n == 0) continue;
            var ones = stats.Ones[i];
            var zeros = n - ones;
            // Rounded share of zero branches: 30 zeros in 40 gives (7680 + 20) / 40 = 192.
            var bestp = Clip((zeros * 256 + n / 2) / n, 1, 255);

            // Compares two costs. Keeping the default costs the counts under the default
            // probability plus the update flag written as 0. Updating costs the counts under the
            // new probability, the flag written as 1, and 8 * 256 for the value itself.
            var curSize = (long)zeros * VP8Fwd.BitCost0[origInit[i]] + (long)ones * VP8Fwd.BitCost1[origInit[i]] + VP8Fwd.BitCost0[updateProbs[i]];
            var newSize = zeros * (long)VP8Fwd.BitCost0[bestp] + ones * (long)VP8Fwd.BitCost1[bestp] + VP8Fwd.BitCost1[updateProbs[i]] + 8 * 256;
            if (newSize < curSize)
            {
                updateProba[i] = true;
                probs[i] = (byte)bestp;
            }
        }

        // Segment tree probabilities; segments are coded only when more than one is used.
        var segCounts = new int[NumSegments];
        for (var i = 0; i < _mbSegment.Length; i++) segCounts[_mbSegment[i]]++;
        var tree = new byte[3];
        // tree[0] separates segments 0-1 from 2-3, tree[1] separates 0 from 1, and tree[2]
        // separates 2 from 3.
        tree[0] = ProbOfZero(segCounts[0] + segCounts[1], segCounts[2] + segCounts[3]);
        tree[1] = ProbOfZero(segCounts[0], segCounts[1]);
        tree[2] = ProbOfZero(segCounts[2], segCounts[3]);
        var nonEmpty = 0;
        var firstUsed = 0;
        for (var i = 0; i < NumSegments; i++)
        {
            if (segCounts[i] <= 0) continue;
            nonEmpty++;
            firstUsed = i;
        }
        // With at most one used segment, segmentation is left out, and that segment's settings go
        // into the frame header; with none used, firstUsed stays 0.
        var singleSegment = nonEmpty <= 1;
        var useSeg = singleSegment ? _seg[firstUsed] : _seg[0];

        // Runs after coding, once every segment's MaxEdge has been merged.
        AdjustFilterStrength();
        var maxFilter = 0;
        for (var i = 0; i < NumSegments; i++) maxFilter = Math.Max(maxFilter, _seg[i].FilterStrength);
        // Without segmentation, the header level is that segment's own strength, not the largest
        // one.
        if (singleSegment) maxFilter = useSeg.FilterStrength;

        // Partition 0.
        var bw = new VP8BoolWriter(mbw * mbh * 4);
        // The first two bits are the key-frame header's colour space and clamping fields.
        bw.PutBit(0, 128);
        bw.PutBit(0, 128);
        if (!singleSegment)
        {
            bw.PutBit(1, 128); // segmentation_enabled
            bw.PutBit(1, 128); // update_map
            bw.PutBit(1, 128); // update_data
            bw.PutBit(1, 128); // absolute values
            // Absolute values: each segment's quantizer index through PutSignedLiteral in 7 bits,
            // then its filter strength in 6 bits.
            for (var i = 0; i < NumSegments; i++) { bw.PutBit(1, 128); bw.PutSignedLiteral(_seg[i].Quant, 7); }
            for (var i = 0; i < NumSegments; i++) { bw.PutBit(1, 128); bw.PutSignedLiteral(_seg[i].FilterStrength, 6); }
            for (var i = 0; i < 3; i++)
            {
                // A probability of 255 is not written; the 0 flag leaves that tree probability at
                // its default.
                if (tree[i] != 255) { bw.PutBit(1, 128); bw.PutLiteral(tree[i], 8); }
                else bw.PutBit(0, 128);
            }
        }
        else bw.PutBit(0, 128);
        // With segmentation, the segments carry absolute quantizers, and segment 0's index fills
        // the frame field.
        var q = useSeg.Quant;
        bw.PutBit(0, 128);       // filter_type
        bw.PutLiteral(maxFilter, 6);
        bw.PutLiteral(0, 3);     // sharpness
        bw.PutBit(0, 128);       // loop filter deltas off
        bw.PutLiteral(0, 2);     // one token partition
        bw.PutLiteral(q, 7);     // y_ac_qi
        bw.PutBit(0, 128);       // y_dc delta
        bw.PutBit(0, 128);       // y2_dc delta
        bw.PutBit(0, 128);       // y2_ac delta
        if (_dqUvDc != 0)
        {
            bw.PutBit(1, 128);
            bw.PutSignedLiteral(_dqUvDc, 4);
        }
        else bw.PutBit(0, 128);
        if (_dqUvAc != 0)
        {
            bw.PutBit(1, 128);
            bw.PutSignedLiteral(_dqUvAc, 4);
        }
        else bw.PutBit(0, 128);
        bw.PutBit(0, 128);       // refresh_entropy_probs
        // One flag per coefficient probability, each coded with its own update probability,
        // followed by the new value when the flag is set.
        for (var i = 0; i < updateProba.Length; i++)
        {
            bw.PutBit(updateProba[i] ? 1 : 0, updateProbs[i]);
            if (updateProba[i]) bw.PutLiteral(probs[i], 8);
        }
        // Tells whether each macroblock carries a skip bit; if so, the probability of a coded
        // macroblock follows.
        bw.PutBit(useSkip ? 1 : 0, 128);
        if (useSkip) bw.PutLiteral(noSkipProb, 8);

        ReadOnlySpan<byte> bmodeProbs = VP8Tables.KeyFrameBModeProbs;
        // Mode contexts are rebuilt in raster order from zero, the same way the coding pass built
        // them.
        Array.Clear(_intraTop);
        for (var mby = 0; mby < mbh; mby++)
        {
            Array.Clear(_intraLeft);
            for (var mbx = 0; mbx < mbw; mbx++)
            {
                var mb = mby * mbw + mbx;
                if (!singleSegment)
                {
                    var s = _mbSegment[mb];
                    bw.PutBit(s >> 1, tree[0]);
                    // Segment 2, for example, is written as 1 with tree[0], then 0 with tree[2].
                    bw.PutBit(s & 1, tree[1 + (s >> 1)]);
                }
                if (useSkip) bw.PutBit(_skip[mb], noSkipProb);

                if (_isI4[mb] != 0)
                {
                    bw.PutBit(0, 145);
                    for (var y = 0; y < 4; y++)
                    {
                        var left = _intraLeft[y];
                        for (var x = 0; x < 4; x++)
                        {
                            var mode = _bModes[mb * 16 + y * 4 + x];
                            // Uses the same top * 10 + left context as SubModeBits, times nine to
                            // reach that context's probability row.
                            var ctx = (_intraTop[mbx * 4 + x] * 10 + left) * 9;
                            WriteMode(bw, bmodeProbs.Slice(ctx, 9), mode);
                            _intraTop[mbx * 4 + x] = (byte)mode;
                            left = mode;
                        }
                        _intraLeft[y] = (byte)left;
                    }
                }
                else
                {
                    bw.PutBit(1, 145);
                    var ym = _yMode[mb];
                    switch (ym)
                    {
                        case 0: bw.PutBit(0, 156); bw.PutBit(0, 163); break;
                        case 2: bw.PutBit(0, 156); bw.PutBit(1, 163); break;
                        case 3: bw.PutBit(1, 156); bw.PutBit(0, 128); break;
                        default: bw.PutBit(1, 156); bw.PutBit(1, 128); break;
                    }
                    // A 16x16 mode sets the 4x4 mode contexts along its edges.
                    var map = MapMode(ym);
                    _intraTop.AsSpan(mbx * 4, 4).Fill(map);
                    _intraLeft.AsSpan(0, 4).Fill(map);
                }

                switch (_uvMode[mb])
                {
                    case 0: bw.PutBit(0, 142); break;
                    case 2: bw.PutBit(1, 142); bw.PutBit(0, 114); break;
                    case 1: bw.PutBit(1, 142); bw.PutBit(1, 114); bw.PutBit(1, 183); break;
                    default: bw.PutBit(1, 142); bw.PutBit(1, 114); bw.PutBit(0, 183); break;
                }
            }
        }
        var part0Size = bw.Finish();
        // The frame tag keeps 19 bits for this size.
        if (part0Size >= (1 << 19)) throw new ImageOperationException("The image is too large for a single VP8 mode partition.");

        // The single token partition.
        var ws = new VP8BoolWriter(mbCount * 16);
        var tokenSink = new WriterSink(probs, ws);
        // Replays the stored levels with the chosen probabilities and the same skip handling used
        // for the statistics.
        ScanTokens(ref tokenSink, useSkip);
        var ws2Size = ws.Finish();

        // Assemble: 3-byte frame tag, start code, dimensions header, partition 0, partition 1.
        var total = 3 + 7 + part0Size + ws2Size;
        var output = new byte[total];
        // Frame tag bits: bit 0 clear for a key frame, bits 1-3 for version 0, bit 4 for shown,
        // then the partition 0 size. A size of 1000 gives 0x10 | 32000 = 0x7D10.
        var first = (uint)(0x10 | (part0Size << 5)); // key frame, version 0, shown
        output[0] = (byte)first;
        output[1] = (byte)(first >> 8);
        output[2] = (byte)(first >> 16);
        output[3] = 0x9d;
        output[4] = 0x01;
        output[5] = 0x2a;
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(6), (ushort)_w);
        BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(8), (ushort)_h);
        // The token partition follows right after partition 0; with a single token partition there
        // is no size table between them.
        bw.CopyTo(output.AsSpan(10, part0Size));
        ws.CopyTo(output.AsSpan(10 + part0Size, ws2Size));
        return output;
    }

    /// <summary>Probability of the zero branch from the branch counts; 255 when the one branch is never taken.</summary>
    private static byte ProbOfZero(int zeros, int ones)
    {
        // Example: 30 zeros and 10 ones give (7680 + 20) / 40 = 192; no ones at all gives 255.
        var total = zeros + ones;
        if (total == 0 || ones == 0) return 255;
        return (byte)Clip((zeros * 256 + total / 2) / total, 1, 255);
    }

    /// <summary>Writes one mode's branches along its tree path down to a leaf.</summary>
    private static void WriteMode(VP8BoolWriter bw, ReadOnlySpan<byte> p, int mode)
    {
        var tree = VP8Decoder.BModeTreeShared;
        var nodes = new Span<int>(new int[8]);
        var bits = new Span<int>(new int[8]);
        // FindPath fills nodes and bits along the path to the mode's leaf and returns the path
        // length.
        var len = FindPath(tree, 0, mode, nodes, bits, 0);
        for (var i = 0; i < len; i++) bw.PutBit(bits[i], p[nodes[i]]);
    }

    /// <summary>
    /// Like PathBits, but records each visited node and branch at its depth; the branch that
    /// reaches the leaf overwrites entries left by abandoned branches. Returns 0 when the mode is
    /// not below node.
    /// </summary>
    private static int FindPath(sbyte[] tree, int node, int mode, Span<int> nodes, Span<int> bits, int depth)
    {
        for (var b = 0; b < 2; b++)
        {
            var t = tree[2 * node + b];
            nodes[depth] = node;
            bits[depth] = b;
            if (t <= 0)
            {
                if (-t == mode) return depth + 1;
            }
            else
            {
                var rest = FindPath(tree, t, mode, nodes, bits, depth + 1);
                if (rest > 0) return rest;
            }
        }
        return 0;
    }

    /// <summary>Replays the stored levels of every macroblock through a token sink; skipped macroblocks only reset their contexts.</summary>
    private void ScanTokens<TSink>(ref TSink sink, bool useSkip) where TSink : struct, ITokenSink
    {
        // Nonzero contexts start at zero as in the coding pass, so tokens replay in the same
        // contexts the statistics were gathered in.
        Array.Clear(_nzTop);
        var lv = new short[LevelsPerMb];
        for (var mby = 0; mby < _mbh; mby++)
        {
            Array.Clear(_nzLeft);
            var row = _rowLevels[mby] ?? [];
            var pos = 0;
            for (var mbx = 0; mbx < _mbw; mbx++)
            {
                var mb = mby * _mbw + mbx;
                var top = _nzTop.AsSpan(mbx * 9, 9);
                var left = _nzLeft.AsSpan();
                var i4 = _isI4[mb] != 0;
                // A skipped macroblock writes no tokens. Its luma and chroma contexts become zero,
                // and so does its Y2 context unless it is 4x4, which leaves the Y2 context for the
                // next 16x16 macroblock.
                if (useSkip && _skip[mb] != 0)
                {
                    top[..8].Clear();
                    left[..8].Clear();
                    if (!i4) { top[8] = 0; left[8] = 0; }
                    continue;
                }

                // Without skip flags, a skipped macroblock is coded as all zeros; it has no entry
                // in the row buffer, so pos does not move.
                if (_skip[mb] != 0) lv.AsSpan().Clear();
                else pos = ReadLevels(row, pos, lv);
                ScanMacroblock(ref sink, lv, i4, top, left);
            }
            // Releases the row's levels once they are written.
            _rowLevels[mby] = null;
        }
    }

    /// <summary>Runs one macroblock's levels through a token sink in bitstream order; the top/left context rows get 1 where a block is nonzero.</summary>
    private static void ScanMacroblock<TSink>(ref TSink sink, ReadOnlySpan<short> lv, bool i4, Span<byte> top, Span<byte> left) where TSink : struct, ITokenSink
    {
        var firstCoeff = 0;
        if (!i4)
        {
            // Y2 comes first, as type 1, with its context in slot 8.
            var nzDc = VP8Tokens.EmitBlock(ref sink, lv[..16], 1, 0, top[8] + left[8]);
            top[8] = left[8] = (byte)(nzDc >= 0 ? 1 : 0);
            firstCoeff = 1;
        }
        // Luma is type 3 in 4x4 mode with all 16 coefficients, or type 0 after a Y2 block,
        // starting at index 1.
        var yType = i4 ? 3 : 0;
        for (var i = 0; i < 16; i++)
        {
            var x = i & 3;
            var y = i >> 2;
            // The nonzero test compares against firstCoeff, so a 16x16 luma block, whose levels
            // start at index 1, counts only its AC.
            var nz = VP8Tokens.EmitBlock(ref sink, lv.Slice(16 + i * 16, 16), yType, firstCoeff, left[y] + top[x]) >= firstCoeff ? (byte)1 : (byte)0;
            left[y] = nz;
            top[x] = nz;
        }
        for (var ch = 0; ch < 2; ch++)
        {
            for (var i = 0; i < 4; i++)
            {
                var x = i & 1;
                var y = i >> 1;
                // U uses top and left slots 4-5, and V uses 6-7.
                var tx = 4 + ch * 2 + x;
                var ly = 4 + ch * 2 + y;
                var nz = VP8Tokens.EmitBlock(ref sink, lv.Slice(16 + 256 + ch * 64 + i * 16, 16), 2, 0, left[ly] + top[tx]) >= 0 ? (byte)1 : (byte)0;
                left[ly] = nz;
                top[tx] = nz;
            }
        }
    }

    /// <summary>
    /// Per-segment settings shared by all workers. Coding only reads them, and MaxEdge and
    /// FilterStrength are updated after the pass.
    /// </summary>
    private sealed class Segment
    {
        public int Quant;
        public VP8QuantMatrix Y1 = null!, Y2 = null!, Uv = null!;
        /// <summary>
        /// Lambdas for the 16x16, 4x4 and chroma decisions; LambdaMode compares the 4x4 total with
        /// the 16x16 result.
        /// </summary>
        public double LambdaI16, LambdaI4, LambdaUv, LambdaMode;
        /// <summary>
        /// Alpha, in [-127, 127], sets the quantizer exponent; Beta, in [0, 255], damps the initial
        /// filter strength.
        /// </summary>
        public int Alpha, Beta, FilterStrength;
        /// <summary>The largest low-frequency Y2 level recorded in the segment's macroblocks; raises the filter strength.</summary>
        public int MaxEdge;
    }

    /// <summary>Working state of one row worker.</summary>
    private sealed class Scratch
    {
        /// <summary>
        /// Reconstruction of the worker's current macroblock row: 16 luma and 8 chroma rows at full
        /// width. Only the coding pass allocates them.
        /// </summary>
        public readonly byte[] RecY = [], RecU = [], RecV = [];
        public int RowLevelsLength;
        public long UvAlphaSum;
        /// <summary>
        /// Levels of the current macroblock, passed to AppendLevels and UpdateContexts.
        /// </summary>
        public readonly short[] Merged = new short[16 + 256 + 128];
        /// <summary>
        /// Grows in AppendLevels when needed.
        /// </summary>
        public byte[] RowLevels = new byte[4096];
        public long I16Distortion;

        /// <summary>
        /// Prediction buffer of 27 rows at stride Bps, with luma on rows 1..16 and chroma on rows
        /// 18..25.
        /// </summary>
        public readonly byte[] Work = new byte[27 * Bps];
        /// <summary>
        /// Reconstruction of the trial in progress, in the same layout.
        /// </summary>
        public readonly byte[] Scr = new byte[27 * Bps];
        public readonly byte[] SrcMb = new byte[16 * 16 + 8 * 8 * 2];
        public readonly short[] Deq = new short[16 * 16]; // per-block coefficients of the 16x16 trial
        public readonly byte[] Preds = new byte[16 * 10]; // the ten intra4 predictions rendered once per block
        public readonly byte[] Rec4 = new byte[16]; // one intra4 sub-block reconstruction, reused per search step
        /// <summary>
        /// NzLeft holds four luma rows, two U rows, two V rows, then Y2.
        /// </summary>
        public readonly byte[] IntraLeft = new byte[4], NzLeft = new byte[4 + 4 + 1];
        public readonly int[] Distribution = new int[32];
        public readonly int[] Alphas = new int[256]; // per-analysis-worker alpha histogram, merged after the pass
        public readonly int[] MaxEdge = new int[NumSegments];
        /// <summary>
        /// Token statistics of all macroblocks, and of the coded ones only.
        /// </summary>
        public readonly int[] StatsOnes = new int[4 * 8 * 3 * 11], StatsTotal = new int[4 * 8 * 3 * 11];
        public readonly int[] StatsOnesCoded = new int[4 * 8 * 3 * 11], StatsTotalCoded = new int[4 * 8 * 3 * 11];
        /// <summary>
        /// I16, I4 and Uv hold the winning candidates; Tmp only lends its Levels array as scratch
        /// space.
        /// </summary>
        public readonly Cand I16 = new(), I4 = new(), Uv = new(), Tmp = new();

        public Scratch(int ys, int uvs, bool coding)
        {
            if (coding)
            {
                RecY = new byte[16 * ys];
                RecU = new byte[8 * uvs];
                RecV = new byte[8 * uvs];
            }
        }
    }

    /// <summary>A candidate's score, levels, reconstruction and 4x4 modes.</summary>
    private sealed class Cand
    {
        /// <summary>
        /// ChooseI16 sets Dist and Rate, while ChooseUv and TryI4 set only Score.
        /// </summary>
        public long Score, Dist;
        public int Rate;

        /// <summary>Y2 at 0, Y1 at 16, U then V at 16 + 256 + 64 * channel; 16 slots per 4x4 block.</summary>
        public readonly short[] Levels = new short[LevelsPerMb];
        /// <summary>Reconstruction at the work buffer's offsets, stride Bps.</summary>
        public readonly byte[] Recon = new byte[27 * Bps];
        /// <summary>
        /// Mode of each 4x4 block, in raster order.
        /// </summary>
        public readonly byte[] BModes = new byte[16];
    }
}
