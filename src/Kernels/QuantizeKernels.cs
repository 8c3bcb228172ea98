/*
 * Scans RGBA8 buffers for any alpha below a threshold, and finds the palette entry nearest to a
 * colour by squared distance over four channels. Both searches take a 256-bit vector path when
 * hardware acceleration is present and the input is long enough; otherwise, and for leftover
 * bytes, they use scalar loops. The nearest search reads the palette as four separate component
 * arrays padded to a multiple of eight by PaddedLength. Only the vector path reads that padding.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>SIMD kernels for the quantization paths: the alpha scan and the squared-distance
/// nearest-color search.</summary>
internal static class QuantizeKernels
{
	/// <summary>True if any alpha byte of <paramref name="rgba"/> (RGBA8, only whole pixels are scanned) is
	/// &lt; <paramref name="threshold"/>. The vector path loads 32 bytes and masks the alpha lanes
	/// (every 0xFF000000 of each pixel) before comparing, early-exiting per block.</summary>
	public static bool HasAlphaBelow(ReadOnlySpan<byte> rgba, byte threshold)
	{
		// The length is rounded down to whole 4-byte pixels, so 37 becomes 36 and a trailing
		// partial pixel is ignored.
		int slow = rgba.Length & ~3;
		int i = 0;
		if (Vector256.IsHardwareAccelerated && slow >= 32)
		{
			ref byte r0 = ref MemoryMarshal.GetReference(rgba);
			Vector256<byte> vt = Vector256.Create(threshold);
			// On little-endian hardware each 0xFF000000 uint puts 0xFF at byte 3 of every four.
			// The AND therefore keeps only the alpha-lane results of the unsigned byte compare.
			Vector256<byte> alpha = Vector256.Create(0xFF000000u).AsByte();
			// i advances in 32-byte blocks of 8 pixels, so it stays pixel-aligned and the scalar
			// tail starting at i still finds alpha at offset 3.
			for (; i <= slow - 32; i += 32)
			{
				if ((Vector256.LessThan(Vector256.LoadUnsafe(in r0, (nuint)i), vt) & alpha) != Vector256<byte>.Zero)
				{
					return true;
				}
			}
		}

		// This call also does the full scan when acceleration is off or the buffer is under 32
		// bytes. A threshold of 0 never reports true.
		return HasAlphaBelowScalar(rgba[i..slow], threshold);
	}

	public static bool HasAlphaBelowScalar(ReadOnlySpan<byte> rgba, byte threshold)
	{
		for (int i = 3; i < rgba.Length; i += 4)
		{
			if (rgba[i] < threshold)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>The squared-L2 nearest search over RGBA, all four channels weighted equally. The entry at
	/// <paramref name="skip"/> (<c>-1</c> for none) is never chosen. The vector path scans the padded range
	/// (a multiple of 8) when every array is long enough; the scalar path scans the first
	/// <paramref name="count"/> entries. Ties go to the lowest index; 0 is returned when nothing
	/// qualifies.</summary>
	/// <param name="pr">Padded (multiple of 8) SoA source R components.</param>
	/// <param name="count">Real candidate count (≥ 1) — indices at or beyond it are padding.</param>
	public static int Nearest(
		ReadOnlySpan<int> pr, ReadOnlySpan<int> pg, ReadOnlySpan<int> pb, ReadOnlySpan<int> pa,
		int count, int skip, int r, int g, int b, int a)
	{
		int n = PaddedLength(count);
		// The vector path needs n ≥ 8 (count ≥ 1), and every array must cover the padded length
		// because whole 8-int blocks are loaded.
		if (Vector256.IsHardwareAccelerated && n >= 8 && pr.Length >= n && pg.Length >= n && pb.Length >= n && pa.Length >= n)
		{
			return Nearest256(pr, pg, pb, pa, n, count, skip, r, g, b, a);
		}

		return NearestScalar(pr, pg, pb, pa, count, skip, r, g, b, a);
	}

	/// <summary>Eight-lane squared-distance search over the padded arrays: strict-less per lane, then
	/// across lanes with ties going to the lower index. The skipped entry gets distance
	/// <c>int.MaxValue</c>; a winner at or beyond <paramref name="count"/>, or none at all, yields 0.</summary>
	private static int Nearest256(
		ReadOnlySpan<int> pr, ReadOnlySpan<int> pg, ReadOnlySpan<int> pb, ReadOnlySpan<int> pa,
		int n, int count, int skip, int r, int g, int b, int a)
	{
		ref int rr = ref MemoryMarshal.GetReference(pr);
		ref int gg = ref MemoryMarshal.GetReference(pg);
		ref int bb = ref MemoryMarshal.GetReference(pb);
		ref int aa = ref MemoryMarshal.GetReference(pa);
		Vector256<int> vr = Vector256.Create(r);
		Vector256<int> vg = Vector256.Create(g);
		Vector256<int> vb = Vector256.Create(b);
		Vector256<int> va = Vector256.Create(a);
		Vector256<int> vSkip = Vector256.Create(skip);
		Vector256<int> vSentinel = Vector256.Create(int.MaxValue);
		Vector256<int> vEight = Vector256.Create(8);
		Vector256<int> vIdx = Vector256.Create(0, 1, 2, 3, 4, 5, 6, 7);
		Vector256<int> bestDist = vSentinel;
		Vector256<int> bestIdx = Vector256<int>.Zero;

		// Lane k sees indices k, k+8, k+16 and so on. Because the comparison is strict less-than,
		// each lane keeps the earliest of equal distances.
		for (int block = 0; block < n; block += 8, vIdx += vEight)
		{
			Vector256<int> dr = Vector256.LoadUnsafe(in rr, (uint)block) - vr;
			Vector256<int> dg = Vector256.LoadUnsafe(in gg, (uint)block) - vg;
			Vector256<int> db = Vector256.LoadUnsafe(in bb, (uint)block) - vb;
			Vector256<int> da = Vector256.LoadUnsafe(in aa, (uint)block) - va;
			Vector256<int> d = dr * dr + dg * dg + db * db + da * da;
			// The skipped index gets int.MaxValue, which is never strictly less than the starting
			// best, so it is never recorded.
			d = Vector256.ConditionalSelect(Vector256.Equals(vIdx, vSkip), vSentinel, d);
			Vector256<int> better = Vector256.LessThan(d, bestDist);
			bestDist = Vector256.ConditionalSelect(better, d, bestDist);
			bestIdx = Vector256.ConditionalSelect(better, vIdx, bestIdx);
		}

		int winner = -1;
		int winnerDist = int.MaxValue;
		for (int lane = 0; lane < 8; lane++)
		{
			int ld = bestDist.GetElement(lane);
			int li = bestIdx.GetElement(lane);
			// The winner >= 0 test guards the first pick. A lane still at int.MaxValue never wins,
			// because its distance is never strictly less than the starting int.MaxValue.
			if (ld < winnerDist || (ld == winnerDist && winner >= 0 && li < winner))
			{
				winnerDist = ld;
				winner = li;
			}
		}

		// With count 3, the padded n is 8 and indices 3..7 are padding. If one of them wins, 0 is
		// returned instead of the padding index.
		return winner >= 0 && winner < count ? winner : 0;
	}

	public static int NearestScalar(
		ReadOnlySpan<int> pr, ReadOnlySpan<int> pg, ReadOnlySpan<int> pb, ReadOnlySpan<int> pa,
		int count, int skip, int r, int g, int b, int a)
	{
		int winner = -1;
		long best = long.MaxValue;
		for (int i = 0; i < count; i++)
		{
			if (i == skip)
			{
				continue;
			}

			// Differences are widened to long before squaring, and best starts at long.MaxValue,
			// so any real distance replaces it.
			long dr = pr[i] - r, dg = pg[i] - g, db = pb[i] - b, da = pa[i] - a;
			long d = dr * dr + dg * dg + db * db + da * da;
			if (d < best)
			{
				best = d;
				winner = i;
			}
		}

		// If count is 0 or every entry is skipped, winner stays -1 and 0 is returned.
		return winner >= 0 ? winner : 0;
	}

	/// <summary>
	/// A difference of 16384 squares to 2^28, so four such channel terms sum to 2^30 and still fit
	/// the int distances of Nearest256.
	/// </summary>
	internal const int PaddingValue = 16384;
	/// <summary>
	/// Rounds up to a multiple of 8: 13 becomes 16, 16 stays 16 and 0 stays 0.
	/// </summary>
	internal static int PaddedLength(int count) => (count + 7) & ~7;
}
