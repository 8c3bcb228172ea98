/*
 * Reconstructs and prepares TIFF sample data in place on byte spans. A 256-entry table reverses
 * bit order, and BinaryPrimitives swaps 16- and 32-bit elements. The predictor pairs
 * UndoHorizontal/ApplyHorizontal and UndoFloat/ApplyFloat invert each other row by row, and every
 * row loop handles only whole rows. UndoHorizontal sends 8-bit rows to RunningSum8, which first
 * runs the 128-bit prefix sums in RunningSum8Vector, using shuffle masks built once in static
 * fields, then finishes with scalar loops. PackBits coding and alpha division are independent
 * passes.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.Intrinsics;

namespace OneImage.Kernels;

/// <summary>
/// Optimized inner loops for TIFF decoding. Everything here operates on
/// contiguous <see cref="Span{T}"/> buffers, with no per-element calls or
/// dictionary lookups, so the JIT compiles straight to tight machine code.
/// </summary>
internal static class TiffKernels {
	/// <summary>0-255 → bit-reversed, for <c>FillOrder = 2</c>.</summary>
	private static readonly byte[] s_reversed = BuildReversed();

	/// <summary>
	/// Reverses a byte by swapping nibbles, then bit pairs, then single bits; 0x01 becomes 0x10,
	/// then 0x40, then 0x80.
	/// </summary>
	private static byte[] BuildReversed() {
		var table = new byte[256];
		for (int i = 0; i < 256; i++) {
			int b = i;
			b = ((b & 0xF0) >> 4) | ((b & 0x0F) << 4);
			b = ((b & 0xCC) >> 2) | ((b & 0x33) << 2);
			b = ((b & 0xAA) >> 1) | ((b & 0x55) << 1);
			table[i] = (byte)b;
		}
		return table;
	}

	/// <summary>Reverses the bit order of every byte in place (MSB0 ↔ LSB0).</summary>
	public static void ReverseBits(Span<byte> data) {
		// Every byte value 0-255 is a valid table index, so each byte maps straight to its
		// reversed form.
		byte[] table = s_reversed;
		for (int i = 0; i < data.Length; i++)
			data[i] = table[data[i]];
	}

	/// <summary>Swaps each 16- or 32-bit element from big-endian to native order.</summary>
	public static void SwapBytes(ReadOnlySpan<byte> source, Span<byte> destination, int elementSize) {
		// ReverseEndianness itself uses vector shuffles where profitable.
		if (elementSize == 2)
			BinaryPrimitives.ReverseEndianness(SpanCast.As<ushort>(source), SpanCast.As<ushort>(destination[..source.Length]));
		else
			BinaryPrimitives.ReverseEndianness(SpanCast.As<uint>(source), SpanCast.As<uint>(destination[..source.Length]));
	}

	/// <summary>Undoes horizontal differencing (predictor 2), row by row, in place.</summary>
	public static void UndoHorizontal(Span<byte> data, int rowBytes, int channels, int bits, bool bigEndian) {
		// Samples are rebuilt left to right, so each addition uses a neighbour one pixel back that
		// is already restored.
		for (int row = 0; row + rowBytes <= data.Length; row += rowBytes) {
			var span = data.Slice(row, rowBytes);
			if (bits == 8) {
				RunningSum8(span, channels);
			} else if (bigEndian) {
				// Any depth other than 8 is treated as 16-bit samples; the first pixel (channels *
				// 2 bytes) stays as stored, and the ushort cast wraps sums modulo 65536.
				for (int i = channels * 2; i + 1 < span.Length; i += 2) {
					ushort value = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(span[i..]) + BinaryPrimitives.ReadUInt16BigEndian(span[(i - channels * 2)..]));
					BinaryPrimitives.WriteUInt16BigEndian(span[i..], value);
				}
			} else {
				for (int i = channels * 2; i + 1 < span.Length; i += 2) {
					ushort value = (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(span[i..]) + BinaryPrimitives.ReadUInt16LittleEndian(span[(i - channels * 2)..]));
					BinaryPrimitives.WriteUInt16LittleEndian(span[i..], value);
				}
			}
		}
	}

	// Horizontal differencing (predictor 2) runs per sample, so the fastest
	// approach is a running vector prefix-add.
	private static readonly Vector128<byte> s_shift1 = ShiftLanes(1);
	/// <summary>
	/// Shifts of 1, 2, 4 and 8 lanes double the summed window each step; 4 and 8 serve 4-channel
	/// pixels, and 3 and 6 serve 3-channel pixels.
	/// </summary>
	private static readonly Vector128<byte> s_shift2 = ShiftLanes(2);
	private static readonly Vector128<byte> s_shift3 = ShiftLanes(3);
	private static readonly Vector128<byte> s_shift4 = ShiftLanes(4);
	private static readonly Vector128<byte> s_shift6 = ShiftLanes(6);
	private static readonly Vector128<byte> s_shift8 = ShiftLanes(8);
	/// <summary>
	/// These broadcast the last restored pixel of a chunk as the carry for the next one: lane 15
	/// for 1 channel, lanes 12-15 for 4, and lanes 9-11 for 3, since that path writes only 12
	/// bytes.
	/// </summary>
	private static readonly Vector128<byte> s_last1 = RepeatPixel(15, 1);
	private static readonly Vector128<byte> s_last3 = RepeatPixel(9, 3);
	private static readonly Vector128<byte> s_last4 = RepeatPixel(12, 4);
	private static readonly Vector128<byte> s_first3 = RepeatPixel(0, 3);

	/// <summary>Shuffle indices that move every lane up by <paramref name="n"/>, zero-filling the first lanes.</summary>
	private static Vector128<byte> ShiftLanes(int n) {
		Span<byte> indexes = stackalloc byte[Vector128<byte>.Count];
		// Vector128.Shuffle zeroes lanes whose index is out of range, so 0xff leaves the first n
		// lanes empty.
		for (int i = 0; i < indexes.Length; i++)
			indexes[i] = (byte)(i < n ? 0xff : i - n);
		return Vector128.Create<byte>(indexes);
	}

	/// <summary>Shuffle indices that repeat the pixel starting at lane <paramref name="first"/> across the vector.</summary>
	private static Vector128<byte> RepeatPixel(int first, int channels) {
		Span<byte> indexes = stackalloc byte[Vector128<byte>.Count];
		// For first 9 and 3 channels, this gives 9,10,11,9,10,11,… ending with 9 at lane 15.
		for (int i = 0; i < indexes.Length; i++)
			indexes[i] = (byte)(first + i % channels);
		return Vector128.Create<byte>(indexes);
	}

	/// <summary>
	/// Accumulates the 16-byte chunks of <c>row[channels..]</c> starting at
	/// <c>row[0..channels]</c> with full-register additions, as long as a whole
	/// chunk fits in the row, and returns the new column.
	/// </summary>
	internal static int RunningSum8Vector(Span<byte> row, int channels) {
		int byteLength = row.Length;
		int i = channels;
		// The vector path needs one full 16-byte chunk after the first pixel and 1, 3 or 4
		// channels; otherwise i stays at channels.
		if (Vector128.IsHardwareAccelerated && byteLength >= channels + Vector128<byte>.Count && (channels == 1 || channels == 3 || channels == 4)) {
			if (channels == 4) {
				// acc holds the previous pixel's running total in every 4-byte slot, and for the
				// first chunk that is pixel 0, which the predictor stores unchanged.
				var acc = Vector128.AsByte(Vector128.Create(BinaryPrimitives.ReadUInt32LittleEndian(row)));
				for (; i + Vector128<byte>.Count <= byteLength; i += Vector128<byte>.Count) {
					Vector128<byte> x = Vector128.Create<byte>(row.Slice(i, Vector128<byte>.Count));
					// After both shift-adds, lane 12 holds x[12]+x[8]+x[4]+x[0], its channel's
					// prefix within the chunk. Adding acc then continues the sum from earlier
					// chunks.
					Vector128<byte> s = x + Vector128.Shuffle(x, s_shift4);       // +previous pixel
					Vector128<byte> y = s + Vector128.Shuffle(s, s_shift8) + acc; // +two pixels back +last pixel
					Vector128.CopyTo(y, row.Slice(i, Vector128<byte>.Count));
					acc = Vector128.Shuffle(y, s_last4);
				}
			} else if (channels == 1) {
				var acc = Vector128.Create(row[0]);
				for (; i + Vector128<byte>.Count <= byteLength; i += Vector128<byte>.Count) {
					Vector128<byte> x = Vector128.Create<byte>(row.Slice(i, Vector128<byte>.Count));
					// Four shift-add steps build a full 16-lane inclusive prefix sum, wrapping
					// modulo 256 like the scalar loop.
					Vector128<byte> a = x + Vector128.Shuffle(x, s_shift1);       // sums of 2
					Vector128<byte> b = a + Vector128.Shuffle(a, s_shift2);       // sums of 4
					Vector128<byte> c = b + Vector128.Shuffle(b, s_shift4);       // sums of 8
					Vector128<byte> y = c + Vector128.Shuffle(c, s_shift8) + acc; // sums of 16 +last pixel
					Vector128.CopyTo(y, row.Slice(i, Vector128<byte>.Count));
					acc = Vector128.Shuffle(y, s_last1);
				}
			} else {
				// The guard ensured at least 19 bytes, so reading row[..16] stays in range. Lane j
				// carries channel j % 3, and this phase holds because i starts at 3 and advances
				// by 12.
				var acc = Vector128.Shuffle(Vector128.Create<byte>(row[..Vector128<byte>.Count]), s_first3);
				// Each step reads 16 bytes but keeps only 4 whole pixels; lanes 12-15 contain part
				// of the next pixel and are redone by the following chunk.
				for (; i + Vector128<byte>.Count <= byteLength; i += 12) {
					Vector128<byte> x = Vector128.Create<byte>(row.Slice(i, Vector128<byte>.Count));
					var y = x + Vector128.Shuffle(x, s_shift3);       // +previous pixel
					y += Vector128.Shuffle(y, s_shift6);              // +two pixels back
					y += acc;                                         // +last pixel of previous chunk
					var destination = row.Slice(i, 12);
					// Storing 8 and then 4 bytes leaves the not-yet-accumulated bytes after the
					// chunk untouched.
					BinaryPrimitives.WriteUInt64LittleEndian(destination, Vector128.AsUInt64(y).GetElement(0));
					BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], Vector128.AsUInt32(y).GetElement(2));
					acc = Vector128.Shuffle(y, s_last3);
				}
			}
		}
		// The returned column is where scalar work resumes, and it equals channels when no chunk
		// ran.
		return i;
	}

	internal static void RunningSum8(Span<byte> row, int channels) {
		int byteLength = row.Length;
		int i = RunningSum8Vector(row, channels);
		// Each remaining byte adds the finished byte one pixel back, which completes the row after
		// the vector chunks.
		if (i > channels) {
			for (int j = i; j < byteLength; j++)
				row[j] = (byte)(row[j] + row[j - channels]);
			return;
		}
		switch (channels) {
			case 1: {
				// An empty row needs nothing; otherwise row[0] seeds the running sum.
				byte sum = byteLength == 0 ? (byte)0 : row[0];
				for (int j = 1; j < byteLength; j++) {
					sum += row[j];
					row[j] = sum;
				}
				return;
			}
			case 3: {
				// A row shorter than one pixel has nothing to accumulate, so break leaves it
				// unchanged.
				if (byteLength < 3)
					break;
				byte a = row[0], b = row[1], c = row[2];
				for (i = 3; i + 3 <= byteLength; i += 3) {
					var span = row.Slice(i, 3);
					a += span[0]; b += span[1]; c += span[2];
					span[0] = a; span[1] = b; span[2] = c;
				}
				// Bytes after the last whole pixel still add their same-channel byte from the
				// previous pixel.
				for (; i < byteLength; i++)
					row[i] = (byte)(row[i] + row[i - 3]);
				return;
			}
			case 4: {
				if (byteLength < 4)
					break;
				byte a = row[0], b = row[1], c = row[2], d = row[3];
				for (i = 4; i + 4 <= byteLength; i += 4) {
					var span = row.Slice(i, 4);
					a += span[0]; b += span[1]; c += span[2]; d += span[3];
					span[0] = a; span[1] = b; span[2] = c; span[3] = d;
				}
				for (; i < byteLength; i++)
					row[i] = (byte)(row[i] + row[i - 4]);
				return;
			}
			default: {
				for (i = channels; i < byteLength; i++)
					row[i] = (byte)(row[i] + row[i - channels]);
				return;
			}
		}
	}

	/// <summary>Applies horizontal differencing, row by row, right to left (in place).</summary>
	public static void ApplyHorizontal(Span<byte> data, int rowBytes, int channels, int bits) {
		// Right-to-left order means each subtraction sees the original left neighbour. For
		// example, [10,12,15] with 1 channel becomes [10,2,3], which UndoHorizontal sums back.
		for (int row = 0; row + rowBytes <= data.Length; row += rowBytes) {
			var span = data.Slice(row, rowBytes);
			if (bits == 8) {
				for (int i = span.Length - 1; i >= channels; i--)
					span[i] = (byte)(span[i] - span[i - channels]);
			} else {
				// Other depths are treated as little-endian 16-bit samples, with differences
				// wrapping modulo 65536.
				for (int i = span.Length - 2; i >= channels * 2; i -= 2) {
					ushort value = (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(span[i..]) - BinaryPrimitives.ReadUInt16LittleEndian(span[(i - channels * 2)..]));
					BinaryPrimitives.WriteUInt16LittleEndian(span[i..], value);
				}
			}
		}
	}

	/// <summary>
	/// Undoes floating-point predictor 3: accumulates the row's bytes horizontally,
	/// then interleaves the big-endian byte planes into native little-endian floats.
	/// </summary>
	public static void UndoFloat(Span<byte> data, int rowBytes, int channels, Span<byte> scratch) {
		// A row holds four byte planes of rowBytes / 4 bytes each, and plane 0 carries the most
		// significant byte of every sample.
		int planeSize = rowBytes / 4;
		for (int row = 0; row + rowBytes <= data.Length; row += rowBytes) {
			var span = data.Slice(row, rowBytes);
			// Accumulation uses a stride of channels bytes across the whole row, crossing plane
			// boundaries.
			for (int i = channels; i < span.Length; i++)
				span[i] = (byte)(span[i] + span[i - channels]);
			// Scratch must hold at least rowBytes bytes, because the interleave overwrites span
			// while still reading the planes.
			span.CopyTo(scratch);
			// With rowBytes 8, planes [a0 a1][b0 b1][c0 c1][d0 d1] give sample 0 the bytes d0 c0
			// b0 a0, that is, little-endian with a0 on top.
			for (int sample = 0; sample < planeSize; sample++) {
				span[4 * sample + 3] = scratch[sample];
				span[4 * sample + 2] = scratch[planeSize + sample];
				span[4 * sample + 1] = scratch[2 * planeSize + sample];
				span[4 * sample] = scratch[3 * planeSize + sample];
			}
		}
	}

	/// <summary>Applies floating-point predictor 3: native floats → byte planes and hpredict.</summary>
	public static void ApplyFloat(Span<byte> data, int rowBytes, int channels, Span<byte> scratch) {
		int planeSize = rowBytes / 4;
		for (int row = 0; row + rowBytes <= data.Length; row += rowBytes) {
			var span = data.Slice(row, rowBytes);
			for (int sample = 0; sample < planeSize; sample++) {
				scratch[sample] = span[4 * sample + 3];
				scratch[planeSize + sample] = span[4 * sample + 2];
				scratch[2 * planeSize + sample] = span[4 * sample + 1];
				scratch[3 * planeSize + sample] = span[4 * sample];
			}
			// Differences run right to left so each uses the unmodified byte channels positions
			// back; the result then replaces the row.
			for (int i = rowBytes - 1; i >= channels; i--)
				scratch[i] = (byte)(scratch[i] - scratch[i - channels]);
			scratch[..rowBytes].CopyTo(span);
		}
	}

	/// <summary>
	/// Decodes PackBits into <paramref name="output"/>, stopping at the first error.
	/// </summary>
	/// <returns>The number of bytes produced.</returns>
	public static int PackBitsDecode(ReadOnlySpan<byte> input, Span<byte> output) {
		int p = 0, o = 0;
		// Decoding ends when output is full or input runs out, and the returned count marks the
		// valid output bytes.
		while (o < output.Length && p < input.Length) {
			sbyte header = (sbyte)input[p++];
			// Header 0..127 copies header + 1 literal bytes, and -1..-127 repeats the next byte 1
			// - header times (0xFE gives 3). A header of -128 is skipped.
			if (header >= 0) {
				// A literal is clipped to the remaining input and output space, and a clipped
				// literal ends decoding.
				int count = Math.Min(header + 1, Math.Min(input.Length - p, output.Length - o));
				input.Slice(p, count).CopyTo(output.Slice(o));
				p += header + 1;
				o += count;
				if (count < header + 1 || o >= output.Length)
					break;
			} else if (header != -128) {
				// A repeat header with no data byte ends decoding.
				if (p >= input.Length)
					break;
				int count = Math.Min(1 - header, output.Length - o);
				output.Slice(o, count).Fill(input[p++]);
				o += count;
			}
		}
		return o;
	}

	/// <summary>Encodes a row with PackBits.</summary>
	/// <returns>The number of bytes written to <paramref name="output"/>.</returns>
	public static int PackBitsEncode(ReadOnlySpan<byte> row, Span<byte> output) {
		int p = 0, o = 0;
		while (p < row.Length) {
			// Measure the run of identical bytes (128 max).
			int run = 1;
			// Runs stop at 128 because a repeat header 1 - run reaches only -127.
			while (p + run < row.Length && run < 128 && row[p + run] == row[p])
				run++;
			// Equal pairs become a repeat packet only at the row end; elsewhere they join a
			// literal. For example, [5,5,7,8,8,8] encodes as 02 05 05 07 FE 08.
			if (run >= 3 || (run == 2 && p + run >= row.Length)) {
				output[o++] = (byte)(1 - run);
				output[o++] = row[p];
				p += run;
			} else {
				// Literal: extend until a repeat starts (or 128 bytes).
				int start = p;
				p += run;
				// The literal stops before three equal bytes or at 128 bytes, the most a header of
				// 0..127 can state.
				while (p < row.Length && p - start < 128) {
					if (p + 2 < row.Length && row[p] == row[p + 1] && row[p] == row[p + 2])
						break;
					p++;
				}
				int count = p - start;
				output[o++] = (byte)(count - 1);
				row.Slice(start, count).CopyTo(output.Slice(o));
				o += count;
			}
		}
		return o;
	}

	/// <summary>Divides color by alpha for associated-alpha output (8 bits).</summary>
	public static void Unpremultiply8(Span<byte> pixels, int channels) {
		// The last channel is alpha and stays unchanged; a trailing partial pixel is skipped.
		for (int i = 0; i + channels <= pixels.Length; i += channels) {
			int alpha = pixels[i + channels - 1];
			// Colour becomes rounded c * 255 / alpha, clamped to 255, or 0 when alpha is 0. For
			// example, c 64 and alpha 128 give (16320 + 64) / 128 = 128.
			for (int k = 0; k < channels - 1; k++)
				pixels[i + k] = alpha == 0 ? (byte)0 : (byte)Math.Min(255, (pixels[i + k] * 255 + alpha / 2) / alpha);
		}
	}

	/// <summary>Divides color by alpha for associated-alpha output (16 bits).</summary>
	public static void Unpremultiply16(Span<byte> pixels, int channels) {
		for (int i = 0; i + channels * 2 <= pixels.Length; i += channels * 2) {
			// Samples are little-endian 16-bit, with alpha as the pixel's last sample.
			int alpha = BinaryPrimitives.ReadUInt16LittleEndian(pixels[(i + (channels - 1) * 2)..]);
			for (int k = 0; k < channels - 1; k++) {
				var destination = pixels.Slice(i + k * 2, 2);
				int value = BinaryPrimitives.ReadUInt16LittleEndian(destination);
				// Long arithmetic is needed because value * 65535 can exceed int range; 65535 *
				// 65535 is about 4.29e9.
				BinaryPrimitives.WriteUInt16LittleEndian(destination, alpha == 0 ? (ushort)0 : (ushort)Math.Min(65535L, (value * 65535L + alpha / 2) / alpha));
			}
		}
	}
}
