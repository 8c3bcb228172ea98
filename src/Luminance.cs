/*
 * Computes weighted luminance from 8-bit RGB through precomputed per-channel tables, maps it to
 * histogram bins, and turns a histogram into a normalised cumulative map used for level
 * stretching.
 */
using System.Runtime.CompilerServices;

namespace OneImage;

/// <summary>
/// Luminance (Y = 0.2126R + 0.7152G + 0.0722B) with the weights and the
/// 1/255 scaling folded into per-channel lookup tables.
/// </summary>
internal static class Luminance
{
    private static readonly float[] s_r = Table(0.2126f);
    private static readonly float[] s_g = Table(0.7152f);
    private static readonly float[] s_b = Table(0.0722f);

    private static float[] Table(float weight)
    {
        var table = new float[256];
        for (var i = 0; i < 256; i++)
            table[i] = i / 255f * weight;
        return table;
    }

    /// <summary>
    /// The luminance bin of a pixel: codes through the tables, summed once,
    /// rounded once onto <paramref name="levels"/> levels.
    /// </summary>
    public static int Level(byte r, byte g, byte b, int levels)
    {
        // White (255,255,255) sums to 0.2126 + 0.7152 + 0.0722 = 1.0 and lands in bin levels - 1,
        // which is 255 for 256 levels; black lands in bin 0.
        return (int)MathF.Round((s_r[r] + s_g[g] + s_b[b]) * (levels - 1));
    }

    /// <summary>
    /// Builds a cumulative map: per-bin occurrence plus <paramref name="add"/>,
    /// a running total from the left, offset by the total at the first non-empty
    /// bin and normalised by the remaining pixel count, clamped to 0..1.
    /// </summary>
    public static void BuildMap(ReadOnlySpan<int> hist, long pixels, double add, float[] map)
    {
        var running        = 0.0;
        var lowest         = 0.0;
        var found = false;
        for (var i = 0; i < hist.Length; i++)
        {
            running += hist[i] + add;
            // The running total at the first non-empty bin becomes the offset, so that bin and
            // every bin before it map to 0.
            if (!found && hist[i] + add != 0.0) { lowest = running; found = true; }
            map[i]                                   = (float)(running - lowest);
        }

        // Example: hist [0,2,0,3] with pixels 5 and add 0 gives totals 0,2,2,5, offset 2, range 3
        // and map 0,0,0,1. A single-level image has range 0 and maps everything to 0.
        var range = pixels - lowest;
        for (var i = 0; i < hist.Length; i++)
            map[i]                                   = range <= 0.0 ? 0f : Math.Clamp((float)(map[i] / range), 0f, 1f);
    }

    public static float Value(byte r, byte g, byte b)
    {
        return s_r[r] + s_g[g] + s_b[b];
    }

    public static byte ToByte(float v)
    {
        // Adding 0.5 before truncation rounds to the nearest value, and inputs outside 0..1 clamp
        // to 0 or 255.
        return (byte)Math.Clamp((v * 255f) + 0.5f, 0f, 255f);
    }
}
