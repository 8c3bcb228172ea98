/*
 * Per-tile working memory of the drawing nodes, pooled so a render allocates it once per thread.
 * The rasterizer writes each tile row's covered column range into SpanStart/SpanEnd and its
 * coverage into Coverage, rows 128 floats apart; a fill clip gets a second set of the same. The
 * fill plan takes its run buffers (decoded linear bytes, brush colors, backdrop, source and
 * result) from here, and FillNode collects its step chain in Layers.
 */
using System.Collections.Concurrent;

namespace OneImage.Drawing;

/// <summary>Pooled buffers for rasterizing and painting one 128x128 tile.</summary>
internal sealed class RasterScratch
{
    private const int Size = 128;
    /// <summary>Largest number of float channels a drawing work format has (RGBA).</summary>
    private const int MaxChannels = 4;

    private static readonly ConcurrentBag<RasterScratch> s_pool = new();

    /// <summary>First covered column of each tile row.</summary>
    public readonly int[] SpanStart = new int[Size];
    /// <summary>Column after the last covered one of each tile row; equal to SpanStart when the row is empty.</summary>
    public readonly int[] SpanEnd = new int[Size];
    /// <summary>Coverage in [0, 1] per pixel, row r starting at r * 128.</summary>
    public readonly float[] Coverage = new float[Size * Size];

    /// <summary>The clip's spans and coverage, before they are folded into the ones above.</summary>
    public readonly int[] ClipStart = new int[Size];
    public readonly int[] ClipEnd = new int[Size];
    public readonly float[] ClipCoverage = new float[Size * Size];

    /// <summary>A run decoded into the F32 surface of the linear-8 path.</summary>
    public readonly byte[] LinearBytes = new byte[Size * MaxChannels * sizeof(float)];
    /// <summary>Straight RGBA brush colors of a run.</summary>
    public readonly float[] BrushRow = new float[Size * 4];
    /// <summary>Straight RGBA backdrop of a run, for brushes reading it.</summary>
    public readonly float[] Straight = new float[Size * 4];
    public readonly float[] Back = new float[Size * MaxChannels];
    public readonly float[] Over = new float[Size * MaxChannels];
    public readonly float[] Result = new float[Size * MaxChannels];

    /// <summary>The fill steps of one FillNode render, bottom step first.</summary>
    public List<FillNode> Layers { get; } = new();

    /// <summary>Tile-local edges of the raster being rasterized: x0, y0 (top), x1, y1 (bottom).</summary>
    public double[] EdgeX0 = new double[64], EdgeY0 = new double[64], EdgeX1 = new double[64], EdgeY1 = new double[64];
    /// <summary>Winding of each tile-local edge: +1 downward, -1 upward.</summary>
    public int[] EdgeDir = new int[64];
    /// <summary>Edges reaching the current pixel row.</summary>
    public int[] RowActive = new int[64];
    /// <summary>Crossings of one sample line with the active edges, sorted by x.</summary>
    public double[] CrossX = new double[64];
    public int[] CrossDir = new int[64];

    public static RasterScratch Rent() => s_pool.TryTake(out var s) ? s : new RasterScratch();

    public static void Return(RasterScratch scratch) => s_pool.Add(scratch);
}
