/*
 * Holds a frozen palette and maps pixels onto it. QuantizedPalette copies the packed colors into
 * int tables for the nearest-color kernel. It caches each answer in a lookup table keyed by a
 * coarse color cell, filled lazily by Lookup or directly by SeedCell. PaletteMapper takes one
 * palette and a row width and turns each RGBA row into byte indices. Exact palettes map by key
 * lookup. Others use no dithering, ordered offsets, Floyd-Steinberg, or kernel-driven error
 * diffusion, whose error state carries from one MapRow call to the next.
 */
using System;
using System.Buffers.Binary;
using OneImage.Kernels;

namespace OneImage.Ops.Quantize;

/// <summary>
/// The frozen result of quantization. It holds:
/// <list type="bullet">
/// <item>the palette: up to 256 RGBA colors, in index order;</item>
/// <item>the index of its transparent entry;</item>
/// <item>its alpha mode and threshold;</item>
/// <item>for an exact palette, the set of every encoded color
/// (<see cref="IsExact"/>). An exact palette maps without dithering
/// and without color error.</item>
/// </list>
/// Nearest-color answers are cached per 5-bit-per-channel cell. The
/// cell also takes the top three alpha bits in full-alpha mode.
/// </summary>
internal sealed class QuantizedPalette
{
    /// <summary>
    /// Int copies of the Rgba channels, sized to QuantizeKernels.PaddedLength(count) rather than to
    /// the count.
    /// </summary>
    private readonly int[] _r, _g, _b, _a; // widened, padded tables
    private readonly ushort[] _lut; // 32768 cells (×8 with full alpha) → index, 65535 = unknown
    private readonly bool _full;
    private readonly int _threshold;

    internal QuantizedPalette(byte[] rgba, int count, int transparentIndex,
        QuantizeAlpha alpha, int threshold, ColorSet? exact)
    {
        Rgba = rgba;
        Count = count;
        TransparentIndex = transparentIndex;
        Alpha = alpha;
        Exact = exact;
        _threshold = threshold;
        // _full decides both the cache size (eight alpha slices or one) and whether alpha enters
        // the search.
        _full = alpha == QuantizeAlpha.Full;
        int padded = QuantizeKernels.PaddedLength(count);
        _r = PaddedTable(padded);
        _g = PaddedTable(padded);
        _b = PaddedTable(padded);
        _a = PaddedTable(padded);
        for (int i = 0; i < count; i++)
        {
            _r[i] = rgba[i * 4];
            _g[i] = rgba[i * 4 + 1];
            _b[i] = rgba[i * 4 + 2];
            _a[i] = rgba[i * 4 + 3];
        }
        // 1 << 15 cells cover 5 bits each of R, G and B; full alpha multiplies this by eight for
        // the three alpha bits. 65535 never clashes with a real index, since a palette has at most
        // 256 entries.
        _lut = new ushort[(_full ? 8 : 1) * (1 << 15)];
        Array.Fill(_lut, (ushort)65535); // every cell starts unknown
    }

    /// <summary>Packed RGBA colors, index order, four bytes
    /// each.</summary>
    public byte[] Rgba { get; }

    public int Count { get; }
    public int TransparentIndex { get; }
    public QuantizeAlpha Alpha { get; }
    public bool IsExact => Exact != null;

    /// <summary>The color set behind an exact palette, or null for
    /// a lossy one. Every encoded color key is a member, so mapping
    /// is a lookup of the key.</summary>
    internal ColorSet? Exact { get; }

    /// <summary>The palette index a straight-alpha pixel maps to.
    /// The answer is cached per cell, since nearby pixels repeat
    /// each other's answer. The cell is 5 bits per channel, plus the
    /// top three alpha bits in full-alpha mode. An unknown cell is
    /// searched at its center color. Ties resolve to the lowest
    /// palette position.
    /// </summary>
    public int Lookup(int r, int g, int b, int a)
    {
        // Example: (200, 100, 50) gives (25 << 10) | (12 << 5) | 6 = 25990. With full alpha and a
        // = 130, 130 >> 5 = 4 adds 4 << 15.
        int cell = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
        if (_full)
            cell |= ((a >> 5) << 15);
        ushort cached = _lut[cell];
        if (cached == 65535)
        {
            // Search the cell's center; alpha counts only in full mode
            int rr = r & -8 | 4, gg = g & -8 | 4, bb = b & -8 | 4;
            int aa = _full ? a & -32 | 16 : 255;
            // The transparent index is passed as the entry to skip; callers decide transparency
            // from alpha.
            cached = (ushort)Nearest(_r, _g, _b, _a, Count, TransparentIndex, rr, gg, bb, aa);
            _lut[cell] = cached;
        }
        return cached;
    }

