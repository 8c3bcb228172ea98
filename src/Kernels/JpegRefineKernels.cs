/*
 * Builds a 64-bit mask of a JPEG block's nonzero AC coefficients in zigzag order, and provides bit
 * helpers that build and index such masks. A vector or scalar pass first reads the block in
 * storage order into a linear bit mask. Eight precomputed byte tables then move each bit to bit
 * 63-z. Deposit scatters low source bits onto a mask's set positions, and SelectIndex uses it to
 * find a set bit by rank, counting from the high end.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using OneImage.Codecs.Jpeg;

namespace OneImage.Kernels;

/// <summary>
/// The refine codec's scan-bit kernels. They operate on the coefficient
/// block and a pass's <c>since</c> mask:
///
/// - <see cref="NonzeroZigzagMask"/> is <c>!= 0</c> over the whole block,
///   packed so bit <c>63-z</c> is set where AC zigzag position <c>z</c>
///   (<c>z &gt;= 1</c>) is nonzero.
/// - <see cref="Deposit"/> + <see cref="SelectIndex"/> is the decoder's
///   mkSign/mkNonzero construction of <c>since</c> from that mask.
/// </summary>
internal static class JpegRefineKernels
{
    /// <summary>
    /// Eight 256-entry tables laid end to end; the table for byte part starts at part*256.
    /// </summary>
    private static readonly ulong[] s_toZigzag = BuildToZigzag();

    internal static bool Accelerated => Vector128.IsHardwareAccelerated;

    /// <summary>
    /// Eight 256-entry tables, one per byte of the linear mask, each mapping
    /// that byte's bits to their zigzag positions (bit 63-z). The DC position
    /// is left out.
    /// </summary>
    private static ulong[] BuildToZigzag()
    {
        ReadOnlySpan<byte> zigzag = JpegConstants.Zigzag;
        int[] zigzagOf = new int[64];
        for (int z = 0; z < 64; z++)
        {
            // Inverts the zigzag table, so zigzagOf[natural index] is a zigzag position. The & 63
            // keeps every index inside the 64-entry array.
            zigzagOf[zigzag[z] & 63] = z;
        }

        var table = new ulong[2048];
        for (int part = 0; part < 8; part++)
        {
            for (int bits = 0; bits < 256; bits++)
            {
                ulong value = 0;
                for (int j = 0; j < 8; j++)
                {
                    int z = zigzagOf[8 * part + j];
                    // Skipping z == 0 means a nonzero DC coefficient never sets a bit.
                    if (((bits >> j) & 1) != 0 && z != 0)
                    {
                        value |= 1UL << (63 - z);
                    }
                }

                table[part * 256 + bits] = value;
            }
        }

        return table;
    }

    public static ulong NonzeroZigzagMask(ReadOnlySpan<short> block)
    {
        // Every branch reads the block linearly; the tables then move the
        // bits to their zigzag positions.
        block = block[..64];
        ulong linear;
        if (Vector256.IsHardwareAccelerated)
        {
            Vector256<short> zero = Vector256<short>.Zero;
            // Equals gives all-ones lanes for zero coefficients. Narrow packs two 16-lane compares
            // into 32 bytes, and ExtractMostSignificantBits collects their top bits. The inverted
            // 64-bit result therefore has bit i set where block[i] is nonzero.
            Vector256<short> e0 = Vector256.Equals(Vector256.Create<short>(block[..16]), zero);
            Vector256<short> e1 = Vector256.Equals(Vector256.Create<short>(block[16..32]), zero);
            Vector256<short> e2 = Vector256.Equals(Vector256.Create<short>(block[32..48]), zero);
            Vector256<short> e3 = Vector256.Equals(Vector256.Create<short>(block[48..64]), zero);
            linear = ~(Vector256.ExtractMostSignificantBits(Vector256.Narrow(e0, e1).AsByte())
                | ((ulong)Vector256.ExtractMostSignificantBits(Vector256.Narrow(e2, e3).AsByte()) << 32));
        }
        else if (Vector128.IsHardwareAccelerated)
        {
            Vector128<short> zero = Vector128<short>.Zero;
            ulong linear2 = 0;
            for (int r = 0; r < 8; r++)
            {
                Vector128<short> v = Vector128.Equals(Vector128.Create<short>(block[(8 * r)..(8 * r + 8)]), zero);
                linear2 |= (ulong)Vector128.ExtractMostSignificantBits(v) << (8 * r);
            }

            linear = ~linear2;
        }
        else
        {
            linear = 0;
            for (int i = 0; i < 64; i++)
            {
                linear |= (ulong)(block[i] != 0 ? 1 : 0) << i;
            }
        }

        ulong[] t = s_toZigzag;
        // Each byte of linear indexes its own table, and the results are ORed together. Example:
        // if only block[1] is nonzero, linear is 2, and t[2] holds the single bit 63 -
        // zigzagOf[1].
        return t[(int)(linear & 0xff)] | t[256 + (int)((linear >> 8) & 0xff)]
            | t[512 + (int)((linear >> 16) & 0xff)] | t[768 + (int)((linear >> 24) & 0xff)]
            | t[1024 + (int)((linear >> 32) & 0xff)] | t[1280 + (int)((linear >> 40) & 0xff)]
            | t[1536 + (int)((linear >> 48) & 0xff)] | t[1792 + (int)(linear >> 56)];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong Deposit(ulong source, ulong mask)
    {
        if (Bmi2.X64.IsSupported)
        {
            return Bmi2.X64.ParallelBitDeposit(source, mask);
        }

        // PDEP loop: consume source bits from the low end, assigning each to
        // the mask's lowest remaining set position.
        ulong result = 0;
        while (mask != 0)
        {
            // Two's-complement negation isolates the lowest set bit. Example: source 0b101 with
            // mask 0b11010 gives 0b10010, because source bits 1, 0, 1 land on mask bits 1, 3, 4.
            ulong low = mask & (ulong)-(long)mask;
            if ((source & 1) != 0)
            {
                result |= low;
            }

            source >>= 1;
            mask ^= low;
        }

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int SelectIndex(ulong mask, int n)
    {
        // n-th set bit from the most significant end.
        int skip = BitOperations.PopCount(mask) - 1 - n;
        // skip is the target bit's rank counted from the low end, so depositing a single 1 there
        // marks exactly that bit. Subtracting its position from 63 turns it back into a zigzag
        // index. Example: a mask with bits 61 and 58 and n = 0 gives skip 1, then bit 61, so the
        // result is 2. n must be below the mask's set-bit count.
        return 63 - BitOperations.TrailingZeroCount(Deposit(1UL << skip, mask));
    }
}
