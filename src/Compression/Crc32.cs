/*
 * Computes the CRC-32 used by zlib and PNG over byte spans, choosing one of three paths per call.
 * These are carry-less-multiply folding on x86 for inputs of 64 bytes or more, the ARM64 CRC32
 * instructions, or a slicing-by-8 table loop. Every path works on the bit-inverted register, so
 * Update inverts on entry and exit and results can be chained from call to call. The folding path
 * covers only whole 16-byte blocks and hands the rest to the table loop.
 */
namespace OneImage.Compression;

using System;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Arm = System.Runtime.Intrinsics.Arm;

/// <summary>
/// CRC-32 over a byte stream.
/// </summary>
internal static class Crc32 {
    // Slicing-by-8 lookup tables: tables[k][b] is the CRC of byte b followed
    // by k zero bytes. 8 KB; built once.
    private static readonly uint[] Tables = BuildTables();

    /// <summary>
    /// Continue a CRC over more data; start with 0 (matches zlib/PNG CRC API).
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data) {
        // Pre-inversion; the matching inversion happens on return, so a running CRC can be passed
        // back in unchanged.
        uint c = ~crc;

        if (Pclmulqdq.IsSupported && Sse41.IsSupported && data.Length >= 64) {
            // Fold the 16-byte-aligned prefix with PCLMULQDQ in 64-byte
            // stripes; the table finishes the tail. The first stripe needs
            // 64 bytes, hence the threshold.
            int vectorized = data.Length & ~15;
            // For 100 bytes, 96 are folded here and the final 4 go through the table loop below.
            c = UpdateClmul(c, data[..vectorized]);
            data = data[vectorized..];
        } else if (Arm.Crc32.Arm64.IsSupported) {
            // The ARMv8 CRC32 instructions compute the same reflected
            // polynomial directly, 8 bytes at a time, then byte by byte.
            for (; data.Length >= 8; data = data[8..])
                c = Arm.Crc32.Arm64.ComputeCrc32(c, BinaryPrimitives.ReadUInt64LittleEndian(data));
            // Up to seven leftover bytes.
            foreach (byte b in data)
                c = Arm.Crc32.ComputeCrc32(c, b);
            return ~c;
        }

        // Finishes the x86 tail, or processes all the data when no hardware path was taken.
        return ~UpdateTable(c, data);
    }

    public static uint Compute(ReadOnlySpan<byte> data) => Update(0, data);

    /// <summary>Table path, exposed for cross-checking the fast path.</summary>
    internal static uint UpdateTable(uint c, ReadOnlySpan<byte> data) {
        uint[] t = Tables;
        while (data.Length >= 8) {
            // The running CRC is XORed into the first four bytes. Each of the eight bytes is then
            // looked up in the table for its distance from the end, so the first byte uses table 7
            // (offset 1792) and the last byte uses table 0.
            uint lo = BinaryPrimitives.ReadUInt32LittleEndian(data) ^ c;
            uint hi = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
            c = t[1792 + (int)(lo & 0xFF)]
                ^ t[1536 + (int)((lo >>> 8) & 0xFF)]
                ^ t[1280 + (int)((lo >>> 16) & 0xFF)]
                ^ t[1024 + (int)(lo >>> 24)]
                ^ t[768 + (int)(hi & 0xFF)]
                ^ t[512 + (int)((hi >>> 8) & 0xFF)]
                ^ t[256 + (int)((hi >>> 16) & 0xFF)]
                ^ t[(int)(hi >>> 24)];
            data = data[8..];
        }
        foreach (byte b in data)
            c = t[(int)((c ^ b) & 0xFF)] ^ (c >> 8);
        return c;
    }

    // Folding constants.
    private static readonly Vector128<ulong> K1K2 = Vector128.Create(0x154442BD4UL, 0x1C6E41596UL);
    private static readonly Vector128<ulong> K3K4 = Vector128.Create(0x1751997D0UL, 0x0CCAA009EUL);
    private static readonly Vector128<ulong> K5 = Vector128.Create(0x163CD6124UL, 0UL);
    private static readonly Vector128<ulong> Poly = Vector128.Create(0x1DB710641UL, 0x1F7011641UL);
    private static readonly Vector128<ulong> Mask32 = Vector128.Create(0xFFFFFFFFUL, 0UL);

    private static uint UpdateClmul(uint crc, ReadOnlySpan<byte> data) {
        // Four independent 128-bit accumulators, each folded by K1K2 per
        // 64-byte stripe, then merged with K3K4. Needs ≥ 64 bytes so the
        // first four loads are in bounds.
        Vector128<ulong> acc =
            Load(data, 0) ^ Vector128.Create(crc, 0UL);  // CRC in the low qword
        Vector128<ulong> a1 = Load(data, 16);
        Vector128<ulong> a2 = Load(data, 32);
        Vector128<ulong> a3 = Load(data, 48);
        int offset = 64;

        // Trace for 96 bytes: only 32 remain at offset 64, so this loop is skipped. The three
        // lanes then merge into acc, and the next loop folds the blocks at 64 and 80.
        for (; data.Length - offset >= 64; offset += 64) {
            acc = Fold(acc, K1K2, Load(data, offset));
            a1 = Fold(a1, K1K2, Load(data, offset + 16));
            a2 = Fold(a2, K1K2, Load(data, offset + 32));
            a3 = Fold(a3, K1K2, Load(data, offset + 48));
        }
        acc = Fold(acc, K3K4, a1);
        acc = Fold(acc, K3K4, a2);
        acc = Fold(acc, K3K4, a3);

        // Fold in the remaining whole 16-byte blocks (up to three).
        for (; data.Length - offset >= 16; offset += 16)
            acc = Fold(acc, K3K4, Load(data, offset));
        return Finish(acc);
    }

    /// <summary>
    /// Slice throws if fewer than 16 bytes remain at offset, so callers keep offsets within whole
    /// blocks.
    /// </summary>
    private static Vector128<ulong> Load(ReadOnlySpan<byte> data, int offset) =>
        Vector128.AsUInt64(Vector128.Create(data.Slice(offset, 16)));

    // next = hi(acc)·K.hi ⊕ lo(acc)·K.lo ⊕ next (two 64-bit carry-less muls).
    private static Vector128<ulong> Fold(Vector128<ulong> acc, Vector128<ulong> k, Vector128<ulong> next) =>
        Pclmulqdq.CarrylessMultiply(acc, k, 0x00) ^ Pclmulqdq.CarrylessMultiply(acc, k, 0x11) ^ next;

    // Reduce the 128-bit remainder: 64-bit step, 32-bit step, then Barrett.
    private static uint Finish(Vector128<ulong> acc) {
        var t = Pclmulqdq.CarrylessMultiply(acc, K3K4, 0x10);
        acc = Sse2.ShiftRightLogical128BitLane(acc, 8) ^ t;
        t = Sse2.ShiftRightLogical128BitLane(acc, 4);
        acc = Pclmulqdq.CarrylessMultiply(acc & Mask32, K5, 0x00) ^ t;
        t = Pclmulqdq.CarrylessMultiply(acc & Mask32, Poly, 0x10) & Mask32;
        t = Pclmulqdq.CarrylessMultiply(t, Poly, 0x00);
        acc = acc ^ t;
        // The result is the middle 32 bits of the final vector, read as element 1 of its uint
        // view.
        return Vector128.AsUInt32(acc).GetElement(1);
    }

    private static uint[] BuildTables() {
        var tables = new uint[8 * 256];
        const uint Poly = 0xEDB88320;
        // Table 0 is the ordinary byte CRC for the reflected polynomial 0xEDB88320, using eight
        // shift-and-conditional-XOR steps per byte.
        for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? (c >> 1) ^ Poly : c >> 1;
            tables[n] = c;
        }
        for (int n = 0; n < 256; n++) {
            uint c = tables[n];
            // Each table k extends table k-1's entry by one zero byte, using table 0 for the step.
            for (int k = 1; k < 8; k++) {
                c = tables[c & 0xFF] ^ (c >> 8);
                tables[k * 256 + n] = c;
            }
        }
        return tables;
    }
}