    /// <summary>Set one cache cell to the nearest palette entry of
    /// the given color. Alpha counts only in full-alpha
    /// mode.</summary>
    internal void SeedCell(int lutIndex, int r, int g, int b, int a) =>
        _lut[lutIndex] = (ushort)Nearest(_r, _g, _b, _a, Count, TransparentIndex, r, g, b, _full ? a : 255);

    /// <summary>A widened table of the given padded length. It is
    /// filled with a sentinel value, so the search tail needs no
    /// guard.</summary>
    internal static int[] PaddedTable(int paddedLength)
    {
        // The length is the padded length, not the palette count; slots past Count keep the fill
        // value.
        var table = new int[paddedLength];
        Array.Fill(table, QuantizeKernels.PaddingValue);
        return table;
    }

    /// <summary>
    /// The nearest palette entry to a color among the first
    /// <c>count</c> entries, skipping <c>skip</c>.
    /// </summary>
    internal static int Nearest(
        int[] pr, int[] pg, int[] pb, int[] pa,
        int count, int skip, int r, int g, int b, int a)
        => OneImage.Kernels.QuantizeKernels.Nearest(pr, pg, pb, pa, count, skip, r, g, b, a);

    /// <summary>The alpha threshold the palette was built
    /// with.</summary>
    internal int Threshold => _threshold;

    /// <summary>The sum of squared RGB errors against the mapped
    /// palette colors, and the number of pixels counted. Pixels
    /// below the alpha floor are skipped.</summary>
    internal long ColorError(ReadOnlySpan<byte> rgba, out long pixels)
    {
        long sum = 0;
        long counted = 0;
        // In Zero mode, pixels below the threshold are skipped; in the other modes, only alpha 0
        // is skipped.
        int floor0 = Alpha == QuantizeAlpha.Zero ? _threshold : 1;
        // The off + 3 bound drops a trailing partial pixel.
        for (int off = 0; off + 3 < rgba.Length; off += 4)
        {
            int r = rgba[off], g = rgba[off + 1], b = rgba[off + 2], a = rgba[off + 3];
            if (a < floor0)
                continue;
            int closest = Lookup(r, g, b, a);
            // The error is measured against the cached cell answer using RGB only; alpha adds
            // nothing to the sum.
            int dr = _r[closest] - r, dg = _g[closest] - g, db = _b[closest] - b;
            sum += (long)dr * dr + (long)dg * dg + (long)db * db;
            counted++;
        }
        pixels = counted;
        return sum;
    }

    /// <summary>
    /// Builds the exact set's key from a packed pixel using this palette's alpha mode and
    /// threshold.
    /// </summary>
    internal uint KeyOf(uint px) => ColorQuantizer.Key(px, Alpha, _threshold);
}

/// <summary>
/// Maps rows of straight-alpha pixels to palette indices. Pixels
/// below the alpha limit map to the transparent entry. The dither
/// modes are:
/// <list type="bullet">
/// <item>ordered, using the Bayer matrix or a threshold matrix, with
/// the palette's mean nearest-neighbor spacing as the spread;</item>
/// <item>Floyd-Steinberg, with two row buffers;</item>
/// <item>any other error-diffusion kernel, with a ring of carry
/// rows.</item>
/// </list>
/// </summary>
internal sealed class PaletteMapper
{
    /// <summary>The 8 × 8 Bayer matrix, values 0..63, for ordered
    /// dithering.</summary>
    private static readonly byte[] s_bayer = BuildBayer();

    /// <summary>
    /// Ring rows keep four spare columns on each side, so taps with dx from −4 to +4 stay inside
    /// (width + 8) · 3.
    /// </summary>
    private const int RingPad = 4;

    private readonly QuantizedPalette _palette;
    private readonly Dither _dither;
    private readonly int _width;
    private readonly int _spread;

    // Floyd-Steinberg carries the current and the next row. Each row
    // is (width + 2) · 3 error words in 1/16ths.
    private int[] _errCur, _errNext;
    private readonly int[][] _ring = []; // diffusion carry rows, (width + 8) · 3 words each
    private int _nextRow; // rows mapped so far; selects the ring row
    private readonly DiffusionKernel? _kernel;
    private readonly int[]? _matrix; // threshold matrix of the non-Bayer ordered modes
    private readonly int _matrixSize;

