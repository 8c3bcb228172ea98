/*
 * Stores colour lookup tables as a flat grid of 4-float nodes and evaluates them per pixel. Grid
 * checks the shape, caps the node count and allocates Data. Index flattens a node coordinate so
 * the first axis varies slowest and the last fastest. GridKernel.Eval dispatches each pixel by
 * input count: Eval1 for 1-D, Tetra for 3-D, and Eval4 for 4-D, which runs Tetra on two
 * consecutive 3-D blocks. Locate turns each input into a cell index and fraction, and Load reads
 * every node as four floats whatever Outputs is.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

// A lookup-table grid: the product of Dims nodes, each stored as interleaved RGBA floats
// (16 B per node).
internal sealed class Grid
{
    // Dims holds the number of points on each of the `inputs` axes; every axis needs at least two.
    public Grid(int inputs, int points, int outputs) : this(inputs, MakeDims(inputs, points), outputs) { }

    public Grid(int inputs, int[] dims, int outputs)
    {
        // Accepted shapes are 1, 3 or 4 inputs, exactly one dims entry per input, and 1 to 4
        // outputs.
        if (inputs != 1 && inputs != 3 && inputs != 4 || dims.Length != inputs || outputs is < 1 or > 4)
            throw new ImageFormatException("Unsupported lookup table shape.");
        long nodes = 1;
        foreach (var p in dims)
        {
            if (p < 2) throw new ImageFormatException("Lookup table grid needs at least two points per axis.");
            // Capping at 2^22 nodes keeps Entries*4 at or below 2^24, so the Data length fits an
            // int. A 17^3 grid has 4913 nodes and a 33^4 grid has 1185921.
            if ((nodes = checked(nodes * p)) > 4194304)
                throw new ImageLimitException("Lookup table is too large.");
        }
        Inputs = inputs; Dims = dims; Outputs = outputs; Entries = (int)nodes;
        // Data holds four floats per node whatever Outputs is. Lanes that are never written stay
        // zero.
        Data = new float[Entries * 4];
    }

    public int Inputs { get; }
    public int[] Dims { get; }
    public int Outputs { get; }
    public int Entries { get; }
    public float[] Data { get; }

    private static int[] MakeDims(int inputs, int points) { var d = new int[inputs]; Array.Fill(d, points); return d; }

    public int Index(ReadOnlySpan<int> node)
    {
        int index = 0;
        // Row-major order: dims [17, 17, 17] and node (1, 2, 3) give (1*17+2)*17+3 = 326. Each
        // node[i] is expected in [0, Dims[i]).
        for (int i = 0; i < Inputs; i++) index = index * Dims[i] + node[i];
        return index;
    }
}

// Evaluates a grid over interleaved input, writing interleaved outputs when Grid.Outputs != 4 and
// interleaved RGBA otherwise. Inputs are clamped (NaN -> 0, >1 -> 1) and the cell index to n-2 so
// input 1.0 lands fully on the last node. 3-D is tetrahedral, or trilinear on request; 1-D is
// linear and 4-D blends two 3-D evaluations.
internal static class GridKernel
{
    // Hot loop: AggressiveOptimization skips the tiered JIT's unoptimized first tier.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Eval(Grid grid, ReadOnlySpan<float> src, Span<float> dst, int count, bool trilinear = false)
    {
        int inputs = grid.Inputs, outputs = grid.Outputs;
        if (src.Length < (long)count * inputs || dst.Length < (long)count * outputs) throw new ArgumentException("Buffers are too small for the pixel count.");
        // Load reads from this reference without bounds checks. Locate's clamping of every cell
        // index is what keeps each read inside Data.
        ref float data = ref MemoryMarshal.GetArrayDataReference(grid.Data);
        Span<float> scratch = stackalloc float[4];
        for (int p = 0; p < count; p++)
        {
            // The constructor limits Inputs to 1, 3 or 4, so the discard arm serves only the 1-D
            // case.
            var o = inputs switch
            {
                3 => Tetra(grid, ref data, 0, src[p * 3], src[p * 3 + 1], src[p * 3 + 2], trilinear),
                4 => Eval4(grid, ref data, src[p * 4], src[p * 4 + 1], src[p * 4 + 2], src[p * 4 + 3], trilinear),
                _ => Eval1(grid, ref data, src[p]),
            };
            // Every evaluator returns four lanes. With fewer outputs the lanes go through scratch
            // and only the first Outputs are kept, packed tightly: with 3 outputs, pixel p writes
            // dst[3p..3p+2].
            if (outputs == 4) o.CopyTo(dst[(p * 4)..]);
            else { o.CopyTo(scratch); for (int i = 0; i < outputs; i++) dst[p * outputs + i] = scratch[i]; }
        }
    }

    // Two bracketing node indices and the fraction between them along one axis.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Locate(float x, int n, out int i, out float f)
    {
        // NaN fails x > 0 and becomes 0. With n = 17, x = 0.5 gives q = 8, i = 8 and f = 0. x = 1
        // gives q = 16, which is pulled back to i = 15 with f = 1, so i+1 stays a valid node.
        float q = (x > 0f ? x >= 1f ? 1f : x : 0f) * (n - 1);
        i = (int)q;
        if (i == n - 1) i--;
        f = q - i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Load(ref float data, int entry) => Vector128.LoadUnsafe(ref data, (uint)entry * 4);

    // 1-D: the shaper curve. lerp(node[i], node[i+1], f).
    private static Vector128<float> Eval1(Grid g, ref float data, float x)
    {
        // A 1-D table reads only Dims[0] and the node pair i, i+1.
        Locate(x, g.Dims[0], out int i, out float f);
        var a = Load(ref data, i);
        var b = Load(ref data, i + 1);
        return a + (b - a) * Vector128.Create(f);
    }

    // 4-D (CMYK): two 3-D evaluations at the bracketing C nodes, blended on C.
    private static Vector128<float> Eval4(Grid g, ref float data, float c, float m, float y, float k, bool trilinear)
    {
        Locate(c, g.Dims[0], out int i, out float f);
        // sub is the node count of one 3-D block. Because the first axis varies slowest, C node i
        // starts at entry i*sub.
        int sub = g.Dims[1] * g.Dims[2] * g.Dims[3];
        var a = Tetra(g, ref data, i * sub, m, y, k, trilinear);
        var b = Tetra(g, ref data, (i + 1) * sub, m, y, k, trilinear);
        return a + (b - a) * Vector128.Create(f);
    }

    // 3-D over one grid whose nodes start at baseEntry (nonzero inside the 4-D blend).
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static Vector128<float> Tetra(Grid g, ref float data, int baseEntry, float x, float y, float z, bool trilinear)
    {
        int[] d = g.Dims;
        // The last three dims are the x, y and z axes. That serves a 3-D grid and each 3-D block
        // of a 4-D grid alike.
        int nX = d[^3], nY = d[^2], nZ = d[^1];
        Locate(x, nX, out int x0, out float fx);
        Locate(y, nY, out int y0, out float fy);
        Locate(z, nZ, out int z0, out float fz);
        if (trilinear)
        {
            // Strides follow Index: a step in x moves nY*nZ entries, a step in y moves nZ, and a
            // step in z moves 1.
            int s0 = nY * nZ, s1 = nZ;
            int b = baseEntry + x0 * s0 + y0 * s1 + z0;
            var tx = Vector128.Create(fx);
            var ty = Vector128.Create(fy);
            var tz = Vector128.Create(fz);
            var c000 = Load(ref data, b);
            var c001 = Load(ref data, b + 1);
            var c010 = Load(ref data, b + s1);
            var c011 = Load(ref data, b + s1 + 1);
            var c100 = Load(ref data, b + s0);
            var c101 = Load(ref data, b + s0 + 1);
            var c110 = Load(ref data, b + s0 + s1);
            var c111 = Load(ref data, b + s0 + s1 + 1);
            // z is blended first, then y, then x, and all eight corners contribute.
            var c00 = c000 + (c001 - c000) * tz;
            var c01 = c010 + (c011 - c010) * tz;
            var c10 = c100 + (c101 - c100) * tz;
            var c11 = c110 + (c111 - c110) * tz;
            var c0 = c00 + (c01 - c00) * ty;
            var c1 = c10 + (c11 - c10) * ty;
            return c0 + (c1 - c0) * tx;
        }
        // cell origin and the far corner differ by exactly 1 per axis: incremental adds
        int s0b = nY * nZ, s1b = nZ;
        int o = baseEntry + x0 * s0b + y0 * s1b + z0;
        var v0 = Load(ref data, o);
        var v7 = Load(ref data, o + s0b + s1b + 1);
        // Each of the six branches is one tetrahedron of the cell, chosen by the order of fx, fy
        // and fz. It walks from v0 to v7 along one edge per axis, largest fraction first, so only
        // four corners are read. The corners are v1 = +z, v2 = +x, v4 = +y, v3 = +x+z, v5 = +y+z
        // and v6 = +x+y. On a tie either tetrahedron applies, and both give the same value on
        // their shared face.
        if (fx >= fy)
        {
            if (fy >= fz)
            {
                var v2 = Load(ref data, o + s0b);
                var v6 = Load(ref data, o + s0b + s1b);
                // With fx 0.5, fy 0.25 and fz 0, this gives 0.5*v0 + 0.25*v2 + 0.25*v6, and v7
                // gets weight fz = 0.
                var r = v0 + (v2 - v0) * Vector128.Create(fx);
                r += (v6 - v2) * Vector128.Create(fy);
                return r + (v7 - v6) * Vector128.Create(fz);
            }
            if (fx >= fz)
            {
                var v2 = Load(ref data, o + s0b);
                var v3 = Load(ref data, o + s0b + 1);
                var r = v0 + (v2 - v0) * Vector128.Create(fx);
                r += (v3 - v2) * Vector128.Create(fz);
                return r + (v7 - v3) * Vector128.Create(fy);
            }
            var v1 = Load(ref data, o + 1);
            var v3b = Load(ref data, o + s0b + 1);
            var ra = v0 + (v1 - v0) * Vector128.Create(fz);
            ra += (v3b - v1) * Vector128.Create(fx);
            return ra + (v7 - v3b) * Vector128.Create(fy);
        }
        if (fz >= fy)
        {
            var v1 = Load(ref data, o + 1);
            var v5 = Load(ref data, o + s1b + 1);
            var r = v0 + (v1 - v0) * Vector128.Create(fz);
            r += (v5 - v1) * Vector128.Create(fy);
            return r + (v7 - v5) * Vector128.Create(fx);
        }
        if (fz >= fx)
        {
            var v4 = Load(ref data, o + s1b);
            var v5 = Load(ref data, o + s1b + 1);
            var r = v0 + (v4 - v0) * Vector128.Create(fy);
            r += (v5 - v4) * Vector128.Create(fz);
            return r + (v7 - v5) * Vector128.Create(fx);
        }
        var v4b = Load(ref data, o + s1b);
        var v6b = Load(ref data, o + s0b + s1b);
        var rb = v0 + (v4b - v0) * Vector128.Create(fy);
        rb += (v6b - v4b) * Vector128.Create(fx);
        return rb + (v7 - v6b) * Vector128.Create(fz);
    }
}
