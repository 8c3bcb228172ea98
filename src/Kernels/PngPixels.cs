/*
 * Converts one decoded PNG scanline at a time into interleaved channels, with the mode in a
 * PngUnpackContext choosing the conversion, and blends APNG frame rows using straight-alpha
 * source-over. Unpack either runs an inline loop or calls the low-bit gray or palette helper, and
 * both helpers extract samples MSB-first with the same formula. A tRNS key becomes an added alpha
 * channel that is either 0 or full. Over8 and Over16 rewrite the destination row in place, one
 * RGBA pixel at a time, so the canvas row is passed as dst and the frame row as src.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace OneImage.Kernels;

/// <summary>
/// Conversions between PNG scanline rows and OneImage's native interleaved channels, plus the APNG
/// SourceOver composite ops for RGBA8 (Over8) and RGBA16 (Over16).
/// </summary>
internal static class PngPixels
{
	// ---------------- unfilter output → native ----------------

	/// <summary>One unfiltered PNG row (<paramref name="src"/>) to the native output row
	/// (<paramref name="dst"/>), applying the tRNS key per <paramref name="c"/>.</summary>
	public static void Unpack(PngUnpackContext c, ReadOnlySpan<byte> src, Span<byte> dst, int width)
	{
		// A mode not listed here leaves dst untouched. Every case assumes src and dst are long
		// enough for width pixels in their layouts.
		switch (c.Mode)
		{
			case PngUnpackMode.Copy:
				// Copy and Swap16 are sized by dst, not by width, so src must hold at least
				// dst.Length bytes.
				src[..dst.Length].CopyTo(dst);
				break;

			case PngUnpackMode.Swap16:
				// PNG stores 16-bit samples big-endian, and each 2-byte pair is byte-reversed
				// without changing the channel count.
				BinaryPrimitives.ReverseEndianness(
					SpanCast.As<ushort>(src[..dst.Length]), SpanCast.As<ushort>(dst[..dst.Length]));
				break;

			case PngUnpackMode.LowGray: // Gray1/2/4: scale to 8-bit; with a tRNS gray key → gray + alpha
				UnpackLowGray(c, src, dst, width);
				break;

			case PngUnpackMode.Palette:
				UnpackPalette(c, src, dst, width);
				break;

			case PngUnpackMode.Rgb8Key: // RGB8 → RGBA8, alpha from the tRNS triple key
				for (int x = 0; x < width; x++)
				{
					ReadOnlySpan<byte> p = src.Slice(x * 3, 3);
					Span<byte> o = dst.Slice(x * 4, 4);
					p.CopyTo(o);
					// Alpha is 0 only when all three samples match exactly. With key (255,0,255),
					// a magenta pixel becomes transparent, while (255,0,254) stays opaque at 255.
					o[3] = p[0] == c.KeyR && p[1] == c.KeyG && p[2] == c.KeyB ? (byte)0 : (byte)255;
				}
				break;

			case PngUnpackMode.Gray16ToRgba: // Gray16/Gray16A → RGBA16
				{
					Span<ushort> o = SpanCast.As<ushort>(dst);
					for (int x = 0; x < width; x++)
					{
						// A Gray16A source pixel is 4 bytes (gray, then alpha) and a plain Gray16
						// pixel is 2; the gray key is held in KeyR.
						int s = c.HasAlphaSample ? x * 4 : x * 2;
						ushort g = BinaryPrimitives.ReadUInt16BigEndian(src.Slice(s, 2));
						ushort a = c.HasAlphaSample
							? BinaryPrimitives.ReadUInt16BigEndian(src.Slice(s + 2, 2))
							: g == c.KeyR ? (ushort)0 : (ushort)65535;
						Span<ushort> p = o.Slice(x * 4, 4);
						// Each output pixel is four ushorts, so dst needs width·8 bytes.
						p[0] = g; p[1] = g; p[2] = g; p[3] = a;
					}
				}
				break;

			case PngUnpackMode.Rgb16Key: // RGB16 → RGBA16
				{
					Span<ushort> o = SpanCast.As<ushort>(dst);
					for (int x = 0; x < width; x++)
					{
						// Each pixel is six bytes holding three big-endian 16-bit samples, and
						// they are compared with the key only after conversion.
						ReadOnlySpan<byte> s = src.Slice(x * 6, 6);
						ushort r = BinaryPrimitives.ReadUInt16BigEndian(s);
						ushort g = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(2));
						ushort b = BinaryPrimitives.ReadUInt16BigEndian(s.Slice(4));
						Span<ushort> p = o.Slice(x * 4, 4);
						p[0] = r; p[1] = g; p[2] = b;
						p[3] = r == c.KeyR && g == c.KeyG && b == c.KeyB ? (ushort)0 : (ushort)65535;
					}
				}
				break;
		}
	}

	/// <summary>Gray1/2/4 row: extract each sample, scale to 8-bit (<c>v*255/maxv</c>, exact: sample ·
	/// 255/1 = sample·255, 255/3 = sample·85, 255/15 = sample+sample·16); with a tRNS gray key the matte is
	/// added in the same pixel (no separate copy).</summary>
	private static void UnpackLowGray(PngUnpackContext c, ReadOnlySpan<byte> src, Span<byte> dst, int width)
	{
		int bits = c.BitDepth;
		int mask = (1 << bits) - 1;
		int scale = 255 / mask; // exact for 1/2/4
		// A negative KeyR means there is no tRNS key. With a key the output is gray plus alpha at
		// 2 bytes per pixel; without one it is 1 byte.
		bool data = c.KeyR >= 0;
		for (int x = 0; x < width; x++)
		{
			int bit = x * bits;
			// For 2-bit samples at x=5, bit is 10, so the code reads byte 1 and shifts by 8-2-2=4,
			// taking bits 5..4. A 2-bit value of 2 then becomes 2·85=170.
			int v = (src[bit >> 3] >> (8 - bits - (bit & 7))) & mask;
			if (data)
			{
				dst[x * 2] = (byte)(v * scale);
				// The key is compared with the unscaled sample v, because tRNS gray keys are given
				// at the image bit depth.
				dst[x * 2 + 1] = v == c.KeyR ? (byte)0 : byte.MaxValue;
			}
			else
			{
				dst[x] = (byte)(v * scale);
			}
		}
	}

	/// <summary>Paletted row (1/2/4/8 bits, MSB-first): each index → its palette entry (4 bytes per
	/// entry; RGB output takes the first three).</summary>
	private static void UnpackPalette(PngUnpackContext c, ReadOnlySpan<byte> src, Span<byte> dst, int width)
	{
		int bits = c.BitDepth;
		int mask = (1 << bits) - 1;
		// Palette must be set for this mode, and each entry takes 4 bytes. An index whose entry
		// runs past the array end makes AsSpan throw.
		byte[] pal = c.Palette!;
		// With alpha the output is RGBA8 at 4 bytes per pixel; without it the output is RGB8 at 3.
		if (c.PaletteHasAlpha)
		{
			for (int x = 0; x < width; x++)
			{
				int bit = x * bits;
				int idx = (src[bit >> 3] >> (8 - bits - (bit & 7))) & mask;
				pal.AsSpan(idx * 4, 4).CopyTo(dst.Slice(x * 4, 4));
			}
		}
		else
		{
			for (int x = 0; x < width; x++)
			{
				int bit = x * bits;
				int idx = (src[bit >> 3] >> (8 - bits - (bit & 7))) & mask;
				pal.AsSpan(idx * 4, 3).CopyTo(dst.Slice(x * 3, 3));   // the A entry is dropped
			}
		}
	}

	// ---------------- misc row prep ----------------

	/// <summary>16-bit big-endian row → native 16-bit (a reversed 2-byte copy per sample; SIMD inside
	/// BinaryPrimitives).</summary>
	public static void Swap16(ReadOnlySpan<byte> src, Span<byte> dst)
	{
		// An odd trailing byte is left out, and dst must hold at least the even byte count.
		int bytes = src.Length & ~1;
		BinaryPrimitives.ReverseEndianness(
			SpanCast.As<ushort>(src[..bytes]), SpanCast.As<ushort>(dst[..bytes]));
	}

	// ---------------- APNG blend ----------------

	/// <summary>SourceOver of <paramref name="src"/> (RGBA8) onto <paramref name="dst"/> (RGBA8) in
	/// straight alpha: transparent source → destination unchanged; opaque source or fully-transparent
	/// destination → copy; general → integer round-half-up formulas.</summary>
	public static void Over8(ReadOnlySpan<byte> src, Span<byte> dst, int width)
	{
		for (int x = 0; x < width; x++)
		{
			ReadOnlySpan<byte> s = src.Slice(x * 4, 4);
			uint sa = s[3];
			if (sa == 0) { continue; }                               // Over(transparent source) = dest unchanged
			Span<byte> d = dst.Slice(x * 4, 4);
			uint da = d[3];
			if (sa == 255u || da == 0)
			{
				s.CopyTo(d);                                         // opaque source, or transparent destination
				continue;
			}
			uint denom = sa * 255u + da * (255u - sa);               // ≤ 255·255, numerators fit u32
			// Adding half before each division rounds to nearest instead of truncating.
			uint half = denom >> 1;
			uint saPrem = sa * 255u;
			uint daInv = da * (255u - sa);
			// For sa=128 over an opaque destination (da=255), denom is 32640+32385=65025. Red 255
			// over 0 then gives (8323200+32512)/65025 = 128.
			d[0] = (byte)((s[0] * saPrem + d[0] * daInv + half) / denom);
			d[1] = (byte)((s[1] * saPrem + d[1] * daInv + half) / denom);
			d[2] = (byte)((s[2] * saPrem + d[2] * daInv + half) / denom);
			// denom is 255 times the result alpha, so adding 127 before dividing rounds it. In the
			// example above, 65152/255 gives 255.
			d[3] = (byte)(((uint)(denom + 127u) / 255u));            // ≤ 255
		}
	}

	/// <summary>SourceOver of <paramref name="src"/> (RGBA16) onto <paramref name="dst"/> (RGBA16) in
	/// straight alpha, with the same cases as <see cref="Over8"/> and 64-bit integer round-half-up
	/// arithmetic.</summary>
	public static void Over16(ReadOnlySpan<byte> src, Span<byte> dst, int width)
	{
		ReadOnlySpan<ushort> s16 = SpanCast.As<ushort>(src);
		Span<ushort> d16 = SpanCast.As<ushort>(dst);
		for (int x = 0; x < width; x++)
		{
			ReadOnlySpan<ushort> s = s16.Slice(x * 4, 4);
			ulong sa = s[3];
			if (sa == 0) { continue; }
			Span<ushort> d = d16.Slice(x * 4, 4);
			ulong da = d[3];
			if (sa == 65535ul || da == 0)
			{
				s.CopyTo(d);
				continue;
			}

			ulong denom = sa * 65535ul + da * (65535ul - sa);        // ≤ 65535², exact u64
			ulong half = denom >> 1;
			ulong saPrem = sa * 65535ul;
			ulong daInv = da * (65535ul - sa);
			// Each numerator is at most 65535·denom, about 2^48, so a u64 holds it.
			d[0] = (ushort)((s[0] * saPrem + d[0] * daInv + half) / denom);
			d[1] = (ushort)((s[1] * saPrem + d[1] * daInv + half) / denom);
			d[2] = (ushort)((s[2] * saPrem + d[2] * daInv + half) / denom);
			d[3] = (ushort)((denom + 32767ul) / 65535ul);            // ≥ max(sa,da) ⇒ ≤ 65535, never clamped
		}
	}
}