    public PaletteMapper(QuantizedPalette palette, int width, Dither dither)
    {
        _palette = palette;
        _width = width;
        // Dithering is turned off for an exact palette, whose colors map without error.
        _dither = palette.IsExact ? Dither.None : dither;
        // The spread is computed for every mode, though only the ordered modes read it.
        _spread = OrderedSpread(palette);
        // Each row buffer has one spare pixel on each side, so the x − 1 and x + 1 writes at the
        // row ends stay in bounds.
        _errCur = _dither == Dither.FloydSteinberg ? new int[(width + 2) * 3] : Array.Empty<int>();
        _errNext = _dither == Dither.FloydSteinberg ? new int[(width + 2) * 3] : Array.Empty<int>();
        // A diffusion kernel gets its carry ring of rows below + 1
        // rows. Other modes apart from Bayer ordered and
        // Floyd-Steinberg use a threshold matrix.
        if (_dither != Dither.FloydSteinberg)
        {
            _kernel = DitherTables.Kernel(_dither);
            if (_kernel != null)
            {
                // One slot for the current row plus one per row below; slots are reused modulo
                // this length.
                _ring = new int[_kernel.RowsBelow + 1][];
                for (int i = 0; i < _ring.Length; i++)
                    _ring[i] = new int[(width + 8) * 3];
            }
            else if (_dither != Dither.Ordered)
            {
                // The matrix is read as _matrixSize × _matrixSize entries, wrapped by x and y
                // modulo that size.
                _matrix = DitherTables.Matrix(_dither, out _matrixSize);
            }
        }
    }

    /// <summary>
    /// The spread for ordered dithering. For each palette entry
    /// other than the transparent one, this takes the RGB distance
    /// to its closest other entry. The result is the mean of those
    /// distances, divided by √3 and clamped to [2, 128]. It is 0
    /// when no two such entries exist.
    /// </summary>
    private static int OrderedSpread(QuantizedPalette p)
    {
        byte[] c = p.Rgba;
        double sum = 0;
        int counted = 0;
        for (int i = 0; i < p.Count; i++)
        {
            // The transparent entry is left out on both sides, so it neither gets a spacing nor
            // counts as a neighbor.
            if (i == p.TransparentIndex)
                continue;
            long closest = long.MaxValue;
            for (int j = 0; j < p.Count; j++)
            {
                if (j == i || j == p.TransparentIndex)
                    continue;
                long dr = c[i * 4] - c[j * 4], dg = c[i * 4 + 1] - c[j * 4 + 1], db = c[i * 4 + 2] - c[j * 4 + 2];
                closest = Math.Min(closest, dr * dr + dg * dg + db * db);
            }
            // An entry with no other candidate adds nothing to the mean.
            if (closest != long.MaxValue)
            {
                sum += Math.Sqrt(closest);
                counted++;
            }
        }
        // Example: a palette of only black and white gives a distance of √195075 ≈ 441.7 for each
        // entry; divided by √3 that is about 255, clamped to 128. A spread of 0 makes every
        // ordered offset 0.
        return counted == 0 ? 0 : Math.Clamp((int)(sum / counted / Math.Sqrt(3)), 2, 128);
    }

    private static byte[] BuildBayer()
    {
        var matrix = new byte[64];
        for (int y = 0; y < 8; y++)
        for (int x = 0; x < 8; x++)
        {
            int v = 0;
            for (int i = 2; i >= 0; i--)
                v = v << 2 | (((x >> i ^ y >> i) & 1) << 1 | y >> i & 1);
            matrix[y * 8 + x] = (byte)v;
        }
        return matrix;
    }

