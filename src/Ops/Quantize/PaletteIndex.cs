/*
 * Finds the nearest palette entry to a colour by squared RGBA distance. PaletteIndex scans small
 * palettes directly; above six entries it narrows the search with a lazily filled grid of 32768
 * cells at 5 bits per channel, each cell listing only the entries that could win somewhere inside
 * it. ExactPalette unpacks a 32-bit pixel and either calls straight through or memoises the result
 * per quantised RGBA cell.
 */
using System.Buffers;
using OneImage.Kernels;

namespace OneImage.Ops.Quantize;

internal sealed class PaletteIndex
{
    readonly Cand[] _all;
    readonly bool _uniformAlpha;
    readonly Cand[][]? _cells;

    public PaletteIndex(ReadOnlySpan<byte> rgba)
    {
        Count = rgba.Length / 4;
        Rgba = rgba.ToArray();
        // With uniform alpha the grid can ignore alpha, since a constant alpha term cannot change
        // which entry is nearest.
        _uniformAlpha = true;
        for (int i = 1; i < Count; i++)
            _uniformAlpha &= rgba[i * 4 + 3] == rgba[3];
        _all = new Cand[Count];
        for (int i = 0; i < Count; i++)
        {
            int a = rgba[i * 4 + 3];
            // Extra is the alpha distance to a fully opaque query, so grid lookups stay exact for
            // a = 255 even when palette alphas differ.
            _all[i] = new Cand(i, rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], a, _uniformAlpha ? 0 : (a - 255) * (a - 255));
        }
        if (Count > BruteLimit)
            _cells = new Cand[1 << (Bits * 3)][];
    }

    public int Count { get; }
    public byte[] Rgba { get; }

    const int BruteLimit = 6;

    const int Shift = 8 - Bits, Bits = 5, CellMax = (1 << Shift) - 1;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int Nearest(int r, int g, int b, int a)
    {
        var cells = _cells;
        // Translucent queries against mixed palette alphas bypass the grid, because its cell lists
        // were pruned with Extra standing in for the alpha term.
        if (cells is not null && (_uniformAlpha || a == 255))
        {
            // For example, r=203, g=64, b=7 gives 25<<10 | 8<<5 | 0 = 25856.
            int cell = (r >> Shift) << (Bits * 2) | (g >> Shift) << Bits | b >> Shift;
            var list = cells[cell] ?? Build(cell);
            return list.Length == 1 ? list[0].Index : Scan(list, r, g, b, a, true);
        }
        return Scan(_all, r, g, b, a, false);
    }

    // Keeps the first minimum, so ties resolve to the lowest palette index.
    static int Scan(Cand[] list, int r, int g, int b, int a, bool rgbOnly)
    {
        int best = 0, bestDist = int.MaxValue;
        for (int i = 0; i < list.Length; i++)
        {
            ref readonly var c = ref list[i];
            int dr = c.R - r, dg = c.G - g, db = c.B - b;
            int dist = dr * dr + dg * dg + db * db + (rgbOnly ? c.Extra : (c.A - a) * (c.A - a));
            if (dist < bestDist) { bestDist = dist; best = c.Index; }
        }
        return best;
    }

    // Keeps every entry whose nearest possible distance to the cell does not exceed the smallest farthest distance of any entry.
    PaletteIndex.Cand[] Build(int cell)
    {
        int lo0 = (cell >> (Bits * 2)) << Shift, lo1 = (cell >> Bits & 31) << Shift, lo2 = (cell & 31) << Shift;
        Span<int> dist = Count <= 512 ? stackalloc int[Count] : new int[Count];
        int bound = int.MaxValue;
        for (int i = 0; i < Count; i++)
        {
            var c = _all[i];
            // Gap is the squared distance from a channel to the nearest value in the cell's 8-wide
            // span, and Far is the distance to the farthest; for p=10 and lo=16 they are 36 and
            // 169. Some entry is always within bound, so an entry whose Gap sum exceeds it cannot
            // be nearest anywhere in the cell.
            dist[i] = Gap(c.R, lo0) + Gap(c.G, lo1) + Gap(c.B, lo2) + c.Extra;
            int far = Far(c.R, lo0) + Far(c.G, lo1) + Far(c.B, lo2) + c.Extra;
            bound = Math.Min(bound, far);
        }
        int keep = 0;
        for (int i = 0; i < Count; i++)
            if (dist[i] <= bound) keep++;
        var list = new Cand[keep];
        keep = 0;
        for (int i = 0; i < Count; i++)
            if (dist[i] <= bound) list[keep++] = _all[i]; // ascending input stays ascending
        // Two threads may build the same cell at once, but both produce the same list.
        Volatile.Write(ref _cells![cell], list);
        return list;
    }

    static int Gap(int p, int lo) { int d = p < lo ? lo - p : p > lo + CellMax ? p - (lo + CellMax) : 0; return d * d; }
    static int Far(int p, int lo) { int a = p - lo, b = p - (lo + CellMax); int m = Math.Max(a < 0 ? -a : a, b < 0 ? -b : b); return m * m; }

    readonly record struct Cand(int Index, int R, int G, int B, int A, int Extra);
}

/// <summary>
/// Nearest-entry lookup for packed pixels. In coarse mode results are cached per cell of 5 bits per channel, alpha included, so neighbouring colours share one entry.
/// </summary>
internal sealed class ExactPalette(PaletteIndex index, bool coarse)
{
    readonly ushort[]? _cells = coarse ? NewCells() : null;

    static ushort[] NewCells()
    {
        var cells = new ushort[1 << 20];
        Array.Fill(cells, (ushort)0xFFFF); // 0xFFFF marks a cell not looked up yet
        return cells;
    }

    public int Nearest(uint rgba)
    {
        // rgba is R|G<<8|B<<16|A<<24
        int r = (int)rgba & 255, g = (int)rgba >>> 8 & 255, b = (int)rgba >>> 16 & 255, a = (int)rgba >>> 24;
        if (_cells is null) return index.Nearest(r, g, b, a); // exact mode: no cache
        // Each channel keeps its top 5 bits in a 20-bit index. The stored entry is the nearest to
        // whichever colour in the cell was looked up first, so results depend on lookup order.
        int cell = r >> 3 << 15 | g >> 3 << 10 | b >> 3 << 5 | a >> 3;
        int cached = _cells[cell];
        if (cached != 0xFFFF) return cached;
        int idx = index.Nearest(r, g, b, a); _cells[cell] = (ushort)idx; return idx;
    }
}
