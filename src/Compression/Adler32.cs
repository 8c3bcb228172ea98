/*
 * Computes the zlib Adler-32 checksum in runs of at most 5536 bytes. Each run's whole 16-byte
 * blocks go through a Vector128 kernel when hardware acceleration is available, and the remaining
 * bytes are added one at a time. Both sums are reduced mod 65521 after every run. A separate
 * scalar routine with 5552-byte runs gives the same value without vectors, for checking the
 * kernel.
 */
namespace OneImage.Compression;

using System;
using System.Runtime.Intrinsics;

/// <summary>
/// Adler-32 over a byte stream, as used by the zlib stream format
/// (a 16-bit sum and a 16-bit position-weighted sum mod 65521).
/// </summary>
internal static class Adler32
{
    /// <summary>
    /// Largest prime below 2^16; both sums stay below it between runs.
    /// </summary>
    private const uint Base = 65521;
    // Run of bytes (a multiple of 16) after which the two sums are reduced
    // mod 65521.
    private const int Chunk = 5536;

    /// <summary>
    /// Seed value: s1 = 1 and s2 = 0 in the packed form.
    /// </summary>
    public const uint Initial = 1;

    /// <summary>
    /// Continue an Adler-32 over more data; start with <see cref="Initial"/>.
    /// </summary>
    public static uint Update(uint adler, ReadOnlySpan<byte> data)
    {
        // The low half carries s1 and the high half s2, so a previous result can be passed back in
        // to continue.
        uint s1 = adler & 0xFFFF;
        uint s2 = adler >> 16;

        bool simd = Vector128.IsHardwareAccelerated;
        while (data.Length > 0)
        {
            int n = Math.Min(data.Length, Chunk);
            var chunk = data[..n];
            data = data[n..];

            int vectorized = 0;
            if (simd && n >= 16)
            {
                // Whole 16-byte blocks only: n = 100 gives 96 vector bytes and leaves 4 for the
                // byte loop.
                vectorized = n & ~15;
                Accumulate(chunk[..vectorized], ref s1, ref s2);
                chunk = chunk[vectorized..];
            }
            foreach (byte b in chunk)
            {
                s1 += b;
                s2 += s1;
            }

            // Reducing once per run rather than per byte keeps the uint sums from overflowing
            // while limiting the modulo work.
            s1 %= Base;
            s2 %= Base;
        }

        return (s2 << 16) | s1;
    }

    /// <summary>Reference scalar form, used to verify the vector kernel.</summary>
    internal static uint UpdateScalar(uint adler, ReadOnlySpan<byte> data)
    {
        uint s1 = adler & 0xFFFF;
        uint s2 = adler >> 16;

        while (data.Length > 0)
        {
            // 5552 is the zlib bound on how many bytes can be summed before s2 could overflow a
            // uint.
            int n = Math.Min(data.Length, 5552);
            var chunk = data[..n];
            foreach (byte b in chunk)
            {
                s1 += b;
                s2 += s1;
            }
            data = data[n..];
            s1 %= Base;
            s2 %= Base;
        }

        return (s2 << 16) | s1;
    }

    /// <summary>
    /// Vector kernel for a multiple of 16 bytes: per lane it accumulates the
    /// byte sums, the running total of those sums from earlier blocks, and
    /// the byte sums weighted 16..1 by position in the block, then folds them
    /// into <paramref name="s1"/> and <paramref name="s2"/> mod 65521.
    /// </summary>
    private static void Accumulate(ReadOnlySpan<byte> data, ref uint s1, ref uint s2)
    {
        var c16to9 = Vector128.Create((ushort)16, (ushort)15, (ushort)14, (ushort)13, (ushort)12, (ushort)11, (ushort)10, (ushort)9);
        var c8to1 = Vector128.Create((ushort)8, (ushort)7, (ushort)6, (ushort)5, (ushort)4, (ushort)3, (ushort)2, (ushort)1);

        Vector128<uint> vs1 = Vector128<uint>.Zero;
        Vector128<uint> vs2 = Vector128<uint>.Zero;
        Vector128<int> vps = Vector128<int>.Zero;

        int blocks = data.Length / 16;
        for (int p = 0; p < data.Length; p += 16)
        {
            var bytes = Vector128.Create(data.Slice(p, 16));
            (Vector128<ushort> lo, Vector128<ushort> hi) = Vector128.Widen(bytes);

            // Adds the sums of all earlier blocks before this block's bytes are counted. Each such
            // sum contributes 16 times to s2, once per byte of a later block.
            vps += vs1.AsInt32();
            (Vector128<uint> sum_lo, Vector128<uint> sum_hi) = Vector128.Widen(lo + hi);
            vs1 += (sum_lo + sum_hi);

            (Vector128<uint> m_lo, Vector128<uint> m_hi) =
                Vector128.Widen(lo * c16to9 + hi * c8to1);
            vs2 += (m_lo + m_hi);
        }

        // S2_final = S2 + S1*(16n) + 16*Vps + Vs2 — every term can exceed
        // 2^32 for large n, so accumulate in u64 and reduce mod 65521.
        ulong sum1 = Vector128.Sum(vs1);
        ulong sum1p = Vector128.Sum(vps.AsUInt32());
        ulong sum2 = Vector128.Sum(vs2);
        // Worked case: one block of sixteen 1 bytes gives sum1 = 16, sum1p = 0 and sum2 = 136
        // (weights 16..1). So s2 gains 16·s1 + 136, the same as sixteen scalar steps.
        ulong s2f = s2 + s1 * (ulong)(blocks * 16) + 16 * sum1p + sum2;

        s1 = (uint)((s1 + sum1) % Base);
        s2 = (uint)(s2f % Base);
    }
}