    /// <summary>
    /// Map a row of pixels to palette indices. Calls must follow row
    /// order, because the diffusion modes carry error across rows.
    /// An exact palette maps each pixel's key directly, with no
    /// search and no dithering.
    /// </summary>
    public void MapRow(int y, ReadOnlySpan<byte> rgba, Span<byte> indices)
    {
        var p = _palette;
        int width = _width;
        // Both spans are cut to the mapper's width; a longer row is mapped only up to it.
        rgba = rgba[..(width * 4)];
        indices = indices[..width];
        int tIndex = p.TransparentIndex;
        // Zero mode uses the palette's threshold as the alpha limit. Other modes send only alpha 0
        // to the transparent entry, and only when a transparent entry exists (tIndex ≥ 0).
        int limit = p.Alpha == QuantizeAlpha.Zero ? p.Threshold : 1;

        ColorSet? exact = p.Exact;
        if (exact != null)
        {
            // Exact palette: find each pixel's key in the set,
            // reusing the answer while the key repeats
            uint prevKey = 0;
            byte prevIndex = 0;
            bool started = false;
            for (int x = 0; x < width; x++)
            {
                // The pixel is read little-endian, so its first byte is the low byte of the packed
                // value.
                uint key = p.KeyOf(System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(rgba.Slice(x * 4, 4)));
                // Consecutive equal keys reuse the previous index, so a run of one color costs a
                // single search.
                if (!started || key != prevKey)
                {
                    int found = key == 0 && tIndex >= 0 ? tIndex : exact.Find(key); // zero key means transparent
                    if (found < 0) // not a member: fall back to the nearest search
                        found = p.Lookup((int)key & 255, (int)(key >>> 8) & 255, (int)(key >>> 16) & 255, (int)(key >>> 24));
                    prevIndex = (byte)found;
                    prevKey = key;
                    started = true;
                }
                indices[x] = prevIndex;
            }
            // Returns before _nextRow advances; with dithering off, that counter is never read.
            return;
        }

        switch (_dither)
        {
            case Dither.None:
                for (int x = 0; x < width; x++)
                {
                    var px = rgba.Slice(x * 4, 4);
                    indices[x] = tIndex >= 0 && px[3] < limit
                        ? (byte)tIndex
                        : (byte)p.Lookup(px[0], px[1], px[2], px[3]);
                }
                break;
            case Dither.FloydSteinberg:
                FloydSteinberg(rgba, indices, limit, tIndex);
                break;
            case Dither.Ordered:
            // This case also catches any other mode that obtained a threshold matrix; diffusion
            // kernels have no matrix and fall to default.
            case var _ when _matrix != null:
            {
                // Ordered modes add the same offset to R, G and B. The
                // offset is taken from the Bayer matrix or the threshold
                // matrix, centered on zero and scaled by the spread.
                for (int x = 0; x < width; x++)
                {
                    int r = rgba[x * 4], g = rgba[x * 4 + 1], b = rgba[x * 4 + 2], a = rgba[x * 4 + 3];
                    if (tIndex >= 0 && a < limit)
                        indices[x] = (byte)tIndex;
                    else
                    {
                        // Example: spread 32 and Bayer value 0 give (1 − 64)·32/128 = −15 after
                        // truncation, and value 63 gives +15, so offsets stay within about
                        // ±spread/2. The matrix form scales the same way by its n² entries.
                        int d = _matrix == null
                            ? (s_bayer[(y & 7) * 8 + (x & 7)] * 2 + 1 - 64) * _spread / 128
                            : (_matrix[(y % _matrixSize) * _matrixSize + x % _matrixSize] * 2 + 1 - _matrixSize * _matrixSize)
                                * _spread / (2 * _matrixSize * _matrixSize);
                        // The offset may push a channel out of range, so
                        // each channel is clamped; alpha is kept.
                        indices[x] = (byte)p.Lookup(
                            Math.Clamp(r + d, 0, 255), Math.Clamp(g + d, 0, 255), Math.Clamp(b + d, 0, 255), a);
                    }
                }
                break;
            }
            default:
                Diffuse(rgba, indices, limit, tIndex);
                break;
        }
        // The counter advances after every non-exact row; Diffuse uses it to pick the ring slot.
        _nextRow++;
    }

