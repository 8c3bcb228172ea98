/*
 * Undoes the wavelet transform of one plane in place, level by level from res[1] up to res[kept -
 * 1], with an integer path for the reversible 5/3 filter and a float path for the irreversible 9/7
 * filter. At each level the previous resolution's width and height give the size of the low half
 * of each row and column. The row pass lifts each row's halves and interleaves them through a
 * scratch copy. The column pass gathers blocks of up to ColumnBlock columns into interleaved order
 * in scratch, lifts them there and writes them back. The output fills the top-left Width × Height
 * of the plane, which is exactly the low band the next level reads. RunRows and RunBlocks choose
 * between a sequential loop that reuses one rented scratch pair and Parallel.For with scratch for
 * each worker.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace OneImage.Codecs.Jpx;

/// <summary>
/// The inverse discrete wavelet transform. Each level is composed from a row pass over the
/// [L | H] halves of each row and a column pass over the [L | H] halves of each column, from the
/// coarsest resolution to the finest.
/// </summary>
internal static class JpxDwt
{
    // The irreversible 9/7 lifting filter (ITU-T T.800, table F.8).
    private const float Alpha = -1.586134342f;

    private const float Beta = -0.05298011854f;
    private const float Gamma = 0.8829110762f;
    private const float Delta = 0.4435068522f;
    private const float K = 1.230174105f;
    private const float InvK = 0.8128930655f;

    /// <summary>
    /// Columns per pass of the column transform. Narrower columns put the same cache lines of a row
    /// into fill buffers back to back as a step sweeps them, so several loads can be in flight.
    /// </summary>
    private const int ColumnBlock = 16;

    /// <summary>Runs the 5/3 transform in place over <paramref name="kept"/> top bands.</summary>
    public static void Inverse53(int[] a, int stride, JpxResolution[] res, int kept, int degree, CancellationToken ct)
    {
        // One pair of scratch buffers for the whole transform when it runs sequentially; parallel
        // loops run in chunks with their own scratch.
        int[]? rowScratch = null;
        int[]? colScratch = null;
        // Scratch is sized for the largest level so that one row buffer and one column-block
        // buffer serve every level. The sizes start at 1, and a rented array may be longer than
        // asked, since the bodies use only its first w or h × bw elements.
        if (degree <= 1)
        {
            int maxWidth = 1;
            int maxHeight = 1;
            for (int c = 1; c < kept; c++)
            {
                maxWidth = Math.Max(maxWidth, res[c].Width);
                maxHeight = Math.Max(maxHeight, res[c].Height);
            }
            rowScratch = Pools<int>.Pool.Rent(maxWidth);
            // The column buffer holds up to ColumnBlock columns for every row of the tallest
            // level.
            colScratch = Pools<int>.Pool.Rent(maxHeight * ColumnBlock);
        }
        try
        {
            Inverse53Levels(a, stride, res, kept, degree, rowScratch, colScratch, ct);
        }
        finally
        {
            // Returning in finally also covers a cancellation thrown between levels; the two
            // buffers are always rented together, so colScratch is non-null whenever rowScratch
            // is.
            if (rowScratch is not null)
            {
                Pools<int>.Pool.Return(rowScratch);
                Pools<int>.Pool.Return(colScratch!);
            }
        }
    }

    private static void Inverse53Levels(int[] a, int stride, JpxResolution[] res, int kept, int degree, int[]? rowScratch, int[]? colScratch, CancellationToken ct)
    {
        // Each level takes res[c - 1]'s size as its low band, so the loop starts at 1. Its output
        // becomes res[c]'s area, which the next level reads as its low band.
        for (int c = 1; c < kept; c++)
        {
            var r = res[c];
            var prev = res[c - 1];
            int w = r.Width;
            int h = r.Height;
            // A level with no rows or no columns has nothing to undo and leaves the plane as it
            // is.
            if (w == 0 || h == 0)
            {
                continue;
            }
            // Cancellation is checked once per level, not inside the row or column loops.
            ct.ThrowIfCancellationRequested();
            int wLL = prev.Width;
            int hLL = prev.Height;

            // Row pass first. Every operand it reads and writes lies in its own row, so rows are
            // independent. Each lifting step updates the whole low-pass or high-pass half of the
            // row before the next step starts.
            int pe = r.X0 & 1;
            // The factory allocates a w-sized array for each parallel worker, or when no rented
            // buffer was passed in.
            RunRows<int>(h, w, degree, rowScratch, () => new int[w], (j, tmp) =>
                HorizontalInt(a.AsSpan(j * stride, w), tmp, wLL, pe));

            // Column pass after. It mixes different rows, so the band's columns are handled
            // ColumnBlock at a time: the block's rows are copied into scratch in interleaved
            // order, lifted there, and copied back.
            int pv = r.Y0 & 1;
            RunBlocks<int>(w, h, degree, colScratch, () => new int[h * ColumnBlock], (c0, bw, tmp) =>
                VerticalInt(a, stride, c0, bw, h, hLL, pv, tmp));
        }
    }

    /// <summary>Runs the 9/7 transform in place over <paramref name="kept"/> top bands.</summary>
    public static void Inverse97(float[] a, int stride, JpxResolution[] res, int kept, int degree, CancellationToken ct)
    {
        float[]? rowScratch = null;
        float[]? colScratch = null;
        if (degree <= 1)
        {
            int maxWidth = 1;
            int maxHeight = 1;
            for (int c = 1; c < kept; c++)
            {
                maxWidth = Math.Max(maxWidth, res[c].Width);
                maxHeight = Math.Max(maxHeight, res[c].Height);
            }
            rowScratch = Pools<float>.Pool.Rent(maxWidth);
            colScratch = Pools<float>.Pool.Rent(maxHeight * ColumnBlock);
        }
        try
        {
            Inverse97Levels(a, stride, res, kept, degree, rowScratch, colScratch, ct);
        }
        finally
        {
            if (rowScratch is not null)
            {
                Pools<float>.Pool.Return(rowScratch);
                Pools<float>.Pool.Return(colScratch!);
            }
        }
    }

    private static void Inverse97Levels(float[] a, int stride, JpxResolution[] res, int kept, int degree, float[]? rowScratch, float[]? colScratch, CancellationToken ct)
    {
        for (int c = 1; c < kept; c++)
        {
            var r = res[c];
            var prev = res[c - 1];
            int w = r.Width;
            int h = r.Height;
            if (w == 0 || h == 0)
            {
                continue;
            }
            ct.ThrowIfCancellationRequested();
            int wLL = prev.Width;
            int hLL = prev.Height;

            int pe = r.X0 & 1; // The row pass first, for the reason given in the 5/3 method.
            // Same level layout as Inverse53Levels, with float samples and the four 9/7 lifting
            // steps.
            RunRows<float>(h, w, degree, rowScratch, () => new float[w], (j, tmp) =>
                HorizontalFloat(a.AsSpan(j * stride, w), tmp, wLL, pe));

            int pv = r.Y0 & 1; // The column pass after, blocked as in the 5/3 transform.
            RunBlocks<float>(w, h, degree, colScratch, () => new float[h * ColumnBlock], (c0, bw, tmp) =>
                VerticalFloat(a, stride, c0, bw, h, hLL, pv, tmp));
        }
    }

    /// <summary>
    /// Runs one body per row. A sequential run (degree 1 or a small band) uses
    /// <paramref name="shared"/> when given; a parallel run splits the rows into about four chunks
    /// per degree, each worker with its own scratch.
    /// </summary>
    private static void RunRows<T>(int rows, int width, int degree, T[]? shared, Func<T[]> scratch, Action<int, T[]> body)
    {
        // Bands of fewer than 65,536 samples run on the calling thread. There they use the shared
        // buffer if one was rented, else a single allocated one.
        if (degree <= 1 || (long)rows * width < 1L << 16)
        {
            var tmp = shared ?? scratch();
            for (int j = 0; j < rows; j++)
            {
                body(j, tmp);
            }
            return;
        }
        // For example, 1000 rows at degree 8 give chunks of 31 rows and 33 chunks, the last
        // covering rows 992 to 999.
        int chunk = Math.Max(1, rows / (degree * 4));
        int nChunks = (rows + chunk - 1) / chunk;
        // The localInit factory gives each worker its own scratch, reused across every chunk that
        // worker runs; localFinally just drops it.
        Parallel.For(0, nChunks, new ParallelOptions { MaxDegreeOfParallelism = degree }, scratch, (ci, _, tmp) =>
        {
            for (int j = ci * chunk, end = Math.Min(rows, (ci + 1) * chunk); j < end; j++)
            {
                body(j, tmp);
            }
            return tmp;
        }, _ => { });
    }

    /// <summary>As <see cref="RunRows{T}"/>, for the column blocks of the column pass.</summary>
    private static void RunBlocks<T>(int width, int height, int degree, T[]? shared, Func<T[]> scratch, Action<int, int, T[]> body)
    {
        // For example, a width of 40 gives three blocks of 16, 16 and 8 columns.
        int blocks = (width + ColumnBlock - 1) / ColumnBlock;
        if (degree <= 1 || (long)width * height < 1L << 16)
        {
            var tmp = shared ?? scratch();
            for (int c = 0; c < blocks; c++)
            {
                body(c * ColumnBlock, Math.Min(ColumnBlock, width - (c * ColumnBlock)), tmp);
            }
            return;
        }
        // Each iteration handles one whole column block, so no two workers write the same column.
        Parallel.For(0, blocks, new ParallelOptions { MaxDegreeOfParallelism = degree }, scratch, (b, _, tmp) =>
        {
            body(b * ColumnBlock, Math.Min(ColumnBlock, width - (b * ColumnBlock)), tmp);
            return tmp;
        }, _ => { });
    }

    /// <summary>
    /// One level's INVERSE_R_2D_SR horizontal pass over a row. The row is [L band | H band];
    /// <paramref name="tmp"/> holds a copy of the lifted row while the interleaving copy runs.
    /// </summary>
    private static void HorizontalInt(Span<int> row, int[] tmp, int wLL, int pe)
    {
        // A single sample is high-pass when its parity is odd and is then halved; a lone low-pass
        // sample is already final.
        if (row.Length == 1)
        {
            if (pe != 0)
            {
                row[0] /= 2;
            }
            return;
        }
        var sn = row[..wLL];
        var dn = row[wLL..];
        // Update first: the lows subtract from their high neighbours. Predict second: the highs
        // add from the already updated lows. The second step reads the first step's output, so the
        // order is fixed.
        Step53(sn, dn, pe, first: true);
        Step53(dn, sn, 1 - pe, first: false);
        // The copy is needed because interleaving overwrites positions still to be read. For
        // example, with pe 0, wLL 3 and w 5, [L0 L1 L2 H0 H1] becomes [L0 H0 L1 H1 L2].
        row.CopyTo(tmp);
        int odd = 1 - pe;
        for (int i = 0; i < sn.Length; i++)
        {
            row[pe + (2 * i)] = tmp[i];
        }
        for (int i = 0; i < dn.Length; i++)
        {
            row[odd + (2 * i)] = tmp[wLL + i];
        }
    }

    /// <summary>
    /// 5/3 lifting over a whole row segment: for each target sample,
    /// <c>target[j] -= (lo + hi + 2) &gt;&gt; 2</c> when <paramref name="first"/>, else
    /// <c>target[j] += (lo + hi) &gt;&gt; 1</c>. The index into the source is clamped at its
    /// boundary, so the interior is a single clamp-free pass the vector body can step across; the
    /// border samples at each end take the scalar clamp.
    /// </summary>
    private static void Step53(Span<int> target, ReadOnlySpan<int> src, int off, bool first)
    {
        int m = src.Length;
        int pairStart = Math.Max(0, 1 - off); // first pair index whose right input is not clamped
        int pairEnd = Math.Min(target.Length - 1, m - 1 - off); // last pair index whose left input is not clamped
        // jMax keeps the left-border loop inside a target shorter than pairStart. With off 0, only
        // j = 0 is clamped, and its sum is twice src[0].
        int jMax = Math.Min(pairStart, target.Length);
        for (int j = 0; j < jMax; j++)
        {
            Apply53(target, src, j, off, first);
        }
        int k = pairStart;
        if (Vector.IsHardwareAccelerated)
        {
            // The vector loop runs only while the last lane k + Count - 1 stays within pairEnd, so
            // both source loads stay inside src.
            for (; k + Vector<int>.Count - 1 <= pairEnd; k += Vector<int>.Count)
            {
                // Two loads offset by one element give src[j + off - 1] + src[j + off] in each
                // lane.
                var sum = new Vector<int>(src[(k + off - 1)..]) + new Vector<int>(src[(k + off)..]);
                var v = new Vector<int>(target[k..]);
                v = first
                    ? v - Vector.ShiftRightArithmetic(sum + new Vector<int>(2), 2)
                    : v + Vector.ShiftRightArithmetic(sum, 1);
                v.CopyTo(target[k..]);
            }
        }
        // The tail finishes the interior samples the vector loop left over and the right border,
        // both through the clamping Apply53.
        for (; k < target.Length; k++)
        {
            Apply53(target, src, k, off, first);
        }
    }

    /// <summary>One 5/3 target sample with the source index clamped at its boundary.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Apply53(Span<int> target, ReadOnlySpan<int> src, int j, int off, bool first)
    {
        int i0 = j + off - 1;
        int i1 = j + off;
        // A neighbour that falls outside the source is replaced by the other one, so a border
        // sample sums the same neighbour twice.
        if (i0 < 0)
        {
            i0 = i1;
        }
        if (i1 >= src.Length)
        {
            i1 = i0;
        }
        int sum = src[i0] + src[i1];
        if (first)
        {
            target[j] -= (sum + 2) >> 2;
        }
        else
        {
            target[j] += sum >> 1;
        }
    }

    /// <summary>
    /// One level's INVERSE_R_2D_SR vertical pass as lifting over a block of columns.
    /// Under 2-D SR, <paramref name="pv"/> decides whether the first or the last coefficient is low.
    /// </summary>
    private static void VerticalInt(int[] a, int stride, int c0, int bw, int h, int hLL, int pv, int[] tmp)
    {
        // With a single row, only the plane's first row holds the block's samples, halved when
        // that row is high-pass.
        if (h == 1)
        {
            if (pv != 0)
            {
                for (int c = 0; c < bw; c++)
                {
                    a[c0 + c] /= 2;
                }
            }
            return;
        }
        // Scatter the [low half | high half] columns out to [even rows | odd rows].
        for (int j = 0; j < h; ++j)
        {
            // For pv 0, hLL 3 and h 5, scratch rows 0 to 4 take band rows 0, 3, 1, 4, 2. For pv 1,
            // hLL 2 and h 5, they take 2, 0, 3, 1, 4.
            int r = ((j - pv) & 1) == 0 ? (j - pv) / 2 : hLL + (j - (1 - pv)) / 2;
            a.AsSpan(r * stride + c0, bw).CopyTo(tmp.AsSpan(j * bw, bw));
        }
        // Lifting: update the rows of parity pv, then predict the others; at each end the
        // missing neighbour is the mirrored row.
        for (int i = pv; i < h; i += 2)
        {
            int im1 = i > 0 ? i - 1 : i + 1;
            int ip1 = i + 1 < h ? i + 1 : i - 1;
            Update53(tmp.AsSpan(i * bw, bw), tmp.AsSpan(im1 * bw, bw), tmp.AsSpan(ip1 * bw, bw), first: true);
        }
        // Predict starts only after every update has finished, because it reads the updated rows
        // around each of its rows.
        for (int i = 1 - pv; i < h; i += 2)
        {
            int im1 = i > 0 ? i - 1 : i + 1;
            int ip1 = i + 1 < h ? i + 1 : i - 1;
            Update53(tmp.AsSpan(i * bw, bw), tmp.AsSpan(im1 * bw, bw), tmp.AsSpan(ip1 * bw, bw), first: false);
        }
        // All h band rows were gathered into tmp first, so writing the interleaved rows straight
        // back over rows 0 to h - 1 cannot clobber data still to be read.
        for (int j = 0; j < h; ++j)
        {
            tmp.AsSpan(j * bw, bw).CopyTo(a.AsSpan(j * stride + c0, bw));
        }
    }

    /// <summary>
    /// One level's 2-D SR horizontal pass over a row of the 9/7 planes: scale the halves by K
    /// and the reciprocal, then lift by Delta, Gamma, Beta, Alpha (table F.8).
    /// </summary>
    private static void HorizontalFloat(Span<float> row, float[] tmp, int wLL, int pe)
    {
        // As for the integer row: a lone odd-parity sample is high-pass and is halved.
        if (row.Length == 1)
        {
            if (pe != 0)
            {
                row[0] *= 0.5f;
            }
            return;
        }
        var sn = row[..wLL];
        var dn = row[wLL..];
        // Scaling comes before lifting, and each lifting step reads the half the previous step
        // changed, so the six calls must stay in this order.
        ScaleRow(sn, K);
        ScaleRow(dn, InvK);
        Step97(sn, dn, pe, Delta);
        Step97(dn, sn, 1 - pe, Gamma);
        Step97(sn, dn, pe, Beta);
        Step97(dn, sn, 1 - pe, Alpha);
        // As in HorizontalInt, the copy lets the halves be interleaved without overwriting samples
        // still to be moved.
        row.CopyTo(tmp);
        int odd = 1 - pe;
        for (int i = 0; i < sn.Length; i++)
        {
            row[pe + (2 * i)] = tmp[i];
        }
        for (int i = 0; i < dn.Length; i++)
        {
            row[odd + (2 * i)] = tmp[wLL + i];
        }
    }

    /// <summary>
    /// One 9/7 lifting step over a whole row segment: <c>target[j] -= coef * (src[j-1] +
    /// src[j])</c>, with the source index repeated at its boundary. As for the 5/3 row pass, the
    /// interior is a single clamp-free pass the vector body can step across and only the border
    /// indices take the clamp. The addition order matches the scalar body, so the vector and
    /// scalar paths agree.
    /// </summary>
    private static void Step97(Span<float> target, ReadOnlySpan<float> src, int off, float coef)
    {
        int m = src.Length;
        int pairStart = Math.Max(0, 1 - off);
        int pairEnd = Math.Min(target.Length - 1, m - 1 - off);
        int jMax = Math.Min(pairStart, target.Length);
        for (int j = 0; j < jMax; j++)
        {
            Apply97(target, src, j, off, coef);
        }
        int k = pairStart;
        if (Vector.IsHardwareAccelerated)
        {
            // The coefficient is broadcast into every lane once, before the interior loop.
            var vc = new Vector<float>(coef);
            for (; k + Vector<float>.Count - 1 <= pairEnd; k += Vector<float>.Count)
            {
                var sum = new Vector<float>(src[(k + off - 1)..]) + new Vector<float>(src[(k + off)..]);
                var v = new Vector<float>(target[k..]);
                (v - (vc * sum)).CopyTo(target[k..]);
            }
        }
        for (; k < target.Length; k++)
        {
            Apply97(target, src, k, off, coef);
        }
    }

    /// <summary>One 9/7 target sample with the source index repeated at its boundary.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Apply97(Span<float> target, ReadOnlySpan<float> src, int j, int off, float coef)
    {
        int i0 = j + off - 1;
        int i1 = j + off;
        if (i0 < 0)
        {
            i0 = i1;
        }
        if (i1 >= src.Length)
        {
            i1 = i0;
        }
        // At a border the single remaining neighbour is counted twice, the float form of Apply53's
        // clamp.
        target[j] -= coef * (src[i0] + src[i1]);
    }

    /// <summary>
    /// One level's 2-D SR vertical pass as lifting over a block of columns, as for the 5/3
    /// transform, in floating point.
    /// </summary>
    private static void VerticalFloat(float[] a, int stride, int c0, int bw, int h, int hLL, int pv, float[] tmp)
    {
        if (h == 1)
        {
            if (pv != 0)
            {
                for (int c = 0; c < bw; c++)
                {
                    a[c0 + c] *= 0.5f;
                }
            }
            return;
        }
        // Scatter the [low half | high half] columns out to [even rows | odd rows].
        for (int j = 0; j < h; ++j)
        {
            // Same row mapping as the 5/3 column pass, with the low rows placed at parity pv.
            int r = ((j - pv) & 1) == 0 ? (j - pv) / 2 : hLL + (j - (1 - pv)) / 2;
            a.AsSpan(r * stride + c0, bw).CopyTo(tmp.AsSpan(j * bw, bw));
        }
        // Scale the low rows by K and the high rows by 1/K.
        int pvBar = 1 - pv;
        for (int i = pv; i < h; i += 2)
        {
            ScaleRow(tmp.AsSpan(i * bw, bw), K);
        }
        for (int i = pvBar; i < h; i += 2)
        {
            ScaleRow(tmp.AsSpan(i * bw, bw), InvK);
        }
        // Lift by Delta, Gamma, Beta, Alpha.
        VerticalStep(tmp, bw, h, pv, Delta);
        VerticalStep(tmp, bw, h, pvBar, Gamma);
        VerticalStep(tmp, bw, h, pv, Beta);
        VerticalStep(tmp, bw, h, pvBar, Alpha);
        // As in VerticalInt, every band row is already in tmp, so the interleaved rows can be
        // written straight over the plane.
        for (int j = 0; j < h; ++j)
        {
            tmp.AsSpan(j * bw, bw).CopyTo(a.AsSpan(j * stride + c0, bw));
        }
    }

    /// <summary>Multiplies a row segment by <paramref name="k"/>.</summary>
    private static void ScaleRow(Span<float> row, float k)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var vk = new Vector<float>(k);
            // The vector body stops once fewer than Count elements remain, and the scalar loop
            // scales the rest.
            for (; i <= row.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                (new Vector<float>(row[i..]) * vk).CopyTo(row[i..]);
            }
        }
        for (; i < row.Length; i++)
        {
            row[i] *= k;
        }
    }

    /// <summary>
    /// row[i] = first ? row[i] - ((lo + hi + 2) >> 2)
    ///                : row[i] + ((lo + hi) >> 1)
    /// </summary>
    private static void Update53(Span<int> row, ReadOnlySpan<int> lo, ReadOnlySpan<int> hi, bool first)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            // ShiftRightArithmetic matches C#'s >> on int, so the vector lanes and the scalar tail
            // round negative sums the same way.
            for (; i <= row.Length - Vector<int>.Count; i += Vector<int>.Count)
            {
                var l = new Vector<int>(lo[i..]);
                var h = new Vector<int>(hi[i..]);
                var r = new Vector<int>(row[i..]);
                r = first
                    ? r - Vector.ShiftRightArithmetic(l + h + new Vector<int>(2), 2)
                    : r + Vector.ShiftRightArithmetic(l + h, 1);
                r.CopyTo(row[i..]);
            }
        }
        for (; i < row.Length; i++)
        {
            if (first)
            {
                row[i] -= (lo[i] + hi[i] + 2) >> 2;
            }
            else
            {
                row[i] += (lo[i] + hi[i]) >> 1;
            }
        }
    }

    /// <summary>target[i] -= coef * (lo[i] + hi[i]) — one 9/7 lifting step.</summary>
    private static void Update97(Span<float> row, ReadOnlySpan<float> lo, ReadOnlySpan<float> hi, float coef)
    {
        int i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var vc = new Vector<float>(coef);
            // The vector body and the scalar tail compute the same expression, lo plus hi first,
            // then scaled and subtracted.
            for (; i <= row.Length - Vector<float>.Count; i += Vector<float>.Count)
            {
                var sum = new Vector<float>(lo[i..]) + new Vector<float>(hi[i..]);
                (new Vector<float>(row[i..]) - (vc * sum)).CopyTo(row[i..]);
            }
        }
        for (; i < row.Length; i++)
        {
            row[i] -= coef * (lo[i] + hi[i]);
        }
    }

    /// <summary>One sweep of a 9/7 lifting step over every second row from <paramref name="start"/>.</summary>
    private static void VerticalStep(float[] tmp, int bw, int h, int start, float coef)
    {
        // The first row takes the row below as both neighbours, and the last row takes the row
        // above; h is at least 2 here, because VerticalFloat returns early for a single row.
        for (int i = start; i < h; i += 2)
        {
            int im1 = i > 0 ? i - 1 : i + 1;
            int ip1 = i + 1 < h ? i + 1 : i - 1;
            Update97(tmp.AsSpan(i * bw, bw), tmp.AsSpan(im1 * bw, bw), tmp.AsSpan(ip1 * bw, bw), coef);
        }
    }
}
