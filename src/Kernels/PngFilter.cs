/*
 * The five PNG scanline filters (0 None, 1 Sub, 2 Up, 3 Average, 4 Paeth). Apply filters a raw
 * row against the unfiltered row above; Unfilter reverses it in place; SumAbs scores a filtered
 * row by the sum of its bytes read as signed values, the usual adaptive-filter heuristic. The row
 * above is all zeros for the first row, and bytes left of the row count as zero.
 */
namespace OneImage.Kernels;

internal static class PngFilter
{
	/// <summary>Writes raw filtered with type f into dst; bpp is the byte distance to the left neighbour.</summary>
	public static void Apply(int f, ReadOnlySpan<byte> raw, ReadOnlySpan<byte> above, Span<byte> dst, int bpp)
	{
		int len = raw.Length;
		for (int i = 0; i < len; i++)
		{
			int a = i >= bpp ? raw[i - bpp] : 0, b = above[i], c = i >= bpp ? above[i - bpp] : 0;
			int p = f switch { 1 => a, 2 => b, 3 => (a + b) >> 1, 4 => Paeth(a, b, c), _ => 0 };
			dst[i] = (byte)(raw[i] - p);
		}
	}

	/// <summary>Reconstructs a row filtered with the given type in place.</summary>
	public static void Unfilter(int type, Span<byte> row, ReadOnlySpan<byte> prior, int bpp)
	{
		if (type == 0) return;
		int len = row.Length;
		for (int i = 0; i < len; i++)
		{
			int a = i >= bpp ? row[i - bpp] : 0, b = prior[i], c = i >= bpp ? prior[i - bpp] : 0;
			int p = type switch { 1 => a, 2 => b, 3 => (a + b) >> 1, _ => Paeth(a, b, c) };
			row[i] = (byte)(row[i] + p);
		}
	}

	/// <summary>Sum of the bytes as signed values' magnitudes; lower means a likely better compression.</summary>
	public static long SumAbs(ReadOnlySpan<byte> row)
	{
		long sum = 0;
		foreach (byte v in row) sum += v < 128 ? v : 256 - v;
		return sum;
	}

	/// <summary>Picks whichever of left, above and upper-left is closest to left + above - upper-left.</summary>
	static int Paeth(int a, int b, int c)
	{
		int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
		return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
	}
}