    /// <summary>
    /// Floyd-Steinberg diffusion, left to right, in integer 1/16ths.
    /// Each mapped pixel's error goes to its neighbors with weights
    /// 7/16 (right), 3/16 (below left), 5/16 (below) and 1/16
    /// (below right). Pixels below the alpha limit take the
    /// transparent entry and carry no error. The current-row and
    /// next-row buffers are swapped after each row.
    /// </summary>
    private void FloydSteinberg(ReadOnlySpan<byte> rgba, Span<byte> indices,
        int limit, int tIndex)
    {
        var p = _palette;
        byte[] pal = p.Rgba;
        int[] cur = _errCur, next = _errNext;
        // next starts from zero for each row. cur holds the error carried down from the previous
        // row, plus the rightward carries added during this row.
        Array.Clear(next);
        for (int x = 0; x < _width; x++)
        {
            var px = rgba.Slice(x * 4, 4);
            if (tIndex >= 0 && px[3] < limit)
            {
                indices[x] = (byte)tIndex; // no tint, no carry
                continue;
            }
            // Pixel x sits at slot x + 1, leaving the first and last slots as padding for the left
            // and right neighbors.
            int c = (x + 1) * 3;
            // (e + 8) >> 4 rounds 1/16ths to the nearest whole value, and the shift floors
            // negatives: 23 gives 1, and −9 gives −1.
            int r = Math.Clamp(px[0] + (cur[c] + 8 >> 4), 0, 255);
            int g = Math.Clamp(px[1] + (cur[c + 1] + 8 >> 4), 0, 255);
            int b = Math.Clamp(px[2] + (cur[c + 2] + 8 >> 4), 0, 255);
            int idx = p.Lookup(r, g, b, px[3]);
            indices[x] = (byte)idx;
            // The error is taken from the adjusted, clamped color, so any part cut off by the
            // clamp is not carried on.
            int er = r - pal[idx * 4], eg = g - pal[idx * 4 + 1], eb = b - pal[idx * 4 + 2];
            cur[c + 3] += er * 7;
            cur[c + 4] += eg * 7;
            cur[c + 5] += eb * 7;
            // The four weights sum to 16, so the whole error is passed on in 1/16ths.
            next[c - 3] += er * 3;
            next[c - 2] += eg * 3;
            next[c - 1] += eb * 3;
            next[c] += er * 5;
            next[c + 1] += eg * 5;
            next[c + 2] += eb * 5;
            next[c + 3] += er;
            next[c + 4] += eg;
            next[c + 5] += eb;
        }
        (_errCur, _errNext) = (next, cur);
    }

    /// <summary>
    /// Error diffusion with a kernel's taps over the carry ring.
    /// Each mapped pixel's error, times the tap weight, goes to the
    /// ring row <c>dy</c> rows ahead at column <c>x + dx</c>. The
    /// carried error is divided by the kernel's divisor with
    /// rounding and floor division. Pixels below the alpha limit
    /// take the transparent entry and spread nothing. The row's ring
    /// slot is cleared after use.
    /// </summary>
    private void Diffuse(ReadOnlySpan<byte> rgba, Span<byte> indices, int limit, int tIndex)
    {
        var p = _palette;
        byte[] pal = p.Rgba;
        DiffusionKernel kernel = _kernel!;
        int rows = _ring.Length;
        // The current row's slot is _nextRow modulo the ring length; a tap with dy lands dy slots
        // ahead.
        int[] cur = _ring[_nextRow % rows];
        int divisor = kernel.Divisor, half = divisor / 2;
        (int dx, int dy, int weight)[] taps = kernel.Taps;
        for (int x = 0; x < _width; x++)
        {
            var px = rgba.Slice(x * 4, 4);
            if (tIndex >= 0 && px[3] < limit)
            {
                indices[x] = (byte)tIndex;
                continue;
            }
            int c = (x + RingPad) * 3;
            // FloorDiv(e + divisor/2, divisor) rounds to nearest with halves up. Divisor 16 and e
            // = −9 give FloorDiv(−1, 16) = −1, where plain division would give 0.
            int r = Math.Clamp(px[0] + FloorDiv(cur[c] + half, divisor), 0, 255);
            int g = Math.Clamp(px[1] + FloorDiv(cur[c + 1] + half, divisor), 0, 255);
            int b = Math.Clamp(px[2] + FloorDiv(cur[c + 2] + half, divisor), 0, 255);
            int idx = p.Lookup(r, g, b, px[3]);
            indices[x] = (byte)idx;
            int er = r - pal[idx * 4], eg = g - pal[idx * 4 + 1], eb = b - pal[idx * 4 + 2];
            foreach ((int dxc, int dyc, int weight) in taps)
            {
                // A tap with dy 0 writes into the current slot, adding to pixels further right
                // that are still to come.
                int[] row = _ring[(_nextRow + dyc) % rows];
                int cc = (x + dxc + RingPad) * 3;
                row[cc] += er * weight;
                row[cc + 1] += eg * weight;
                row[cc + 2] += eb * weight;
            }
        }
        // Clearing the slot leaves it zeroed for when it comes back as the row ring-length rows
        // later.
        Array.Clear(cur);
    }

    private static int FloorDiv(int a, int b)
    {
        int q = a / b;
        // Turns C#'s truncation toward zero into a floor for a positive divisor: (−1, 16) gives q
        // = 0 with remainder −1, so the result is −1.
        return a % b >= 0 ? q : q - 1;
    }
}
